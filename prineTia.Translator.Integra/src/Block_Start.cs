/*
 * Framing and trailer lines of a block. Four classes each hold one control character, Sequence
 * holds a sequence value and Checksum a three-column value. None of them writes a line code.
 * SerializeDerived writes the stored string followed by '\n', and DeserializeDerived reads the
 * single field directly without calling SetLineCode.
 */
using prineTia.Framework;

namespace prineTia.Translator.Integra {
    public class Block_Start : BlockInfoBase {
        #region Class Method

        public static Block_Start Create() {
            // Fields holds only the BlockStart key. There is no LineCode entry because the line is
            // just the control character.
            return new Block_Start { Fields = new xParamDictionary { { "BlockStart", "\u0001" } } };
        }

        #endregion
        #region Overriden Methods

        protected override void SerializeDerived(PacketBuffer pb_) {

            pb_.WriteString(Fields.ParamString("BlockStart"));
            pb_.Write('\n');
        }

        protected override bool DeserializeDerived(string lineCode_, PacketBuffer pb_) {
            ReadField(pb_, "BlockStart", 1, true);    // This one character will be THE control code 0x01

            return true;
        }

        #endregion
    }

    public class Block_End : BlockInfoBase {
        #region Class Method

        public static Block_End Create() {
            // Like Block_Start, the dictionary has a single key and the written line is one
            // character plus '\n'.
            return new Block_End { Fields = new xParamDictionary { { "BlockEnd", "\u0004" } } };
        }

        #endregion
        #region Overriden Methods

        protected override void SerializeDerived(PacketBuffer pb_) {
            pb_.WriteString(Fields.ParamString("BlockEnd"));
            pb_.Write('\n');
        }

        protected override bool DeserializeDerived(string lineCode_, PacketBuffer pb_) {
            ReadField(pb_, "BlockEnd", 1, true);    // This one character will be THE control code 0x04

            return true;
        }

        #endregion
    }

    public class Lines_Start : BlockInfoBase {
        #region Class Method

        public static Lines_Start Create() {
            // The four control-character classes differ only in key and character. Their Create
            // methods each give fresh instances with their own dictionaries.
            return new Lines_Start { Fields = new xParamDictionary { { "LinesStart", "\u0002" } } };
        }

        #endregion
        #region Overriden Methods

        protected override void SerializeDerived(PacketBuffer pb_) {
            pb_.WriteString(Fields.ParamString("LinesStart"));
            pb_.Write('\n');
        }

        protected override bool DeserializeDerived(string lineCode_, PacketBuffer pb_) {
            ReadField(pb_, "LinesStart", 1, true);    // This one character will be THE control code 0x02

            return true;
        }

        #endregion
    }

    public class Lines_End : BlockInfoBase {
        #region Class Method

        public static Lines_End Create() {
            return new Lines_End { Fields = new xParamDictionary { { "LinesEnd", "\u0003" } } };
        }

        #endregion
        #region Overriden Methods

        protected override void SerializeDerived(PacketBuffer pb_) {
            pb_.WriteString(Fields.ParamString("LinesEnd"));
            pb_.Write('\n');
        }

        protected override bool DeserializeDerived(string lineCode_, PacketBuffer pb_) {
            ReadField(pb_, "LinesEnd", 1, true);    // This one character will be THE control code 0x03

            return true;
        }

        #endregion
    }

    public class Sequence : BlockInfoBase {
        #region Class Method

        /// <summary>
        /// Defaults to "0". The value is written unpadded while DeserializeDerived reads one
        /// character, so only single-character sequence values survive a round trip intact.
        /// </summary>
        public static Sequence Create(string sequence_ = "0") {
            return new Sequence { Fields = new xParamDictionary { { "Sequence", sequence_ } } };
        }

        #endregion
        #region Overriden Methods

        protected override void SerializeDerived(PacketBuffer pb_) {
            string f = Fields.ParamString("Sequence");
            pb_.WriteString(f);
            pb_.Write('\n');
        }

        protected override bool DeserializeDerived(string lineCode_, PacketBuffer pb_) {
            ReadField(pb_, "Sequence", 1, true);

            return true;
        }

        #endregion
    }

    public class Checksum : BlockInfoBase {
        private const int CheckSumLen = 3;

        #region Class Method

        /// <summary>
        /// Stores the given string as is, and nothing here computes it from the block's contents.
        /// The default "1" becomes "  1" after left padding to CheckSumLen.
        /// </summary>
        public static Checksum Create(string checkSum = "1") {
            return new Checksum { Fields = new xParamDictionary { { "Checksum", checkSum } } };
        }

        #endregion
        #region Overriden Methods

        protected override void SerializeDerived(PacketBuffer pb_) {
            string f = Fields.ParamString("Checksum").PadLeft(CheckSumLen);
            pb_.WriteString(f);
            pb_.Write('\n');
        }

        protected override bool DeserializeDerived(string lineCode_, PacketBuffer pb_) {
            // Reads the full three columns, so leading padding spaces are part of what ReadField
            // takes.
            ReadField(pb_, "Checksum", CheckSumLen, true);

            return true;
        }

        #endregion
    }
}
