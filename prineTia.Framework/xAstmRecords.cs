/*
 * Defines the ASTM records of a message (header, patient, order, result, query, comment and
 * terminator) on top of xAstmRecordBase, and the tree they form. A header holds patients and
 * queries, a patient holds orders, and an order holds results. The number in each field name is
 * its field position, as the overrides of IsRaw and FormatOf use it. Records are written through
 * SerializeRecord, which a subclass can tune per field or, as the header does, replace as a whole.
 * Clone copies a record onto a given storage, with its children when deep_ is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace prineTia.Framework
{
    /// <summary>H: the message header; the delimiters it declares stand in field 2.</summary>
    public class xAstmHeader : xAstmRecordBase
    {
        public xAstmHeader(xAstmStorage storage_) : base(storage_)
        {
            // Built in the constructor so a new header has a receiver id to write.
            f10_ReceiverID = new xAstmReceiverIdInfo(storage_);
        }

        /// <summary>
        /// SerializeRecord keeps this as the first field even in a short header.
        /// </summary>
        public override string RecordTypeId => "H";

        /// <summary>The comment (field 11) is written as the parts build it, components and all (e.g. TSDWN^REPLY).</summary>
        internal override bool IsRaw(int field_) => field_ == 11;

        public string f03_Field3 = string.Empty;
        public string f04_Field4 = string.Empty;
        public List<string> f05_SenderId = new List<string>();
        public string f06_SenderAddress = string.Empty;
        public string f08_SenderPhone = string.Empty;
        public string f09_SenderCharacteristics = string.Empty;
        public xAstmReceiverIdInfo f10_ReceiverID;
        public string f11_Comment = string.Empty;
        public string f12_ProcessingID = string.Empty;
        public string f13_Version = string.Empty;
        public DateTime f14_Timestamp;

        public List<xAstmPatient> Patients { get; set; } = new List<xAstmPatient>();
        public List<xAstmQuery> Queries { get; set; } = new List<xAstmQuery>();

        /// <summary>When true, the header is written with its delimiters alone.</summary>
        public bool shortHeader { get; set; }

        internal override string SerializeRecord(int sequenceNr_)
        {
            // A caller may have set the public field to null; it is recreated empty so the header
            // is always written with a receiver id.
            if (f10_ReceiverID == null)
                f10_ReceiverID = new xAstmReceiverIdInfo(m_storage);
            // A short header starts from the record type alone; otherwise the base's full line is
            // split back into fields so field 2 can be replaced.
            var fields = shortHeader ? new List<string> { RecordTypeId } : base.SerializeRecord(sequenceNr_).Split(m_storage.FieldDelimiter).ToList();
            // Makes sure index 1 exists for a short header, whose list holds only "H".
            if (fields.Count < 2)
                fields.Add(string.Empty);
            // Field 2 gets the repeat, component and escape delimiters unescaped, after the field
            // delimiter added by the join: with | \ ^ & a short header becomes H|\^&.
            fields[1] = new string(new[] { m_storage.RepeatDelimiter, m_storage.ComponentDelimiter, m_storage.EscapeDelimiter });
            // Joining with the field delimiter rebuilds the line, so every field except field 2
            // comes out as the base wrote it.
            return string.Join(m_storage.FieldDelimiter.ToString(), fields);
        }

        public xAstmHeader Clone(xAstmStorage storage_, bool deep_ = true)
        {
            var h = CloneRecord<xAstmHeader>(storage_, deep_);
            // Patients and queries are cloned onto storage_ only for a deep clone; patients are
            // cloned deep so their orders and results come too.
            if (deep_)
            {
                h.Patients.AddRange(Patients.Select(p => p.Clone(storage_, true)));
                h.Queries.AddRange(Queries.Select(q => q.Clone(storage_)));
            }
            return h;
        }
    }

    /// <summary>P: a patient, with the orders under it.</summary>
    public class xAstmPatient : xAstmRecordBase
    {
        public xAstmPatient(xAstmStorage storage_) : base(storage_)
        {
            f06_Patient = new xAstmPatientInfo(storage_);
        }

        public override string RecordTypeId => "P";

        public int f02_SequenceNr;
        public string f03_PracticeId = string.Empty;
        public string f04_LabId = string.Empty;
        public string f05_SSN = string.Empty;
        public xAstmPatientInfo f06_Patient;
        public string f07_MothersMaidenName = string.Empty;
        public DateTime f08_DOB;
        public string f09_Sex = string.Empty;
        public string f10_Race = string.Empty;
        public string f11_Address = string.Empty;
        public string f13_Phone = string.Empty;
        public xAstmSerializableList<xAstmPhysicianInfo> f14_Physicians = new xAstmSerializableList<xAstmPhysicianInfo>();
        public string f15_VisitId = string.Empty;
        public string f26_Location = string.Empty;
        public string f35_DoseCat = string.Empty;
        public string f36x_PatientType = string.Empty;
        public string f24_SpecimenRefNr = string.Empty;

        public List<xAstmOrder> Orders { get; set; } = new List<xAstmOrder>();

        /// <summary>The format of the date of birth (field 8), when it is not the storage's.</summary>
        public string FormatDateTime_f08 { get; set; }

        /// <summary>When true, the visit id (field 15) is written as it is, its component delimiters kept.</summary>
        public bool componentVisit { get; set; }

        /// <summary>
        /// Field 8 uses FormatDateTime_f08 when it is set; every other field, and field 8 when it
        /// is null, uses the storage's DateTimeFormat_Patient.
        /// </summary>
        internal override string FormatOf(int field_) => field_ == 8 && FormatDateTime_f08 != null ? FormatDateTime_f08 : m_storage.DateTimeFormat_Patient;
        /// <summary>
        /// Field 15 is raw only while componentVisit is set; otherwise it gets the normal handling.
        /// </summary>
        internal override bool IsRaw(int field_) => field_ == 15 && componentVisit;

        public xAstmPatient Clone(xAstmStorage storage_, bool deep_ = true)
        {
            var p = CloneRecord<xAstmPatient>(storage_, deep_);
            // Orders are cloned deep, so their results follow.
            if (deep_)
                p.Orders.AddRange(Orders.Select(o => o.Clone(storage_, true)));
            return p;
        }
    }

    /// <summary>O: a test order, with the results under it.</summary>
    public class xAstmOrder : xAstmRecordBase
    {
        public xAstmOrder(xAstmStorage storage_) : base(storage_)
        {
            f16_SpecimenDescriptor = new xAstmSpecimenInfo(storage_);
        }

        public override string RecordTypeId => "O";

        public int f02_SequenceNr;
        public List<string> f03_SpecimenIds = new List<string>();
        public List<string> f04_InstumentSpecimenIds = new List<string>();
        public xAstmSerializableList<xAstmTestInfo> f05_TestIds = new xAstmSerializableList<xAstmTestInfo>();
        public List<string> f06_Priorities = new List<string>();
        public DateTime f07_RequestedOrderedTimestamp;
        public DateTime f08_SpecimenCollectionTimestamp;
        public DateTime f09_CollectionEndTimestamp;
        public string f10_CollectorIndentifier = string.Empty;
        public string f12_ActionCode = string.Empty;
        public xAstmSpecimenInfo f16_SpecimenDescriptor;
        public xAstmSerializableList<xAstmPhysicianInfo> f17_OrderingPhysician = new xAstmSerializableList<xAstmPhysicianInfo>();
        public DateTime f23_ResultsReportTimestamp;
        public string f26_RecordType = string.Empty;
        public string f13_RequestedTimestamp = string.Empty;

        public List<xAstmResult> Results { get; set; } = new List<xAstmResult>();

        /// <summary>True when specimenId_ is the order's specimen id (its first component).</summary>
        public bool ContainsSpecimen(string specimenId_)
        {
            // Only the first specimen id is compared, trimmed and ignoring case, so " ab12 "
            // matches "AB12". An order with no specimen ids never matches, and a null argument
            // compares as empty.
            return f03_SpecimenIds.Count > 0 && string.Equals(f03_SpecimenIds[0].Trim(), (specimenId_ ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
        }

        public xAstmOrder Clone(xAstmStorage storage_, bool deep_ = true)
        {
            var o = CloneRecord<xAstmOrder>(storage_, deep_);
            if (deep_)
                o.Results.AddRange(Results.Select(r => r.Clone(storage_)));
            return o;
        }
    }

    /// <summary>R: one result of an order.</summary>
    public class xAstmResult : xAstmRecordBase
    {
        public xAstmResult(xAstmStorage storage_) : base(storage_) { }
        public override string RecordTypeId => "R";

        public int f02_SequenceNr;
        public xAstmSerializableList<xAstmTestInfo> f03_TestIds = new xAstmSerializableList<xAstmTestInfo>();
        public List<string> f04_ResulValues = new List<string>();
        public string f05_Units = string.Empty;
        public xAstmSerializableList<xAstmRefRange> f06_ReferenceRanges = new xAstmSerializableList<xAstmRefRange>();
        public List<string> f07_ResultAbnormal = new List<string>();
        public string f09_ResultStatus = string.Empty;
        public string f11_PerformingTech = string.Empty;
        public DateTime f12_StartedTimestamp;
        public DateTime f13_CompletedTimestamp;
        public string f14_InstrumentId = string.Empty;

        /// <summary>
        /// Results have no child records, so deep_ only reaches CloneRecord.
        /// </summary>
        public xAstmResult Clone(xAstmStorage storage_, bool deep_ = true) => CloneRecord<xAstmResult>(storage_, deep_);
    }

    /// <summary>Q: a host query for the orders of a range of specimens.</summary>
    public class xAstmQuery : xAstmRecordBase
    {
        public xAstmQuery(xAstmStorage storage_) : base(storage_)
        {
            // Both range ids are built here so a new query starts with both ranges set.
            f03_StartingRangeId = new xAstmRangeInfo(storage_);
            f04_EndingRangeId = new xAstmRangeInfo(storage_);
        }

        public override string RecordTypeId => "Q";

        public int f02_SequenceNr;
        public xAstmRangeInfo f03_StartingRangeId;
        public xAstmRangeInfo f04_EndingRangeId;
        public xAstmSerializableList<xAstmTestInfo> f05_TestIds = new xAstmSerializableList<xAstmTestInfo>();
        public string f13_RequestInformationStatus = string.Empty;

        public xAstmQuery Clone(xAstmStorage storage_, bool deep_ = true) => CloneRecord<xAstmQuery>(storage_, deep_);
    }

    /// <summary>C: a comment on the record before it.</summary>
    public class xAstmComment : xAstmRecordBase
    {
        public xAstmComment(xAstmStorage storage_) : base(storage_) { }
        public override string RecordTypeId => "C";

        public int f02_SequenceNr;
        public string f03_CommentSource = string.Empty;
        public string f04c1_CommentCode = string.Empty;
        public string f04c2_CommentText = string.Empty;
        public string f05_CommentType = string.Empty;

        public xAstmComment Clone(xAstmStorage storage_, bool deep_ = true) => CloneRecord<xAstmComment>(storage_, deep_);
    }

    /// <summary>L: the message terminator.</summary>
    public class xAstmTerminator : xAstmRecordBase
    {
        public xAstmTerminator(xAstmStorage storage_) : base(storage_) { }
        public override string RecordTypeId => "L";

        public int f02_SequenceNr;
        /// <summary>
        /// Defaults to "N" unless a caller sets another code.
        /// </summary>
        public string f03_TerminationCode = "N";
    }
}
