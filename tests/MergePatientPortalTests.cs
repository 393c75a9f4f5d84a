/*
 * Exercises the report-portal library calls and the MergePatientPortal module end to end. An HL7
 * result carrying a base64 PDF arrives over MLLP. The module stores the PDF under a hashed folder,
 * asks the PortalServer for a code and page, texts the code, mails the link and acknowledges.
 * SmtpPeer records or refuses mail on a loopback port. The SMS library writes each text as a file
 * into the folder named by an environment variable. Rig wires all three into one engine module per
 * test, and Send plays the sending system.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using prineTia.Framework;
using prineTia.ReportPortal;
using prineTia.Stubs.PortalServer;
using Xunit;

namespace prineTia.Tests
{
    /// <summary>
    /// An SMTP server played on loopback: keeps the text of each mail it takes, or refuses every
    /// recipient (550) when told to.
    /// </summary>
    public sealed class SmtpPeer : IDisposable
    {
        /// <summary>
        /// Holds the port the OS picked for the listener, since the listener binds port 0.
        /// </summary>
        public readonly int Port;
        /// <summary>
        /// Each entry is the DATA body of one mail, with its lines joined by "\n"; TakeMail removes
        /// them in arrival order.
        /// </summary>
        public readonly BlockingCollection<string> Mails = new BlockingCollection<string>();
        private readonly TcpListener m_listener = new TcpListener(IPAddress.Loopback, 0);

        public SmtpPeer(bool refuse_ = false)
        {
            m_listener.Start();
            // LocalEndpoint shows the real port only after Start has bound the listener.
            Port = ((IPEndPoint)m_listener.LocalEndpoint).Port;
            // The thread is a background thread, so its endless accept loop does not keep the test
            // process alive; it serves one connection at a time.
            new Thread(() =>
            {
                try
                {
                    for (; ; )
                        using (var client = m_listener.AcceptTcpClient())
                        {
                            var reader = new StreamReader(client.GetStream());
                            var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
                            writer.WriteLine("220 localhost SMTP");
                            // Reads commands until the client closes or sends QUIT; every verb
                            // other than DATA, RCPT and QUIT gets 250 with no checking, so
                            // greeting and MAIL FROM always pass.
                            for (string line; (line = reader.ReadLine()) != null;)
                            {
                                string verb = line.Split(' ')[0].ToUpperInvariant();
                                if (verb == "DATA")
                                {
                                    writer.WriteLine("354 go on");
                                    string mail = "";
                                    // The body ends at a line holding only ".", as in SMTP; the
                                    // null check ends the loop if the connection drops mid-mail.
                                    for (string l; (l = reader.ReadLine()) != "." && l != null;)
                                        mail += l + "\n";
                                    Mails.Add(mail);
                                }
                                // After DATA this 250 accepts the stored mail; with refuse_ every
                                // RCPT gets 550, so a sender that stops on that error never
                                // reaches DATA and nothing is queued.
                                writer.WriteLine(verb == "QUIT" ? "221 bye" : verb == "RCPT" && refuse_ ? "550 5.1.1 No such mailbox" : "250 OK");
                                if (verb == "QUIT")
                                    break;
                            }
                        }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Waits up to 20000 ms; throwing instead of returning null makes a missing mail fail the
        /// test with a clear message.
        /// </summary>
        public string TakeMail() => Mails.TryTake(out var mail, 20000) ? mail : throw new TimeoutException("No mail came");

        /// <summary>
        /// Stopping the listener makes the blocking AcceptTcpClient throw, and the catch ends the
        /// server thread.
        /// </summary>
        public void Dispose() => m_listener.Stop();
    }

    /// <summary>004 ReportPortal: the library's calls, against the portal stand-in, an SMTP peer and the SMS stand-in.</summary>
    public class ReportPortalTests
    {
        /// <summary>
        /// Each call makes a new folder named by a GUID in "N" form (32 hex digits), so tests never
        /// share files.
        /// </summary>
        private static string TempDir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "prineTia-test-" + Guid.NewGuid().ToString("N"))).FullName;

        [Fact]
        public void J004_1_ReportNamePosted_PortalAnswersCodeAndPage()
        {
            string root = TempDir(), file = Path.Combine(root, "R1.pdf");
            File.WriteAllBytes(file, new byte[] { 1 });
            using (var portal = new PortalServer(EngineHarness.FreePort(), root))
            {
                // Blocks on the async call, because the test method is synchronous.
                var result = PostToHttps.SendClientResults(new { fileName = file }, portal.Url).GetAwaiter().GetResult();
                Assert.True(result.Success, result.Message);
                // The one-time code must be exactly six digits.
                Assert.Matches("^[0-9]{6}$", result.json.Value<string>("otp"));
                Assert.StartsWith(portal.Url + "report/", result.json.Value<string>("reportPageUrl"));
            }
        }

        [Fact]
        public void J004_2_HtmlMailSentFromTheAccount()
        {
            using (var smtp = new SmtpPeer())
            {
                var host = new ToEmail.HostInfo { SmtpHost = "127.0.0.1", Port = smtp.Port, UserName = "lab@lab.example", PassWord = "pw" };
                // The host points at the loopback peer; the sender comes from UserName, as the
                // From check shows.
                Assert.True(ToEmail.SendEmail(host, "pat@home.example", "Results", "<b>ready</b>").Success);
                string mail = smtp.TakeMail();
                Assert.Contains("From: lab@lab.example", mail);
                Assert.Contains("text/html", mail);
                Assert.Contains("<b>ready</b>", mail);
            }
        }

        [Fact]
        public void J004_3_SmsToAUsNumber_IsRecordedByTheTextMagicStandIn()
        {
            string outbox = TempDir();
            // ToSMS writes each text as a file into this folder, which the test reads back.
            Environment.SetEnvironmentVariable("TEXTMAGIC_OUTBOX", outbox);
            Assert.True(ToSMS.SendSMS("lab", "key", "(555)123-4567", "code 1").Success);
            string sms = File.ReadAllText(Directory.GetFiles(outbox).Single());
            // "(555)123-4567" loses its punctuation and gains the country prefix: +15551234567.
            Assert.Contains("To: +15551234567", sms);
            Assert.Contains("code 1", sms);
        }

        [Fact]
        public void J004_4_FileSavedUnderItsHashedFolder_OnlyItsNameCounts()
        {
            string root = TempDir();
            // Only the last segment of the name, ACC9, is kept; the file goes two folder levels
            // deep, each named by two hex digits, below root.
            string path = WriteHashFile.CreateAndSave(new byte[] { 7 }, root, "any/dir/ACC9", "pdf");
            Assert.Equal(new byte[] { 7 }, File.ReadAllBytes(path));
            Assert.Matches("^" + Regex.Escape(root) + "/[0-9a-f]{2}/[0-9a-f]{2}/ACC9.pdf$", path);
            // Saving other bytes under the same name returns the same path, so the folders depend
            // on the name alone, not on the content.
            Assert.Equal(path, WriteHashFile.CreateAndSave(new byte[] { 8 }, root, "ACC9", "pdf"));
            // An extension holding a path climb is refused with an empty string instead of a path.
            Assert.Equal("", WriteHashFile.CreateAndSave(new byte[] { 8 }, root, "ACC9", "/../../x"));
        }
    }

    /// <summary>033 MergePatientPortal: HL7 results with a PDF, from an outside system over MLLP, published to the patient.</summary>
    public class MergePatientPortalTests
    {
        /// <summary>
        /// Assembly-qualified type name that the engine loads for the module.
        /// </summary>
        private const string Type = "prineTia.Translator.MergePatientPortal.QuaritoMergePatientPortal, prineTia.Translator.MergePatientPortal";
        /// <summary>
        /// The stored and downloaded files must equal these bytes exactly.
        /// </summary>
        private static readonly byte[] Pdf = PacketEncoding.GetBytes("%PDF-1.4\n%%EOF\n");

        /// <summary>The module with its portal, SMTP server and SMS outbox; Send plays the outside system.</summary>
        private sealed class Rig : IDisposable
        {
            public readonly EngineHarness H = new EngineHarness();
            public readonly Hl7Peer Peer = new Hl7Peer();
            public readonly SmtpPeer Smtp;
            public readonly PortalServer Portal;
            /// <summary>
            /// Both folders lie inside the harness folder; the refusal tests check that neither one
            /// is ever created.
            /// </summary>
            public string Root => Path.Combine(H.Dir, "reports");
            public string Outbox => Path.Combine(H.Dir, "sms");

            public Rig(bool refuseMail_ = false, string portalRoot_ = null)
            {
                Smtp = new SmtpPeer(refuseMail_);
                Portal = new PortalServer(EngineHarness.FreePort(), portalRoot_ ?? Root);
                // The variable is process-wide, so it is set before the module starts to send this
                // rig's texts to its own Outbox.
                Environment.SetEnvironmentVariable("TEXTMAGIC_OUTBOX", Outbox);
                // Configures the PDF root, portal URL, SMS account, plain SMTP with no SSL on the
                // peer's port, the mail account, and send_ack, so every message is answered with
                // an MSA.
                H.Start(Hl7Kit.Module(Guid.NewGuid(), "portal", Type, Peer.Port,
                    $"param.root_path = {Root}\nparam.url = {Portal.Url}\nparam.user_name = lab\nparam.api_key = key\n" +
                    $"param.email_server = 127.0.0.1\nparam.email_port = {Smtp.Port}\nparam.ssl = false\n" +
                    "param.email_user = lab@lab.example\nparam.email_password = pw\nparam.send_ack = true\n"));
            }

            /// <summary>Sends a result for ACC7 with the PDF, the patient's e-mail in PID-11.2 and phone in PID-13; the MSA of the answer.</summary>
            public xHL7MSA Send(string phone_, string email_)
            {
                // Puts the e-mail in the second component of PID-11 and the phone in PID-13; the
                // OBX carries the PDF as base64 with result status F.
                Peer.Send(Hl7Kit.Msg(@"MSH|^~\&|LIS|LAB|PORTAL|LAB|20240105101500||ORU^R01|MSG7|P|2.3",
                    $"PID|1||P7||DOE^JANE||19800101|F|||1 MAIN ST^{email_}^TOWN^ST^12345||{phone_}",
                    "ORC|RE|PL7|ACC7", "OBR|1|PL7|ACC7|RPT^Report", "OBX|1|PDF|RPT^Report||" + Convert.ToBase64String(Pdf) + "||||||F"));
                // Blocks until the module's answer arrives and returns its MSA segment.
                return Hl7Kit.Parse(Peer.Receive()).Header.MSA_Segment;
            }

            public void Dispose()
            {
                H.Dispose();
                Peer.Dispose();
                Smtp.Dispose();
                Portal.Dispose();
            }
        }

        [Fact]
        public void J033_1_2_3_ResultPdf_IsPublished_CodeTexted_LinkMailed_AndAcked()
        {
            using (var rig = new Rig())
            {
                // AA means the message was accepted.
                Assert.Equal("AA", rig.Send("(555)123-4567", "pat@home.example").f01_AcknowledgementCode);
                // Exactly one file may exist anywhere under Root; it must be named ACC7.pdf from
                // the accession, inside its hashed folder.
                string stored = Directory.GetFiles(rig.Root, "*", SearchOption.AllDirectories).Single();
                Assert.Equal(Path.Combine(Path.GetDirectoryName(stored), "ACC7.pdf"), stored);
                Assert.Equal(Pdf, File.ReadAllBytes(stored));
                string sms = File.ReadAllText(Directory.GetFiles(rig.Outbox).Single());
                Assert.Contains("To: +15551234567", sms);
                // The code is cut from the SMS text; if the wording changes it comes out empty,
                // and the download below fails.
                string otp = Regex.Match(sms, "Your report code is ([0-9]{6})\\. Never share this code").Groups[1].Value;
                string mail = rig.Smtp.TakeMail();
                Assert.Contains("To: pat@home.example", mail);
                Assert.Contains("<img src=\"data:image/png;base64,iVBOR", mail);
                string page = Regex.Match(mail, Regex.Escape(rig.Portal.Url) + "report/[0-9a-f]+").Value;
                // The report page serves the PDF only when the code is given as the otp query
                // value.
                Assert.Equal(Pdf, new WebClient().DownloadData(page + "?otp=" + otp));
            }
        }

        [Theory]
        [InlineData("", "pat@home.example", "Cannot send Text. Cell Phone number not specified")]
        [InlineData("555-123-4567", "", "Cannot send Email, No email address provided")]
        public void J033_3_NoPhoneOrNoMail_IsRefusedWithAE_AndNothingSent(string phone_, string email_, string error_)
        {
            using (var rig = new Rig())
            {
                var msa = rig.Send(phone_, email_);
                // A missing contact is refused with AE, and MSA-3 carries the text given for the
                // case.
                Assert.Equal("AE", msa.f01_AcknowledgementCode);
                Assert.Equal(error_, msa.GetField(3));
                // Neither folder exists, so no PDF was stored and nothing was texted, even though
                // the other contact was valid.
                Assert.False(Directory.Exists(rig.Root) || Directory.Exists(rig.Outbox));
            }
        }

        [Fact]
        public void PortalAnsweringAnError_RefusesTheMessageWithItsTitleAndDetail_BeforeAnyText()
        {
            // The portal looks in another folder, so it cannot find the report stored under
            // rig.Root and answers with an error.
            using (var rig = new Rig(portalRoot_: Path.GetTempPath() + "elsewhere"))
            {
                var msa = rig.Send("555-123-4567", "pat@home.example");
                Assert.Equal("AE", msa.f01_AcknowledgementCode);
                // The error's title and detail are joined by a space, and the detail names the
                // missing path.
                Assert.StartsWith("Report not found No report " + rig.Root, msa.GetField(3));
                // The portal error stops the module before the SMS step, so the outbox is never
                // created.
                Assert.False(Directory.Exists(rig.Outbox));
            }
        }

        [Fact]
        public void SmtpRefusingTheMail_RefusesTheMessage_AfterTheText()
        {
            using (var rig = new Rig(refuseMail_: true))
            {
                var msa = rig.Send("555-123-4567", "pat@home.example");
                Assert.Equal("AE", msa.f01_AcknowledgementCode);
                Assert.NotEmpty(msa.GetField(3));
                // The 550 from SMTP comes after the text, so exactly one SMS exists even though
                // the message is refused.
                Assert.Single(Directory.GetFiles(rig.Outbox));
            }
        }
    }
}
