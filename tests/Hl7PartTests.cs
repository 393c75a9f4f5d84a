/*
 * Shared HL7 helpers and tests of the plain HL7 translators. Hl7Kit builds module sections whose
 * cnTcpStream connector targets an Hl7Peer port, joins segments with CR, parses with xHL7Storage
 * and holds three sample messages. DeviceInfo starts a module and checks the xwmDeviceInfo it
 * announces. Each test class sends from the data server or from the peer and compares the text on
 * the other side with a sample or a string-replaced copy of it. Some also check ACKs and xwmStatus
 * replies.
 */
using System;
using prineTia.Framework;
using Xunit;

namespace prineTia.Tests
{
    /// <summary>Settings and messages shared by the tests of the HL7 parts.</summary>
    internal static class Hl7Kit
    {
        /// <summary>
        /// params_ is placed before the connector lines and must end in \n itself, as every
        /// caller's does. connector.port is the port the peer listens on.
        /// </summary>
        public static string Module(Guid uid_, string name_, string translator_, int port_, string params_ = "") =>
            "[module]\n" +
            $"uid = {uid_}\nname = {name_}\ndescription = {name_} interface\n" +
            $"translator = {translator_}\n{params_}" +
            $"connector = prineTia.Engine.cnTcpStream, prineTia.Engine\nconnector.port = {port_}\n";

        /// <summary>
        /// Every segment ends with CR, the last one included, so Msg("A", "B") gives A, CR, B, CR.
        /// </summary>
        public static string Msg(params string[] segments_) => string.Join("\r", segments_) + "\r";

        public static string Text(xwmBlobMessage xwm_) => PacketEncoding.GetString(xwm_.BinaryBlob);

        /// <summary>
        /// Fails the test at once when the text does not deserialise, so callers use the result
        /// without further checks.
        /// </summary>
        public static xHL7Storage Parse(string text_)
        {
            var s = new xHL7Storage();
            Assert.True(s.Deserialize(text_));
            return s;
        }

        /// <summary>Starts the module, waits for its device info and checks it.</summary>
        public static void DeviceInfo(string translator_, kvDeviceType type_)
        {
            // The port comes from FreePort with nothing listening on it; the device info is still
            // expected. Name and description come from the section: the name, and the name
            // followed by " interface".
            var uid = Guid.NewGuid();
            using (var h = new EngineHarness())
            {
                h.Start(Module(uid, "hl7dev", translator_, EngineHarness.FreePort()));
                var info = h.WaitFor<xwmDeviceInfo>().DevInfo;
                Assert.Equal(uid, info.DeviceUid);
                Assert.Equal(type_, info.DeviceType);
                Assert.Equal("hl7dev", info.DeviceName);
                Assert.Equal("hl7dev interface", info.DeviceDesc);
            }
        }

        /// <summary>
        /// The reference result. PID-8 F, PID-10 AA^Black and GT1-11 SPO are the values the mapping
        /// tests replace. The NTE's \T\ escape must survive relaying unchanged.
        /// </summary>
        public static readonly string Oru = Msg(
            @"MSH|^~\&|LIS|LAB|EMR|CLINIC|20240105101500||ORU^R01|MSG0001|P|2.3",
            "PID|1||12345^^^LAB||DOE^JANE^Q||19800101|F||AA^Black|1 MAIN ST^^TOWN^ST^12345",
            "PV1|1|O|CLIN^201^A^MAINFAC",
            "GT1|1||DOE^JOHN||||||||SPO",
            "ORC|RE|ACC100|FIL100||CM",
            "OBR|1|ACC100|FIL100|GLU^Glucose^L|R|20240105090000",
            @"OBX|1|NM|GLU^Glucose^L||105|mg/dL|70-99|H|||F",
            @"NTE|1||fasting \T\ rested");

        /// <summary>An order the tree would write otherwise: a batch header, GT1 before PV1, DG1 before the visit's OBX, LF line ends.</summary>
        public static readonly string OrmAsSent = ("FHS|^~\\&|EMR\r" + Msg(@"MSH|^~\&|EMR|CLINIC|LIS|LAB|20240105101500||ORM^O01|ORD0002|P|2.3",
            "PID|1||555^^^EMR||ROE^RICHARD", "GT1|1||ROE^RITA", "PV1|1|O|CLIN", "DG1|1|I10|R05", "OBX|1|ST|AOE||yes", "ORC|NW|ACC200", "OBR|1|ACC200||CBC")).Replace("\r", "\n");

        /// <summary>
        /// PID-8 MALE, PID-10 WHITE and IN1-17 1 are the values PrivoNor maps. The DG1 follows the
        /// OBR.
        /// </summary>
        public static readonly string Orm = Msg(
            @"MSH|^~\&|EMR|CLINIC|LIS|LAB|20240105101500||ORM^O01|ORD0001|P|2.3",
            "PID|1||555^^^EMR||ROE^RICHARD||19700202|MALE||WHITE",
            "PV1|1|O|CLIN",
            "IN1|1|PLAN1|INS1|ACME INSURANCE|||||||||||||1",
            "ORC|NW|ACC200",
            "OBR|1|ACC200||CBC^Blood count^L|S",
            "DG1|1|I10|R53.83^Fatigue^I10");
    }

    /// <summary>001 HL7OutBound: HL7 from the LIS to the outside system.</summary>
    public class HL7OutBoundTests
    {
        private const string Type = "prineTia.Translator.HL7OutBound.QuaritoHL7OutBound, prineTia.Translator.HL7OutBound";

        [Fact]
        public void J001_1_MessageFromTheLisReachesTheOutsideSystemUnchanged_AckReported()
        {
            var uid = Guid.NewGuid();
            using (var peer = new Hl7Peer())
            using (var h = new EngineHarness())
            {
                h.Start(Hl7Kit.Module(uid, "out", Type, peer.Port));
                // OrmAsSent, with its FHS and LF line ends, must reach the peer byte for byte.
                var order = new xwmOrder { BinaryBlob = PacketEncoding.GetBytes(Hl7Kit.OrmAsSent) };
                h.SendFromDataServer(uid, order);
                Assert.Equal(Hl7Kit.OrmAsSent, peer.ReceiveAndAck());
                // A NORMAL status referencing the order follows the peer's AA.
                var status = h.WaitFor<xwmStatus>();
                Assert.Equal(order.MessageUid, status.RefMessageUid);
                Assert.Equal(kvStatusCode.NORMAL, status.StatusCode);
            }
        }

        [Fact]
        public void J001_1_MessageRefusedByTheOutsideSystem_IsReportedNotAcknowledged()
        {
            var uid = Guid.NewGuid();
            using (var peer = new Hl7Peer())
            using (var h = new EngineHarness())
            {
                h.Start(Hl7Kit.Module(uid, "out", Type, peer.Port));
                var first = new xwmOrder { BinaryBlob = PacketEncoding.GetBytes(Hl7Kit.Orm) };
                var second = new xwmOrder { BinaryBlob = PacketEncoding.GetBytes(Hl7Kit.Oru) };
                // Both messages are queued back to back, and the peer answers the first with AE.
                h.SendFromDataServer(uid, first);
                h.SendFromDataServer(uid, second);
                peer.ReceiveAndAck("AE");
                // The AE is reported as NotAcknowledged against the first message.
                var status = h.WaitFor<xwmStatus>();
                Assert.Equal(first.MessageUid, status.RefMessageUid);
                Assert.Equal(kvStatusCode.NotAcknowledged, status.StatusCode);
                // The next message goes out only after the first was answered.
                Assert.Equal(Hl7Kit.Oru, peer.ReceiveAndAck());
                // The second message's status follows its own AA.
                Assert.Equal(second.MessageUid, h.WaitFor<xwmStatus>().RefMessageUid);
            }
        }

        [Fact]
        public void J001_2_DeviceInfo() => Hl7Kit.DeviceInfo(Type, kvDeviceType.VitalSignsMonitor);
    }

    /// <summary>003 GenericResults: HL7 results relayed through the base.</summary>
    public class GenericResultsTests
    {
        private const string Type = "prineTia.Translator.GenericResults.QuaritoGenericResults, prineTia.Translator.GenericResults";

        [Fact]
        public void J003_1_ResultsFromTheLisAreRelayedUnchanged()
        {
            var uid = Guid.NewGuid();
            using (var peer = new Hl7Peer())
            using (var h = new EngineHarness())
            {
                h.Start(Hl7Kit.Module(uid, "results", Type, peer.Port));
                var results = new xwmResults { BinaryBlob = PacketEncoding.GetBytes(Hl7Kit.Oru) };
                h.SendFromDataServer(uid, results);
                Assert.Equal(Hl7Kit.Oru, peer.ReceiveAndAck());
                Assert.Equal(results.MessageUid, h.WaitFor<xwmStatus>().RefMessageUid);
            }
        }

        [Fact]
        public void J003_2_DeviceInfo() => Hl7Kit.DeviceInfo(Type, kvDeviceType.GenericDevice);
    }

    /// <summary>009 MivoTra: HL7 both ways with a HIS.</summary>
    public class MivoTraTests
    {
        private const string Type = "prineTia.Translator.MivoTra.QuaritoMivoTra, prineTia.Translator.MivoTra";

        [Fact]
        public void J009_1_OrdersFromTheHisReachTheDataServer_ResultsReachTheHis()
        {
            var uid = Guid.NewGuid();
            using (var peer = new Hl7Peer())
            using (var h = new EngineHarness())
            {
                h.Start(Hl7Kit.Module(uid, "his", Type, peer.Port));
                peer.Send(Hl7Kit.Orm);
                var order = h.WaitFor<xwmOrder>();
                // The order reaches the data server exactly as received, tagged with the module's
                // uid as its source.
                Assert.Equal(Hl7Kit.Orm, Hl7Kit.Text(order));
                Assert.Equal(uid, order.SourceDeviceUid);
                var ack = Hl7Kit.Parse(peer.Receive()).Header;
                Assert.Equal("AA", ack.MSA_Segment.f01_AcknowledgementCode);
                Assert.Equal("ORD0001", ack.MSA_Segment.f02_MessageControlId);
                // The ACK's type is ACK^O01, and MSH-7 holds the current time, checked to within
                // five minutes.
                Assert.Equal("ACK^O01", ack.f09_MessageType);
                Assert.InRange((ack.f07_Timestamp - DateTimeOffset.Now).TotalMinutes, -5, 5);

                h.SendFromDataServer(uid, new xwmResults { BinaryBlob = PacketEncoding.GetBytes(Hl7Kit.Oru) });
                Assert.Equal(Hl7Kit.Oru, peer.ReceiveAndAck());

                // OrmAsSent also passes inward unchanged, FHS and LF line ends included.
                peer.Send(Hl7Kit.OrmAsSent);
                Assert.Equal(Hl7Kit.OrmAsSent, Hl7Kit.Text(h.WaitFor<xwmOrder>()));
            }
        }

        [Fact]
        public void J009_2_DeviceInfo() => Hl7Kit.DeviceInfo(Type, kvDeviceType.kDevice_HisInterface);
    }

    /// <summary>010 GenericResults (out): HL7 results relayed, race/relationship/sex mapped.</summary>
    public class GenericResultsOutTests
    {
        private const string Type = "prineTia.Translator.GenericResultsOut.QuaritoGenericResultsIn, prineTia.Translator.GenericResultsOut";

        [Fact]
        public void J010_1_ResultsRelayedWithRaceRelationshipAndSexMapped()
        {
            var uid = Guid.NewGuid();
            using (var peer = new Hl7Peer())
            using (var h = new EngineHarness())
            {
                h.Start(Hl7Kit.Module(uid, "results", Type, peer.Port));
                h.SendFromDataServer(uid, new xwmResults { BinaryBlob = PacketEncoding.GetBytes(Hl7Kit.Oru) });
                // Sex F becomes FEMALE, and race AA becomes BLACK OR AFRICAN AMERICAN with the
                // text kept as second component. GT1-11 SPO becomes 2.
                string expected = Hl7Kit.Oru
                    .Replace("|F||AA^Black|", "|FEMALE||BLACK OR AFRICAN AMERICAN^Black|")
                    .Replace("||||||||SPO", "||||||||2");
                Assert.Equal(expected, peer.ReceiveAndAck());
            }
        }

        [Fact]
        public void J010_1_MapsTurnedOff_ResultsGoOutUnchanged()
        {
            var uid = Guid.NewGuid();
            using (var peer = new Hl7Peer())
            using (var h = new EngineHarness())
            {
                // With all three mappings off, the results go out identical to the input.
                h.Start(Hl7Kit.Module(uid, "results", Type, peer.Port,
                    "param.xlate_race = false\nparam.xlate_relationship = false\nparam.xlate_sex = false\n"));
                h.SendFromDataServer(uid, new xwmResults { BinaryBlob = PacketEncoding.GetBytes(Hl7Kit.Oru) });
                Assert.Equal(Hl7Kit.Oru, peer.ReceiveAndAck());
            }
        }

        [Fact]
        public void J010_2_DeviceInfo() => Hl7Kit.DeviceInfo(Type, kvDeviceType.HOST);
    }

    /// <summary>027 GenericOrders: HL7 orders passed through unchanged.</summary>
    public class GenericOrdersTests
    {
        private const string Type = "prineTia.Translator.GenericOrders.QuaritoGenericOrders, prineTia.Translator.GenericOrders";

        [Fact]
        public void J027_1_OrdersPassThroughUnchanged_BothWays()
        {
            var uid = Guid.NewGuid();
            using (var peer = new Hl7Peer())
            using (var h = new EngineHarness())
            {
                h.Start(Hl7Kit.Module(uid, "orders", Type, peer.Port));
                peer.Send(Hl7Kit.Orm);
                Assert.Equal(Hl7Kit.Orm, Hl7Kit.Text(h.WaitFor<xwmOrder>()));
                Assert.Equal("AA", Hl7Kit.Parse(peer.Receive()).Header.MSA_Segment.f01_AcknowledgementCode);

                // The same ORM sent from the data server reaches the peer unchanged.
                h.SendFromDataServer(uid, new xwmOrder { BinaryBlob = PacketEncoding.GetBytes(Hl7Kit.Orm) });
                Assert.Equal(Hl7Kit.Orm, peer.ReceiveAndAck());
            }
        }

        [Fact]
        public void J027_2_DeviceInfo() => Hl7Kit.DeviceInfo(Type, kvDeviceType.INFECTION);
    }

    /// <summary>035 PrivoNor: inbound EMR HL7, mapped to standard codes.</summary>
    public class PrivoNorTests
    {
        private const string Type = "prineTia.Translator.PrivoNor.QuaritoPrivoNor, prineTia.Translator.PrivoNor";

        [Fact]
        public void J035_1_InboundMessageMappedToStandardCodes()
        {
            var uid = Guid.NewGuid();
            using (var peer = new Hl7Peer())
            using (var h = new EngineHarness())
            {
                h.Start(Hl7Kit.Module(uid, "emr", Type, peer.Port));
                peer.Send(Hl7Kit.Orm);
                // MALE maps to M, WHITE to CA, and IN1-17 1 to SEL.
                string expected = Hl7Kit.Orm
                    .Replace("|MALE||WHITE", "|M||CA")
                    .Replace("|||||||||||||1\r", "|||||||||||||SEL\r");
                Assert.Equal(expected, Hl7Kit.Text(h.WaitFor<xwmOrder>()));
                Assert.Equal("AA", Hl7Kit.Parse(peer.Receive()).Header.MSA_Segment.f01_AcknowledgementCode);
            }
        }

        [Fact]
        public void J035_2_DeviceInfo() => Hl7Kit.DeviceInfo(Type, kvDeviceType.DvTranslator);
    }

    /// <summary>065 HL7InBound: generic inbound HL7, mapped to standard codes.</summary>
    public class HL7InBoundTests
    {
        private const string Type = "prineTia.Translator.HL7InBound.QuaritoHL7InBound, prineTia.Translator.HL7InBound";

        [Fact]
        public void J065_1_InboundResultsMappedToStandardCodes()
        {
            var uid = Guid.NewGuid();
            // Input codes: sex 2, race B^Black~X and relationship 5. Each race repetition is
            // mapped, B to AA and X to U, so they come out as M, AA^Black~U and OTH.
            string oru = Hl7Kit.Oru.Replace("|F||AA^Black|", "|2||B^Black~X|").Replace("||||||||SPO", "||||||||5");
            using (var peer = new Hl7Peer())
            using (var h = new EngineHarness())
            {
                h.Start(Hl7Kit.Module(uid, "inbound", Type, peer.Port));
                peer.Send(oru);
                string expected = Hl7Kit.Oru.Replace("|F||AA^Black|", "|M||AA^Black~U|").Replace("||||||||SPO", "||||||||OTH");
                Assert.Equal(expected, Hl7Kit.Text(h.WaitFor<xwmInboundResults>()));
                Assert.Equal("AA", Hl7Kit.Parse(peer.Receive()).Header.MSA_Segment.f01_AcknowledgementCode);
            }
        }

        [Fact]
        public void J065_1_TextWithoutMsh_IsRefusedWithAR()
        {
            using (var peer = new Hl7Peer())
            using (var h = new EngineHarness())
            {
                h.Start(Hl7Kit.Module(Guid.NewGuid(), "inbound", Type, peer.Port));
                // Text without MSH is answered AR, and the connection then still accepts and
                // forwards the next message.
                peer.Send("PID|1||12345\r");
                Assert.Equal("AR", Hl7Kit.Parse(peer.Receive()).Header.MSA_Segment.f01_AcknowledgementCode);
                peer.Send(Hl7Kit.Oru);
                Assert.Equal(Hl7Kit.Oru, Hl7Kit.Text(h.WaitFor<xwmInboundResults>()));
            }
        }

        [Fact]
        public void J065_2_DeviceInfo() => Hl7Kit.DeviceInfo(Type, kvDeviceType.Translator);
    }
}
