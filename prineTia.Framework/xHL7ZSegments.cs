using System;

namespace prineTia.Framework
{
    /// <summary>NTE: a note; typed where it follows a result (OBX).</summary>
    public class xHL7Comment : xHL7SegmentBase
    {
        public xHL7Comment(xHL7Storage storage_) : base(storage_, "NTE") { }

        public string f03_CommentText { get => GetField(3); set => SetField(3, value); }
    }

    /// <summary>ZPS: a performing lab (mnemonic, name, address, phone, contact, director, CLIA number).</summary>
    public class xHL7ZPS : xHL7SegmentBase
    {
        public xHL7ZPS(xHL7Storage storage_) : base(storage_, "ZPS") { }

        public string f02_FacilityMnemonic { get => GetField(2); set => SetField(2, value); }
        public string f03_FacilityName { get => GetField(3); set => SetField(3, value); }
        public xHL7Address f04_FacilityAddress { get => GetType(4, s => new xHL7Address(s)); set => SetType(4, value); }
        public string f05_FacilityPhone { get => GetField(5); set => SetField(5, value); }
        public string f06_FacilityContact { get => GetField(6); set => SetField(6, value); }
        public xHL7PhysicianInfo f07_Director { get => GetType(7, s => new xHL7PhysicianInfo(s)); set => SetType(7, value); }
        public string f08_FacilityMneminic { get => GetField(8); set => SetField(8, value); }
        public string f09_CliaNumber { get => GetField(9); set => SetField(9, value); }
    }

    /// <summary>ZEF: a file embedded in a result (a PDF report), Base64 on the wire.</summary>
    public class xHL7ZEF : xHL7SegmentBase
    {
        public xHL7ZEF(xHL7Storage storage_) : base(storage_, "ZEF") { }

        public byte[] f02_EmbeddedFile
        {
            get => Convert.FromBase64String(GetField(2));
            set => SetField(2, Convert.ToBase64String(value ?? new byte[0]));
        }
    }
}
