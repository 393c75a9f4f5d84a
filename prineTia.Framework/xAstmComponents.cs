/*
 * Defines ASTM component types, each holding the components of one composite field as strings on
 * top of xAstmComponentBase. The reference range overrides ToComponents and FromComponents to
 * split and rebuild its first component. The range id type also reports whether a query asks for
 * all records.
 */
using System.Collections.Generic;

namespace prineTia.Framework
{
    /// <summary>Universal test id: ^^^code (c04), with the name and type before it.</summary>
    public class xAstmTestInfo : xAstmComponentBase
    {
        public xAstmTestInfo(xAstmStorage storage_) : base(storage_) { }
        public string c01_TestId = string.Empty;
        public string c02_TestName = string.Empty;
        public string c03_TestIdType = string.Empty;
        public string c04_TestCode = string.Empty;
    }

    public class xAstmSpecimenInfo : xAstmComponentBase
    {
        public xAstmSpecimenInfo(xAstmStorage storage_) : base(storage_) { }
        public string c01_SpecimenType = string.Empty;
        public string c02_SpecimenSource = string.Empty;
    }

    public class xAstmPatientInfo : xAstmComponentBase
    {
        public xAstmPatientInfo(xAstmStorage storage_) : base(storage_) { }
        public string c01_LastName = string.Empty;
        public string c02_FirstName = string.Empty;
        public string c03_Initial = string.Empty;
        public string c04_Suffix = string.Empty;
    }

    public class xAstmPhysicianInfo : xAstmComponentBase
    {
        public xAstmPhysicianInfo(xAstmStorage storage_) : base(storage_) { }
        public string c01_ID = string.Empty;
        public string c02_LastName = string.Empty;
        public string c03_FirstName = string.Empty;
        public string c04_Initial = string.Empty;
        public string c05_Suffix = string.Empty;
        public string c06_Title = string.Empty;
    }

    public class xAstmReceiverIdInfo : xAstmComponentBase
    {
        public xAstmReceiverIdInfo(xAstmStorage storage_) : base(storage_) { }
        public string c01_c1 = string.Empty;
        public string c02_c2 = string.Empty;
        public string c03_c3 = string.Empty;
    }

    /// <summary>A query's range id: patient id^specimen id^...; fAll when it asks for ALL.</summary>
    public class xAstmRangeInfo : xAstmComponentBase
    {
        public xAstmRangeInfo(xAstmStorage storage_) : base(storage_) { }
        public string c01_PatientId = string.Empty;
        public string c02_SpecimenId = string.Empty;

        /// <summary>
        /// Each id is trimmed and upper-cased, so " all " in either the patient or the specimen id
        /// makes the query ask for all.
        /// </summary>
        public bool fAll => c01_PatientId.Trim().ToUpperInvariant() == "ALL" || c02_SpecimenId.Trim().ToUpperInvariant() == "ALL";
    }

    /// <summary>Reference range: "lo to hi" (or "lo-hi" as read) in the first component, a description in the second.</summary>
    public class xAstmRefRange : xAstmComponentBase
    {
        public xAstmRefRange(xAstmStorage storage_) : base(storage_) { }
        public string c01_Lo = string.Empty;
        public string c01_Hi = string.Empty;
        public string c02_Description = string.Empty;
        /// <summary>
        /// Remembers the separator FromComponents read, so a range read as "lo-hi" is written back
        /// the same way; new ranges use " to ".
        /// </summary>
        private string m_separator = " to ";

        internal override List<string> ToComponents()
        {
            // The separator is written only when Hi is set, so a single value such as "7.4" has no
            // trailing separator. The whole range is escaped as one component, and components
            // beyond the second come from ExtraComps.
            var comps = new List<string> { m_storage.Escape(c01_Lo + (c01_Hi.Length > 0 ? m_separator : string.Empty) + c01_Hi), m_storage.Escape(c02_Description) };
            comps.AddRange(ExtraComps.ConvertAll(m_storage.Escape));
            return comps;
        }

        internal override void FromComponents(List<string> comps_)
        {
            string range = m_storage.Unescape(comps_[0]);
            // " to " wins over a dash: "2 to 8" gives Lo "2" and Hi "8".
            int to = range.IndexOf(" to ");
            // The dash search starts at index 1 so a leading minus sign stays part of Lo: "-5-10"
            // finds the dash at 2, giving Lo "-5", Hi "10" and separator "-".
            int dash = range.IndexOf('-', 1);
            c01_Lo = to >= 0 ? range.Substring(0, to).Trim() : dash > 0 ? range.Substring(0, dash).Trim() : range.Trim();
            c01_Hi = to >= 0 ? range.Substring(to + 4).Trim() : dash > 0 ? range.Substring(dash + 1).Trim() : string.Empty;
            m_separator = to < 0 && dash > 0 ? "-" : " to ";
            c02_Description = comps_.Count > 1 ? m_storage.Unescape(comps_[1]) : string.Empty;
            // Components past the description are kept, unescaped, so ToComponents can write them
            // back.
            ExtraComps = comps_.Count > 2 ? comps_.GetRange(2, comps_.Count - 2).ConvertAll(m_storage.Unescape) : new List<string>();
        }
    }
}
