using System;

namespace prineTia.Framework
{
    /// <summary>CE: the test of an order (OBR-4) or of a result (OBX-3).</summary>
    public class xHL7TestInfo : xHL7DataType
    {
        public xHL7TestInfo(xHL7Storage storage_) : base(storage_) { }

        public string c01_TestId { get => Get(1); set => Set(1, value); }
        public string c02_TestName { get => Get(2); set => Set(2, value); }
        public string c03_CodingSystem { get => Get(3); set => Set(3, value); }
        public string c04_AltId { get => Get(4); set => Set(4, value); }
    }

    /// <summary>CE: the units of a result (OBX-6).</summary>
    public class xHL7UnitsInfo : xHL7DataType
    {
        public xHL7UnitsInfo(xHL7Storage storage_) : base(storage_) { }

        public string c01_Identifier { get => Get(1); set => Set(1, value); }
        public string c02_Text { get => Get(2); set => Set(2, value); }
    }

    /// <summary>The producer of a result (OBX-15): the performing lab, its address, director and phone.</summary>
    public class xHL7ProducerInfo : xHL7DataType
    {
        public xHL7ProducerInfo(xHL7Storage storage_) : base(storage_) { }

        public string c01_ID { get => Get(1); set => Set(1, value); }
        public string c02_Name { get => Get(2); set => Set(2, value); }
        public string c03_Address { get => Get(3); set => Set(3, value); }
        public string c04_Addr1 { get => Get(4); set => Set(4, value); }
        public string c05_City { get => Get(5); set => Set(5, value); }
        public string c06_State { get => Get(6); set => Set(6, value); }
        public string c07_Zip { get => Get(7); set => Set(7, value); }
        public string c08_Director { get => Get(8); set => Set(8, value); }
        public string c09_Phone { get => Get(9); set => Set(9, value); }
    }

    /// <summary>DR: a range of time, each end a timestamp.</summary>
    public class xHL7DR : xHL7DataType
    {
        public xHL7DR(xHL7Storage storage_) : base(storage_) { }

        public DateTimeOffset c01_StartTimeStamp { get => m_storage.ParseTimestamp(Get(1)); set => Set(1, m_storage.FormatTimestamp(value)); }
        public DateTimeOffset c02_EndTimeStamp { get => m_storage.ParseTimestamp(Get(2)); set => Set(2, m_storage.FormatTimestamp(value)); }
    }
}
