/*
 * Checks the HL7 tree model against whole messages. Text from Hl7Kit.Msg is parsed into an
 * xHL7Storage whose Header holds the patients, and each patient holds its visit, orders, requests
 * and results. Serialize must give the input back character for character. Raw field text stays
 * escaped while the typed accessors read and write unescaped values, and unknown segments are kept
 * under the segment before them. The last tests cover MLLP framing across reads and the timestamp
 * format kept on the storage.
 */
using System;
using System.Linq;
using prineTia.Framework;
using Xunit;

namespace prineTia.Tests
{
    /// <summary>The HL7 record model and MLLP framing the HL7 parts rest on.</summary>
    public class Hl7StorageTests
    {
        [Fact]
        public void EscapedDelimitersStayInTheirField_AndAreReadUnescaped()
        {
            // PID-5 uses the standard HL7 escapes: \S\ stands for ^, \F\ for |, \T\ for &, \R\ for
            // ~ and \E\ for the escape character, so none of them split the field or its
            // components.
            string text = Hl7Kit.Msg(@"MSH|^~\&|A|B|C|D|20240105||ORU^R01|1|P|2.3",
                @"PID|1||77||O\S\NEIL\F\X^ANN\T\MARY\R\\E\||19800101|F");
            var s = Hl7Kit.Parse(text);
            var pid = s.Header.Patients[0];
            // GetField returns the raw escaped text, while the typed components below return it
            // unescaped, with the second ending in a literal tilde and backslash.
            Assert.Equal(@"O\S\NEIL\F\X^ANN\T\MARY\R\\E\", pid.GetField(5));
            Assert.Equal("O^NEIL|X", pid.f05_Patient.c01_LastName);
            Assert.Equal(@"ANN&MARY~\", pid.f05_Patient.c02_FirstName);
            Assert.Equal("F", pid.f08_sex);

            // Writing a component escapes it, so a|b^c is stored as a\F\b\S\c and appended as
            // component three; Serialize then differs from the input only at that spot.
            pid.f05_Patient.c03_Initial = "a|b^c";
            Assert.Equal(@"O\S\NEIL\F\X^ANN\T\MARY\R\\E\^a\F\b\S\c", pid.GetField(5));
            Assert.Equal(text.Replace(@"\E\||", @"\E\^a\F\b\S\c||"), s.Serialize());
        }

        [Fact]
        public void RepeatsAndComponentsAreAddressedEachOnTheirOwn()
        {
            var s = Hl7Kit.Parse(Hl7Kit.Msg(@"MSH|^~\&|A|B|C|D|20240105||ADT^A04|1|P|2.3",
                "PID|1||77||DOE^JANE||19800101|F||B^Black~C^White^HL70005",
                "PV1|1|I|WARD^12^B^NORTH"));
            var pid = s.Header.Patients[0];
            Assert.Equal(new[] { "B^Black", "C^White^HL70005" }, pid.GetRepeats(10));
            // Component numbers count from one and the repeat index from zero, so component 2 of
            // repeat 1 is the second repeat's White, while f10_Race reads the first repeat.
            Assert.Equal("White", pid.GetComponent(10, 2, 1));
            Assert.Equal("Black", pid.f10_Race.c02_Text);

            pid.SetComponent(10, 1, "W", 1);
            Assert.Equal("B^Black~W^White^HL70005", pid.GetField(10));

            var loc = pid.PV1.f03_PatientLocation;
            Assert.Equal("NORTH", loc.c04_FacilityName);
            loc.c09_LocationsDescription = "East wing";
            // Setting component nine of a four-component field pads it with empty components five
            // to eight before the new value.
            Assert.Equal("WARD^12^B^NORTH^^^^^East wing", pid.PV1.GetField(3));
        }

        [Fact]
        public void UnknownSegmentsAreKeptWhereTheyStood()
        {
            string text = Hl7Kit.Msg(@"MSH|^~\&|A|B|C|D|20240105||ORU^R01|1|P|2.3",
                "EVN|R01",
                "PID|1||77",
                "ZPI|custom|data",
                "PV1|1|O",
                "OBR|1|ACC|FIL|GLU",
                "OBX|1|NM|GLU||5",
                "ZQC|qc^1",
                "OBX|2|NM|NA||140");
            var s = Hl7Kit.Parse(text);
            var pid = s.Header.Patients[0];
            // Each unknown segment lands in the Others list of the known segment before it: EVN
            // under the header, ZPI under the patient, ZQC under the first OBX, while the second
            // OBX still belongs to the same OBR.
            Assert.Equal("EVN", s.Header.Others.Single().SegmentId);
            Assert.Equal("ZPI", pid.Others.Single().SegmentId);
            Assert.Equal("qc^1", pid.OBR[0].OBX[0].Others.Single().GetField(1));
            Assert.Equal(2, pid.OBR[0].OBX.Count);
            Assert.Equal(text, s.Serialize());
        }

        [Fact]
        public void MessageWithoutPid_KeepsItsSegmentsInOrder()
        {
            string text = Hl7Kit.Msg(@"MSH|^~\&|A|B|C|D|20240105||ORM^O01|9|P|2.3",
                "ORC|NW|ACC9",
                "OBR|1|ACC9||CBC");
            var s = Hl7Kit.Parse(text);
            Assert.Empty(s.Header.Patients);
            Assert.Equal(new[] { "MSH", "ORC", "OBR" }, s.Header.AllSegments().Select(x => x.SegmentId));
            Assert.Equal(text, s.Serialize());
        }

        [Fact]
        public void OrdersHoldTheirRequestsResultsAndDiagnoses()
        {
            var s = Hl7Kit.Parse(Hl7Kit.Orm + "ORC|NW|ACC201\rOBR|1|ACC201||TSH\rOBX|1|ST|Q1||yes\r");
            var pat = s.Header.Patients[0];
            Assert.Equal("555^^^EMR", pat.f03_PatientIdInternal);
            Assert.Equal("1", pat.INX.Single().GetField(17));
            Assert.Equal(new[] { "ACC200", "ACC201" }, pat.ORC.Select(o => o.f02_PlacerOrderNumber));
            Assert.Equal("R53.83^Fatigue^I10", pat.ORC[0].OBR[0].DG1.Single().GetField(3));
            Assert.Equal("yes", pat.ORC[1].OBR[0].OBX.Single().f05_ResultValues);
        }

        [Fact]
        public void NewSegmentsAreWrittenInTreeOrder_BlankFieldsKeptWhenAsked()
        {
            var s = new xHL7Storage();
            s.Header = new xHL7Header(s)
            {
                f03_SendingApplication = new xHL7DH(s) { NameSpaceID = "LIS" },
                f07_Timestamp = new DateTimeOffset(2024, 1, 5, 13, 4, 5, TimeSpan.Zero),
                f09_MessageType = "ACK^R01",
                f10_MessageControlId = "42",
                MSA_Segment = new xHL7MSA(s) { f01_AcknowledgementCode = "AA", f02_MessageControlId = "41" }
            };
            // Trailing empty fields are left off by default and every segment ends with a carriage
            // return; the DH value fills MSH-3 and the timestamp is written as yyyyMMddHHmmss.
            Assert.Equal("MSH|^~\\&|LIS||||20240105130405||ACK^R01|42\rMSA|AA|41\r", s.Serialize());
            // The flag is set on the header, yet the MSA line also keeps its blank fields, out to
            // MSA-6, just as MSH is written out to MSH-19.
            s.Header.TrimBlankFields = false;
            Assert.Equal("MSH|^~\\&|LIS||||20240105130405||ACK^R01|42|||||||||\rMSA|AA|41||||\r", s.Serialize());
        }

        [Fact]
        public void MllpFramesAreTakenWhole_AcrossChunksAndSeveralInOneChunk()
        {
            var impl = new xHL7Impl();
            var uid = Guid.NewGuid();
            var two = new PacketBuffer();
            two.Write(impl.Frame("MSH|^~\\&|A\rPID|1\r"));
            two.Write(impl.Frame("MSH|^~\\&|B\r"));
            var bytes = two.RawUnsafeBuffer;
            var first = new PacketBuffer();
            first.Write(new byte[] { (byte)'x' });
            // The first chunk is a stray byte plus the first ten framed bytes, matching the
            // Skip(10) below; no frame is complete yet, so Append returns nothing and has to keep
            // the partial bytes for this uid.
            first.Write(bytes, 10);
            Assert.Empty(impl.Append(uid, first));
            var rest = new PacketBuffer(bytes.Skip(10).ToArray());
            Assert.Equal(new[] { "MSH|^~\\&|A\rPID|1\r", "MSH|^~\\&|B\r" }, impl.Append(uid, rest));
        }

        [Fact]
        public void TimestampsAreReadWithOrWithoutZone_AndWrittenInTheLinkFormat()
        {
            var s = new xHL7Storage { DateTimeFormat = "yyyyMMddHHmmss.ffffzzzz" };
            var t = s.ParseTimestamp("20240105130405.1234+0200");
            // The fraction .1234 is 123 ms plus 4000 ticks, since a tick is 100 ns and 0.0004 s is
            // 4000 of them; the +0200 offset becomes two hours.
            Assert.Equal(new DateTimeOffset(2024, 1, 5, 13, 4, 5, 123, TimeSpan.FromHours(2)).AddTicks(4000), t);
            Assert.Equal("20240105130405.1234+0200", s.FormatTimestamp(t));
            Assert.Equal(new DateTime(2024, 1, 5), s.ParseTimestamp("20240105").DateTime);
            Assert.Equal(default(DateTimeOffset), s.ParseTimestamp(""));
        }
    }
}
