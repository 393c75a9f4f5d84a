/*
 * Converts ASTM E1394 message text to a tree of header, query, patient, order, result, comment and
 * terminator objects and back, using reflection instead of per-type code. xAstmLayout finds each
 * record's or component's members by the field and component numbers in their names. Records and
 * components turn those members into text, and back, through the xAstmStorage they hold, whose
 * delimiters, escaping and date format apply to every value. The storage's Serialize walks the
 * tree in message order, and Deserialize first takes the delimiters from the header line, then
 * builds the tree record by record. Records, components and whole storages are copied by writing
 * them as text and reading it back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace prineTia.Framework
{
    /// <summary>Repeats of one component type within a field.</summary>
    public class xAstmSerializableList<T> : List<T> where T : xAstmComponentBase
    {
        public xAstmSerializableList() { }
        public xAstmSerializableList(IEnumerable<T> items_) : base(items_) { }
    }

    /// <summary>
    /// The fields and components of records and components are members named by their position:
    /// fNN_Name is field NN of a record, fNNcM_Name component M of field NN, cNN_Name component NN
    /// of a component type. A string member holds text, a DateTime a timestamp (DateTime.MinValue
    /// for none), a List of strings the components of one field, a component type the components
    /// of one field, and an xAstmSerializableList its repeats.
    /// </summary>
    internal static class xAstmLayout
    {
        /// <summary>
        /// Takes the field (or component) number and an optional component number from a member's
        /// name: "f09c2_Name" gives (9, 2), "c03_Code" gives (3, 0), and "f10a_X" gives (10, 0)
        /// because one lowercase letter may follow the number. Members that do not match are not
        /// part of the layout.
        /// </summary>
        private static readonly Regex s_name = new Regex(@"^[fc](\d+)(?:c(\d+))?[a-z]?_", RegexOptions.Compiled);
        private static readonly Dictionary<Type, List<Tuple<int, int, MemberInfo>>> s_cache = new Dictionary<Type, List<Tuple<int, int, MemberInfo>>>();

        /// <summary>The positioned members of a type: (field or component number, component number or 0, member).</summary>
        public static List<Tuple<int, int, MemberInfo>> Members(Type type_)
        {
            // The cache is static and shared by every storage, so the lock serializes lookups and
            // the one-time build of each type's list.
            lock (s_cache)
            {
                if (s_cache.TryGetValue(type_, out var list))
                    return list;
                list = new List<Tuple<int, int, MemberInfo>>();
                foreach (var m in type_.GetMembers(BindingFlags.Public | BindingFlags.Instance))
                {
                    // Only public instance fields and properties can hold values; methods and
                    // other members are passed over.
                    if (!(m is FieldInfo) && !(m is PropertyInfo))
                        continue;
                    var match = s_name.Match(m.Name);
                    if (match.Success)
                        list.Add(Tuple.Create(int.Parse(match.Groups[1].Value), match.Groups[2].Success ? int.Parse(match.Groups[2].Value) : 0, m));
                }
                // Sorted by field, then by component, so the serializers can pad fields and
                // components in ascending order.
                list.Sort((a, b) => a.Item1 != b.Item1 ? a.Item1.CompareTo(b.Item1) : a.Item2.CompareTo(b.Item2));
                s_cache[type_] = list;
                return list;
            }
        }

        /// <summary>
        /// Members only returns fields and properties, so anything that is not a FieldInfo is a
        /// PropertyInfo.
        /// </summary>
        public static Type TypeOf(MemberInfo m_) => m_ is FieldInfo f ? f.FieldType : ((PropertyInfo)m_).PropertyType;
        public static object Get(MemberInfo m_, object o_) => m_ is FieldInfo f ? f.GetValue(o_) : ((PropertyInfo)m_).GetValue(o_);

        /// <summary>
        /// A read-only property is left unchanged rather than raising an error.
        /// </summary>
        public static void Set(MemberInfo m_, object o_, object v_)
        {
            if (m_ is FieldInfo f)
                f.SetValue(o_, v_);
            else if (((PropertyInfo)m_).CanWrite)
                ((PropertyInfo)m_).SetValue(o_, v_);
        }
    }

    /// <summary>A field made of components (cNN_ members, then ExtraComps for the rest).</summary>
    public abstract class xAstmComponentBase
    {
        /// <summary>
        /// The storage whose delimiters and formats this component's values are written and read
        /// with.
        /// </summary>
        protected xAstmStorage m_storage;

        protected xAstmComponentBase(xAstmStorage storage_)
        {
            m_storage = storage_;
        }

        /// <summary>The components after the last named one.</summary>
        public List<string> ExtraComps { get; set; } = new List<string>();

        /// <summary>When true, empty components at the end of the field are left out.</summary>
        public bool TrimBlankFields { get; set; } = true;

        /// <summary>
        /// Pads with empty strings so that member cNN lands at index NN-1: with c01 = "a" and c04 =
        /// "d" the list is ["a", "", "", "d"]. The extras follow the highest numbered member,
        /// escaped like the named values.
        /// </summary>
        internal virtual List<string> ToComponents()
        {
            var comps = new List<string>();
            foreach (var m in xAstmLayout.Members(GetType()))
            {
                while (comps.Count < m.Item1 - 1)
                    comps.Add(string.Empty);
                comps.Add(m_storage.FormatValue(xAstmLayout.Get(m.Item3, this)));
            }
            comps.AddRange(ExtraComps.Select(m_storage.Escape));
            return comps;
        }

        /// <summary>
        /// A member whose component is missing gets the parse of an empty string. Because the
        /// members are sorted, last ends as the highest number, so with c01 and c04 and six
        /// components, components 5 and 6 become ExtraComps; a type with no named members keeps
        /// everything as extras.
        /// </summary>
        internal virtual void FromComponents(List<string> comps_)
        {
            int last = 0;
            foreach (var m in xAstmLayout.Members(GetType()))
            {
                last = m.Item1;
                xAstmLayout.Set(m.Item3, this, m_storage.ParseValue(xAstmLayout.TypeOf(m.Item3), m.Item1 <= comps_.Count ? comps_[m.Item1 - 1] : string.Empty));
            }
            ExtraComps = comps_.Skip(last).Select(m_storage.Unescape).ToList();
        }

        /// <summary>
        /// Formats with this component's storage and parses into a new instance built for storage_,
        /// so the copy shares no lists with the original.
        /// </summary>
        internal xAstmComponentBase CloneTo(xAstmStorage storage_)
        {
            var c = (xAstmComponentBase)Activator.CreateInstance(GetType(), storage_);
            c.FromComponents(ToComponents().Select(s => s).ToList());
            // Replaces the extras that came back through escaping and unescaping with a direct
            // copy of the original list.
            c.ExtraComps = new List<string>(ExtraComps);
            return c;
        }
    }

    /// <summary>One record (line) of an ASTM message.</summary>
    public abstract class xAstmRecordBase
    {
        protected xAstmStorage m_storage;

        protected xAstmRecordBase(xAstmStorage storage_)
        {
            m_storage = storage_;
        }

        public xAstmStorage Storage => m_storage;

        /// <summary>The record type letter (field 1).</summary>
        public abstract string RecordTypeId { get; }

        /// <summary>When true, empty fields at the end of the record are left out.</summary>
        public bool TrimBlankFields { get; set; } = true;

        /// <summary>
        /// The C records that follow this record in the message.
        /// </summary>
        public List<xAstmComment> Comments { get; set; } = new List<xAstmComment>();

        /// <summary>Appends this one record as ASTM text to pb_ and returns pb_.</summary>
        public PacketBuffer Serialize(PacketBuffer pb_)
        {
            // Writes only this record; its comments are written by the storage's Serialize, not
            // here.
            pb_.WriteString(SerializeRecord(1) + m_storage.RecordDelimiter);
            return pb_;
        }

        /// <summary>A timestamp format of one field, when it is not the storage's.</summary>
        internal virtual string FormatOf(int field_) => null;

        /// <summary>True for a text field written as it is, delimiters and all.</summary>
        internal virtual bool IsRaw(int field_) => false;

        /// <summary>
        /// Index 0 holds the type letter, so the member for field N is written at index N-1 after
        /// padding with empty fields.
        /// </summary>
        internal virtual string SerializeRecord(int sequenceNr_)
        {
            var fields = new List<string> { RecordTypeId };
            int maxField = 1;
            foreach (var m in xAstmLayout.Members(GetType()))
            {
                maxField = Math.Max(maxField, m.Item1);
                while (fields.Count < m.Item1)
                    fields.Add(string.Empty);
                object v = xAstmLayout.Get(m.Item3, this);
                // A stored positive sequence number is kept; otherwise the caller's count is
                // written, so with 0 stored and sequenceNr_ 3 the field reads "3".
                if (m.Item1 == 2 && m.Item3.Name == "f02_SequenceNr")
                    v = (v is int n && n > 0) ? n : sequenceNr_;
                // Raw fields go out unescaped. A DateTime with its own format uses it
                // (DateTime.MinValue gives an empty field); every other value goes through
                // FormatField.
                string text = IsRaw(m.Item1) ? (string)v : v is DateTime d && FormatOf(m.Item1) != null
                    ? (d == DateTime.MinValue ? string.Empty : d.ToString(FormatOf(m.Item1), CultureInfo.InvariantCulture))
                    : m_storage.FormatField(v);
                // Merges the value into the field text already built from lower numbered members:
                // field 5 holding "A^B" plus f05c4 = "X" gives "A^B^^X", with trailing empty
                // components trimmed.
                if (m.Item2 > 0)
                {
                    // fNNcM_: component M of field NN
                    var comps = fields[m.Item1 - 1].Length == 0 ? new List<string>() : fields[m.Item1 - 1].Split(m_storage.ComponentDelimiter).ToList();
                    while (comps.Count < m.Item2)
                        comps.Add(string.Empty);
                    comps[m.Item2 - 1] = text;
                    text = string.Join(m_storage.ComponentDelimiter.ToString(), comps).TrimEnd(m_storage.ComponentDelimiter);
                }
                fields[m.Item1 - 1] = text;
            }
            while (!TrimBlankFields && fields.Count < maxField)
                fields.Add(string.Empty);
            // Drops trailing empty fields but never the type letter, so "P|1|||" is written as
            // "P|1".
            if (TrimBlankFields)
                while (fields.Count > 1 && fields[fields.Count - 1].Length == 0)
                    fields.RemoveAt(fields.Count - 1);
            return string.Join(m_storage.FieldDelimiter.ToString(), fields);
        }

        /// <summary>
        /// fields_[0] is the type letter, so field N is read from index N-1; a field or component
        /// past the end reads as empty text.
        /// </summary>
        internal virtual void DeserializeRecord(string[] fields_)
        {
            foreach (var m in xAstmLayout.Members(GetType()))
            {
                string text = m.Item1 <= fields_.Length ? fields_[m.Item1 - 1] : string.Empty;
                if (m.Item2 > 0)
                {
                    var comps = text.Split(m_storage.ComponentDelimiter);
                    text = m.Item2 <= comps.Length ? comps[m.Item2 - 1] : string.Empty;
                }
                // Raw fields keep their text as it is, delimiters included, so such members must
                // be strings.
                xAstmLayout.Set(m.Item3, this, IsRaw(m.Item1) ? text : m_storage.ParseField(xAstmLayout.TypeOf(m.Item3), text));
            }
        }

        /// <summary>A copy of the record for another storage; deep_ copies the records below it too.</summary>
        protected T CloneRecord<T>(xAstmStorage storage_, bool deep_) where T : xAstmRecordBase
        {
            var r = (T)Activator.CreateInstance(typeof(T), storage_);
            var fields = SerializeRecord(0).Split(m_storage.FieldDelimiter);
            var save = r.m_storage;
            // parse with this record's delimiters, then hand the copy its own storage
            r.m_storage = m_storage;
            r.DeserializeRecord(fields);
            r.m_storage = save;
            // The text round trip created the component values bound to this record's storage;
            // each one is recreated for storage_, one component at a time for repeat lists.
            foreach (var m in xAstmLayout.Members(typeof(T)))
            {
                object v = xAstmLayout.Get(m.Item3, r);
                if (v is xAstmComponentBase c)
                    xAstmLayout.Set(m.Item3, r, c.CloneTo(storage_));
                else if (v is IList list && !(v is List<string>))
                {
                    // The copy has the same list type as the original; List<string> was excluded
                    // above, so every item here is a component.
                    var copy = (IList)Activator.CreateInstance(v.GetType());
                    foreach (xAstmComponentBase item in list)
                        copy.Add(item.CloneTo(storage_));
                    xAstmLayout.Set(m.Item3, r, copy);
                }
            }
            // Copies the sequence number straight from the source, because writing with sequence
            // number 0 would have replaced a zero or negative value.
            var seq = xAstmLayout.Members(typeof(T)).FirstOrDefault(m => m.Item3.Name == "f02_SequenceNr");
            if (seq != null)
                xAstmLayout.Set(seq.Item3, r, xAstmLayout.Get(seq.Item3, this));
            r.TrimBlankFields = TrimBlankFields;
            // Only with deep_ are the comments copied, each cloned for storage_.
            if (deep_)
                r.Comments.AddRange(Comments.Select(c => c.Clone(storage_)));
            return r;
        }
    }

    /// <summary>
    /// An ASTM E1394 message: a header with its patients, their orders and results, queries and
    /// comments, and the terminator. Serialize writes the records, each ended by RecordDelimiter,
    /// with the delimiters the header declares; Deserialize reads them back.
    /// </summary>
    public class xAstmStorage
    {
        /// <summary>
        /// Defaults for a message built here; Deserialize overwrites the first four from the header
        /// line it reads.
        /// </summary>
        public char FieldDelimiter = '|';
        public char RepeatDelimiter = '\\';
        public char ComponentDelimiter = '^';
        public char EscapeDelimiter = '&';
        /// <summary>
        /// Used only when writing; Deserialize splits records at either CR or LF.
        /// </summary>
        public char RecordDelimiter = '\r';
        public string DateTimeFormat = "yyyyMMddHHmmss";
        /// <summary>The format of the patients' dates, when it is not DateTimeFormat.</summary>
        public string DateTimeFormat_Patient;
        /// <summary>The text the message was read from, H through L (null for a message built here).</summary>
        internal string ReadText;

        public xAstmHeader Header { get; set; }
        public xAstmTerminator Terminator { get; set; }
        public List<string> ErrorList { get; set; } = new List<string>();

        public xAstmStorage()
        {
            Header = new xAstmHeader(this);
            Terminator = new xAstmTerminator(this);
        }

        #region values
        /// <summary>
        /// Replaces each delimiter character with a three-character sequence, so with the defaults
        /// "a|b" becomes "a&amp;F&amp;b". The escape character is tested first, so an existing
        /// '&amp;' becomes "&amp;E&amp;" rather than starting a sequence.
        /// </summary>
        public string Escape(string s_)
        {
            if (string.IsNullOrEmpty(s_))
                return string.Empty;
            var sb = new StringBuilder();
            foreach (char c in s_)
            {
                if (c == EscapeDelimiter) sb.Append(EscapeDelimiter).Append('E').Append(EscapeDelimiter);
                else if (c == FieldDelimiter) sb.Append(EscapeDelimiter).Append('F').Append(EscapeDelimiter);
                else if (c == ComponentDelimiter) sb.Append(EscapeDelimiter).Append('S').Append(EscapeDelimiter);
                else if (c == RepeatDelimiter) sb.Append(EscapeDelimiter).Append('R').Append(EscapeDelimiter);
                else sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Decodes only the four known sequences E, F, S and R; any other text between escape
        /// characters, such as "&amp;X&amp;", is kept literally. A null input comes back as an
        /// empty string.
        /// </summary>
        public string Unescape(string s_)
        {
            if (string.IsNullOrEmpty(s_) || s_.IndexOf(EscapeDelimiter) < 0)
                return s_ ?? string.Empty;
            var sb = new StringBuilder();
            for (int i = 0; i < s_.Length; i++)
            {
                if (s_[i] == EscapeDelimiter && i + 2 < s_.Length && s_[i + 2] == EscapeDelimiter)
                {
                    switch (s_[i + 1])
                    {
                        case 'E': sb.Append(EscapeDelimiter); i += 2; continue;
                        case 'F': sb.Append(FieldDelimiter); i += 2; continue;
                        case 'S': sb.Append(ComponentDelimiter); i += 2; continue;
                        case 'R': sb.Append(RepeatDelimiter); i += 2; continue;
                    }
                }
                sb.Append(s_[i]);
            }
            return sb.ToString();
        }

        internal string FormatValue(object v_)
        {
            switch (v_)
            {
                case null: return string.Empty;
                case string s: return Escape(s);
                // DateTime.MinValue stands for no timestamp and is written as an empty value.
                case DateTime d: return d == DateTime.MinValue ? string.Empty : d.ToString(DateTimeFormat, CultureInfo.InvariantCulture);
                default: return Escape(Convert.ToString(v_, CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Undoes FormatValue for strings, DateTimes and ints; any other type gives null.
        /// </summary>
        internal object ParseValue(Type type_, string text_)
        {
            if (type_ == typeof(string))
                return Unescape(text_);
            if (type_ == typeof(DateTime))
            {
                // Tries the storage's format, then the default and two shorter forms; text that
                // fits none, empty text included, gives DateTime.MinValue, the value FormatValue
                // writes as empty.
                if (DateTime.TryParseExact(text_, new[] { DateTimeFormat, "yyyyMMddHHmmss", "yyyyMMddHHmm", "yyyyMMdd" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                    return d;
                return DateTime.MinValue;
            }
            if (type_ == typeof(int))
                return int.TryParse(text_, out var n) ? n : 0;
            return null;
        }

        /// <summary>
        /// The case order matters: a List&lt;string&gt; is also an IList, so it has to be matched
        /// before the repeat case.
        /// </summary>
        internal string FormatField(object v_)
        {
            switch (v_)
            {
                case List<string> comps:
                    // an item may hold components of its own (parts set e.g. "xLab^P_1" as the sender id)
                    return string.Join(ComponentDelimiter.ToString(), comps.Select(c => string.Join(ComponentDelimiter.ToString(), (c ?? string.Empty).Split(ComponentDelimiter).Select(Escape))));
                case xAstmComponentBase c:
                    // With TrimBlankFields, trailing empty components are dropped.
                    return c.TrimBlankFields ? string.Join(ComponentDelimiter.ToString(), c.ToComponents()).TrimEnd(ComponentDelimiter) : string.Join(ComponentDelimiter.ToString(), c.ToComponents());
                case IList repeats:
                    // Each repeat is formatted as its own field, and the repeats are joined with
                    // RepeatDelimiter.
                    return string.Join(RepeatDelimiter.ToString(), repeats.Cast<object>().Select(FormatField));
                default:
                    return FormatValue(v_);
            }
        }

        /// <summary>
        /// Undoes FormatField; a List&lt;string&gt; field is split into components only, never into
        /// repeats.
        /// </summary>
        internal object ParseField(Type type_, string text_)
        {
            if (type_ == typeof(List<string>))
                return text_.Split(ComponentDelimiter).Select(Unescape).ToList();
            if (typeof(xAstmComponentBase).IsAssignableFrom(type_))
            {
                // Component types must have a constructor that takes an xAstmStorage, which binds
                // the new component to this storage.
                var c = (xAstmComponentBase)Activator.CreateInstance(type_, this);
                c.FromComponents(text_.Split(ComponentDelimiter).ToList());
                return c;
            }
            if (typeof(IList).IsAssignableFrom(type_))
            {
                var list = (IList)Activator.CreateInstance(type_);
                var itemType = type_.GetGenericArguments()[0];
                // An empty field gives an empty list rather than a single blank repeat.
                if (text_.Length > 0)
                    foreach (var rep in text_.Split(RepeatDelimiter))
                        list.Add(ParseField(itemType, rep));
                return list;
            }
            return ParseValue(type_, text_);
        }
        #endregion values

        /// <summary>Appends the message as ASTM text to pb_ and returns pb_.</summary>
        public PacketBuffer Serialize(PacketBuffer pb_)
        {
            // Add writes a record and then its comments, which are numbered from 1 under that
            // record.
            var sb = new StringBuilder();
            void Add(xAstmRecordBase r_, int seq_)
            {
                sb.Append(r_.SerializeRecord(seq_)).Append(RecordDelimiter);
                int c = 0;
                foreach (var comment in r_.Comments)
                    sb.Append(comment.SerializeRecord(++c)).Append(RecordDelimiter);
            }
            Add(Header, 1);
            // Sequence numbers count queries and patients separately, restart the orders for each
            // patient and the results for each order. Queries are always written before the
            // patients.
            int q = 0, p = 0;
            foreach (var query in Header.Queries)
                Add(query, ++q);
            foreach (var patient in Header.Patients)
            {
                Add(patient, ++p);
                int o = 0;
                foreach (var order in patient.Orders)
                {
                    Add(order, ++o);
                    int r = 0;
                    foreach (var result in order.Results)
                        Add(result, ++r);
                }
            }
            Add(Terminator, 1);
            pb_.WriteString(sb.ToString());
            return pb_;
        }

        /// <summary>
        /// Reads a message from the ASTM text in pb_: from the header record up to and including
        /// the terminator (or the end). Records of a type it does not know are passed over. Returns
        /// false when there is no header. With advanceBufferCursor_, what was read is removed from pb_.
        /// </summary>
        public bool Deserialize(PacketBuffer pb_, bool advanceBufferCursor_ = false, bool allowAutoEncoding = false)
        {
            // With allowAutoEncoding, bytes that decode as strict UTF-8 replace this text; if
            // decoding throws, the text read here is kept.
            string text = pb_.GetRangeCopyAsString(0, pb_.Length);
            if (allowAutoEncoding)
            {
                // text that is valid UTF-8 is read as UTF-8, other text byte for byte
                try { text = new UTF8Encoding(false, true).GetString(pb_.GetRangeCopy(0, pb_.Length)); }
                catch (DecoderFallbackException) { }
            }
            // Looks for an 'H' at the start of the text or right after a control character such as
            // CR, LF or STX, so an 'H' inside other text is passed over.
            int start = text.IndexOf('H');
            while (start > 0 && text[start - 1] != '\r' && text[start - 1] != '\n' && !char.IsControl(text[start - 1]))
                start = text.IndexOf('H', start + 1);
            // The header needs the 'H' plus four delimiter characters after it.
            if (start < 0 || start + 5 > text.Length)
                return false;
            // The four characters after 'H' declare the delimiters, so "H|\^&" sets '|', '\', '^'
            // and '&'. They must be set before any record is parsed, because every record parses
            // with them.
            FieldDelimiter = text[start + 1];
            RepeatDelimiter = text[start + 2];
            ComponentDelimiter = text[start + 3];
            EscapeDelimiter = text[start + 4];
            // Whatever the storage held before is discarded.
            Header = new xAstmHeader(this);
            Terminator = new xAstmTerminator(this);

            int pos = start;
            xAstmRecordBase last = null;
            xAstmPatient patient = null;
            xAstmOrder order = null;
            while (pos < text.Length)
            {
                // A CRLF pair yields an empty line, which is skipped below.
                int end = text.IndexOfAny(new[] { '\r', '\n' }, pos);
                string line = end < 0 ? text.Substring(pos) : text.Substring(pos, end - pos);
                pos = end < 0 ? text.Length : end + 1;
                // a record may carry a frame number before its type letter
                line = line.TrimStart('\u0002');
                if (line.Length > 1 && char.IsDigit(line[0]) && char.IsLetter(line[1]))
                    line = line.Substring(1);
                if (line.Length == 0)
                    continue;
                var fields = line.Split(FieldDelimiter);
                xAstmRecordBase rec;
                // Orders and results go to the last patient and order read. An O without a patient
                // gets a blank patient, and an R without an order gets a blank order, plus a blank
                // patient if needed. A P resets the current order.
                switch (fields[0])
                {
                    case "H": rec = Header; break;
                    case "P": rec = patient = new xAstmPatient(this); order = null; Header.Patients.Add(patient); break;
                    case "O":
                        rec = order = new xAstmOrder(this);
                        if (patient == null)
                            Header.Patients.Add(patient = new xAstmPatient(this));
                        patient.Orders.Add(order);
                        break;
                    case "R":
                        rec = new xAstmResult(this);
                        if (order == null)
                        {
                            if (patient == null)
                                Header.Patients.Add(patient = new xAstmPatient(this));
                            patient.Orders.Add(order = new xAstmOrder(this));
                        }
                        order.Results.Add((xAstmResult)rec);
                        break;
                    case "Q": rec = new xAstmQuery(this); Header.Queries.Add((xAstmQuery)rec); break;
                    // A comment belongs to the last record of another type read, or to the header
                    // when none has been read yet.
                    case "C": rec = new xAstmComment(this); (last ?? Header).Comments.Add((xAstmComment)rec); break;
                    case "L": rec = Terminator; break;
                    default: rec = null; break;
                }
                // Records of an unknown type are skipped and do not become the owner of later
                // comments.
                if (rec == null)
                    continue;
                if (rec is xAstmHeader)
                    fields[1] = string.Empty;
                rec.DeserializeRecord(fields);
                if (!(rec is xAstmComment))
                    last = rec;
                // Reading stops after the terminator; pos already points past its line.
                if (rec is xAstmTerminator)
                    break;
            }
            // The text from the header up to where reading stopped.
            ReadText = text.Substring(start, pos - start);
            if (advanceBufferCursor_)
                pb_.RemoveRange(0, Math.Min(pos, pb_.Length));
            return true;
        }

        /// <summary>
        /// Copied by writing the message and reading the text back, so the copy shares no records
        /// with this one.
        /// </summary>
        public xAstmStorage Clone()
        {
            var s = new xAstmStorage();
            s.Deserialize(Serialize(new PacketBuffer()));
            // The date format, the record delimiter and the error list are not carried in the
            // text, so they are set after reading.
            s.DateTimeFormat = DateTimeFormat;
            s.RecordDelimiter = RecordDelimiter;
            s.ErrorList.AddRange(ErrorList);
            return s;
        }

        public override string ToString() => Serialize(new PacketBuffer()).ToString();
    }
}
