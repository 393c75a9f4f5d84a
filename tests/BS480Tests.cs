/*
 * Drives the BS480 translator end to end through an engine harness, with an Hl7Peer playing the
 * analyser on the module's port. Each test starts a fresh harness holding one module under the
 * class-wide Uid. It then trades HL7 messages through the peer and uses WaitFor to watch what
 * reaches the data server. The order tests queue an order through QueueOrder before the peer
 * queries, because the module answers a query only from orders it already holds.
 */
using System;
using System.Linq;
using System.Threading;
using prineTia.Framework;
using Xunit;

namespace prineTia.Tests
{
    /// <summary>047 Mindray BS-480: HL7 v2.3.1 over MLLP; ORU results ACKed, QRY answered with QCK and a DSR order.</summary>
    public class BS480Tests
    {
        /// <summary>
        /// Created once and shared by every test here; the module is registered under it, and
        /// results and statuses are checked against it.
        /// </summary>
        private static readonly Guid Uid = Guid.NewGuid();
        private const string Type = "prineTia.Translator.BS480.QuaritoBS480, prineTia.Translator.BS480";

        private static EngineHarness Start(Hl7Peer bs480_)
        {
            var h = new EngineHarness();
            // The module is given the peer's port, so the peer must be created before Start.
            h.Start(EngineHarness.Module(Uid, "bs480", Type, bs480_.Port, "param.ack_delay = 0"));
            return h;
        }

        /// <summary>
        /// Builds a QRY^Q02 with controlId_ in MSH-10 and sampleId_ in QRD-8; the module echoes the
        /// control id in the MSA of its QCK and DSR replies.
        /// </summary>
        private static string Query(string controlId_, string sampleId_) => Hl7Kit.Msg(
            $@"MSH|^~\&|Mindray|BS-480|||20240105101112||QRY^Q02|{controlId_}|P|2.3.1||||||ASCII|||",
            $"QRD|20240105101112|R|D|1|||RD|{sampleId_}|OTH|||T|",
            "QRF|BS-480|||||RCT|COR|ALL||");

        /// <summary>The DS puts an order for the sample in the module's queue.</summary>
        private static xwmOrder QueueOrder(EngineHarness h_, string sampleId_)
        {
            // An ASTM blob with header, patient, one order record carrying sampleId_ with GLU and
            // ALT joined by the backslash repeat delimiter, and a terminator, each record ended by
            // a carriage return.
            var order = new xwmOrder { BlobType = kvKey.xAstm, BinaryBlob = PacketEncoding.GetBytes(
                $"H|\\^&|||LIS\rP|1|PAT48|||Brown^Ann||19650303|F\rO|1|{sampleId_}||^^^GLU\\^^^ALT|R||||||||||SRM\rL|1|N\r") };
            h_.SendFromDataServer(Uid, order);
            // Gives the engine a second to hand the order to the module, since the tests query at
            // once and expect it to be found.
            Thread.Sleep(1000);
            return order;
        }

        [Fact]
        public void J047_1_OruIsAckedAndItsResultsReachTheDataServerAsAstm()
        {
            using (var bs480 = new Hl7Peer())
            using (var h = Start(bs480))
            {
                // MSH-10 is 101, which the ACK must echo; OBR-3 carries the specimen id.
                bs480.Send(Hl7Kit.Msg(
                    @"MSH|^~\&|Mindray|BS-480|||20240105101112||ORU^R01|101|P|2.3.1||||0||ASCII|||",
                    "PID|1||PAT47||Smith^John||19700101|M",
                    "OBR|1|BC4701|SPEC47|Mindray^BS-480|N|20240105090000|20240105091500",
                    "OBX|1|NM|GLU|Glucose|5.6|mmol/L|3.9-6.1|N|||F",
                    "OBX|2|NM|ALT|ALT|-268435455|U/L||N|||F"));
                var ack = Hl7Kit.Parse(bs480.Receive());
                Assert.Equal("ACK^R01", ack.Header.f09_MessageType);
                Assert.Equal("AA", ack.Header.MSA_Segment.f01_AcknowledgementCode);
                Assert.Equal("101", ack.Header.MSA_Segment.f02_MessageControlId);

                // Results arrive as an xAstmStorage blob tagged with the module's Uid, so they are
                // deserialized before checking.
                var results = h.WaitFor<xwmResults>();
                Assert.Equal(Uid, results.SourceDeviceUid);
                Assert.Equal(kvKey.xAstmStorage, results.BlobType);
                var astm = new xAstmStorage();
                Assert.True(astm.Deserialize(new PacketBuffer(results.BinaryBlob)));
                var patient = astm.Header.Patients.Single();
                // PID-3 lands in the ASTM patient's practice id, and OBR-3 lands in the order's
                // first specimen id.
                Assert.Equal("PAT47", patient.f03_PracticeId);
                Assert.Equal("Smith", patient.f06_Patient.c01_LastName);
                var order = patient.Orders.Single();
                Assert.Equal("SPEC47", order.f03_SpecimenIds[0]);
                Assert.Equal(new[] { "GLU", "ALT" }, order.Results.Select(r => r.f03_TestIds[0].c04_TestCode));
                // the analyser's "no value" marker goes on as "----"
                Assert.Equal(new[] { "5.6", "----" }, order.Results.Select(r => r.f04_ResulValues[0]));
                // Sequence numbers and result order follow the OBX set ids.
                Assert.Equal(new[] { 1, 2 }, order.Results.Select(r => r.f02_SequenceNr));
            }
        }

        [Fact]
        public void J047_2_QueuedOrderAnswersTheQuery_AckReported()
        {
            using (var bs480 = new Hl7Peer())
            using (var h = Start(bs480))
            {
                // Queued before the query; otherwise the module answers NF, as in the next test.
                var order = QueueOrder(h, "SPEC48");
                bs480.Send(Query("102", "SPEC48"));
                var qck = Hl7Kit.Parse(bs480.Receive());
                Assert.Equal("QCK^Q02", qck.Header.f09_MessageType);
                Assert.Equal("OK", qck.Header.QAK_Segment.f02_ResponseStatus);

                var dsr = Hl7Kit.Parse(bs480.Receive());
                Assert.Equal("DSR^Q03", dsr.Header.f09_MessageType);
                Assert.Equal("102", dsr.Header.MSA_Segment.f02_MessageControlId);
                // DSP lines are keyed by set id, with each datum at a fixed line: name 3, birth
                // date 4, sex 5, sample id 21, sample type 26, then one test per line from 29.
                var lines = dsr.Header.Dsp.ToDictionary(d => d.f01_SequenceNr, d => d.f03_DataLine);
                // Name components are joined by a space, the eight-digit birth date gains six
                // zeros to make fourteen digits, and the SRM specimen field comes out as serum.
                Assert.Equal("Brown Ann", lines[3]);
                Assert.Equal("19650303000000", lines[4]);
                Assert.Equal("F", lines[5]);
                Assert.Equal("SPEC48", lines[21]);
                Assert.Equal("serum", lines[26]);
                Assert.Equal("GLU", lines[29]);
                Assert.Equal("ALT", lines[30]);
                Assert.NotNull(dsr.Header.Dsc);

                // the ACK and the next query in one write
                bs480.Send(Hl7Kit.Msg(@"MSH|^~\&|Mindray|BS-480|||20240105101113||ACK^Q03|103|P|2.3.1||||0||ASCII|||", "MSA|AA|102|Message accepted|||0|", "ERR|0|") + "\x1c\r\x0b" + Query("105", "SPEC48"));
                // The write above holds two messages, and the FS CR VT between them ends one MLLP
                // frame and starts the next; the ACK for 102 makes the module report Success for
                // the queued order.
                var status = h.WaitFor<xwmStatus>();
                Assert.Equal(order.MessageUid, status.RefMessageUid);
                Assert.Equal(kvStatusCode.Success, status.StatusCode);
                // Querying the same sample after the acknowledged download gets NF, so the order
                // is not offered again.
                Assert.Equal("NF", Hl7Kit.Parse(bs480.Receive()).Header.QAK_Segment.f02_ResponseStatus);
            }
        }

        [Fact]
        public void J047_2_QueryWithNoOrderIsAnsweredNF()
        {
            using (var bs480 = new Hl7Peer())
            using (var h = Start(bs480))
            {
                QueueOrder(h, "SPEC48");
                bs480.Send(Query("104", "SPEC99"));
                var qck = Hl7Kit.Parse(bs480.Receive());
                Assert.Equal("QCK^Q02", qck.Header.f09_MessageType);
                Assert.Equal("104", qck.Header.MSA_Segment.f02_MessageControlId);
                Assert.Equal("NF", qck.Header.QAK_Segment.f02_ResponseStatus);
                // No DSR follows an NF answer, so the short Receive(3) wait must time out.
                Assert.Throws<TimeoutException>(() => bs480.Receive(3));
            }
        }

        [Fact]
        public void J047_2_NoAckFromTheAnalyserIsReportedAfterTheTimeout()
        {
            using (var bs480 = new Hl7Peer())
            using (var h = Start(bs480))
            {
                var order = QueueOrder(h, "SPEC49");
                bs480.Send(Query("105", "SPEC49"));
                Assert.Contains("QCK^Q02", bs480.Receive());
                Assert.Contains("DSR^Q03", bs480.Receive());
                // The peer never sends ACK^Q03, and the longer wait lets the module's timeout
                // expire before it reports Failure for the order.
                var status = h.WaitFor<xwmStatus>(20);
                Assert.Equal(order.MessageUid, status.RefMessageUid);
                Assert.Equal(kvStatusCode.Failure, status.StatusCode);
                Assert.Equal("Instrument failed to Ack Download", status.Message);
            }
        }
    }
}
