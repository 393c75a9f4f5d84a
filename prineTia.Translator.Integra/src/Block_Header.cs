/*
 * Each class maps one fixed-width text line of the Integra format to its Fields dictionary and
 * back. Factory methods fill Fields with a line code and default values. SerializeDerived joins
 * the line code and the padded fields with single spaces, or with underscores in one layout of
 * Order_ID and of Order_Information, and ends the line with '\n'. DeserializeDerived hands the
 * line code to SetLineCode, then reads the same fields in the same order and with the same widths.
 * A change to a width, order or key must therefore be made in both methods.
 */
using prineTia.Framework;

namespace prineTia.Translator.Integra {
    public class Block_Header : BlockInfoBase {
        /// <summary>
        /// Width that Body is right-padded to on write and read with on input. "COBAS_INTEGRA" is
        /// 13 characters, so three spaces follow it.
        /// </summary>
        private const int bodyLen = 16;
        private const int blockCodeLen = 2;

        #region Class Method

        /// <summary>
        /// Line code "14" is fixed. blockcode is right-aligned in two columns, so "5" becomes " 5".
        /// A longer code is written whole, because PadLeft never truncates, and that shifts the
        /// line.
        /// </summary>
        public static Block_Header Create(string blockcode = "10") {
            return new Block_Header { Fields = new xParamDictionary {
                {LineCode, "14" }, {"Body", "COBAS_INTEGRA" }, { "BlockCode", blockcode } } };
        }

        #endregion
        #region Overriden Methods

        /// <summary>
        /// With the defaults, "14", "COBAS_INTEGRA" padded to 16 and "10" give "14 COBAS_INTEGRA
        /// 10", which is 22 characters before the newline.
        /// </summary>
        protected override void SerializeDerived(PacketBuffer pb_) {
            string f = string.Join(" ",
                Fields.ParamString(LineCode),
                Fields.ParamString("Body").PadRight(bodyLen, ' '),
                Fields.ParamString("BlockCode").PadLeft(blockCodeLen, ' ')
                );
            pb_.WriteString(f);
            pb_.Write('\n');
        }

        /// <summary>
        /// Reads Body and then BlockCode, in the order SerializeDerived writes them. Only the final
        /// field passes true to ReadField.
        /// </summary>
        protected override bool DeserializeDerived(string lineCode_, PacketBuffer pb_) {
            SetLineCode(pb_, lineCode_);

            ReadField(pb_, "Body", bodyLen);
            ReadField(pb_, "BlockCode", blockCodeLen, true);

            return true;
        }

        #endregion
    }

    /// <summary>
    /// Has no factory method. Callers fill Fields with LineCode and the Rack, Tube, Type, Barcode
    /// and SampleType keys before serializing.
    /// </summary>
    public class Tube_Information : BlockInfoBase {
        private const int RackLen = 3;
        private const int TubeLen = 2;
        private const int TypeLen = 1;
        private const int BarcodeLen = 15;
        private const int SampleTypeLen = 3;
        public const string Rack = nameof(Rack);
        public const string Tube = nameof(Tube);
        /// <summary>
        /// The dictionary key is "Type", not the constant's name, so lookups must go through
        /// TubeType rather than the literal "TubeType".
        /// </summary>
        public const string TubeType = "Type";
        public const string Barcode = nameof(Barcode);
        public const string SampleType = nameof(SampleType);

        #region Overriden Methods

        protected override void SerializeDerived(PacketBuffer pb_) {
            // Rack and Tube are right-aligned and Barcode is left-aligned to 15. TubeType and
            // SampleType are written unpadded, so their values must already be 1 and 3 characters
            // wide to line up with what DeserializeDerived reads.
            string f = string.Join(" ", Fields.ParamString(LineCode),
                Fields.ParamString(Rack).PadLeft(RackLen, ' '),
                Fields.ParamString(Tube).PadLeft(TubeLen, ' '),
                Fields.ParamString(TubeType),
                Fields.ParamString(Barcode).PadRight(BarcodeLen, ' '),
                Fields.ParamString(SampleType));

            pb_.WriteString(f);
            pb_.Write('\n');
        }

        /// <summary>
        /// Five reads mirror the five written fields, with Barcode taking its full 15 columns
        /// including trailing padding.
        /// </summary>
        protected override bool DeserializeDerived(string lineCode_, PacketBuffer pb_) {
            SetLineCode(pb_, lineCode_);

            ReadField(pb_, Rack, RackLen);
            ReadField(pb_, Tube, TubeLen);
            ReadField(pb_, TubeType, TypeLen);
            ReadField(pb_, Barcode, BarcodeLen);
            ReadField(pb_, SampleType, SampleTypeLen, true);

            return true;
        }

        #endregion
    }

    public class Test_ID : BlockInfoBase {
        private const int TestNoLen = 3;
        public const string TestNo = nameof(TestNo);

        #region Class Method

        /// <summary>
        /// Sets TestNo to "1", which right alignment to three columns writes as "55   1".
        /// </summary>
        public static Test_ID Create() {
            return new Test_ID { Fields = new xParamDictionary {
                { LineCode, "55" },
                { TestNo, "1" } } };
        }

        #endregion

        #region Overriden Methods

        protected override void SerializeDerived(PacketBuffer pb_) {
            string f = string.Join(" ",
                Fields.ParamString(LineCode),
                Fields.ParamString(TestNo).PadLeft(TestNoLen, ' '));
            pb_.WriteString(f);
            pb_.Write('\n');
        }

        protected override bool DeserializeDerived(string lineCode_, PacketBuffer pb_) {
            SetLineCode(pb_, lineCode_);

            ReadField(pb_, TestNo, TestNoLen, true);

            return true;
        }

        #endregion
    }

    public class Service_Request : BlockInfoBase {
        #region Class Method

        /// <summary>
        /// With the defaults the line is "40 1". The value is not padded and the reader takes one
        /// character, so only single-character values match the read width.
        /// </summary>
        public static Service_Request Create() {
            return new Service_Request {
                Fields = new xParamDictionary {
                { LineCode, "40" },
                { "ServiceRequest", "1" } } };
        }

        #endregion

        #region Overriden Methods

        protected override void SerializeDerived(PacketBuffer pb_) {
            string f = string.Join(" ",
                Fields.ParamString(LineCode),
                Fields.ParamString("ServiceRequest"));
            pb_.WriteString(f);
            pb_.Write('\n');
        }

        protected override bool DeserializeDerived(string lineCode_, PacketBuffer pb_) {
            SetLineCode(pb_, lineCode_);

            ReadField(pb_, "ServiceRequest", 1, true);

            return true;
        }

        #endregion
    }

    public class Patient_ID : BlockInfoBase {
        private const int PatientIdLen = 15;

        #region Class Method

        /// <summary>
        /// The lower-case create defaults PatientId to empty. PadRight turns that into 15 spaces,
        /// giving "50 " followed by 15 spaces.
        /// </summary>
        public static Patient_ID create(string patientid_ = "") {
            return new Patient_ID {
                Fields = new xParamDictionary {
                { LineCode, "50" },
                { "PatientId", patientid_ } } };
        }

        #endregion
        #region Overriden Methods

        protected override void SerializeDerived(PacketBuffer pb_) {
            string f = string.Join(" ",
                Fields.ParamString(LineCode),
                Fields.ParamString("PatientId").PadRight(PatientIdLen));
            pb_.WriteString(f);
            pb_.Write('\n');
        }

        protected override bool DeserializeDerived(string lineCode_, PacketBuffer pb_) {
            SetLineCode(pb_, lineCode_);

            ReadField(pb_, "PatientId", PatientIdLen, true);

            return true;
        }

        #endregion
    }

    public class Order_ID : BlockInfoBase {
        #region Private Data Member

        /// <summary>
        /// Chooses the serialized layout. The field initializer makes it true for instances built
        /// without Create.
        /// </summary>
        private bool fsampletype = true;
        private const int Ordernumberlen = 15;
        private const int Orderdatelen = 10;
        private const int Sampletypelen = 3;
        public const string OrderNumber = nameof(OrderNumber);
        public const string OrderDate = nameof(OrderDate);
        public const string SampleType = nameof(SampleType);

        #endregion Private Data Member

        #region Class Method

        /// <summary>
        /// The date is always created as "00/00/00", which is eight characters; it is written
        /// padded to Orderdatelen (10), the width the reader takes for it.
        /// </summary>
        public static Order_ID Create(bool fsampletype_ = true, string orderNumber_ = "", string sampleType_ = "") {
            return new Order_ID {
                fsampletype = fsampletype_,
                Fields = new xParamDictionary {
                    { LineCode, "53" },
                    { OrderNumber, orderNumber_ },
                    { OrderDate, "00/00/00" },
                    { SampleType, sampleType_ } } };
        }

        #endregion

        #region Overriden Methods

        /// <summary>
        /// For example, orderNumber "123" and sampleType "S1" give "53 123" plus 12 spaces, then "
        /// 00/00/00  " and "S1 ", 33 characters in all.
        /// </summary>
        protected override void SerializeDerived(PacketBuffer pb_) {

            string f = string.Empty;
            if(fsampletype) { // with 3 byte sampletype
                f = string.Join(" ",
                              Fields.ParamString(LineCode),
                              Fields.ParamString(OrderNumber).PadRight(Ordernumberlen),
                              Fields.ParamString(OrderDate).PadRight(Orderdatelen),
                              Fields.ParamString(SampleType).PadRight(Sampletypelen)
                          );
            }
            else { // w/o 3 byte sampletype
                // Without the sample type, the line code, padded order number and date are joined
                // by '_'. The date is not padded here, so the line is 27 characters when the order
                // number fits its 15 columns.
                f = string.Join("_",
                               Fields.ParamString(LineCode),
                               Fields.ParamString(OrderNumber).PadRight(Ordernumberlen),
                               Fields.ParamString(OrderDate)
                           );
            }  
            pb_.WriteString(f);
            pb_.Write('\n');
        }

        /// <summary>
        /// Reads OrderNumber, OrderDate and SampleType whatever fsampletype was for the writer,
        /// because the flag is not consulted on input.
        /// </summary>
        protected override bool DeserializeDerived(string lineCode_, PacketBuffer pb_) {
            SetLineCode(pb_, lineCode_);

            ReadField(pb_, OrderNumber, Ordernumberlen);
            ReadField(pb_, OrderDate, Orderdatelen);
            ReadField(pb_, SampleType, Sampletypelen, true);

            return true;
        }

        #endregion
    }

    public class Order_Information : BlockInfoBase {
        /// <summary>
        /// Is false when the object is built without Create, which selects the underscore layout.
        /// </summary>
        private bool fUseLeaderText;
        private const int Racklen = 3;
        private const int Tubelen = 2;
        private const int Datelen = 10;
        private const int Textlen = 21;

        public const string Rack = nameof(Rack);
        public const string Tube = nameof(Tube);
        public const string Priority = nameof(Priority);
        public const string LeaderText1 = nameof(LeaderText1);
        public const string LeaderText2 = nameof(LeaderText2);

        #region Class Method

        /// <summary>
        /// Seeds Rack "000", Tube "00", Priority "A" and single-space leader texts, so every key
        /// SerializeDerived reads is present.
        /// </summary>
        public static Order_Information Create(bool fLeaderText) {
            return new Order_Information {
                fUseLeaderText = fLeaderText,
                Fields = new xParamDictionary {
                    { LineCode, "54" },
                    { Rack, "000" },
                    { Tube, "00" },
                    { Priority, "A" },
                    { LeaderText1, " " },
                    { LeaderText2, " " } } };
        }

        #endregion
        #region Overriden Methods

        protected override void SerializeDerived(PacketBuffer pb_) {

            string f = string.Empty;
            // With leader text the defaults give "54 000 00 A", then a space and 21 spaces, then
            // another space and 21 more spaces, since each one-space text is padded to Textlen.
            if(fUseLeaderText) {
                f = string.Join(" ",
                              Fields.ParamString(LineCode),
                              Fields.ParamString(Rack).PadLeft(Racklen),
                              Fields.ParamString(Tube).PadLeft(Tubelen),
                              Fields.ParamString(Priority),
                              Fields.ParamString(LeaderText1).PadRight(Textlen),
                              Fields.ParamString(LeaderText2).PadRight(Textlen)
                          );
            }
            else {
                // Without leader text, the line code, rack, tube and priority are joined by '_',
                // for example "54_000_00_A" with the defaults.
                f = string.Join("_",
                               Fields.ParamString(LineCode),
                               Fields.ParamString(Rack).PadLeft(Racklen),
                               Fields.ParamString(Tube).PadLeft(Tubelen),
                               Fields.ParamString(Priority)
                           );
            }
            pb_.WriteString(f);
            pb_.Write('\n');
        }

        /// <summary>
        /// Reads all five fields in write order. Priority is read as one character to match its
        /// unpadded single-letter value.
        /// </summary>
        protected override bool DeserializeDerived(string lineCode_, PacketBuffer pb_) {
            SetLineCode(pb_, lineCode_);

            ReadField(pb_, Rack, Racklen);
            ReadField(pb_, Tube, Tubelen);
            ReadField(pb_, Priority, 1);
            ReadField(pb_, LeaderText1, Textlen);
            ReadField(pb_, LeaderText2, Textlen, true);

            return true;
        }
        #endregion
    }

    /// <summary>
    /// Has no factory. Callers supply LineCode and ErrorCode, which is right-aligned in two
    /// columns, so "7" is written as " 7".
    /// </summary>
    public class Error_Code : BlockInfoBase {
        public const string ErrorCode = nameof(ErrorCode);
        private const int Errorlen = 2;
        #region Overriden Methods

        protected override void SerializeDerived(PacketBuffer pb_) {
            string f = string.Join(" ",
                Fields.ParamString(LineCode),
                Fields.ParamString(ErrorCode).PadLeft(Errorlen));
            pb_.WriteString(f);
            pb_.Write('\n');
        }

        protected override bool DeserializeDerived(string lineCode_, PacketBuffer pb_) {
            SetLineCode(pb_, lineCode_);

            ReadField(pb_, ErrorCode, Errorlen, true);

            return true;
        }

        #endregion
    }

    public class Result_TypeSelection : BlockInfoBase {

        private const int ResultSelectorlen = 2;
        #region Class Method

        /// <summary>
        /// Defaults to LineCode "10" and ResultSelector "01". "01" already fills its two columns,
        /// so the line is "10 01".
        /// </summary>
        public static Result_TypeSelection Create() {
            return new Result_TypeSelection { Fields = new xParamDictionary {
                { LineCode, "10" },
                { "ResultSelector", "01"} } };
        }

        #endregion
        #region Overriden Methods

        protected override void SerializeDerived(PacketBuffer pb_) {
            string f = string.Join(" ",
                Fields.ParamString(LineCode),
                Fields.ParamString("ResultSelector").PadLeft(ResultSelectorlen));
            pb_.WriteString(f);
            pb_.Write('\n');
        }

        protected override bool DeserializeDerived(string lineCode_, PacketBuffer pb_) {
            SetLineCode(pb_, lineCode_);

            ReadField(pb_, "ResultSelector", ResultSelectorlen, true);

            return true;
        }

        #endregion
    }

    /// <summary>
    /// Has no factory. Standard_Type is written unpadded and read as one character, while
    /// Standard_Rate is right-aligned to 13 columns on both sides.
    /// </summary>
    public class Result_Standard : BlockInfoBase {
        private const int Ratelen = 13;

        #region Overriden Methods

        protected override void SerializeDerived(PacketBuffer pb_) {
            string f = string.Join(" ",
                Fields.ParamString(LineCode),
                Fields.ParamString("Standard_Type"),
                Fields.ParamString("Standard_Rate").PadLeft(Ratelen));

            pb_.WriteString(f);
            pb_.Write('\n');
        }

        protected override bool DeserializeDerived(string lineCode_, PacketBuffer pb_) {
            SetLineCode(pb_, lineCode_);

            ReadField(pb_, "Standard_Type", 1);
            ReadField(pb_, "Standard_Rate", Ratelen, true);

            return true;
        }

        #endregion
    }

    /// <summary>
    /// Result is left-aligned, and every other value column is right-aligned.
    /// </summary>
    public class Result_Data : BlockInfoBase {
        public const string Result = nameof(Result);
        public const string Units = nameof(Units);
        public const string Flagx = nameof(Flagx);
        public const string Flags = nameof(Flags);
        public const string FlagCalc = nameof(FlagCalc);
        public const string FlagQc = nameof(FlagQc);
        public const string Range = nameof(Range);

        private const int Resultlen = 13;
        private const int Unitlen = 6;
        private const int Flagxlen = 3;
        private const int Flagslen = 3;
        private const int FlagCalclen = 3;
        private const int FlagQclen = 3;
        private const int RangeValuelen = 13;

        #region Overriden Methods

        /// <summary>
        /// When every value fits its width, the line is 53 characters: the 2-character line code
        /// plus seven fields of 13, 6, 3, 3, 3, 3 and 13 columns, each preceded by one space.
        /// </summary>
        protected override void SerializeDerived(PacketBuffer pb_) {
            string f = string.Join(" ",
                Fields.ParamString(LineCode),
                Fields.ParamString(Result).PadRight(Resultlen),
                Fields.ParamString(Units).PadLeft(Unitlen),
                Fields.ParamString(Flagx).PadLeft(Flagxlen),
                Fields.ParamString(Flags).PadLeft(Flagslen),
                Fields.ParamString(FlagCalc).PadLeft(FlagCalclen),
                Fields.ParamString(FlagQc).PadLeft(FlagQclen),
                Fields.ParamString(Range).PadLeft(RangeValuelen));

            pb_.WriteString(f);
            pb_.Write('\n');
        }

        /// <summary>
        /// Seven reads use the same order and widths as SerializeDerived. Changing any one width
        /// shifts every later column.
        /// </summary>
        protected override bool DeserializeDerived(string lineCode_, PacketBuffer pb_) {
            SetLineCode(pb_, lineCode_);

            ReadField(pb_, Result, Resultlen);
            ReadField(pb_, Units, Unitlen);
            ReadField(pb_, Flagx, Flagxlen);
            ReadField(pb_, Flags, Flagslen);
            ReadField(pb_, FlagCalc,FlagCalclen);
            ReadField(pb_, FlagQc, FlagQclen);
            ReadField(pb_, Range, RangeValuelen, true);

            return true;
        }

        #endregion
    }

    public class Result_Time : BlockInfoBase {
        /// <summary>
        /// The key is "Result_Time". Its value is right-aligned to eight columns, the same width
        /// ReadField takes.
        /// </summary>
        public const string ResultTime = "Result_Time";

        #region Overriden Methods

        protected override void SerializeDerived(PacketBuffer pb_) {
            string f = string.Join(" ",
                Fields.ParamString(LineCode),
                Fields.ParamString(ResultTime).PadLeft(8 ));
            pb_.WriteString(f);
            pb_.Write('\n');
        }

        protected override bool DeserializeDerived(string lineCode_, PacketBuffer pb_) {
            SetLineCode(pb_, lineCode_);

            ReadField(pb_, ResultTime, 8, true);

            return true;
        }

        #endregion
    }

    public class Control_ID : BlockInfoBase {
        /// <summary>
        /// The key "Control_ID" is written right-aligned to five columns and read back with the
        /// same width.
        /// </summary>
        public const string ControlID = "Control_ID";
        private const int ControlIdlen = 5;
        #region Overriden Methods

        protected override void SerializeDerived(PacketBuffer pb_) {
            string f = string.Join(" ",
                Fields.ParamString(LineCode),
                Fields.ParamString(ControlID).PadLeft(ControlIdlen));
            pb_.WriteString(f);
            pb_.Write('\n');
        }

        protected override bool DeserializeDerived(string lineCode_, PacketBuffer pb_) {
            SetLineCode(pb_, lineCode_);

            ReadField(pb_, ControlID, ControlIdlen, true);

            return true;
        }

        #endregion
    }
}
