using System;

namespace prineTia.Framework
{
    // The segments of the HL7 queries analysers send (QRY^Q02 with QRD/QRF, QBP^Q11 with QPD) and of
    // the answers written to them (QCK^Q02, DSR^Q03 with DSP/DSC, RSP^K11), plus SPM and TQ1 of
    // v2.5 orders and results. They have their place on the header (TQ1 on the ORC).

    /// <summary>ERR: the error of an answer.</summary>
    public class xHL7ERR : xHL7SegmentBase
    {
        public xHL7ERR(xHL7Storage storage_) : base(storage_, "ERR") { }

        protected override int DeclaredFieldCount => 1;

        public string f01_ErrorCode { get => GetField(1); set => SetField(1, value); }
    }

    /// <summary>QAK: the status of the answer to a query (OK, NF, ...).</summary>
    public class xHL7QAK : xHL7SegmentBase
    {
        public xHL7QAK(xHL7Storage storage_) : base(storage_, "QAK") { }

        protected override int DeclaredFieldCount => 2;

        public string f01_QueryTag { get => GetField(1); set => SetField(1, value); }
        public string f02_ResponseStatus { get => GetField(2); set => SetField(2, value); }
    }

    /// <summary>QRD: the definition of an original-mode query.</summary>
    public class xHL7QRD : xHL7SegmentBase
    {
        public xHL7QRD(xHL7Storage storage_) : base(storage_, "QRD") { }

        protected override int DeclaredFieldCount => 12;

        public DateTimeOffset f01_Timestamp { get => GetTimestamp(1); set => SetTimestamp(1, value); }
        public string f04_QueryId { get => GetField(4); set => SetField(4, value); }
        public string f07_LimitedRequest { get => GetField(7); set => SetField(7, value); }
        public string f08_WhoSubjectFiller { get => GetField(8); set => SetField(8, value); }
        public string f09_WhatSubjectFiller { get => GetField(9); set => SetField(9, value); }
        public string f12_QueryResultsLevel { get => GetField(12); set => SetField(12, value); }
    }

    /// <summary>QRF: the filter of an original-mode query.</summary>
    public class xHL7QRF : xHL7SegmentBase
    {
        public xHL7QRF(xHL7Storage storage_) : base(storage_, "QRF") { }

        protected override int DeclaredFieldCount => 10;

        public string f06_WhichDtQualifier { get => GetField(6); set => SetField(6, value); }
        public string f07_WhichDtStatus { get => GetField(7); set => SetField(7, value); }
        public string f08_SelectionQualifier { get => GetField(8); set => SetField(8, value); }
    }

    /// <summary>QPD: the parameters of a query by parameter (QBP).</summary>
    public class xHL7QPD : xHL7SegmentBase
    {
        public xHL7QPD(xHL7Storage storage_) : base(storage_, "QPD") { }

        public xHL7CWE f01_Query { get => GetType(1, s => new xHL7CWE(s)); set => SetType(1, value); }
        public string f02_Tag { get => GetField(2); set => SetField(2, value); }
        public string f03_SpecimenId { get => GetField(3); set => SetField(3, value); }
    }

    /// <summary>DSP: one line of a display response.</summary>
    public class xHL7DSP : xHL7SegmentBase
    {
        public xHL7DSP(xHL7Storage storage_) : base(storage_, "DSP") { }

        protected override int DeclaredFieldCount => 5;

        public int f01_SequenceNr { get => int.TryParse(GetField(1), out int n) ? n : 0; set => SetField(1, value.ToString()); }
        public string f03_DataLine { get => GetField(3); set => SetField(3, value); }
    }

    /// <summary>DSC: the continuation pointer that ends a display response.</summary>
    public class xHL7DSC : xHL7SegmentBase
    {
        public xHL7DSC(xHL7Storage storage_) : base(storage_, "DSC") { }

        protected override int DeclaredFieldCount => 2;
    }

    /// <summary>SPM: a specimen.</summary>
    public class xHL7SPM : xHL7SegmentBase
    {
        public xHL7SPM(xHL7Storage storage_) : base(storage_, "SPM") { }

        public int f01_SequenceNr { get => int.TryParse(GetField(1), out int n) ? n : 0; set => SetField(1, value.ToString()); }
        public string f02_SpecimenId { get => GetField(2); set => SetField(2, value); }
        public xHL7CWE f04_SpecimenType { get => GetType(4, s => new xHL7CWE(s)); set => SetType(4, value); }
        public string f11_SpecimenRole { get => GetField(11); set => SetField(11, value); }
        public xHL7DR f17_SpecimenCollectionTimeStamp { get => GetType(17, s => new xHL7DR(s)); set => SetType(17, value); }
    }

    /// <summary>TQ1: timing and priority of an order.</summary>
    public class xHL7TQ1 : xHL7SegmentBase
    {
        public xHL7TQ1(xHL7Storage storage_) : base(storage_, "TQ1") { }

        public int f01_SequenceNr { get => int.TryParse(GetField(1), out int n) ? n : 0; set => SetField(1, value.ToString()); }
        public xHL7CWE f09_Priority { get => GetType(9, s => new xHL7CWE(s)); set => SetType(9, value); }
    }
}
