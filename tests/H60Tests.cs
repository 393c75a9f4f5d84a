/*
 * Drives the H60 translator end to end through EngineHarness. Each test starts one module whose
 * SOAP service listens on a free loopback port, then plays the analyser: it posts ReceiveDSxxCmd
 * envelopes and reads back the ReceiveDSxxCmdResult text. Command 1 is answered with AA. Command
 * 301 returns the queued order for a specimen, or a fixed no-order text. Command 300 carries HL7
 * results, which come back as an ACK and reach the data server as xAstm, one message per patient
 * that has results. Orders from the data server are queued on disk in db/h60-queue.db unless the
 * download type is UploadOnly.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Xml.Linq;
using prineTia.Framework;
using Xunit;

namespace prineTia.Tests
{
    /// <summary>064 H60: the analyser calls the module's SOAP service (ReceiveDSxxCmd) on loopback.</summary>
    public class H60Tests
    {
        /// <summary>
        /// Generated once and shared by every test in the class, so each module started here has
        /// this device uid. SendFromDataServer and the SourceDeviceUid checks address it.
        /// </summary>
        private static readonly Guid Uid = Guid.NewGuid();
        private const string Type = "prineTia.Translator.H60.QuaritoH60, prineTia.Translator.H60";
        private const string Ns = "http://www.unitlab.com/DSXX_LIS/";

        private static EngineHarness Start(int servicePort_, string downloadType_ = "QueryBased")
        {
            var h = new EngineHarness();
            h.Start(EngineHarness.Module(Uid, "h60", Type, EngineHarness.FreePort(), "param.download_type = " + downloadType_,
                "param.service_host = 127.0.0.1", "param.service_port = " + servicePort_));
            return h;
        }

        /// <summary>The analyser's SOAP call: CMD, Device and strInfo posted to the service; the ReceiveDSxxCmdResult that comes back.</summary>
        private static string Call(int port_, int cmd_, string info_ = "")
        {
            // The envelope is built by hand. strInfo goes through SecurityElement.Escape so that
            // HL7 or ASTM text containing &, < or > stays well-formed XML. CMD is a plain number
            // and Device is always 60.
            string body = "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>" +
                          $"<ReceiveDSxxCmd xmlns=\"{Ns}\"><CMD>{cmd_}</CMD><Device>60</Device><strInfo>{SecurityElement.Escape(info_)}</strInfo></ReceiveDSxxCmd>" +
                          "</s:Body></s:Envelope>";
            var req = (HttpWebRequest)WebRequest.Create($"http://127.0.0.1:{port_}/h60/service/Soap");
            req.Method = "POST";
            req.ContentType = "text/xml; charset=utf-8";
            // SOAP 1.1 carries the action in a quoted SOAPAction header; here it is the namespace
            // followed by the operation name.
            req.Headers.Add("SOAPAction", "\"" + Ns + "ReceiveDSxxCmd\"");
            // A service that never answers fails the test with a WebException after 20 s instead
            // of hanging it.
            req.Timeout = 20000;
            var data = Encoding.UTF8.GetBytes(body);
            using (var s = req.GetRequestStream())
                s.Write(data, 0, data.Length);
            // Reads the whole reply and takes the single ReceiveDSxxCmdResult element in the
            // namespace. Single throws if there are none or several. Value flattens the element to
            // text, so XML line-end handling applies to what it returns.
            using (var resp = req.GetResponse())
            using (var r = new StreamReader(resp.GetResponseStream()))
                return XDocument.Parse(r.ReadToEnd()).Descendants(XName.Get("ReceiveDSxxCmdResult", Ns)).Single().Value;
        }

        [Fact]
        public void J064_1_ConnectionTestAndSampleQueryAreAnswered()
        {
            int port = EngineHarness.FreePort();
            using (var h = Start(port))
            {
                // Command 1 is the connection test. Command 301 asks for SPEC60's order, and with
                // nothing queued the answer is the fixed no-order text.
                Assert.Equal("AA", Call(port, 1));
                Assert.Equal("Query Response Message", Call(port, 301, "SPEC60"));
            }
        }

        [Fact]
        public void J064_2_ResultsAreAckedAndReachTheDataServerAsAstm()
        {
            int port = EngineHarness.FreePort();
            using (var h = Start(port))
            {
                // One ORU with three PIDs. PAT60 has an OBR with two OBX, PAT61 has nothing, and
                // PAT62 has an OBR with one OBX. One ACK answers the whole message, and only the
                // two patients with results produce xwmResults.
                string answer = Call(port, 300, Hl7Kit.Msg(
                    @"MSH|^~\&|H60|EDAN|LIS||20240105101112||ORU^R01|MSG0001|P|2.3.1",
                    "PID|1||PAT60||Doe^Jane^Q||19800102|F",
                    "OBR|1||||R|20240105090000|20240105091500|||||||||||||SPEC60",
                    "OBX|1|NM|6690-2^WBC|WBC|7.5|10*3/uL|4.0-10.0|N|||F",
                    "OBX|2|NM|789-8^RBC|RBC|4.80|10*6/uL|3.8-5.8|N|||F",
                    "PID|2||PAT61||Poe^Ann||19700204|F",
                    "PID|3||PAT62||Roe^Rick||19700203|M",
                    "OBR|1||||S|20240105092000|20240105093000|||||||||||||SPEC62",
                    "OBX|1|NM|718-7^HGB|HGB|13.9|g/dL|12-16|N|||F"));
                // The reply to command 300 is an HL7 ACK carried as the result text, and its MSA-2
                // echoes the ORU's MSH-10.
                var ack = Hl7Kit.Parse(answer);
                Assert.Equal("ACK", ack.Header.f09_MessageType);
                Assert.Equal("AA", ack.Header.MSA_Segment.f01_AcknowledgementCode);
                Assert.Equal("MSG0001", ack.Header.MSA_Segment.f02_MessageControlId);

                // The first xwmResults holds PAT60. Its blob is deserialised as ASTM through
                // PacketBuffer and must contain exactly one patient with one order.
                var results = h.WaitFor<xwmResults>();
                Assert.Equal(Uid, results.SourceDeviceUid);
                var astm = new xAstmStorage();
                Assert.True(astm.Deserialize(new PacketBuffer(results.BinaryBlob)));
                var patient = astm.Header.Patients.Single();
                Assert.Equal("PAT60", patient.f03_PracticeId);
                var order = patient.Orders.Single();
                Assert.Equal("SPEC60", order.f03_SpecimenIds[0]);
                // The order's test code comes out as CBC, though the OBR carries no test id.
                // Result codes WBC and RBC come from OBX-4 and are numbered 1 and 2 in message
                // order.
                Assert.Equal("CBC", order.f05_TestIds[0].c04_TestCode);
                Assert.Equal(new[] { "WBC", "RBC" }, order.Results.Select(r => r.f03_TestIds[0].c04_TestCode));
                Assert.Equal(new[] { "7.5", "4.80" }, order.Results.Select(r => r.f04_ResulValues[0]));
                Assert.Equal(new[] { 1, 2 }, order.Results.Select(r => r.f02_SequenceNr));
                Assert.Equal("10*3/uL", order.Results[0].f05_Units);

                // The second xwmResults holds PAT62 alone. PAT61, which has no OBR, was not sent
                // as an empty patient.
                var second = new xAstmStorage();
                Assert.True(second.Deserialize(new PacketBuffer(h.WaitFor<xwmResults>().BinaryBlob)));
                order = second.Header.Patients.Single().Orders.Single();
                Assert.Equal("SPEC62", order.f03_SpecimenIds[0]);
                Assert.Equal("13.9", order.Results.Single().f04_ResulValues[0]);
            }
        }

        [Theory]
        [InlineData("Auto")]
        [InlineData("Manual")]
        [InlineData("QueryBased")]
        public void J064_3_OrdersAreQueuedOnDisk_AndAnswerTheSampleQuery(string downloadType_)
        {
            int port = EngineHarness.FreePort();
            using (var h = Start(port, downloadType_))
            {
                // An ASTM order for PAT61 / SPEC61 with test WBC. The queue file exists only once
                // the translator has stored the order, so the loop polls every 100 ms for up to 10
                // s.
                var order = new xwmOrder { BlobType = kvKey.xAstm, BinaryBlob = PacketEncoding.GetBytes("H|\\^&|||LIS\rP|1|PAT61\rO|1|SPEC61||^^^WBC|R\rL|1|N\r") };
                h.SendFromDataServer(Uid, order);
                string queue = Path.Combine(h.Dir, "db", "h60-queue.db");
                var until = DateTime.Now.AddSeconds(10);
                while (!File.Exists(queue) && DateTime.Now < until)
                    System.Threading.Thread.Sleep(100);
                // The queue keeps the order record as received, test WBC and priority R included.
                // The answer to the query shows it reshaped to CBC with no priority.
                Assert.Contains("O|1|SPEC61||^^^WBC|R", PacketEncoding.GetString(File.ReadAllBytes(queue)));

                // the shaped order as ASTM text (XML reads its CRs as LFs)
                Assert.Equal("H|\\^&|||LIS\nP|1|PAT61\nO|1|SPEC61||^^^CBC\nL|1|N\n", Call(port, 301, "SPEC61"));
                // Handing the order to the analyser completes it: a COMPLETE status referencing
                // the order's MessageUid follows. A second query for SPEC61 gets the no-order
                // text, so a queued order is answered once.
                var status = h.WaitFor<xwmStatus>();
                Assert.Equal(order.MessageUid, status.RefMessageUid);
                Assert.Equal(kvStatusCode.COMPLETE, status.StatusCode);
                Assert.Equal("Query Response Message", Call(port, 301, "SPEC61"));
            }
        }

        [Fact]
        public void J064_3_OrderIsRefusedWhenUploadOnly()
        {
            int port = EngineHarness.FreePort();
            using (var h = Start(port, "UploadOnly"))
            {
                // With download type UploadOnly, the order is refused with an Error status that
                // references its MessageUid.
                var order = new xwmOrder { BlobType = kvKey.xAstm, BinaryBlob = PacketEncoding.GetBytes("H|\\^&\rO|1|SPEC62\rL|1|N\r") };
                h.SendFromDataServer(Uid, order);
                var status = h.WaitFor<xwmStatus>();
                Assert.Equal(order.MessageUid, status.RefMessageUid);
                Assert.Equal(kvStatusCode.Error, status.StatusCode);
                // The status has already arrived at this point, so a missing file shows that the
                // order was never queued.
                Assert.False(File.Exists(Path.Combine(h.Dir, "db", "h60-queue.db")));
            }
        }
    }
}
