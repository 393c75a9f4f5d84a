using System;

namespace prineTia.Framework
{
    /// <summary>CE of a test (OBR-4, OBX-3): code, name, coding system, then the alternate code.</summary>
    public class xHL7TestInfo : xHL7DataType
    {
        public xHL7TestInfo(xHL7Storage storage_) : base(storage_) { }

        public string c01_TestId { get => Get(1); set => Set(1, value); }
        public string c02_TestName { get => Get(2); set => Set(2, value); }
        public string c03_CodingSystem { get => Get(3); set => Set(3, value); }
        public string c04_AltId { get => Get(4); set => Set(4, value); }
    }

    /// <summary>CE of units (OBX-6).</summary>
    public class xHL7UnitsInfo : xHL7DataType
    {
        public xHL7UnitsInfo(xHL7Storage storage_) : base(storage_) { }

        public string c01_Identifier { get => Get(1); set => Set(1, value); }
        public string c02_Text { get => Get(2); set => Set(2, value); }
    }

    /// <summary>DR: a range of time, each end a timestamp.</summary>
    public class xHL7DR : xHL7DataType
    {
        public xHL7DR(xHL7Storage storage_) : base(storage_) { }

        public DateTimeOffset c01_StartTimeStamp { get => m_storage.ParseTimestamp(Get(1)); set => Set(1, m_storage.FormatTimestamp(value)); }
        public DateTimeOffset c02_EndTimeStamp { get => m_storage.ParseTimestamp(Get(2)); set => Set(2, m_storage.FormatTimestamp(value)); }
    }
}
