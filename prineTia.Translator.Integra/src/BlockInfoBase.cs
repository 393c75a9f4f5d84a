using System;
using System.Collections.Generic;
using System.Text;
using prineTia.Framework;

namespace prineTia.Translator.Integra {
    /// <summary>
    /// Base for every block on the analyzer link. Deserialize picks the concrete type from the line
    /// code and the current LineState, and each subclass parses its own fields.
    /// </summary>
    public abstract class BlockInfoBase {
        /// <summary>
        /// 不帶行碼(_n)時，要先確定當前處理的是哪個類型
        /// </summary>
        public enum eNoLineCodeLines {
            /// <summary>
            /// No pending line without a code, so the next block's line code is taken from the
            /// buffer.
            /// </summary>
            None,
            Sequence,
            Checksum
        }
        /// <summary>
        /// 當前不帶行碼(_n)的是哪個類型
        /// </summary>
        public static eNoLineCodeLines LineState = eNoLineCodeLines.None;

        /// <summary>
        /// 所有的類型(訊息名稱對應類別名稱)
        /// </summary>
        private static Dictionary<string, Type> blockTypes = new Dictionary<string, Type>() {
            { "_1", typeof(Block_Start) },                       // <ENQ> <LF> <1> <GS> <TYPE> <GS> <75> <GS> <PREVIOUS FRAME IDENT> <CR> <LF>
            { "_2", typeof(Lines_Start) },                       // <ENQ> <LF> <2> <GS> <TYPE> <GS> <nLines> <GS> <PREVIOUS FRAME IDENT> <CR> <LF>
            { "14", typeof(Block_Header) },                      // <ENQ> <14> <GS> <WORKPLACE > <GS> <SOFTWARE VERSION> <GS> <TYPE> <GS> <MANUAL> <GS> <DATE> <GS> <TIME> <CR> <ETX> <BCC> <CR> <LF>
            { "42", typeof(Tube_Information) },                  // <ENQ> <42> <GS> <BARCODE> <RS> <CASSETTE BARCODE> <RS> <POSITION> <RS> <CUP TYPE> <GS> <WORKLIST NAME IF ANY FLAG> <GS> <WORKLIST NAME> <GS> <PRIORITY> <GS> <STATUS> <GS> <SAMPST> <CR> <ETX> <BCC> <CR> <LF>
            { "55", typeof(Test_ID) },                           // <ENQ> <55> <GS> <BARCODE> <RS> <CASSETTE BARCODE> <RS> <POSITION> <RS> <CUP TYPE> <GS> <WORKLIST NAME IF ANY FLAG> <GS> <WORKLIST NAME> <GS> <SELECT BY REQUEST FLAG> <GS> <IO> <CR> <ETX> <BCC> <CR> <LF>
            { "_3", typeof(Lines_End) },                         // <ENQ> <LF> <3> <GS> <TYPE> <CR> <LF>
            { "_S", typeof(Sequence) },                          // <ENQ> <LF> <SEQ: 0−9> <GS> <A>
            { "_C", typeof(Checksum) },                          // <ENQ> <LF> <BCC>
            { "_4", typeof(Block_End) },                         // <ENQ> <LF> <4> <CR> <LF>
            { "40", typeof(Service_Request) },                   // <ENQ> <40> <GS> <BARCODE> <RS> <CASSETTE BARCODE> <RS> <POSITION> <RS> <CUP TYPE> <CR> <ETX> <BCC> <CR> <LF>
            { "50", typeof(Patient_ID) },                        // <ENQ> <50> <GS> <ID2> <GS> <NAME> <GS> <PATIENT NUMBER> <GS> <DRUG ID> <GS> <BED ID> <CR> <ETX> <BCC> <CR> <LF>
            { "53", typeof(Order_ID) },                          // <ENQ> <53> <GS> <BARCODE> <RS> <CASSETTE BARCODE> <RS> <POSITION> <RS> <CUP TYPE> <GS> <DATE> <GS> <TIME> <GS> <ANALYSIS SELECTION> <GS> <SAMPLE TYPE> <GS> <REPEAT> <GS> <REAGENT MANUAL>+<REAGENT ID>+<EXPIRY DATE>+<EXPIRY TIME>+<REMAINING TESTS> <RS> <VOL BLOOD(UL)> <RS> <COMMENT ID 1>+<KIND OF COMMENT CATEGORY 1>+<RESERVED>+<COMMENT 1>+<COMMENT ID 2>+<KIND OF COMMENT CATEGORY 2>+<RESERVED>+<COMMENT 2>+<COMMENT ID 3>+<KIND OF COMMENT CATEGORY 3>+<RESERVED>+<COMMENT3> <GS> <DILUTION FACTOR> <GS> <PARAMETER FLAG BITS> <GS> <PARAM1 CODE>+<PARAM1 FIELD SIZE>+<PARAM1 VALUE> <GS> <PARAM2 CODE>+<PARAM2 FIELD SIZE>+<PARAM2 VALUE> <GS> <PARAM3 CODE>+<PARAM3 FIELD SIZE>+<PARAM3 VALUE> <CR> <ETX> <BCC> <CR> <LF>
            { "54", typeof(Order_Information) },                 // <ENQ> <54> <GS> <Test Name> <GS> <CHANNEL NO.> <GS> <TEST DATE> <GS> <TEST TIME> <GS> <OPERATOR ID> <GS> <QC LOT NO> <GS> <TEST STATUS> <GS> <ANL. PARAM ERROR> <CR> <ETX> <BCC> <CR> <LF>
            { "96", typeof(Error_Code) },                        // <ENQ> <96> <GS> <IGID> <GS> <FLAGS> <CR> <ETX> <BCC> <CR> <LF>
            { "10", typeof(Result_TypeSelection) },              // <ENQ> <10> <RS> <DATE> <GS> <TIME> <GS> <RE-RUN CAUSE> <GS> <NOS of PARAM> <GS> <TEST NAME> <GS> <CHANNEL NO.> <GS> <OPERATOR ID> <GS> <PARAM INDEX> <GS> <PARAM SIZE> <PARAM VALUE>+<REF. RANGE TYPE> <CR> <ETX> <BCC> <CR> <LF>
            { "03", typeof(Result_Standard) },                   // <ENQ> <03> <RS> <DATE> <GS> <TIME> <GS> <CHANNEL NO.> <GS> <OPERATOR ID> <GS> <MFG. LOT NO> <GS> <INDEX NO> <GS> <SIZE> <VALUE> <CR> <ETX> <BCC> <CR> <LF>
            { "00", typeof(Result_Data) },                       // <ENQ> <00> <RS> <DATE> <GS> <TIME> <GS> <CUP BARCODE> <RS> <CASSETTE BARCODE> <RS> <POSITION> <RS> <CUP TYPE> <GS> <OPERATOR ID> <GS> <MFG. LOT NO> <GS> <ASSAY PARAM>+<VALUE> <RS>+{<ASSAY RESULTS>+<VALUE>+<UNIT>+<F FLAG>+<MEASURED VALUE>} <CR> <ETX> <BCC> <CR> <LF>
            { "01", typeof(Result_Time) },                       // <ENQ> <01> <RS> <DATE> <GS> <TIME> <GS> <CUP BARCODE> <RS> <CASSETTE BARCODE> <RS> <POSITION> <RS> <CUP TYPE> <GS> <OPERATOR ID> <GS> <MFG. LOT NO> <GS> <ASSAY PARAM>+<VALUE> <RS>+{<ASSAY RESULTS>+<VALUE>+<UNIT>+<F FLAG>} <CR> <ETX> <BCC> <CR> <LF>
            { "02", typeof(Control_ID) },                        // <ENQ> <02> <RS> <DATE> <GS> <TIME> <GS> <BARCODE> <RS> <CASSETTE BARCODE> <RS> <POSITION> <RS> <CUP TYPE> <GS> <CONTROL SERIES> <GS> <LOT NO> <GS> <INDEX NO>+<SIZE>+<VALUE> <CR> <ETX> <BCC> <CR> <LF>
            { "99", typeof(Error_Code) }                         // <ENQ> <99> <GS> <IGID> <GS> <TEST NAME> <GS> <FLAGS> <CR> <ETX> <BCC> <CR> <LF>
        };

        /// <summary>
        /// 建立對應類別
        /// </summary>
        public static BlockInfoBase Deserialize(PacketBuffer pb_) {
            // Stays empty if LineState holds a value outside the enum, and the lookup then fails
            // and returns null.
            string msgName = string.Empty;
            // Only peeks. For the single control codes the byte stays in the buffer, and the
            // subclass consumes it.
            char c = (char)pb_.PeekByte();

            if (LineState == eNoLineCodeLines.None) {
                switch (c) {
                    case (char)0x01: // "_1"
                        msgName = "_1";
                        break;
                    case (char)0x02: // "_2"
                        msgName = "_2";
                        break;
                    case (char)0x03: // "_3"
                        msgName = "_3";
                        // A "_3" block is always followed by a Sequence line and a Checksum line
                        // with no line code, so the state machine is armed here.
                        LineState = eNoLineCodeLines.Sequence;
                        break;
                    case (char)0x04: // "_4"
                        msgName = "_4";
                        break;
                    default:
                        // Line codes are two characters. With one byte or fewer left, one is read,
                        // so a short buffer gives a one-character name that the table does not
                        // hold.
                        int len = pb_.Length > 2 ? 2 : 1;
                        msgName = PacketEncoding.GetString(pb_.ReadBytes(len));
                        break;
                }
            } else if (LineState == eNoLineCodeLines.Sequence) {
                msgName = "_S";
                // Sequence and Checksum are taken in this fixed order, and the state is advanced
                // before parsing. If parsing fails, the state still moves on.
                LineState = eNoLineCodeLines.Checksum; // 一個_3後一定會有Sequence與Checksum的訊息
            } else if (LineState == eNoLineCodeLines.Checksum) {
                msgName = "_C";
                // Back to reading line codes once the Checksum line has been taken.
                LineState = eNoLineCodeLines.None;
            }

            Type result;
            // An unknown line code yields null. Bytes already read for the code are not put back.
            if (blockTypes.TryGetValue(msgName, out result)) {
                BlockInfoBase blockInfo = Activator.CreateInstance(result) as BlockInfoBase;

                // A subclass that returns false makes the whole call return null, even though the
                // buffer has been partly consumed.
                if (blockInfo.DeserializeDerived(msgName, pb_))
                    return blockInfo;
            }

            return null;
        }

        /// <summary>
        /// A missing field gives an empty string rather than an error.
        /// </summary>
        public string Get(string fieldName_) {
            return Fields.ParamString(fieldName_, "");
        }
        /// <summary>
        /// Only updates fields that already exist, so unknown names are ignored and the call can
        /// still be chained.
        /// </summary>
        public BlockInfoBase Set(string fieldName_, string fieldValue_) {
            if (Fields.ContainsKey(fieldName_))
                Fields[fieldName_] = fieldValue_;
            return this;
        }

        public xParamDictionary Fields = new xParamDictionary();

        public const string LineCode = "LineCode";      //行號

        protected BlockInfoBase() {
            
        }
        /// <summary>
        /// Consumes the GS separator that follows the line code.
        /// </summary>
        protected void SetLineCode(PacketBuffer pb_, string lineCode_) {
            Fields[LineCode] = lineCode_;
            pb_.ReadByte(); // 去GS
        }
        /// <summary>
		/// 依照欄位長度，填充固定長度的字串
		/// </summary>
        protected void WriteField(string fieldName_, int fieldLen_, string fieldValue_, bool alignRight_ = false) {
            // Pads only. A value longer than fieldLen_ is kept whole, so the field grows beyond
            // its fixed width. For example, with width 5, "AB" becomes "   AB" when right-aligned
            // and "AB   " otherwise.
            if (alignRight_)
                Fields[fieldName_] = fieldValue_.PadLeft(fieldLen_);
            else
                Fields[fieldName_] = fieldValue_.PadRight(fieldLen_);
        }
        /// <summary>
        /// 依照欄位長度，讀取固定長度的字串
        /// </summary>
        protected void ReadField(PacketBuffer pb_, string fieldName_, int fieldLen_, bool fLast_ = false) {
            // Reads exactly fieldLen_ bytes regardless of content, so the widths must match the
            // block layout or every later field shifts.
            Fields[fieldName_] = PacketEncoding.GetString(pb_.ReadBytes(fieldLen_));

            // The last field of a line has no trailing GS, so pass fLast_ to avoid eating the next
            // byte.
            if (fLast_ == false) pb_.ReadByte();     // 去GS
        }

        protected abstract void SerializeDerived(PacketBuffer pb_);
        protected abstract bool DeserializeDerived(string lineCode_, PacketBuffer pb_);

        public void Serialize(PacketBuffer pb_) {
            SerializeDerived(pb_);
        }
    }
}
