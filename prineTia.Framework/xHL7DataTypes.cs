/*
 * Holds HL7 composite fields as lists of escaped components. Parse splits raw field text, typed
 * subclasses read and write single components by position through Get and Set, and Serialize joins
 * them back. Only the first repetition is broken into components; the rest of the field is kept
 * unchanged. A null storage is replaced by a fresh xHL7Storage, whose delimiters are then used.
 */
using System;
using System.Collections.Generic;

namespace prineTia.Framework
{
    /// <summary>
    /// A composite field: its components (from 1) read and written unescaped. It holds the first
    /// repetition of the field; further repetitions are kept as they came and written after it.
    /// </summary>
    public abstract class xHL7DataType
    {
        protected xHL7Storage m_storage;
        /// <summary>
        /// Stored escaped, one entry per component of the first repetition; index 0 is component 1.
        /// </summary>
        private readonly List<string> m_comps = new List<string>();
        /// <summary>
        /// Everything from the first repeat delimiter on, delimiter included, or empty when the
        /// field does not repeat.
        /// </summary>
        private string m_moreRepeats = string.Empty;

        protected xHL7DataType(xHL7Storage storage_)
        {
            m_storage = storage_ ?? new xHL7Storage();
        }

        internal void Parse(string raw_)
        {
            m_comps.Clear();
            raw_ = raw_ ?? string.Empty;
            // With ~ and ^ as delimiters, "A^B~C^D" keeps components A and B and holds "~C^D" to
            // append on Serialize.
            int rep = raw_.IndexOf(m_storage.RepeatDelimiter);
            m_moreRepeats = rep < 0 ? string.Empty : raw_.Substring(rep);
            string first = rep < 0 ? raw_ : raw_.Substring(0, rep);
            // An empty first repetition leaves no components, rather than the single empty one
            // Split would give, so it serializes back as empty.
            if (first.Length > 0)
                m_comps.AddRange(first.Split(m_storage.ComponentDelimiter));
        }

        internal string Serialize() => string.Join(m_storage.ComponentDelimiter.ToString(), m_comps) + m_moreRepeats;

        /// <summary>
        /// Components are numbered from 1; any number past the stored count reads as empty rather
        /// than throwing.
        /// </summary>
        protected string Get(int component_) => component_ <= m_comps.Count ? m_storage.Unescape(m_comps[component_ - 1]) : string.Empty;

        protected void Set(int component_, string value_)
        {
            // Pads with empty components up to the one being set: Set(4, "x") on an empty field
            // serializes as "^^^x".
            while (m_comps.Count < component_)
                m_comps.Add(string.Empty);
            m_comps[component_ - 1] = m_storage.Escape(value_);
        }

        public override string ToString() => Serialize();

        /// <summary>
        /// A null field converts to a null string.
        /// </summary>
        public static implicit operator string(xHL7DataType value_) => value_?.Serialize();
    }

    /// <summary>HD: an application or facility.</summary>
    public class xHL7DH : xHL7DataType
    {
        public xHL7DH(xHL7Storage storage_) : base(storage_) { }

        public string NameSpaceID { get => Get(1); set => Set(1, value); }
        public string UniversalID { get => Get(2); set => Set(2, value); }
        public string UniversalIDType { get => Get(3); set => Set(3, value); }

        /// <summary>A facility or application named by its namespace id alone (the parts assign plain text).</summary>
        public static implicit operator xHL7DH(string value_)
        {
            // Built on a fresh storage, so the text is split with that storage's delimiters: with
            // ^ as component delimiter, "LAB^X" gives NameSpaceID "LAB" and UniversalID "X".
            var dh = new xHL7DH(null);
            dh.Parse(value_);
            return dh;
        }

        /// <summary>The namespace id, trimmed.</summary>
        public string Trim() => NameSpaceID.Trim();
    }

    /// <summary>XPN: a person's name.</summary>
    public class xHL7PatientInfo : xHL7DataType
    {
        public xHL7PatientInfo(xHL7Storage storage_) : base(storage_) { }

        public string c01_LastName { get => Get(1); set => Set(1, value); }
        public string c02_FirstName { get => Get(2); set => Set(2, value); }
        public string c03_Initial { get => Get(3); set => Set(3, value); }
        public string c04_Suffix { get => Get(4); set => Set(4, value); }
    }

    /// <summary>CWE/CE: a coded element.</summary>
    public class xHL7CWE : xHL7DataType
    {
        public xHL7CWE(xHL7Storage storage_) : base(storage_) { }

        /// <summary>
        /// c01_ID and c01_Code both address component 1, and c02_Name and c02_Text both address
        /// component 2, so setting one changes the other.
        /// </summary>
        public string c01_ID { get => Get(1); set => Set(1, value); }
        public string c02_Name { get => Get(2); set => Set(2, value); }
        public string c02_Text { get => Get(2); set => Set(2, value); }
        public string c03_CodingSystem { get => Get(3); set => Set(3, value); }
        public string c01_Code { get => Get(1); set => Set(1, value); }
    }

    /// <summary>PL: a location.</summary>
    public class xHL7LocationInfo : xHL7DataType
    {
        public xHL7LocationInfo(xHL7Storage storage_) : base(storage_) { }

        public string c01_PointOfCare { get => Get(1); set => Set(1, value); }
        public string c02_Room { get => Get(2); set => Set(2, value); }
        public string c04_FacilityName { get => Get(4); set => Set(4, value); }
        public string c09_LocationsDescription { get => Get(9); set => Set(9, value); }
    }

    /// <summary>XCN: a physician or other person with an id.</summary>
    public class xHL7PhysicianInfo : xHL7DataType
    {
        public xHL7PhysicianInfo(xHL7Storage storage_) : base(storage_) { }

        public string c01_ID { get => Get(1); set => Set(1, value); }
        public string c02_LastName { get => Get(2); set => Set(2, value); }
        public string c03_FirstName { get => Get(3); set => Set(3, value); }

        /// <summary>
        /// Component 4 has no property; setting c05_Suffix on a shorter field pads it with an empty
        /// component 4.
        /// </summary>
        public string c05_Suffix { get => Get(5); set => Set(5, value); }
        public string c07_Degree { get => Get(7); set => Set(7, value); }
        public string c08_SourceTable { get => Get(8); set => Set(8, value); }
        public string c13_IdentifierTypeCode { get => Get(13); set => Set(13, value); }
        public string c06_prefix { get => Get(6); set => Set(6, value); }
    }

    /// <summary>A medication of a list (MXO-2): its name and when it was last taken.</summary>
    public class xHL7MedicationInfo : xHL7DataType
    {
        public xHL7MedicationInfo(xHL7Storage storage_) : base(storage_) { }

        /// <summary>
        /// Component 1 has no property here; setting either property pads it as empty.
        /// </summary>
        public string c02_MedicationName { get => Get(2); set => Set(2, value); }
        public string c03_LastTaken { get => Get(3); set => Set(3, value); }
    }
}
