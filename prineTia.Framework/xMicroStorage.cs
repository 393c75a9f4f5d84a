using System;
using System.Collections.Generic;
using System.Text;

namespace prineTia.Framework
{
    /// <summary>
    /// One record (line) of a microbiology (LabPro) report: its type letter and its fields, with
    /// the records that belong under it.
    /// </summary>
    public class xMicroRecord
    {
        public xMicroRecord(char recordType_, List<string> fields_)
        {
            RecordType = recordType_;
            Fields = fields_;
        }

        /// <summary>The type letter (field 1).</summary>
        public char RecordType { get; }

        /// <summary>All fields, the type letter first.</summary>
        public List<string> Fields { get; }

        /// <summary>The records under this one, in the order they came.</summary>
        public List<xMicroRecord> Records { get; } = new List<xMicroRecord>();

        /// <summary>Field n_ (1 is the type letter), or "" when the record is shorter.</summary>
        public string Field(int n_) => n_ >= 1 && n_ <= Fields.Count ? Fields[n_ - 1] : string.Empty;
    }

    /// <summary>
    /// A microbiology report: header (H), patients (P), their specimens (B), each specimen's
    /// isolates (R) with their MICs (M), and the end record (L). Comments (C), free text (F) and
    /// trace (Q) records belong to the record before them. Deserialize reads the text records,
    /// each ended by CR (or LF); Serialize writes them back in order.
    /// </summary>
    public class xMicroStorage
    {
        public char FieldDelimiter = '|';
        public char RecordDelimiter = '\r';

        public xMicroRecord Header { get; set; }
        public xMicroRecord Terminator { get; set; }
        public List<string> ErrorList { get; set; } = new List<string>();

        /// <summary>The level of each record that nests: H above P above B above R above M.</summary>
        private static readonly Dictionary<char, int> s_levels = new Dictionary<char, int>
        {
            { 'H', 0 }, { 'P', 1 }, { 'B', 2 }, { 'R', 3 }, { 'M', 4 },
        };

        /// <summary>
        /// Reads a report from the text in pb_, from the header up to the end record (or the end
        /// of the text). Returns false, with the reasons in ErrorList, when there is no header, a
        /// record of an unknown type, or a record with no record above it to belong to. With
        /// advanceBufferCursor_, what was read is removed from pb_.
        /// </summary>
        public bool Deserialize(PacketBuffer pb_, bool advanceBufferCursor_ = false)
        {
            ErrorList.Clear();
            Header = null;
            Terminator = null;
            string text = pb_.GetRangeCopyAsString(0, pb_.Length);
            int start = text.IndexOf('H');
            while (start > 0 && text[start - 1] != '\r' && text[start - 1] != '\n')
                start = text.IndexOf('H', start + 1);
            if (start < 0 || start + 1 >= text.Length)
            {
                ErrorList.Add("No header record in the report");
                return false;
            }
            FieldDelimiter = text[start + 1];

            // the last record taken at each level, so a record finds the one it belongs under
            var open = new xMicroRecord[s_levels.Count];
            xMicroRecord last = null;
            int pos = start;
            while (pos < text.Length && Terminator == null)
            {
                int end = text.IndexOfAny(new[] { '\r', '\n' }, pos);
                string line = end < 0 ? text.Substring(pos) : text.Substring(pos, end - pos);
                pos = end < 0 ? text.Length : end + 1;
                if (line.Length == 0)
                    continue;
                var rec = new xMicroRecord(line[0], new List<string>(line.Split(FieldDelimiter)));
                if (rec.RecordType == 'H')
                {
                    if (Header != null)
                    {
                        ErrorList.Add("A second header record: " + line);
                        continue;
                    }
                    Header = rec;
                    open[0] = rec;
                }
                else if (s_levels.TryGetValue(rec.RecordType, out int level))
                {
                    if (open[level - 1] == null)
                    {
                        ErrorList.Add("Record with nothing to belong to: " + line);
                        continue;
                    }
                    open[level - 1].Records.Add(rec);
                    open[level] = rec;
                    for (int i = level + 1; i < open.Length; i++)
                        open[i] = null;
                }
                else if (rec.RecordType == 'C' || rec.RecordType == 'F' || rec.RecordType == 'Q')
                    last.Records.Add(rec);
                else if (rec.RecordType == 'L')
                    Terminator = rec;
                else
                {
                    ErrorList.Add("Unknown record type: " + line);
                    continue;
                }
                if (rec.RecordType != 'C' && rec.RecordType != 'F' && rec.RecordType != 'Q')
                    last = rec;
            }
            if (advanceBufferCursor_)
                pb_.RemoveRange(0, Math.Min(pos, pb_.Length));
            return ErrorList.Count == 0;
        }

        /// <summary>Appends the report as text to pb_ and returns pb_.</summary>
        public PacketBuffer Serialize(PacketBuffer pb_)
        {
            var sb = new StringBuilder();
            void Add(xMicroRecord r_)
            {
                sb.Append(string.Join(FieldDelimiter.ToString(), r_.Fields)).Append(RecordDelimiter);
                foreach (var child in r_.Records)
                    Add(child);
            }
            if (Header != null)
                Add(Header);
            if (Terminator != null)
                Add(Terminator);
            pb_.WriteString(sb.ToString());
            return pb_;
        }
    }
}
