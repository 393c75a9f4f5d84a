/*
 * Drives the QIAstat-Dx translator from the analyser's side. An Hl7Peer plays the instrument on
 * the port the engine module is given, sending HL7 messages and reading the replies. EngineHarness
 * stands in for the data server: it queues orders and waits for the results and status messages
 * the engine emits. Results flow one way, from an OUL message into an ASTM blob. Orders flow the
 * other way: they are queued first with QueueOrder and then pulled by a QBP query, whose RSP must
 * be acknowledged before a Success status is reported. A missing ACK or a dropped link becomes an
 * Error status for the same order.
 */
using System;
using System.Linq;
using System.Threading;
using prineTia.Framework;
using Xunit;

namespace prineTia.Tests
{
    /// <summary>081 QIAstat-Dx: HL7 v2.5 over MLLP; OUL^R22 results ACKed, QBP^Q11 answered with RSP^K11.</summary>
    public class QIAstatDxTests
    {
        /// <summary>
        /// Static, so every test in the class uses the same module id; it is both the target of
        /// SendFromDataServer and the SourceDeviceUid the results must carry.
        /// </summary>
        private static readonly Guid Uid = Guid.NewGuid();
        /// <summary>
        /// Assembly-qualified type name the harness is given for the translator.
        /// </summary>
        private const string Type = "prineTia.Translator.QIAstatDx.QuaritoQIAstatDx, prineTia.Translator.QIAstatDx";

        private static EngineHarness Start(Hl7Peer qiastat_)
        {
            var h = new EngineHarness();
            // The module is pointed at the peer's port, so the engine connects out to the
            // simulated analyser.
            h.Start(EngineHarness.Module(Uid, "qiastat", Type, qiastat_.Port, "param.ack_delay = 0"));
            return h;
        }

        /// <summary>
        /// QPD-2 is the query tag, built as Q plus the control id, which the RSP must echo (Q201
        /// for control id 201); QPD-3 is the specimen the analyser asks about.
        /// </summary>
        private static string Query(string controlId_, string sampleId_) => Hl7Kit.Msg(
            $@"MSH|^~\&|QIAstat-Dx|QIAGEN|LIS|LAB|20240105101112||QBP^Q11^QBP_Q11|{controlId_}|P|2.5|||NE|AL||UNICODE UTF-8",
            $"QPD|WOS^Work Order Step^IHE_LABTF|Q{controlId_}|{sampleId_}",
            "RCP|I||R");

        private static xwmOrder QueueOrder(EngineHarness h_, string sampleId_)
        {
            // An xAstm order: the P record carries the patient id and name, and the O record the
            // specimen id, two tests joined by the ASTM repeat delimiter and a specimen type; the
            // RSP tests expect these back as two ORC groups and an SPM specimen type.
            var order = new xwmOrder { BlobType = kvKey.xAstm, BinaryBlob = PacketEncoding.GetBytes(
                $"H|\\^&|||LIS\rP|1|PAT81|||Green^Tom^J||19900909|M\rO|1|{sampleId_}||^^^RP2\\^^^GI|R||20240105080000||||||||NPS\rL|1|N\r") };
            h_.SendFromDataServer(Uid, order);
            // Gives the engine time to take the order before a query can arrive; a query that came
            // first would find nothing queued.
            Thread.Sleep(1000);
            return order;
        }

        [Fact]
        public void J081_1_OulIsAckedAndItsResultsReachTheDataServerAsAstm()
        {
            using (var qiastat = new Hl7Peer())
            using (var h = Start(qiastat))
            {
                // An OUL^R22 with control id 203: one patient, one specimen, one OBR and two OBX
                // results, one coded and one string.
                qiastat.Send(Hl7Kit.Msg(
                    @"MSH|^~\&|QIAstat-Dx|QIAGEN|LIS|LAB|20240105111112||OUL^R22^OUL_R22|203|P|2.5|||NE|AL||UNICODE UTF-8",
                    "PID|1||PAT81||Green^Tom",
                    "SPM|1|SPEC81||NPS|||||||P",
                    "OBR|1|SPEC81||RP2^Respiratory Panel",
                    "ORC|SC||||||||20240105110000",
                    "OBX|1|CE|Flu A^Influenza A^^FLUA|1|POS^12.5^L|||||F",
                    "OBX|2|ST|Flu B^Influenza B^^FLUB|1|NEG|||||F"));
                // The engine must answer with an ACK that accepts (AA) and names, in MSA-2, the
                // control id it acknowledges.
                var ack = Hl7Kit.Parse(qiastat.Receive());
                Assert.Equal("ACK^R22^ACK", ack.Header.f09_MessageType);
                Assert.Equal("AA", ack.Header.MSA_Segment.f01_AcknowledgementCode);
                Assert.Equal("203", ack.Header.MSA_Segment.f02_MessageControlId);

                // Blocks until the harness sees a results message sent towards the data server.
                var results = h.WaitFor<xwmResults>();
                Assert.Equal(Uid, results.SourceDeviceUid);
                Assert.Equal(kvKey.Astm, results.BlobType);
                var astm = new xAstmStorage();
                Assert.True(astm.Deserialize(new PacketBuffer(results.BinaryBlob)));
                var patient = astm.Header.Patients.Single();
                Assert.Equal("PAT81", patient.f03_PracticeId);
                var order = patient.Orders.Single();
                Assert.Equal("SPEC81", order.f03_SpecimenIds[0]);
                Assert.Equal("RP2", order.f05_TestIds[0].c04_TestCode);
                // ORC-9 becomes the order's specimen collection timestamp.
                Assert.Equal(new DateTime(2024, 1, 5, 11, 0, 0), order.f08_SpecimenCollectionTimestamp);
                // results are coded by the OBX-3 alternate id; a CE value gives its second component
                Assert.Equal(new[] { "FLUA", "FLUB" }, order.Results.Select(r => r.f03_TestIds[0].c04_TestCode));
                Assert.Equal(new[] { "12.5", "NEG" }, order.Results.Select(r => r.f04_ResulValues[0]));
            }
        }

        [Fact]
        public void J081_2_QueuedOrderAnswersTheQbpWithRspK11_AckReported()
        {
            using (var qiastat = new Hl7Peer())
            using (var h = Start(qiastat))
            {
                var order = QueueOrder(h, "SPEC81");
                qiastat.Send(Query("201", "SPEC81"));
                var rsp = Hl7Kit.Parse(qiastat.Receive());
                Assert.Equal("RSP^K11^RSP_K11", rsp.Header.f09_MessageType);
                Assert.Equal("201", rsp.Header.MSA_Segment.f02_MessageControlId);
                Assert.Equal("OK", rsp.Header.QAK_Segment.f02_ResponseStatus);
                Assert.Equal("Q201", rsp.Header.QPD_Segment.f02_Tag);
                Assert.Equal("SPEC81", rsp.Header.SPM_Segment.f02_SpecimenId);
                Assert.Equal("NPS", rsp.Header.SPM_Segment.f04_SpecimenType.c01_ID);
                var patient = rsp.Header.Patients.Single();
                Assert.Equal("PAT81", patient.f03_PatientIdInternal);
                Assert.Equal("Green", patient.f05_Patient.c01_LastName);
                // Each test of the queued order becomes its own ORC with one OBR, and every OBR
                // carries the specimen id as its placer order number.
                Assert.Equal(new[] { "RP2", "GI" }, patient.ORC.Select(o => o.OBR.Single().f04_TestId.c01_TestId));
                Assert.All(patient.ORC, o => Assert.Equal("SPEC81", o.OBR.Single().f02_PlacerOrderNumber));

                // the ACK and the next query in one write
                qiastat.Send(Hl7Kit.Msg(@"MSH|^~\&|QIAstat-Dx|QIAGEN|LIS|LAB|20240105101113||ACK^K11^ACK|205|P|2.5", "MSA|AA|" + rsp.Header.f10_MessageControlId) + "\x1c\r\x0b" + Query("206", "SPEC81"));
                // The accepted ACK is reported as a Success status referring to the order's
                // MessageUid.
                var status = h.WaitFor<xwmStatus>();
                Assert.Equal(order.MessageUid, status.RefMessageUid);
                Assert.Equal(kvStatusCode.Success, status.StatusCode);
                // Once the order has been downloaded and acknowledged, the second query for the
                // same specimen is answered NF.
                Assert.Equal("NF", Hl7Kit.Parse(qiastat.Receive()).Header.QAK_Segment.f02_ResponseStatus);
            }
        }

        [Fact]
        public void J081_2_NoAckFromTheAnalyserIsReportedAfterTheTimeout()
        {
            using (var qiastat = new Hl7Peer())
            using (var h = Start(qiastat))
            {
                var order = QueueOrder(h, "SPEC83");
                qiastat.Send(Query("207", "SPEC83"));
                Assert.Contains("RSP^K11", qiastat.Receive());
                // No ACK is sent; the wait is given a limit of 20 so the engine's own wait for the
                // ACK can run out first.
                var status = h.WaitFor<xwmStatus>(20);
                Assert.Equal(order.MessageUid, status.RefMessageUid);
                Assert.Equal(kvStatusCode.Error, status.StatusCode);
                Assert.Equal("Instrument failed to Ack Download", status.Message);
            }
        }

        [Fact]
        public void J081_2_QbpWithNoOrderIsAnsweredNF()
        {
            using (var qiastat = new Hl7Peer())
            using (var h = Start(qiastat))
            {
                QueueOrder(h, "SPEC81");
                // SPEC81 is queued but SPEC99 is asked for, so the answer depends on the specimen
                // id and not merely on an order being queued.
                qiastat.Send(Query("202", "SPEC99"));
                var rsp = Hl7Kit.Parse(qiastat.Receive());
                Assert.Equal("RSP^K11^RSP_K11", rsp.Header.f09_MessageType);
                Assert.Equal("NF", rsp.Header.QAK_Segment.f02_ResponseStatus);
                Assert.Equal("SPEC99", rsp.Header.QPD_Segment.f03_SpecimenId);
                Assert.Empty(rsp.Header.Patients);
            }
        }

        [Fact]
        public void J081_2_AnalyserGoneBeforeItAckedTheOrderIsReported()
        {
            using (var h = new EngineHarness())
            {
                // Created outside a using block so it can be disposed mid-test, closing the link
                // after the RSP arrived and before any ACK.
                var qiastat = new Hl7Peer();
                h.Start(EngineHarness.Module(Uid, "qiastat", Type, qiastat.Port, "param.ack_delay = 0"));
                var order = QueueOrder(h, "SPEC82");
                qiastat.Send(Query("204", "SPEC82"));
                Assert.Contains("RSP^K11", qiastat.Receive());
                qiastat.Dispose();
                var status = h.WaitFor<xwmStatus>();
                Assert.Equal(order.MessageUid, status.RefMessageUid);
                Assert.Equal(kvStatusCode.Error, status.StatusCode);
                Assert.Equal("Instrument disconnected before sending an Ack", status.Message);
            }
        }
    }
}
