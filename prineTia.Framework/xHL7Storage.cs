using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace prineTia.Framework
{
    /// <summary>
    /// One HL7 v2 message as a tree: the MSH (Header) holds the MSA and the patients; a patient
    /// (PID) holds its visit, insurances, guarantor, orders (ORC) and the OBRs met before any ORC;
    /// an ORC holds its OBRs, an OBR its results (OBX) and diagnoses (DG1); the visit (PV1) holds
    /// the answers (OBX) and medications (RXO) that come before any order. A segment the tree has
    /// no place for is kept, in order, after the segment it followed (Others); a message left as
    /// it was goes out as it came in (Text). Fields hold the text as it stands on the wire (escape sequences and
    /// delimiters as sent); the components of data types are read and written unescaped.
    /// </summary>
    public class xHL7Storage
    {
        public char FieldDelimiter = '|';
        public char ComponentDelimiter = '^';
        public char RepeatDelimiter = '~';
        public char EscapeDelimiter = '\\';
        public char SubComponentDelimiter = '&';
        /// <summary>Ends each segment when written; a record also ends at RecordDelimiter1 when read.</summary>
        public char RecordDelimiter = '\r';
        public char RecordDelimiter1 = '\n';

        /// <summary>The .NET format timestamps are written in (SetDateTimeFormat of the link sets it).</summary>
        public string DateTimeFormat = "yyyyMMddHHmmss";

        public xHL7Header Header;

        /// <summary>What went wrong with the message while it was translated; a message with errors is not sent.</summary>
        public List<string> ErrorList = new List<string>();

        /// <summary>The text the message was read from, and the tree written out right after it was read.</summary>
        private string m_readText, m_readWritten;

        public xHL7Storage()
        {
        }

        #region Parse
        /// <summary>
        /// Reads one message (MSH first) from the text of pb_. With advanceBufferCursor_ the text is
        /// taken out of pb_. False if there is no MSH.
        /// </summary>
        public bool Deserialize(PacketBuffer pb_, bool advanceBufferCursor_ = false)
        {
            string text = pb_.GetRangeCopyAsString(0, pb_.Length);
            if (advanceBufferCursor_)
                pb_.RemoveRange(0, pb_.Length);
            return Deserialize(text);
        }

        /// <summary>Reads one message from its text; a leading MLLP start block (left by callers that frame themselves) is skipped.</summary>
        public bool Deserialize(string text_)
        {
            ErrorList.Clear();
            Header = null;
            var records = (text_ ?? string.Empty).TrimStart((char)xHL7Impl.StartBlock).Split(new[] { RecordDelimiter, RecordDelimiter1 }, StringSplitOptions.RemoveEmptyEntries);
            int first = Array.FindIndex(records, r => r.StartsWith("MSH", StringComparison.Ordinal));
            if (first < 0 || records[first].Length < 8)
            {
                ErrorList.Add("No MSH segment");
                return false;
            }
            string msh = records[first];
            FieldDelimiter = msh[3];
            ComponentDelimiter = msh[4];
            RepeatDelimiter = msh[5];
            EscapeDelimiter = msh[6];
            if (msh.Length > 7 && msh[7] != FieldDelimiter)
                SubComponentDelimiter = msh[7];

            Header = new xHL7Header(this);
            Header.SetRaw(msh);
            xHL7SegmentBase last = Header;
            xHL7Patient patient = null;
            xHL7CommonOrderSegment orc = null;
            xHL7ObservationRequest obr = null;
            xHL7Result obx = null;
            for (int i = first + 1; i < records.Length; i++)
            {
                string rec = records[i];
                if (rec.Trim().Length == 0)
                    continue;
                string id = rec.Length >= 3 ? rec.Substring(0, 3) : rec;
                xHL7SegmentBase seg;
                if (id == "MSA" && Header.MSA_Segment == null && patient == null)
                    seg = Header.MSA_Segment = new xHL7MSA(this);
                else if (id == "PID")
                {
                    seg = patient = new xHL7Patient(this);
                    Header.Patients.Add(patient);
                    orc = null;
                    obr = null;
                    obx = null;
                }
                else if (id == "PV1" && patient != null && patient.PV1 == null && orc == null && obr == null)
                    seg = patient.PV1 = new xHL7Visit(this);
                else if (id == "IN1" && patient != null && orc == null && obr == null)
                {
                    seg = new xHL7Insurance(this);
                    patient.INX.Add((xHL7Insurance)seg);
                }
                else if (id == "GT1" && patient != null && patient.GTX == null && orc == null && obr == null)
                {
                    seg = patient.GTX = new xHL7Guarantor(this);
                    patient.GuarantorAt = patient.INX.Count;
                }
                else if (id == "ORC" && patient != null && orc == null && obr != null && Header.f09_MessageType.StartsWith("OUL"))
                {
                    // OUL^R22: the ORC follows its OBR, and the OBX after it belong to that OBR.
                    seg = new xHL7CommonOrderSegment(this);
                    patient.ORC.Add((xHL7CommonOrderSegment)seg);
                }
                else if (id == "ORC" && patient != null)
                {
                    seg = orc = new xHL7CommonOrderSegment(this);
                    patient.ORC.Add(orc);
                    obr = null;
                    obx = null;
                }
                else if (id == "OBR" && patient != null)
                {
                    seg = obr = new xHL7ObservationRequest(this);
                    if (orc != null)
                        orc.OBR.Add(obr);
                    else
                        patient.OBR.Add(obr);
                    obx = null;
                }
                else if (id == "OBX" && obr != null)
                {
                    seg = obx = new xHL7Result(this);
                    obr.OBX.Add(obx);
                }
                else if (id == "NTE" && obx != null && (last == obx || last is xHL7Comment || last is xHL7ZEF))
                {
                    seg = new xHL7Comment(this);
                    obx.NTE.Add((xHL7Comment)seg);
                }
                else if (id == "ZEF" && obx != null && (last == obx || last is xHL7Comment || last is xHL7ZEF))
                {
                    seg = new xHL7ZEF(this);
                    obx.ZEF.Add((xHL7ZEF)seg);
                }
                else if (id == "ZPS" && patient != null)
                {
                    seg = new xHL7ZPS(this);
                    patient.ZPS.Add((xHL7ZPS)seg);
                }
                else if (id == "DG1" && obr != null && obr.OBX.Count == 0)
                {
                    seg = new xHL7DG1(this);
                    obr.DG1.Add((xHL7DG1)seg);
                }
                else if (id == "DG1" && patient?.PV1 != null && orc == null && obr == null)
                {
                    seg = new xHL7DG1(this);
                    patient.PV1.DG1.Add((xHL7DG1)seg);
                }
                else if (patient == null && Header.TakeHeaderSegment(id) is xHL7SegmentBase hs)
                    seg = hs;
                else if (id == "SPM" && patient != null && obr == null && Header.TakeHeaderSegment(id) is xHL7SegmentBase spm)
                    seg = spm;
                else if (id == "OBX" && patient?.PV1 != null && orc == null && obr == null)
                {
                    seg = new xHL7Result(this);
                    patient.PV1.OBX.Add((xHL7Result)seg);
                }
                else if (id == "RXO" && patient?.PV1 != null && orc == null && obr == null)
                {
                    seg = new xHL7RXO(this);
                    patient.PV1.RXO.Add((xHL7RXO)seg);
                }
                else
                {
                    seg = new xHL7Segment(this);
                    last.Others.Add(seg);
                }
                seg.SetRaw(rec);
                last = seg;
            }
            m_readText = text_.TrimStart((char)xHL7Impl.StartBlock);
            m_readWritten = Serialize();
            return true;
        }
        #endregion Parse

        #region Serialize
        /// <summary>Writes the message's text (each segment ended by RecordDelimiter) to pb_, which is returned.</summary>
        public PacketBuffer Serialize(PacketBuffer pb_)
        {
            pb_.WriteString(Serialize());
            return pb_;
        }

        /// <summary>The text the message came in as, while the tree still says what it said then (segments the tree
        /// moves, lines before MSH, line ends); else the tree written out.</summary>
        public string Text()
        {
            string written = Serialize();
            return m_readText != null && written == m_readWritten ? m_readText : written;
        }

        public string Serialize()
        {
            var sb = new StringBuilder();
            Header?.Write(sb);
            return sb.ToString();
        }

        /// <summary>The message framed for the wire (MLLP: VT, text, FS CR), appended to pb_, which is returned.</summary>
        public PacketBuffer SerializeToWireFormat(PacketBuffer pb_)
        {
            pb_ = pb_ ?? new PacketBuffer();
            pb_.Write(xHL7Impl.StartBlock);
            Serialize(pb_);
            pb_.Write(xHL7Impl.EndBlock);
            pb_.Write(xHL7Impl.CarriageReturn);
            return pb_;
        }

        public override string ToString() => Serialize();
        #endregion Serialize

        #region Escapes
        /// <summary>Text with the delimiters in it written as escape sequences (\F\ \S\ \R\ \T\ \E\).</summary>
        public string Escape(string text_)
        {
            if (string.IsNullOrEmpty(text_))
                return text_ ?? string.Empty;
            var sb = new StringBuilder(text_.Length);
            foreach (char c in text_)
            {
                char code = c == EscapeDelimiter ? 'E' : c == FieldDelimiter ? 'F' : c == ComponentDelimiter ? 'S'
                    : c == SubComponentDelimiter ? 'T' : c == RepeatDelimiter ? 'R' : '\0';
                if (code == '\0')
                    sb.Append(c);
                else
                    sb.Append(EscapeDelimiter).Append(code).Append(EscapeDelimiter);
            }
            return sb.ToString();
        }

        /// <summary>The escape sequences of the delimiters turned back into the delimiters; other sequences stay as sent.</summary>
        public string Unescape(string text_)
        {
            if (string.IsNullOrEmpty(text_) || text_.IndexOf(EscapeDelimiter) < 0)
                return text_ ?? string.Empty;
            var sb = new StringBuilder(text_.Length);
            for (int i = 0; i < text_.Length; i++)
            {
                if (text_[i] == EscapeDelimiter && i + 2 < text_.Length && text_[i + 2] == EscapeDelimiter)
                {
                    char? c = null;
                    switch (text_[i + 1])
                    {
                        case 'E': c = EscapeDelimiter; break;
                        case 'F': c = FieldDelimiter; break;
                        case 'S': c = ComponentDelimiter; break;
                        case 'T': c = SubComponentDelimiter; break;
                        case 'R': c = RepeatDelimiter; break;
                    }
                    if (c.HasValue)
                    {
                        sb.Append(c.Value);
                        i += 2;
                        continue;
                    }
                }
                sb.Append(text_[i]);
            }
            return sb.ToString();
        }
        #endregion Escapes

        #region Timestamps
        private static readonly string[] s_dtFormats =
        {
            "yyyyMMddHHmmss.FFFFzzz", "yyyyMMddHHmmss.FFFF", "yyyyMMddHHmmsszzz", "yyyyMMddHHmmss",
            "yyyyMMddHHmmzzz", "yyyyMMddHHmm", "yyyyMMddHH", "yyyyMMdd", "yyyyMM", "yyyy"
        };

        /// <summary>An HL7 timestamp (TS/DTM) read; default when empty or not a timestamp.</summary>
        public DateTimeOffset ParseTimestamp(string text_)
        {
            if (string.IsNullOrWhiteSpace(text_))
                return default(DateTimeOffset);
            string t = text_.Trim();
            int comp = t.IndexOf(ComponentDelimiter);
            if (comp >= 0)
                t = t.Substring(0, comp);
            // HL7 writes the zone as +hhmm; .NET reads +hh:mm.
            if (t.Length > 5 && (t[t.Length - 5] == '+' || t[t.Length - 5] == '-'))
                t = t.Substring(0, t.Length - 2) + ":" + t.Substring(t.Length - 2);
            var styles = t.Contains(":") ? DateTimeStyles.None : DateTimeStyles.AssumeLocal;
            if (DateTimeOffset.TryParseExact(t, s_dtFormats, CultureInfo.InvariantCulture, styles, out var r))
                return r;
            return default(DateTimeOffset);
        }

        /// <summary>A timestamp written in format_ (else DateTimeFormat; zone as +hhmm, as HL7 has it); empty for the default value.</summary>
        public string FormatTimestamp(DateTimeOffset value_, string format_ = null)
        {
            if (value_ == default(DateTimeOffset))
                return string.Empty;
            format_ = format_ ?? DateTimeFormat;
            string s = value_.ToString(format_, CultureInfo.InvariantCulture);
            // "zzz"/"zzzz" give +hh:mm; HL7 wants +hhmm.
            if (format_.Contains("zzz") && s.Length > 6 && s[s.Length - 3] == ':')
                s = s.Remove(s.Length - 3, 1);
            return s;
        }
        #endregion Timestamps
    }
}
