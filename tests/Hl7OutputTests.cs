/*
 * Tests translators whose output leaves through REST or file connectors, plus inbound HL7 parts.
 * Hl7OutKit writes module sections for any connector type and builds an ORM whose PV1-3.4 facility
 * and PV1-44 admit time can be set. HttpEndpoint plays a web server for the REST connector: a
 * listener thread queues each request on a BlockingCollection, and Take drains it. Each test
 * starts an EngineHarness and feeds a message from the data server or an Hl7Peer. It then checks
 * what was posted, written to disk or forwarded, together with xwmStatus replies and audit entries
 * read back from the db folder.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using OfficeOpenXml;
using prineTia.Framework;
using Xunit;

namespace prineTia.Tests
{
    /// <summary>A module section with a connector of the given type and its "connector.X" lines.</summary>
    internal static class Hl7OutKit
    {
        /// <summary>
        /// Same section shape as Hl7Kit.Module, but the connector type and its lines are the
        /// caller's. lines_ is inserted verbatim, so inner settings must already be separated by
        /// \n; the trailing \n closes the last one.
        /// </summary>
        public static string Module(Guid uid_, string name_, string translator_, string connector_, string lines_) =>
            "[module]\n" +
            $"uid = {uid_}\nname = {name_}\ndescription = {name_} interface\n" +
            $"translator = {translator_}\nconnector = {connector_}\n{lines_}\n";

        /// <summary>
        /// Assembly-qualified connector types: the REST client used by SelriMex, and the file
        /// output used by the pelroZa and PgxOrders tests.
        /// </summary>
        public const string Rest = "prineTia.Engine.cnRestClient, prineTia.Engine";
        public const string FileOutput = "prineTia.Engine.cnFileOutput, prineTia.Engine";

        /// <summary>An order of one patient; admit_ is PV1-44, facility_ PV1-3.4.</summary>
        public static string Order(string control_, string accession_, string admit_ = "", string facility_ = "MAINFAC") => Hl7Kit.Msg(
            $@"MSH|^~\&|EMR|CLINIC|LIS|LAB|20240105101500||ORM^O01|{control_}|P|2.3",
            "PID|1||555^^^EMR||ROE^RICHARD^T||19700202|M||W",
            "PV1|1|O|CLIN^201^A^" + facility_ + new string('|', 16) + "V77^X" + new string('|', 25) + admit_,
            $"ORC|NW|{accession_}||||||||||DR1^HOUSE^GREG",
            $"OBR|1|{accession_}||CBC^Blood count^L|S");
    }

    /// <summary>An HTTP endpoint played on a loopback port: it keeps each request and answers with the status set.</summary>
    public sealed class HttpEndpoint : IDisposable
    {
        /// <summary>
        /// Snapshot of one HTTP request, taken on the listener thread. Accept is null when the
        /// header is absent, and Body holds the full request bytes.
        /// </summary>
        public class Request
        {
            public string Method, Path, ContentType, Accept;
            public byte[] Body;
        }

        /// <summary>
        /// Loopback prefix on a free port, ending in a slash as HttpListener prefixes require. The
        /// SelriMex tests pass it as connector.base_url.
        /// </summary>
        public readonly string BaseUrl;
        /// <summary>
        /// Public and mutable so a test can refuse with 500 and later accept. The listener thread
        /// reads it once per request.
        /// </summary>
        public int AnswerStatus = 200;
        private readonly HttpListener m_listener = new HttpListener();
        /// <summary>
        /// Hands requests from the listener thread to Take in arrival order. It is unbounded, so
        /// requests pile up rather than being lost while the test is not taking.
        /// </summary>
        private readonly BlockingCollection<Request> m_requests = new BlockingCollection<Request>();

        /// <summary>
        /// Listening starts before the constructor returns, so the URL is live before the module
        /// starts. A background thread serves one request at a time: it reads the body, queues a
        /// Request, then answers with the status and the text OK for 200 or refused otherwise.
        /// </summary>
        public HttpEndpoint()
        {
            BaseUrl = $"http://127.0.0.1:{EngineHarness.FreePort()}/";
            m_listener.Prefixes.Add(BaseUrl);
            m_listener.Start();
            new Thread(() =>
            {
                try
                {
                    // Runs until GetContext throws. Dispose closing the listener causes that, and
                    // the catch below then ends the thread.
                    for (; ; )
                    {
                        var ctx = m_listener.GetContext();
                        var ms = new MemoryStream();
                        // The body is copied completely before the request is queued, so Take
                        // never sees a partial body.
                        ctx.Request.InputStream.CopyTo(ms);
                        int status = AnswerStatus; // read before the test can take the request and change it
                        m_requests.Add(new Request
                        {
                            Method = ctx.Request.HttpMethod,
                            Path = ctx.Request.Url.AbsolutePath,
                            ContentType = ctx.Request.ContentType,
                            Accept = ctx.Request.Headers["Accept"],
                            Body = ms.ToArray()
                        });
                        // The answer goes out after queueing, so a test can already hold the
                        // request while the connector still waits for its status.
                        ctx.Response.StatusCode = status;
                        var answer = PacketEncoding.GetBytes(status == 200 ? "OK" : "refused");
                        ctx.Response.OutputStream.Write(answer, 0, answer.Length);
                        ctx.Response.Close();
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Waits up to seconds_ for the next request and throws TimeoutException if none arrives:
        /// 20 s by default, 30 s in the retry test.
        /// </summary>
        public Request Take(int seconds_ = 20)
        {
            if (m_requests.TryTake(out var r, seconds_ * 1000))
                return r;
            throw new TimeoutException("No request reached the endpoint");
        }

        /// <summary>
        /// Closing the listener frees the port and ends the serving thread through the exception it
        /// raises. Requests still queued are left untaken.
        /// </summary>
        public void Dispose() => m_listener.Close();
    }

    /// <summary>014 SelriMex: HL7 results posted to a web endpoint through the REST connector.</summary>
    public class SelriMexTests
    {
        private const string Type = "prineTia.Translator.SelriMex.QuaritoSelriMex, prineTia.Translator.SelriMex";

        /// <summary>
        /// Points the REST connector at the endpoint's base URL and appends res1_, which may be
        /// empty, as the res1 settings.
        /// </summary>
        private static string Module(Guid uid_, HttpEndpoint ep_, string res1_) =>
            Hl7OutKit.Module(uid_, "selrimex", Type, Hl7OutKit.Rest, $"connector.base_url = {ep_.BaseUrl}\n{res1_}");

        /// <summary>What 014 posts for a message: MSH-15 and MSH-16 there and empty, relationship SPO mapped to S, a form feed after it.</summary>
        private static string Posted(string oru_) => oru_.Replace("|P|2.3\r", "|P|2.3||||\r").Replace("||||||||SPO", "||||||||S") + "\f";

        [Fact]
        public void J014_1_ResultsArePostedToTheEndpointOfTheRes1Settings()
        {
            var uid = Guid.NewGuid();
            using (var ep = new HttpEndpoint())
            using (var h = new EngineHarness())
            {
                // The res1 settings choose path, method, content type and Accept. The endpoint
                // api/hl7/results resolves against base_url to the path /api/hl7/results.
                h.Start(Module(uid, ep, "param.res1_endpoint = api/hl7/results\nparam.res1_method = PUT\n" +
                                        "param.res1_content_type = application/hl7-v2\nparam.res1_accept = text/plain"));
                // PID-8 set to U; the expected body shows it posted as an empty field.
                string oru = Hl7Kit.Oru.Replace("|F||AA^Black|", "|U||AA^Black|");
                var results = new xwmResults { BinaryBlob = PacketEncoding.GetBytes(oru) };
                h.SendFromDataServer(uid, results);

                var request = ep.Take();
                Assert.Equal("PUT", request.Method);
                Assert.Equal("/api/hl7/results", request.Path);
                Assert.Equal("application/hl7-v2", request.ContentType);
                Assert.Equal("text/plain", request.Accept);
                // Expected body: the input with PID-8 blanked, then the Posted shaping of
                // MSH-15/16, SPO mapped to S and a trailing form feed.
                Assert.Equal(Posted(oru.Replace("|U||AA^Black|", "|||AA^Black|")), PacketEncoding.GetString(request.Body));
                var status = h.WaitFor<xwmStatus>();
                Assert.Equal(results.MessageUid, status.RefMessageUid);
                // A NORMAL status referencing the results' MessageUid follows the 200 answer.
                Assert.Equal(kvStatusCode.NORMAL, status.StatusCode);
            }
        }

        [Fact]
        public void J014_1_NoRes1Settings_PostedToTheBaseUrl()
        {
            var uid = Guid.NewGuid();
            using (var ep = new HttpEndpoint())
            using (var h = new EngineHarness())
            {
                // With no res1 lines the post is a POST to the base path / with no Accept header.
                h.Start(Module(uid, ep, ""));
                h.SendFromDataServer(uid, new xwmResults { BinaryBlob = PacketEncoding.GetBytes(Hl7Kit.Oru) });
                var request = ep.Take();
                Assert.Equal("POST", request.Method);
                Assert.Equal("/", request.Path);
                Assert.Null(request.Accept);
                Assert.Equal(Posted(Hl7Kit.Oru), PacketEncoding.GetString(request.Body));
            }
        }

        [Fact]
        public void J014_1_EndpointRefuses_MessageIsPostedAgainUntilTaken()
        {
            var uid = Guid.NewGuid();
            // The endpoint refuses every post with 500 until the test changes AnswerStatus.
            using (var ep = new HttpEndpoint { AnswerStatus = 500 })
            using (var h = new EngineHarness())
            {
                h.Start(Module(uid, ep, "param.res1_endpoint = results"));
                var results = new xwmResults { BinaryBlob = PacketEncoding.GetBytes(Hl7Kit.Oru) };
                h.SendFromDataServer(uid, results);
                ep.Take();
                // The refused post is taken, and no status of any kind arrives within 2 s.
                Assert.Throws<TimeoutException>(() => h.WaitFor<xwmStatus>(2));
                // After switching to 200, the test waits up to 30 s for the repost, which must
                // carry the same body.
                ep.AnswerStatus = 200;
                Assert.Equal(Posted(Hl7Kit.Oru), PacketEncoding.GetString(ep.Take(30).Body));
                // Only the accepted post produces the status for the message.
                Assert.Equal(results.MessageUid, h.WaitFor<xwmStatus>().RefMessageUid);
            }
        }
    }

    /// <summary>039 SDB2400: HL7 ORU from the analyser, ACKed and forwarded as ASTM, a message per patient.</summary>
    public class SDB2400Tests
    {
        private const string Type = "prineTia.Translator.SDB2400.SDB2400, prineTia.Translator.SDB2400";

        /// <summary>
        /// Three PIDs: P001 with two results, P009 with no order and P002 with one result. OBX-6
        /// units carry a component (10*3/uL^x), and the first OBX has ^^TECHA in OBX-16; both show
        /// how these fields land in ASTM.
        /// </summary>
        private static readonly string Oru = Hl7Kit.Msg(
            @"MSH|^~\&|SDB2400|LAB|||20240105153000||ORU^R01|RUN42|P|2.4",
            "PID|1||P001||DOE^JANE^Q||19800101|F",
            "OBR|1||||R|20240105150000|20240105151000|||||||||||||S100",
            "OBX|1|NM||WBC|6.1|10*3/uL^x|||||F|||||^^TECHA",
            "OBX|2|NM||HGB|13.5|g/dL|||||F",
            "PID|2||P009||NOE^NED||19900909|M",
            "PID|3||P002||ROE^RICHARD||19700202|M",
            "OBR|1||||S|20240105150500|20240105151500|||||||||||||S200",
            "OBX|1|NM||PLT|250|10*3/uL|||||F");

        [Fact]
        public void J039_1_OruIsAckedOnce_EachPatientReachesTheDataServerAsAstm()
        {
            var uid = Guid.NewGuid();
            using (var peer = new Hl7Peer())
            using (var h = new EngineHarness())
            {
                h.Start(Hl7Kit.Module(uid, "sdb", Type, peer.Port));
                peer.Send(Oru);
                // One AA ACK, with MSA-2 RUN42, answers the whole ORU.
                var ack = Hl7Kit.Parse(peer.Receive()).Header;
                Assert.Equal("AA", ack.MSA_Segment.f01_AcknowledgementCode);
                Assert.Equal("RUN42", ack.MSA_Segment.f02_MessageControlId);

                // Two ASTM messages arrive, P001 then P002; P009, which has no results, produces
                // none.
                var first = h.WaitFor<xwmResults>();
                var second = h.WaitFor<xwmResults>();
                Assert.Equal(kvKey.Astm, first.BlobType);
                Assert.Equal(uid, first.SourceDeviceUid);
                string a = Hl7Kit.Text(first), b = Hl7Kit.Text(second);
                // The H record uses the delimiters ~^\, MSH-3 as sender and MSH-7 as timestamp.
                // Birth dates gain 000000 as a time, unit components are joined (10*3/uL^x becomes
                // 10*3/uLx), and OBX-16's third component fills the operator field.
                Assert.StartsWith("H|~^\\|||SDB2400|||||||P||20240105153000\r", a);
                Assert.Contains("\rP|1|P001|||DOE^JANE^Q||19800101000000|F|", a);
                // The order test becomes ^Complete Blood Count^^CBC although the OBR names no
                // test. OBR-5 priority and the OBR-6/7 times carry over.
                Assert.Contains("\rO|1|S100||^Complete Blood Count^^CBC|R|20240105150000|20240105151000|", a);
                Assert.Contains("\rR|1|^WBC^^WBC|6.1|10*3/uLx||||||TECHA||", a);
                Assert.Contains("\rR|2|^HGB^^HGB|13.5|g/dL||||||||", a);
                // P002 is absent from the first message, so each patient travels in a message of
                // its own.
                Assert.DoesNotContain("P002", a);
                Assert.Contains("\rP|1|P002|||ROE^RICHARD||19700202000000|M|", b);
                Assert.Contains("\rO|1|S200||^Complete Blood Count^^CBC|S|", b);
                Assert.Contains("\rR|1|^PLT^^PLT|250|10*3/uL||||||||", b);
                // The part answers the ORU itself; the base adds no second ACK.
                Assert.Throws<TimeoutException>(() => peer.Receive(2));
            }
        }

        [Fact]
        public void J039_1_MessageOtherThanOru_IsNeitherAckedNorForwarded()
        {
            using (var peer = new Hl7Peer())
            using (var h = new EngineHarness())
            {
                h.Start(Hl7Kit.Module(Guid.NewGuid(), "sdb", Type, peer.Port));
                // An ORM to this part gets no ACK within 3 s and then no results within 1 s.
                peer.Send(Hl7Kit.Orm);
                Assert.Throws<TimeoutException>(() => peer.Receive(3));
                Assert.Throws<TimeoutException>(() => h.WaitFor<xwmResults>(1));
            }
        }
    }

    /// <summary>058 pelroZa: outgoing HL7 written to files named by a template.</summary>
    public class PelroZaTests
    {
        private const string Type = "prineTia.Translator.pelroZa.TpmpelroZa, prineTia.Translator.pelroZa";

        /// <summary>
        /// File output goes into drop under the harness folder, with the caller's name template and
        /// extension and with auditing on.
        /// </summary>
        private static string Module(Guid uid_, string fileName_, string fileExt_) =>
            Hl7OutKit.Module(uid_, "pelroza", Type, Hl7OutKit.FileOutput,
                $"connector.folder = drop\nparam.file_name = {fileName_}\nparam.file_ext = {fileExt_}\nparam.create_audit_entry = true");

        [Fact]
        public void J058_1_MessageWrittenToAFileNamedByTheTemplate_Audited()
        {
            var uid = Guid.NewGuid();
            string dir;
            using (var h = new EngineHarness())
            {
                dir = h.Dir;
                // LocationCode comes from PV1-3.4, NORTH here, and DateTime is formatted
                // MMddyyyyHHmmss. The file is therefore named ORD_NORTH_, then 14 digits, then
                // .hl7.
                h.Start(Module(uid, "ORD_{LocationCode}_{DateTime}", ".hl7"));
                var order = new xwmOrder { BinaryBlob = PacketEncoding.GetBytes(Hl7OutKit.Order("C1", "ACC9", facility_: "NORTH")) };
                // The file name holds whole seconds, so the parsed time is checked from before
                // minus 1 s up to now.
                var before = DateTime.Now;
                h.SendFromDataServer(uid, order);
                var status = h.WaitFor<xwmStatus>();
                Assert.Equal(order.MessageUid, status.RefMessageUid);
                Assert.Equal(kvStatusCode.NORMAL, status.StatusCode);

                var file = Assert.Single(Directory.GetFiles(Path.Combine(dir, "drop")));
                var m = Regex.Match(Path.GetFileName(file), @"^ORD_NORTH_(\d{14})\.hl7$");
                Assert.True(m.Success, file);
                var written = DateTime.ParseExact(m.Groups[1].Value, "MMddyyyyHHmmss", null);
                Assert.InRange(written, before.AddSeconds(-1), DateTime.Now);
                // The written text is the order with MSH-6 replaced by the location, so the
                // receiving facility reads NORTH.
                string expected = Hl7OutKit.Order("C1", "ACC9", facility_: "NORTH").Replace("|LIS|LAB|", "|LIS|NORTH|");
                Assert.Equal(expected, File.ReadAllText(file, PacketEncoding.StringEncoding));

                // The audit list is read back from db/pelroza-audit.db using the translator's log.
                // It holds one entry: ORC-2 as the accession, and the name as LAST,FIRST MIDDLE.
                var audit = new DiskBackedSyncList<AuditQueEntry>(h.Translator(uid).Log, Path.Combine(dir, "db", "pelroza-audit.db"));
                audit.ReadFromDisk();
                var entry = Assert.Single(audit.Find(e => true));
                Assert.Equal("ACC9", entry.AccessionNumber);
                Assert.Equal("ROE,RICHARD T", entry.PatientName);
                Assert.Equal(kvStatusCode.Success, entry.Status);
            }
        }

        [Fact]
        public void J058_1_LocationMadeFitForAFileName_ExtensionGetsItsDot()
        {
            var uid = Guid.NewGuid();
            using (var h = new EngineHarness())
            {
                // The template is the location alone, and the extension has no dot. EAST/WING
                // becomes EAST_WING and .. becomes __, and each name gets .txt.
                h.Start(Module(uid, "{LocationCode}", "txt"));
                h.SendFromDataServer(uid, new xwmOrder { BinaryBlob = PacketEncoding.GetBytes(Hl7OutKit.Order("C1", "A1", facility_: "EAST/WING")) });
                // Waiting for each status means each file has been written before the next order
                // is sent.
                h.WaitFor<xwmStatus>();
                h.SendFromDataServer(uid, new xwmOrder { BinaryBlob = PacketEncoding.GetBytes(Hl7OutKit.Order("C2", "A2", facility_: "..")) });
                h.WaitFor<xwmStatus>();
                // Ordinal sorting puts E (0x45) before _ (0x5F), which fixes the order of the
                // expected names.
                var names = Directory.GetFiles(Path.Combine(h.Dir, "drop")).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal);
                Assert.Equal(new[] { "EAST_WING.txt", "__.txt" }, names);
            }
        }
    }

    /// <summary>059 dorreZoOrders: orders of one admission merged into one order for the data server.</summary>
    public class DorreZoOrdersTests
    {
        private const string Type = "prineTia.Translator.dorreZoOrders.TpmeMdOrders, prineTia.Translator.dorreZoOrders";

        [Fact]
        public void J059_1_OrdersWithTheSameAdmitTime_MergedIntoOneOrder()
        {
            var uid = Guid.NewGuid();
            using (var peer = new Hl7Peer())
            using (var h = new EngineHarness())
            {
                // A merge window of 2 s. The first order's room is changed to 201-EAST-WING; in
                // the merged order it reads 201-EAST.
                h.Start(Hl7Kit.Module(uid, "dorrezo", Type, peer.Port, "param.Dorrezo_Timer = 2\n"));
                peer.Send(Hl7OutKit.Order("C1", "ACC1", "20240105153000").Replace("CLIN^201^", "CLIN^201-EAST-WING^"));
                peer.Send(Hl7OutKit.Order("C2", "ACC2", "20240105153000"));
                // Both ORMs carry the same PV1-44 admit time, so one xwmOrder arrives with one
                // patient and both ORC groups in arrival order.
                var order = Hl7Kit.Parse(Hl7Kit.Text(h.WaitFor<xwmOrder>()));
                var patient = Assert.Single(order.Header.Patients);
                Assert.Equal("201-EAST", patient.PV1.f03_PatientLocation.c02_Room);
                Assert.Equal("555^^^EMR", patient.f02_PatientIdExternal);
                Assert.Equal("V77", patient.PV1.f19_VisitId);
                Assert.Equal(new[] { "ACC1", "ACC2" }, patient.ORC.Select(o => o.f02_PlacerOrderNumber));
                // The admit time is written into ORC-3 and OBR-3 as the filler order number.
                Assert.All(patient.ORC, o => Assert.Equal("20240105153000", o.f03_FillerOrderNumber));
                Assert.All(patient.ORC.SelectMany(o => o.OBR), o => Assert.Equal("20240105153000", o.f03_FillerOrderNumber));
                // The second group keeps its own fields through the merge: ORC-12 orderer and
                // OBR-4 test.
                Assert.Equal("DR1^HOUSE^GREG", patient.ORC[1].GetField(12));
                Assert.Equal("CBC^Blood count^L", patient.ORC[1].OBR[0].GetField(4));
                // No second order arrives within 4 s; the merged message is the only one.
                Assert.Throws<TimeoutException>(() => h.WaitFor<xwmOrder>(4));
            }
        }

        [Fact]
        public void J059_1_OtherAdmitTimeOrLateOrder_StartsANewOrder()
        {
            var uid = Guid.NewGuid();
            using (var peer = new Hl7Peer())
            using (var h = new EngineHarness())
            {
                // A merge window of 4 s. The second ORM has a different admit time, so ACC1 is
                // sent before that window could end.
                h.Start(Hl7Kit.Module(uid, "dorrezo", Type, peer.Port, "param.Dorrezo_Timer = 4\n"));
                peer.Send(Hl7OutKit.Order("C1", "ACC1", "20240105153000"));
                peer.Send(Hl7OutKit.Order("C2", "ACC2", "20240105160000"));
                // The pending order goes at once when an order of another admission comes.
                Assert.Equal("ACC1", Assert.Single(Hl7Kit.Parse(Hl7Kit.Text(h.WaitFor<xwmOrder>(3))).Header.Patients[0].ORC).f02_PlacerOrderNumber);
                // ACC2 goes on its own once its window has passed.
                Assert.Equal("ACC2", Assert.Single(Hl7Kit.Parse(Hl7Kit.Text(h.WaitFor<xwmOrder>())).Header.Patients[0].ORC).f02_PlacerOrderNumber);
                // After the window an order of the same admission is an order of its own.
                peer.Send(Hl7OutKit.Order("C3", "ACC3", "20240105160000"));
                // ACC3 shares ACC2's admit time, but ACC2 has already been sent, so ACC3 forms a
                // one-group order.
                Assert.Equal("ACC3", Assert.Single(Hl7Kit.Parse(Hl7Kit.Text(h.WaitFor<xwmOrder>())).Header.Patients[0].ORC).f02_PlacerOrderNumber);
            }
        }
    }

    /// <summary>076 LanveNia: inbound orders with the medication list built from the answers.</summary>
    public class LanveNiaTests
    {
        private const string Type = "prineTia.Translator.LanveNia.TmpLanveNia, prineTia.Translator.LanveNia";

        [Fact]
        public void J076_1_MedicationListBuiltFromTheAnswers_Audited()
        {
            var uid = Guid.NewGuid();
            // The OBX answers under the OBR set up the medication list. MEDn names a drug and
            // LASTn gives the last-taken text for the same n, and a drug of none is left out.
            // PID-8 N and PID-10 B exercise the sex and race mappings.
            string orm = Hl7Kit.Msg(
                @"MSH|^~\&|LANVENIA|SITE9|LIS|LAB|20240105101500||ORM^O01|L1|P|2.3",
                "PID|1||777||POE^ANNA^B||19900303|N||B",
                "PV1|1|O|WARD",
                "ORC|NW|PL1|FIL1||||||20240105153000",
                "OBR|1|PL1^EMR||TOX^Tox screen^L",
                "OBX|1|ST|MED1^Medication 1||Aspirin",
                "OBX|2|ST|LAST1^Last taken 1||yesterday",
                "OBX|3|ST|MED2^Medication 2||none",
                "OBX|4|ST|MED3^Medication 3||Metformin");
            string dir;
            using (var peer = new Hl7Peer())
            using (var h = new EngineHarness())
            {
                dir = h.Dir;
                h.Start(Hl7Kit.Module(uid, "lanvenia", Type, peer.Port, "param.create_audit_entry = true\n"));
                peer.Send(orm);
                // The order is awaited before the ACK is read; each is taken from its own channel.
                string text = Hl7Kit.Text(h.WaitFor<xwmOrder>());
                Assert.Equal("AA", Hl7Kit.Parse(peer.Receive()).Header.MSA_Segment.f01_AcknowledgementCode);

                var patient = Hl7Kit.Parse(text).Header.Patients[0];
                // MXO segments come right after PV1, numbered by the OBX set id: 2 and 4 here,
                // with 3 left out as none. Aspirin carries its last-taken text as a third
                // component.
                Assert.Contains("\rPV1|1|O|WARD\rMXO|2|^Aspirin^yesterday\rMXO|4|^Metformin\rORC|", text);
                // Sex N maps to U and race B to AA. ORC-13's point of care takes MSH-4, and OBR-2
                // keeps only its first component.
                Assert.Equal("U", patient.f08_sex);
                Assert.Equal("AA", patient.f10_Race.c01_ID);
                Assert.Equal("SITE9", patient.ORC[0].f13_EntersLocation.c01_PointOfCare);
                var obr = patient.ORC[0].OBR[0];
                Assert.Equal("PL1", obr.f02_PlacerOrderNumber);
                // OBR-6 is ORC-9's time with a .0000 fraction appended.
                Assert.StartsWith("20240105153000.0000", obr.GetField(6));

                // The audit entry takes ORC-3 (FIL1) as the accession, not ORC-2.
                var audit = new DiskBackedSyncList<AuditQueEntry>(h.Translator(uid).Log, Path.Combine(dir, "db", "lanvenia-audit.db"));
                audit.ReadFromDisk();
                var entry = Assert.Single(audit.Find(e => true));
                Assert.Equal("FIL1", entry.AccessionNumber);
                Assert.Equal("POE,ANNA B", entry.PatientName);
            }
        }
    }

    /// <summary>079 PgxOrders: each PGx order message written as an .xlsx requisition.</summary>
    public class PgxOrdersTests
    {
        private const string Type = "prineTia.Translator.PgxOrders.QuaritoPgxOrders, prineTia.Translator.PgxOrders";

        /// <summary>
        /// Two patients. The first has question OBX before the orders (report format F02, smoker
        /// No) and two RXO medications. The second has no questions or medications. Each OBR
        /// carries genotype OBX keyed by rs id.
        /// </summary>
        private static readonly string Orm = Hl7Kit.Msg(
            @"MSH|^~\&|EMR|CLINIC|PGX|LAB|20240105101500||ORM^O01|PG1|P|2.3",
            "PID|1||101||DOE^JANE^Q||19800101|F||AA^Black|||||||||123-45-6789",
            "PV1|1|O|^^^^^^^^North Clinic",
            "OBX|1|ST|Q1^Report format type||F02",
            "OBX|2|ST|Q2^Smoker||No",
            "RXO|WARFARIN",
            "RXO|CLOPIDOGREL",
            "ORC|NW|PL1|F1001|||||||||DR1^HOUSE^GREG^^^Dr",
            "OBR|1|PL1|F1001|PGX^PGx panel|||20240103090000|||||||20240104100000|Buccal swab",
            "OBX|1|ST|rs1065852||C/T",
            "OBX|2|ST|rs4244285||G/G",
            "PID|2||102||ROE^RICHARD||19700202|M||CA^White",
            "PV1|1|O|^^^^^^^^South Clinic",
            "ORC|NW|PL2|F1002|||||||||DR2^WHO^JOHN^^^Dr",
            "OBR|1|PL2|F1002|PGX^PGx panel|||20240103091500|||||||20240104101500|Blood",
            "OBX|1|ST|rs1065852||C/C");

        [Fact]
        public void J079_1_OrderWrittenAsAWorkbook_EachPatientInItsColumns()
        {
            var uid = Guid.NewGuid();
            // The working folder is process-wide, and the finally restores it even when an
            // assertion throws.
            string cwd = Environment.CurrentDirectory;
            using (var h = new EngineHarness())
            {
                // The part writes to C:\PgxSoftware\Orders\, which under Mono is a file name in the working folder.
                Environment.CurrentDirectory = h.Dir;
                try
                {
                    h.Start(Hl7OutKit.Module(uid, "pgx", Type, Hl7OutKit.FileOutput, "connector.folder = out"));
                    var order = new xwmOrder { BinaryBlob = PacketEncoding.GetBytes(Orm) };
                    h.SendFromDataServer(uid, order);
                    var status = h.WaitFor<xwmStatus>();
                    Assert.Equal(order.MessageUid, status.RefMessageUid);
                    Assert.Equal(kvStatusCode.NORMAL, status.StatusCode);
                }
                finally
                {
                    Environment.CurrentDirectory = cwd;
                }
                // The workbook lies directly in h.Dir. Its whole name is the C:\ path, ending in
                // 16 digits and .xlsx.
                var file = Assert.Single(Directory.GetFiles(h.Dir, "*.xlsx"));
                Assert.Matches(@"^C:\\PgxSoftware\\Orders\\\d{16}\.xlsx$", Path.GetFileName(file));
                using (var package = new ExcelPackage(new FileInfo(file)))
                {
                    var ws = package.Workbook.Worksheets["Sheet1"];
                    // Returns null for an empty cell.
                    string Cell(string a_) => ws.Cells[a_].Value?.ToString();
                    Assert.Equal("Accession number", Cell("A1"));
                    Assert.Equal("Current medications", Cell("A17"));
                    Assert.Equal("Smoker", Cell("A30"));
                    // Column B is patient 1: the accession from OBR-3, name parts, the clinic from
                    // PV1-3.9, and the orderer as title plus last name. Then the birth date as
                    // MM/dd/yyyy, PID-19, sex spelled out and the race text.
                    Assert.Equal(new[] { "F1001", "JANE", "DOE", "Q", "North Clinic", "Dr HOUSE", "01/01/1980", "123-45-6789", "FEMALE", "Black" },
                        new[] { "B1", "B2", "B3", "B4", "B6", "B7", "B8", "B9", "B10", "B11" }.Select(Cell));
                    // Collection and receipt dates come from OBR-7 and OBR-14 in the same format,
                    // followed by OBR-15 specimen, report format, the RXO medications and the
                    // smoker answer.
                    Assert.Equal(new[] { "01/03/2024", "01/04/2024", "Buccal swab", "F02", "WARFARIN", "CLOPIDOGREL", "No" },
                        new[] { "B12", "B13", "B15", "B16", "B17", "B18", "B30" }.Select(Cell));
                    // The genotype block starts with a patient label in row 33 and headers in row
                    // 34, then one rs id per row from row 35.
                    Assert.Equal(new[] { "Patient 1", "rs#", "Genotype", "rs1065852", "C/T", "rs4244285", "G/G" },
                        new[] { "B33", "B34", "C34", "B35", "C35", "B36", "C36" }.Select(Cell));
                    // Patient 2 fills columns D and E. With no report-format answer it gets F01.
                    Assert.Equal(new[] { "F1002", "RICHARD", "MALE", "F01", "Patient 2", "rs1065852", "C/C" },
                        new[] { "D1", "D2", "D10", "D16", "D33", "D35", "E35" }.Select(Cell));
                    // B1:C1 is merged because each patient spans two columns.
                    Assert.True(ws.Cells["B1:C1"].Merge);
                }
            }
        }
    }
}
