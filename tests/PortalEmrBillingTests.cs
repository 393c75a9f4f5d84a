/*
 * Tests four engine modules, each started alone in an EngineHarness and fed through
 * SendFromDataServer. The portal server answers wire-message queries from TCP clients using what
 * the data server pushed, and it forwards client orders. The EMR data server writes results and
 * orders into SQLite. JalreTo posts ASTM text to an HTTP endpoint and retries after failures.
 * SolmeNex turns HL7 results into patients, visits and charges at BillingService. Tests check what
 * reached the peer, the database, or the xwmStatus messages read with WaitFor.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Data.Sqlite;
using prineTia.Framework;
using prineTia.Stubs.BillingService;
using Xunit;

namespace prineTia.Tests
{
    /// <summary>037 xPortalServer: portal clients speak wire messages to it over TCP; it answers from what the data server pushed.</summary>
    public class xPortalServerTests
    {
        private const string Type = "prineTia.Translator.xPortalServer.TpmxPortalServer, prineTia.Translator.xPortalServer";
        /// <summary>
        /// A single client uid is used for every query, and the answers must name it.
        /// </summary>
        private static readonly Guid Client = Guid.NewGuid();

        /// <summary>Starts the engine with the portal listening on port_, and connects a client to it.</summary>
        private static TcpClient Start(EngineHarness h_, Guid uid_, int port_)
        {
            // connector.listen = true makes the module the listening side, so the test connects as
            // the client.
            h_.Start(EngineHarness.Module(uid_, "portal", Type, port_, "connector.listen = true"));
            // Retries every 100 ms while the module opens its port; after 10 s the filter turns
            // false and the SocketException fails the test.
            for (var until = DateTime.Now.AddSeconds(10); ; Thread.Sleep(100))
                try { return new TcpClient("127.0.0.1", port_); }
                catch (SocketException) when (DateTime.Now < until) { }
        }

        /// <summary>Writes the requests in one write and returns the last of their answers.</summary>
        private static T Ask<T>(TcpClient c_, params xWireMessageBase[] xwm_) where T : xWireMessageBase => Answer<T>(c_, xwm_.SelectMany(x => x.Serialize()).ToArray(), xwm_.Length);

        /// <summary>
        /// Reads count_ answers and returns only the last, so the earlier ones are consumed off the
        /// stream. The one parse state keeps leftover bytes between messages, so several answers
        /// arriving in a single read are split correctly.
        /// </summary>
        private static T Answer<T>(TcpClient c_, byte[] data_, int count_ = 1) where T : xWireMessageBase
        {
            c_.GetStream().Write(data_, 0, data_.Length);
            var ps = new xWireParseState();
            var buf = new byte[8192];
            // A read that waits longer than 10 s throws, failing the test instead of hanging it.
            c_.ReceiveTimeout = 10000;
            xWireMessageBase last = null;
            for (int i = 0; i < count_; i++)
            {
                while (!ps.TryParseHeader())
                    ps.AppendData(new PacketBuffer(buf.Take(c_.GetStream().Read(buf, 0, buf.Length)).ToArray(), true));
                last = xWireMessageBase.Deserialize(ps);
            }
            // Fails unless the last answer has type T, and returns it typed.
            return Assert.IsType<T>(last);
        }

        private static xwmInfoRequest Query(kvCommandCode code_) => new xwmInfoRequest { CommandCode = code_, ClientUid = Client };

        [Fact]
        public void J037_1_ClientGetsCompendiumAndResultsTheDataServerPushed_LicenceQueryFails()
        {
            var uid = Guid.NewGuid();
            int port = EngineHarness.FreePort();
            using (var h = new EngineHarness())
            using (var client = Start(h, uid, port))
            using (var other = new TcpClient("127.0.0.1", port))
            {
                // a request begun on another connection is no part of this one's
                var request = Query(kvCommandCode.LICENSE_QUERY).Serialize();
                // Sends only the first 8 bytes of a licence query on the second connection; the
                // rest follows later, after the other client has been served.
                other.GetStream().Write(request, 0, 8);
                // Gives the server time to take in the partial bytes before the other connection
                // speaks.
                Thread.Sleep(300);
                // Before the data server has pushed anything, a compendium query is answered with
                // this text.
                Assert.Equal("No Compendium Available", Ask<xwmInfoResponse>(client, Query(kvCommandCode.COMPENDIUM_QUERY)).StatusDescription);
                // The remaining bytes complete the held request, and its answer still names the
                // client.
                Assert.Equal(Client, Answer<xwmLicenseResponse>(other, request.Skip(8).ToArray()).clientUid);
                // two requests in one write are both answered; "no results" names the client
                Assert.Equal(Client, Ask<xwmPortalResults>(client, Query(kvCommandCode.COMPENDIUM_QUERY), Query(kvCommandCode.PORTAL_RESULTS)).ClientUid);
                h.SendFromDataServer(uid, new xwmInfoResponse { ClientUid = Client, ResponseCode = kvCommandCode.COMPENDIUM_QUERY, BinaryBlob = PacketEncoding.GetBytes("<compendium/>") });
                h.SendFromDataServer(uid, new xwmWebPortalInit { ClientUid = Client, BinaryBlob = PacketEncoding.GetBytes("<init/>") });
                h.SendFromDataServer(uid, new xwmPortalResults { ClientUid = Client, BinaryBlob = PacketEncoding.GetBytes(Hl7Kit.Oru) });
                // Fixed pause so the module has stored the pushed messages before they are
                // queried.
                Thread.Sleep(500);

                Assert.Equal("<compendium/>", PacketEncoding.GetString(Ask<xwmInfoResponse>(client, Query(kvCommandCode.COMPENDIUM_QUERY)).BinaryBlob));
                Assert.Equal(Hl7Kit.Oru, PacketEncoding.GetString(Ask<xwmPortalResults>(client, Query(kvCommandCode.PORTAL_RESULTS)).BinaryBlob));
                // Results are handed out once: a second query gets an empty blob.
                Assert.Empty(Ask<xwmPortalResults>(client, Query(kvCommandCode.PORTAL_RESULTS)).BinaryBlob);
                var licence = Ask<xwmLicenseResponse>(client, Query(kvCommandCode.LICENSE_QUERY));
                // The licence query fails even after the pushes, but its answer still carries the
                // client uid.
                Assert.Equal(kvStatusCode.FAILURE, licence.StatusCode);
                Assert.Equal(Client, licence.clientUid);
            }
        }

        [Fact]
        public void J037_2_PortalOrderReachesTheDataServer()
        {
            var uid = Guid.NewGuid();
            using (var h = new EngineHarness())
            using (var client = Start(h, uid, EngineHarness.FreePort()))
            {
                // ASTM records separated by carriage returns, sent as one raw wire message.
                var order = new xwmPortalOrder { ClientUid = Client, BlobType = kvKey.xAstm, BinaryBlob = PacketEncoding.GetBytes("H|\\^&\rO|1|W1||^^^GLU\rL|1|N\r") };
                var data = order.Serialize();
                client.GetStream().Write(data, 0, data.Length);
                var got = h.WaitFor<xwmPortalOrder>();
                // The module forwards the order unchanged, with the same MessageUid and blob, and
                // stamps SourceDeviceUid with its own module uid.
                Assert.Equal(order.MessageUid, got.MessageUid);
                Assert.Equal(Client, got.ClientUid);
                Assert.Equal(uid, got.SourceDeviceUid);
                Assert.Equal(order.BinaryBlob, got.BinaryBlob);
            }
        }
    }

    /// <summary>061 EmrDataServer: what is routed to it is kept in xEmr.db.</summary>
    public class EmrDataServerTests
    {
        [Fact]
        public void J061_1_ResultsAndOrdersRoutedToItAreRowsInXEmrDb()
        {
            var uid = Guid.NewGuid();
            using (var h = new EngineHarness())
            {
                h.Start(Hl7OutKit.Module(uid, "emr", "prineTia.Translator.EmrDataServer.QuaritoEmrDataServer, prineTia.Translator.EmrDataServer", "", ""));
                var results = new xwmResults { BlobType = kvKey.xAstm, BinaryBlob = PacketEncoding.GetBytes("H|\\^&\rP|1|P1\rL|1|N\r") };
                var order = new xwmOrder { BlobType = kvKey.xAstm, BinaryBlob = PacketEncoding.GetBytes("H|\\^&\rO|1|S1\rL|1|N\r") };
                h.SendFromDataServer(uid, results);
                h.SendFromDataServer(uid, order);
                // Fixed wait for both rows to be written; no status message marks completion.
                Thread.Sleep(1500);
                using (var db = new SqliteConnection("Data Source=" + Path.Combine(h.Config.DatabaseDir, "xEmr.db")))
                {
                    db.Open();
                    // Each table must hold exactly one row; the row records the data server as the
                    // source and stores the whole serialized wire message, not just its
                    // BinaryBlob.
                    foreach (var (table, xwm) in new (string, xWireMessageBase)[] { ("xresult", results), ("xorders", order) })
                        using (var cmd = new SqliteCommand("SELECT source_device_uid, blob FROM " + table, db))
                        using (var r = cmd.ExecuteReader())
                        {
                            Assert.True(r.Read(), table + " has no row");
                            Assert.Equal(EngineHarness.DataServerUid.ToString(), r.GetString(0));
                            Assert.Equal(xwm.Serialize(), (byte[])r[1]);
                            Assert.False(r.Read());
                        }
                }
            }
        }
    }

    /// <summary>071 JalreTo: results exported as ASTM text through the REST connector.</summary>
    public class JalreToTests
    {
        /// <summary>
        /// Complete ASTM export holding header, patient, order with specimen SPEC77, result and
        /// terminator, separated by carriage returns.
        /// </summary>
        private const string Astm = "H|\\^&|||LIS\rP|1|PR77|||Doe^Jane^Q\rO|1|SPEC77||^^^GLU\rR|1|^^^GLU|98|mg/dL\rL|1|N\r";

        /// <summary>
        /// base_url holds the full upload path; reconnect_timeout sets a 500 ms wait between
        /// attempts after a failure.
        /// </summary>
        private static string Module(Guid uid_, HttpEndpoint ep_) => Hl7OutKit.Module(uid_, "jalreto", "prineTia.Translator.JalreTo.QuaritoJalreTo, prineTia.Translator.JalreTo",
            Hl7OutKit.Rest, $"connector.base_url = {ep_.BaseUrl}upload/results.astm\nparam.reconnect_timeout = 500");

        [Fact]
        public void J071_1_ResultsArriveAsAstmTextAtTheEndpoint()
        {
            var uid = Guid.NewGuid();
            using (var ep = new HttpEndpoint())
            using (var h = new EngineHarness())
            {
                h.Start(Module(uid, ep));
                // a result whose order has no specimen id, or with no patient, holds up none after it
                foreach (string incomplete in new[] { Astm.Replace("SPEC77", ""), "H|\\^&|||LIS\rL|1|N\r" })
                {
                    h.SendFromDataServer(uid, new xwmResults { BlobType = kvKey.xAstm, BinaryBlob = PacketEncoding.GetBytes(incomplete) });
                    Assert.Equal(incomplete, PacketEncoding.GetString(ep.Take().Body));
                }
                h.SendFromDataServer(uid, new xwmResults { BlobType = kvKey.xAstm, BinaryBlob = PacketEncoding.GetBytes(Astm) });
                var request = ep.Take();
                Assert.Equal("/upload/results.astm", request.Path);
                Assert.Equal(Astm, PacketEncoding.GetString(request.Body));
            }
        }

        [Theory]
        [InlineData(404)]
        [InlineData(500)]
        public void J071_1_EndpointFails_ErrorReported_ResultsSentAgainAfterTheReconnectTime(int answerStatus_)
        {
            var uid = Guid.NewGuid();
            using (var ep = new HttpEndpoint { AnswerStatus = answerStatus_ })
            using (var h = new EngineHarness())
            {
                h.Start(Module(uid, ep));
                var results = new xwmResults { BlobType = kvKey.xAstm, BinaryBlob = PacketEncoding.GetBytes(Astm) };
                h.SendFromDataServer(uid, results);
                // Consumes the first, failing attempt; the error status then refers to the
                // results' MessageUid.
                ep.Take();
                var status = h.WaitFor<xwmStatus>();
                Assert.Equal(results.MessageUid, status.RefMessageUid);
                Assert.Equal(kvStatusCode.STATUS_ERROR, status.StatusCode);
                // sent again once a reconnect_timeout (500 ms), not at once
                int again = 0;
                // Counts the requests that come in about 2 s; with 500 ms between attempts that is
                // a few, while a retry loop with no delay would exceed 5.
                for (var until = DateTime.Now.AddSeconds(2); DateTime.Now < until; again++)
                    ep.Take(2);
                Assert.InRange(again, 1, 5);
                // Once the endpoint answers 200, the next attempt delivers the same ASTM text.
                ep.AnswerStatus = 200;
                Assert.Equal(Astm, PacketEncoding.GetString(ep.Take(30).Body));
            }
        }
    }

    /// <summary>041 SolmeNex: each result becomes a patient, a visit and charges at the billing service (stubs/BillingService).</summary>
    public class SolmeNexTests
    {
        [Fact]
        public void J041_1_ResultBecomesPatientVisitAndCharges_J041_2_StatusReported()
        {
            var uid = Guid.NewGuid();
            int port = EngineHarness.FreePort();
            // The billing service knows one doctor code, DR1, which the ORC ordering provider
            // uses.
            using (var billing = new BillingService(port, new[] { "DR1=Greg House" }))
            using (var h = new EngineHarness())
            {
                // base_url and res1_endpoint make the request URL; the auth values log the module
                // in.
                h.Start(Hl7OutKit.Module(uid, "billing", "prineTia.Translator.SolmeNex.QuaritoSolmeNex, prineTia.Translator.SolmeNex", Hl7OutKit.Rest,
                    $"param.base_url = http://127.0.0.1:{port}/login/\nparam.res1_endpoint = xmlrpc/processrequest.aspx\nparam.res1_content_type = text/xml\n" +
                    "param.auth_username = lab1\nparam.auth_password = secret\nparam.auth_office_code = 991\nparam.auth_app_name = prineTia"));
                var results = new xwmResults { BinaryBlob = PacketEncoding.GetBytes(Hl7Kit.Msg(
                    @"MSH|^~\&|LIS|LAB|BILL|CLINIC|20240105153000||ORU^R01|MSG77|P|2.4",
                    "PID|1||CH1001||DOE^JANE^Q||19800101|F|||12 Main St^^Springfield^IL^62701",
                    "PV1|1|O" + new string('|', 17) + "V5001",
                    "ORC|RE|ACC9||||||||||DR1^HOUSE^GREG",
                    "OBR|1|ACC9|ACC9|CBC^Blood count^L",
                    "OBX|1|NM|WBC||6.1|10*3/uL|||||F")) };
                h.SendFromDataServer(uid, results);

                // A long wait, since login, patient, visit and charge are separate calls to the
                // service.
                var status = h.WaitFor<xwmStatus>(120);
                Assert.Equal(results.MessageUid, status.RefMessageUid);
                Assert.Equal(kvStatusCode.CompletedSuccess, status.StatusCode);
                var patient = Assert.Single(billing.Patients);
                // The chart comes from PID-3; the name becomes last,first with the middle initial
                // dropped, and the birth date becomes MM/dd/yyyy.
                Assert.Equal(("CH1001", "DOE,JANE", "01/01/1980"), (patient.Chart, patient.Name, patient.Dob));
                var visit = Assert.Single(billing.Visits);
                Assert.Equal(patient.Id, visit.PatientId);
                var charge = Assert.Single(visit.Charges);
                // The single OBX yields one charge of one unit.
                Assert.Equal("1", charge.Units);
            }
        }

        [Fact]
        public void J041_1_ConfiguredDefaultDiagnosisCharged_J041_2_TransportErrorFailsOnlyItsResult()
        {
            var uid = Guid.NewGuid();
            int port = EngineHarness.FreePort();
            // Not in a using block, because the test disposes it halfway through.
            var billing = new BillingService(port, new[] { "DR1=Greg House" });
            using (var h = new EngineHarness())
            {
                h.Start(Hl7OutKit.Module(uid, "billing", "prineTia.Translator.SolmeNex.QuaritoSolmeNex, prineTia.Translator.SolmeNex", Hl7OutKit.Rest,
                    $"param.base_url = http://127.0.0.1:{port}/login/\nparam.res1_endpoint = xmlrpc/processrequest.aspx\nparam.default_dg1 = Z00.00\n" +
                    "param.auth_username = lab1\nparam.auth_password = secret\nparam.auth_office_code = 991\nparam.auth_app_name = prineTia"));
                // Chart and message id vary per call, so each result is distinct; with no OBX or
                // DG1 the diagnosis has to come from default_dg1.
                xwmResults Result(string chart_) => new xwmResults { BinaryBlob = PacketEncoding.GetBytes(Hl7Kit.Msg(
                    @"MSH|^~\&|LIS|LAB|BILL|CLINIC|20240105153000||ORU^R01|MSG" + chart_ + "|P|2.4", "PID|1||" + chart_ + "||DOE^JANE||19800101|F",
                    "ORC|RE|ACC9||||||||||DR1^HOUSE^GREG", "OBR|1|ACC9|ACC9|CBC^Blood count^L")) };
                h.SendFromDataServer(uid, Result("CH1"));
                Assert.Equal(kvStatusCode.CompletedSuccess, h.WaitFor<xwmStatus>(120).StatusCode);
                Assert.StartsWith("diag", Assert.Single(Assert.Single(billing.Visits).Charges).DiagCodes);

                // the service stops answering: each result fails on its own, the next is still tried
                billing.Dispose();
                // With the service gone, each result ends CompletedUnsuccessful on its own, and
                // the second is still tried after the first fails.
                h.SendFromDataServer(uid, Result("CH2"));
                h.SendFromDataServer(uid, Result("CH3"));
                Assert.Equal(kvStatusCode.CompletedUnsuccessful, h.WaitFor<xwmStatus>(30).StatusCode);
                Assert.Equal(kvStatusCode.CompletedUnsuccessful, h.WaitFor<xwmStatus>(30).StatusCode);
            }
        }
    }
}
