using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace prineTia.Framework
{
    /// <summary>
    /// A segment of an xHL7Storage: its id and its fields as wire text (field n at index n), data
    /// types read from a field kept until the segment is written, and the segments that followed
    /// it in the message and have no place in the tree (Others).
    /// </summary>
    public abstract class xHL7SegmentBase
    {
        protected xHL7Storage m_storage;
        private readonly List<string> m_fields = new List<string>();
        private readonly Dictionary<int, xHL7DataType> m_types = new Dictionary<int, xHL7DataType>();

        /// <summary>Segments that came after this one and have no typed place; written right after it.</summary>
        public List<xHL7SegmentBase> Others = new List<xHL7SegmentBase>();

        protected xHL7SegmentBase(xHL7Storage storage_, string segmentId_)
        {
            m_storage = storage_;
            m_fields.Add(segmentId_);
        }

        public string SegmentId => m_fields[0];

        /// <summary>The number of fields written when blank fields are not trimmed.</summary>
        protected virtual int DeclaredFieldCount => 0;

        /// <summary>The index in m_fields of field n (MSH counts its field separator as field 1).</summary>
        protected virtual int Index(int field_) => field_;

        internal void SetRaw(string record_)
        {
            m_types.Clear();
            m_fields.Clear();
            m_fields.AddRange(record_.Split(m_storage.FieldDelimiter));
        }

        #region Fields
        /// <summary>Field n as it stands on the wire; empty if the segment is shorter.</summary>
        public string GetField(int field_)
        {
            int i = Index(field_);
            if (m_types.TryGetValue(i, out var dt))
                return dt?.Serialize() ?? string.Empty;
            return i < m_fields.Count ? m_fields[i] : string.Empty;
        }

        /// <summary>Sets field n to wire text (delimiters in it stand as delimiters).</summary>
        public void SetField(int field_, string raw_)
        {
            int i = Index(field_);
            m_types.Remove(i);
            while (m_fields.Count <= i)
                m_fields.Add(string.Empty);
            m_fields[i] = raw_ ?? string.Empty;
        }

        /// <summary>The repetitions of field n, as wire text.</summary>
        public string[] GetRepeats(int field_) => GetField(field_).Split(m_storage.RepeatDelimiter);

        /// <summary>Component c (from 1) of repetition rep_ of field n, unescaped.</summary>
        public string GetComponent(int field_, int component_, int rep_ = 0)
        {
            var reps = GetRepeats(field_);
            if (rep_ >= reps.Length)
                return string.Empty;
            var comps = reps[rep_].Split(m_storage.ComponentDelimiter);
            return component_ <= comps.Length ? m_storage.Unescape(comps[component_ - 1]) : string.Empty;
        }

        /// <summary>Sets component c (from 1) of repetition rep_ of field n, escaping the value.</summary>
        public void SetComponent(int field_, int component_, string value_, int rep_ = 0)
        {
            var reps = new List<string>(GetRepeats(field_));
            while (reps.Count <= rep_)
                reps.Add(string.Empty);
            var comps = new List<string>(reps[rep_].Split(m_storage.ComponentDelimiter));
            while (comps.Count < component_)
                comps.Add(string.Empty);
            comps[component_ - 1] = m_storage.Escape(value_);
            reps[rep_] = string.Join(m_storage.ComponentDelimiter.ToString(), comps);
            SetField(field_, string.Join(m_storage.RepeatDelimiter.ToString(), reps));
        }

        protected DateTimeOffset GetTimestamp(int field_) => m_storage.ParseTimestamp(GetField(field_));
        protected void SetTimestamp(int field_, DateTimeOffset value_) => SetField(field_, m_storage.FormatTimestamp(value_, DateTimeFormat));

        /// <summary>Field n read as data type T; the same object is kept, so changes to it are written.</summary>
        protected T GetType<T>(int field_, Func<xHL7Storage, T> create_) where T : xHL7DataType
        {
            int i = Index(field_);
            if (m_types.TryGetValue(i, out var dt))
                return (T)dt;
            var t = create_(m_storage);
            t.Parse(i < m_fields.Count ? m_fields[i] : string.Empty);
            m_types[i] = t;
            return t;
        }

        protected void SetType(int field_, xHL7DataType value_)
        {
            int i = Index(field_);
            while (m_fields.Count <= i)
                m_fields.Add(string.Empty);
            m_types[i] = value_;
        }
        #endregion Fields

        #region Write
        /// <summary>Writes this segment, then the segments it holds, each ended by the record delimiter.</summary>
        internal void Write(StringBuilder sb_)
        {
            var fields = new List<string>(m_fields);
            foreach (var kv in m_types)
            {
                // A data type read past the end of the segment is written only if it was given a value.
                string value = kv.Value?.Serialize() ?? string.Empty;
                while (value.Length > 0 && fields.Count <= kv.Key)
                    fields.Add(string.Empty);
                if (kv.Key < fields.Count)
                    fields[kv.Key] = value;
            }
            if (!(m_storage.Header?.TrimBlankFields ?? true))
                while (fields.Count <= Index(DeclaredFieldCount))
                    fields.Add(string.Empty);
            PrepareFields(fields);
            sb_.Append(string.Join(m_storage.FieldDelimiter.ToString(), fields)).Append(m_storage.RecordDelimiter);
            foreach (var other in Others)
                other.Write(sb_);
            foreach (var child in Children())
                child?.Write(sb_);
        }

        /// <summary>Fills what the segment itself writes (MSH: its encoding characters).</summary>
        protected virtual void PrepareFields(List<string> fields_) { }

        /// <summary>The segments this one holds, in the order they are written.</summary>
        protected virtual IEnumerable<xHL7SegmentBase> Children() { yield break; }

        /// <summary>This segment and all below it, in the order they are written.</summary>
        public IEnumerable<xHL7SegmentBase> AllSegments()
        {
            yield return this;
            foreach (var other in Others)
                foreach (var s in other.AllSegments())
                    yield return s;
            foreach (var child in Children())
                if (child != null)
                    foreach (var s in child.AllSegments())
                        yield return s;
        }

        protected static IEnumerable<xHL7SegmentBase> Join(params IEnumerable<xHL7SegmentBase>[] lists_)
        {
            foreach (var list in lists_)
                if (list != null)
                    foreach (var s in list)
                        yield return s;
        }
        #endregion Write

        /// <summary>The .NET format this segment's timestamps are written in; null: the storage's.</summary>
        public string DateTimeFormat;
    }

    /// <summary>A segment the model has no class for, kept as it came.</summary>
    public class xHL7Segment : xHL7SegmentBase
    {
        public xHL7Segment(xHL7Storage storage_, string segmentId_ = "") : base(storage_, segmentId_) { }
    }

    /// <summary>MSH, and the message's tree below it.</summary>
    public class xHL7Header : xHL7SegmentBase
    {
        public xHL7Header(xHL7Storage storage_) : base(storage_, "MSH")
        {
        }

        public List<xHL7Patient> Patients = new List<xHL7Patient>();
        public xHL7MSA MSA_Segment;

        /// <summary>When false, each segment is written with all its declared fields, blank or not.</summary>
        public bool TrimBlankFields = true;

        protected override int DeclaredFieldCount => 19;
        protected override int Index(int field_) => field_ - 1;

        protected override void PrepareFields(List<string> fields_)
        {
            var s = m_storage;
            while (fields_.Count < 2)
                fields_.Add(string.Empty);
            fields_[1] = new string(new[] { s.ComponentDelimiter, s.RepeatDelimiter, s.EscapeDelimiter, s.SubComponentDelimiter });
        }

        protected override IEnumerable<xHL7SegmentBase> Children() => Join(new xHL7SegmentBase[] { MSA_Segment, ERR_Segment, QAK_Segment, QRD_Segment, QRF_Segment, QPD_Segment, SPM_Segment }, Dsp, new[] { Dsc }, Patients);

        public xHL7DH f03_SendingApplication { get => GetType(3, s => new xHL7DH(s)); set => SetType(3, value); }
        public xHL7DH f04_SendingFacility { get => GetType(4, s => new xHL7DH(s)); set => SetType(4, value); }
        public xHL7DH f05_ReceivingApplication { get => GetType(5, s => new xHL7DH(s)); set => SetType(5, value); }
        public xHL7DH f06_ReceivingFacility { get => GetType(6, s => new xHL7DH(s)); set => SetType(6, value); }
        public DateTimeOffset f07_Timestamp { get => GetTimestamp(7); set => SetTimestamp(7, value); }
        public string f09_MessageType { get => GetField(9); set => SetField(9, value); }
        public string f10_MessageControlId { get => GetField(10); set => SetField(10, value); }
        public string f11_ProcessingId { get => GetField(11); set => SetField(11, value); }
        public string f12_VersionId { get => GetField(12); set => SetField(12, value); }
        public string f15_AcceptAckType { get => GetField(15); set => SetField(15, value); }
        public string f16_ApplicationAckType { get => GetField(16); set => SetField(16, value); }
        public string f18_CharacterSet { get => GetField(18); set => SetField(18, value); }

        // Query and display segments (QCK, DSR, RSP answers; QRY and QBP queries), written after MSA.
        public xHL7ERR ERR_Segment;
        public xHL7QAK QAK_Segment;
        public xHL7QRD QRD_Segment;
        public xHL7QRF QRF_Segment;
        public xHL7QPD QPD_Segment;
        public xHL7SPM SPM_Segment;
        public List<xHL7DSP> Dsp = new List<xHL7DSP>();
        public xHL7DSC Dsc;

        /// <summary>A header-level segment of a query or its answer read into its place; null if it has none (or it is taken).</summary>
        internal xHL7SegmentBase TakeHeaderSegment(string id_)
        {
            switch (id_)
            {
                case "ERR": return ERR_Segment == null ? ERR_Segment = new xHL7ERR(m_storage) : null;
                case "QAK": return QAK_Segment == null ? QAK_Segment = new xHL7QAK(m_storage) : null;
                case "QRD": return QRD_Segment == null ? QRD_Segment = new xHL7QRD(m_storage) : null;
                case "QRF": return QRF_Segment == null ? QRF_Segment = new xHL7QRF(m_storage) : null;
                case "QPD": return QPD_Segment == null ? QPD_Segment = new xHL7QPD(m_storage) : null;
                case "SPM": return SPM_Segment == null ? SPM_Segment = new xHL7SPM(m_storage) : null;
                case "DSC": return Dsc == null ? Dsc = new xHL7DSC(m_storage) : null;
                case "DSP":
                    var dsp = new xHL7DSP(m_storage);
                    Dsp.Add(dsp);
                    return dsp;
            }
            return null;
        }
    }

    /// <summary>MSA: the acknowledgement of the message whose control id it names.</summary>
    public class xHL7MSA : xHL7SegmentBase
    {
        public xHL7MSA(xHL7Storage storage_) : base(storage_, "MSA") { }

        protected override int DeclaredFieldCount => 6;

        public string f01_AcknowledgementCode { get => GetField(1); set => SetField(1, value); }
        public string f02_MessageControlId { get => GetField(2); set => SetField(2, value); }
        public string f03_Message { get => GetField(3); set => SetField(3, value); }
        public string f06_ErrorCondition { get => GetField(6); set => SetField(6, value); }
    }

    /// <summary>PID, with what belongs to the patient.</summary>
    public class xHL7Patient : xHL7SegmentBase
    {
        public xHL7Patient(xHL7Storage storage_) : base(storage_, "PID") { }

        public xHL7Visit PV1;
        public List<xHL7Insurance> INX = new List<xHL7Insurance>();
        public xHL7Guarantor GTX;
        /// <summary>OBRs that came before any ORC of the patient.</summary>
        public List<xHL7ObservationRequest> OBR = new List<xHL7ObservationRequest>();
        public List<xHL7CommonOrderSegment> ORC = new List<xHL7CommonOrderSegment>();

        /// <summary>How many IN1 came before the GT1 when the message was read; the GT1 is written after that many.</summary>
        internal int GuarantorAt = int.MaxValue;

        protected override IEnumerable<xHL7SegmentBase> Children() => Join(new[] { PV1 }, INX.Take(GuarantorAt), new[] { GTX }, INX.Skip(GuarantorAt), OBR, ORC, ZPS);

        public string f01_SequenceNr { get => GetField(1); set => SetField(1, value); }
        public string f02_PatientIdExternal { get => GetField(2); set => SetField(2, value); }
        public string f03_PatientIdInternal { get => GetField(3); set => SetField(3, value); }
        public xHL7PatientInfo f05_Patient { get => GetType(5, s => new xHL7PatientInfo(s)); set => SetType(5, value); }
        public DateTimeOffset f07_DOB { get => GetTimestamp(7); set => SetTimestamp(7, value); }
        public string f08_sex { get => GetField(8); set => SetField(8, value); }
        public xHL7CWE f10_Race { get => GetType(10, s => new xHL7CWE(s)); set => SetType(10, value); }
        public string f18_AccountNo { get => GetField(18); set => SetField(18, value); }
        public string f19_SSN { get => GetField(19); set => SetField(19, value); }

        /// <summary>The performing labs (ZPS) named in the patient's results; written after the orders.</summary>
        public List<xHL7ZPS> ZPS = new List<xHL7ZPS>();
        public xHL7Address f11_Address { get => GetType(11, s => new xHL7Address(s)); set => SetType(11, value); }
        public xHL7PhoneInfo f13_HomePhone { get => GetType(13, s => new xHL7PhoneInfo(s)); set => SetType(13, value); }
        public xHL7PhoneInfo f14_WorkPhone { get => GetType(14, s => new xHL7PhoneInfo(s)); set => SetType(14, value); }
    }

    /// <summary>PV1, with the diagnoses that follow it.</summary>
    public class xHL7Visit : xHL7SegmentBase
    {
        public xHL7Visit(xHL7Storage storage_) : base(storage_, "PV1") { }

        public List<xHL7DG1> DG1 = new List<xHL7DG1>();

        protected override IEnumerable<xHL7SegmentBase> Children() => Join(DG1, OBX, RXO, MXO);

        public string f02_PatientClass { get => GetField(2); set => SetField(2, value); }
        public xHL7LocationInfo f03_PatientLocation { get => GetType(3, s => new xHL7LocationInfo(s)); set => SetType(3, value); }
        public xHL7PhysicianInfo f08_ReferringDoc { get => GetType(8, s => new xHL7PhysicianInfo(s)); set => SetType(8, value); }
        public string f19_VisitId { get => GetField(19); set => SetField(19, value); }
        public DateTimeOffset f44_AdmitTimeStamp { get => GetTimestamp(44); set => SetTimestamp(44, value); }
        public List<xHL7Result> OBX = new List<xHL7Result>();
        public List<xHL7RXO> RXO = new List<xHL7RXO>();
        /// <summary>The medication list a part builds (MXO), written after the visit's other segments.</summary>
        public List<xHL7MXO> MXO = new List<xHL7MXO>();
    }

    /// <summary>IN1.</summary>
    public class xHL7Insurance : xHL7SegmentBase
    {
        public xHL7Insurance(xHL7Storage storage_) : base(storage_, "IN1") { }

        public string f01_SequenceNr { get => GetField(1); set => SetField(1, value); }
        public string f03_CarrierCode { get => GetField(3); set => SetField(3, value); }
    }

    /// <summary>GT1.</summary>
    public class xHL7Guarantor : xHL7SegmentBase
    {
        public xHL7Guarantor(xHL7Storage storage_) : base(storage_, "GT1") { }

        public string f01_SequenceNr { get => GetField(1); set => SetField(1, value); }
    }

    /// <summary>ORC, with its OBRs.</summary>
    public class xHL7CommonOrderSegment : xHL7SegmentBase
    {
        public xHL7CommonOrderSegment(xHL7Storage storage_) : base(storage_, "ORC") { }

        public List<xHL7ObservationRequest> OBR = new List<xHL7ObservationRequest>();

        protected override IEnumerable<xHL7SegmentBase> Children() => OBR ?? new List<xHL7ObservationRequest>();

        public string f01_OrderControl { get => GetField(1); set => SetField(1, value); }
        public string f02_PlacerOrderNumber { get => GetField(2); set => SetField(2, value); }
        public string f03_FillerOrderNumber { get => GetField(3); set => SetField(3, value); }
        public string f04_PlacerGroupNumber { get => GetField(4); set => SetField(4, value); }
        public string f05_OrderStatus { get => GetField(5); set => SetField(5, value); }
        public DateTimeOffset f09_TransactionDateTime { get => GetTimestamp(9); set => SetTimestamp(9, value); }
        public xHL7PhysicianInfo f12_OrderingProvider { get => GetType(12, s => new xHL7PhysicianInfo(s)); set => SetType(12, value); }

        public xHL7PhysicianInfo f10_EnteredBy { get => GetType(10, s => new xHL7PhysicianInfo(s)); set => SetType(10, value); }
        public xHL7LocationInfo f13_EntersLocation { get => GetType(13, s => new xHL7LocationInfo(s)); set => SetType(13, value); }
        /// <summary>TQ1 (timing and priority): kept first among the segments written right after the ORC.</summary>
        public xHL7TQ1 TQ1_Segment
        {
            get => Others.Find(s => s is xHL7TQ1) as xHL7TQ1;
            set
            {
                Others.RemoveAll(s => s is xHL7TQ1);
                if (value != null)
                    Others.Insert(0, value);
            }
        }
    }

    /// <summary>OBR, with its diagnoses and results.</summary>
    public class xHL7ObservationRequest : xHL7SegmentBase
    {
        public xHL7ObservationRequest(xHL7Storage storage_) : base(storage_, "OBR") { }

        public List<xHL7DG1> DG1 = new List<xHL7DG1>();
        public List<xHL7Result> OBX = new List<xHL7Result>();

        protected override IEnumerable<xHL7SegmentBase> Children() => Join(DG1, OBX);

        public string f01_SequenceNr { get => GetField(1); set => SetField(1, value); }
        public string f02_PlacerOrderNumber { get => GetField(2); set => SetField(2, value); }
        public string f03_FillerOrderNumber { get => GetField(3); set => SetField(3, value); }
        public string f05_Priority { get => GetField(5); set => SetField(5, value); }
        public DateTimeOffset f06_RequestedTimeStamp { get => GetTimestamp(6); set => SetTimestamp(6, value); }
        public DateTimeOffset f07_CollectedTimeStamp { get => GetTimestamp(7); set => SetTimestamp(7, value); }
        public string f20_Filler1 { get => GetField(20); set => SetField(20, value); }
        public string f21_Filler2 { get => GetField(21); set => SetField(21, value); }
        public string f24_DiagnosticServiceId { get => GetField(24); set => SetField(24, value); }
        public string f25_ResultStatus { get => GetField(25); set => SetField(25, value); }
        public string f27_Priority { get => GetField(27); set => SetField(27, value); }
        public DateTimeOffset f22_ResultsReported { get => GetTimestamp(22); set => SetTimestamp(22, value); }

        public xHL7TestInfo f04_TestId { get => GetType(4, s => new xHL7TestInfo(s)); set => SetType(4, value); }
        public xHL7PhysicianInfo f10_CollectorIndentifier { get => GetType(10, s => new xHL7PhysicianInfo(s)); set => SetType(10, value); }
        public xHL7PhysicianInfo f16_OrderingProvider { get => GetType(16, s => new xHL7PhysicianInfo(s)); set => SetType(16, value); }
        public xHL7PhoneInfo f17_CallBackPhone { get => GetType(17, s => new xHL7PhoneInfo(s)); set => SetType(17, value); }

        public string f11_SpecimenActionCode { get => GetField(11); set => SetField(11, value); }
        public DateTimeOffset f14_ReceivedTimeStamp { get => GetTimestamp(14); set => SetTimestamp(14, value); }
        public string f15_SpecimenSource { get => GetField(15); set => SetField(15, value); }
        public string f19_Fasting { get => GetField(19); set => SetField(19, value); }
    }

    /// <summary>OBX.</summary>
    public class xHL7Result : xHL7SegmentBase
    {
        public xHL7Result(xHL7Storage storage_) : base(storage_, "OBX") { }

        public string f01_SequenceNr { get => GetField(1); set => SetField(1, value); }
        public string f02_ValueType { get => GetField(2); set => SetField(2, value); }
        public string f04_ObservationSubIn { get => GetField(4); set => SetField(4, value); }
        public string f05_ResultValues { get => GetField(5); set => SetField(5, value); }
        public string f11_ResultStatus { get => GetField(11); set => SetField(11, value); }

        /// <summary>The notes (NTE) and embedded files (ZEF) that follow the result.</summary>
        public List<xHL7Comment> NTE = new List<xHL7Comment>();
        public List<xHL7ZEF> ZEF = new List<xHL7ZEF>();

        protected override IEnumerable<xHL7SegmentBase> Children() => Join(NTE, ZEF);

        public xHL7TestInfo f03_TestIds { get => GetType(3, s => new xHL7TestInfo(s)); set => SetType(3, value); }
        public xHL7UnitsInfo f06_Units { get => GetType(6, s => new xHL7UnitsInfo(s)); set => SetType(6, value); }
        public DateTimeOffset f14_ObservationTimestamp { get => GetTimestamp(14); set => SetTimestamp(14, value); }
        public xHL7ProducerInfo f15_ProducerId { get => GetType(15, s => new xHL7ProducerInfo(s)); set => SetType(15, value); }
        public DateTimeOffset f19_DateTimeOfAnalysis { get => GetTimestamp(19); set => SetTimestamp(19, value); }
        public xHL7PhysicianInfo f16_ObserverId { get => GetType(16, s => new xHL7PhysicianInfo(s)); set => SetType(16, value); }
    }

    /// <summary>DG1.</summary>
    public class xHL7DG1 : xHL7SegmentBase
    {
        public xHL7DG1(xHL7Storage storage_) : base(storage_, "DG1") { }

        public string f01_SequenceNr { get => GetField(1); set => SetField(1, value); }
        public string f02_CodingMethod { get => GetField(2); set => SetField(2, value); }
        public xHL7CWE f03_coding { get => GetType(3, s => new xHL7CWE(s)); set => SetType(3, value); }
        public string f04_Description { get => GetField(4); set => SetField(4, value); }
    }

    /// <summary>RXO: a medication the patient takes (the visit's list, ahead of its orders).</summary>
    public class xHL7RXO : xHL7SegmentBase
    {
        public xHL7RXO(xHL7Storage storage_) : base(storage_, "RXO") { }

        public xHL7CWE f01_Medication { get => GetType(1, s => new xHL7CWE(s)); set => SetType(1, value); }
    }

    /// <summary>MXO: one entry of a medication list a part builds from the answers of an order.</summary>
    public class xHL7MXO : xHL7SegmentBase
    {
        public xHL7MXO(xHL7Storage storage_) : base(storage_, "MXO") { }

        public int f01_SequenceNr { get => int.TryParse(GetField(1), out var n) ? n : 0; set => SetField(1, value.ToString()); }
        public xHL7MedicationInfo f02_Medications { get => GetType(2, s => new xHL7MedicationInfo(s)); set => SetType(2, value); }
    }
}
