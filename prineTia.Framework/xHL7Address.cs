/*
 * Gives named access to the components of an address field and a phone field. Each property reads
 * or writes one component through the base class's Get and Set, so reads are unescaped and writes
 * escaped.
 */
namespace prineTia.Framework
{
    /// <summary>XAD: a postal address.</summary>
    public class xHL7Address : xHL7DataType
    {
        public xHL7Address(xHL7Storage storage_) : base(storage_) { }

        public string c01_Address { get => Get(1); set => Set(1, value); }
        public string c02_Address2 { get => Get(2); set => Set(2, value); }
        public string c03_City { get => Get(3); set => Set(3, value); }
        public string c04_State { get => Get(4); set => Set(4, value); }
        public string c05_Zip { get => Get(5); set => Set(5, value); }
    }

    /// <summary>XTN: a telephone number.</summary>
    public class xHL7PhoneInfo : xHL7DataType
    {
        public xHL7PhoneInfo(xHL7Storage storage_) : base(storage_) { }

        public string c01_PhoneNumber { get => Get(1); set => Set(1, value); }
    }
}
