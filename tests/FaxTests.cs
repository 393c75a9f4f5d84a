/*
 * Runs the fax module end to end on the client fax connector. Faxes sent from the data server go
 * to a proxy process that the connector starts, and status messages for them come back to the
 * harness. Proxy finds that process by scanning /proc, so these tests need Linux. WaitForLinkState
 * polls the translator until its link reaches a given state. The tests cover a sent fax, a failure
 * after retries, a restart after the proxy is killed, closing and reopening the line, the pending
 * queue database, and the connector's RPC endpoint.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using prineTia.Framework;
using prineTia.Framework.MsRpc;
using Xunit;

namespace prineTia.Tests
{
    /// <summary>029 Fax and its connector 030: fax jobs queued for the FaxManJr proxy (the stand-in), which sends them.</summary>
    public class FaxTests
    {
        /// <summary>
        /// Fresh for each run; the module section, the routing of faxes and the device info check
        /// all use it.
        /// </summary>
        private static readonly Guid FaxUid = Guid.NewGuid();

        /// <summary>
        /// connectorParams_ is appended after the connector line, so connector.* settings land in
        /// the same module section.
        /// </summary>
        private static string Module(string connectorParams_ = "") =>
            "[module]\n" +
            $"uid = {FaxUid}\nname = fax\ndescription = Fax line\n" +
            "translator = prineTia.Translator.Fax.QuaritoFax, prineTia.Translator.Fax\n" +
            "connector = prineTia.Connector.ClientFax.cnClientFax, prineTia.Connector.ClientFax\n" + connectorParams_;

        private static xwmFax Fax(string text_) => new xwmFax { BlobType = kvKey.undefined, BinaryBlob = PacketEncoding.GetBytes(text_) };

        /// <summary>The running proxy of this harness (its pid and its arguments), read from /proc.</summary>
        private static (int Pid, string[] Args) Proxy(EngineHarness h_)
        {
            // Rescans every 200 ms for up to 20 seconds, since the proxy may not be running yet.
            // Only the all-digit /proc entries are processes.
            for (var until = DateTime.Now.AddSeconds(20); DateTime.Now < until; Thread.Sleep(200))
                foreach (var dir in Directory.GetDirectories("/proc").Where(d => Path.GetFileName(d).All(char.IsDigit)))
                {
                    string[] args;
                    try
                    {
                        // cmdline holds the arguments separated by NUL bytes, so the split yields
                        // one entry per argument.
                        args = File.ReadAllText(Path.Combine(dir, "cmdline")).Split('\0');
                    }
                    catch (IOException)
                    {
                        // A process that exits between the listing and the read throws here; it is
                        // skipped and the scan goes on.
                        continue;
                    }
                    // Matching on --queue= with this harness's folder picks the right proxy even
                    // when proxies of other harnesses run at the same time.
                    if (args.Any(a => a.EndsWith("FaxManJrProxy.exe")) && args.Any(a => a.StartsWith("--queue=" + h_.Dir)))
                        return (int.Parse(Path.GetFileName(dir)), args);
                }
            throw new TimeoutException("No FaxManJr proxy runs for " + h_.Dir);
        }

        private static void WaitForLinkState(xTranslatorBase translator_, eLinkState state_)
        {
            // Polls every 100 ms; a state that is never reached throws after 20 seconds instead of
            // hanging the test.
            for (var until = DateTime.Now.AddSeconds(20); translator_.LinkState != state_; Thread.Sleep(100))
                if (DateTime.Now > until)
                    throw new TimeoutException("Link never became " + state_);
        }

        [Fact]
        public void J029_1_FaxFromTheDataServer_IsSentByTheProxy_AndReportedSent()
        {
            using (var h = new EngineHarness())
            {
                h.Start(Module());
                var fax = Fax("TO: +1 555 0100\r\nResults for patient 123: all normal.\r\n");
                h.SendFromDataServer(FaxUid, fax);

                // CONTINUE with Fax Sent is the success report. Its params name the message uid
                // and the file written, and that file's bytes must equal the blob.
                var status = h.WaitFor<xwmStatus>(30);
                Assert.Equal(fax.MessageUid, status.RefMessageUid);
                Assert.Equal(kvStatusCode.CONTINUE, status.StatusCode);
                Assert.Equal("Fax Sent", status.Message);
                Assert.Equal(fax.MessageUid.ToString(), status.Params["message_uid"]);
                Assert.Equal(fax.BinaryBlob, File.ReadAllBytes(status.Params["file"]));
            }
        }

        [Fact]
        public void J029_1_FaxTheProxyCannotSend_IsReportedAsFaxError_AfterItsRetries()
        {
            using (var h = new EngineHarness())
            {
                // The outbox lies under a file, so no fax can be written there.
                h.Start(Module("connector.retry_count = 2\nconnector.outbox = blocked/out\n"));
                // Created in the database folder after Start and before the fax is sent, so
                // writing into the outbox fails on every try.
                File.WriteAllText(Path.Combine(h.Config.DatabaseDir, "blocked"), "");
                var fax = Fax("never sent");
                h.SendFromDataServer(FaxUid, fax);

                var status = h.WaitFor<xwmStatus>(30);
                Assert.Equal(fax.MessageUid, status.RefMessageUid);
                Assert.Equal(kvStatusCode.WARNING, status.StatusCode);
                Assert.Equal(kvErrorCode.FAX_ERROR, status.ErrorCode);
                Assert.Equal("fax_error", status.Message);
                // retry_count 2 shows up as tries = 2, and the failure is reported as WARNING with
                // FAX_ERROR rather than as Failed.
                Assert.Equal("2", status.Params["tries"]);
            }
        }

        [Fact]
        public void J029_2_DeviceInfoReachesTheDataServer()
        {
            using (var h = new EngineHarness())
            {
                h.Start(Module());
                // The module sends its device info by itself once started; nothing is sent to it
                // first.
                var info = h.WaitFor<xwmDeviceInfo>().DevInfo;
                Assert.Equal(FaxUid, info.DeviceUid);
                Assert.Equal(kvDeviceType.FAX, info.DeviceType);
                Assert.Equal("fax", info.DeviceName);
                Assert.Equal("Fax line", info.DeviceDesc);
            }
        }

        [Fact]
        public void J030_1_ProxyKilled_IsRestarted_AndTheLineReopened()
        {
            using (var h = new EngineHarness())
            {
                h.Start(Module());
                var first = Proxy(h);
                // The proxy is started with a mutex name, the connector's RPC guid in braces, and
                // a log level.
                Assert.Contains(first.Args, a => a.StartsWith("--mtx=FaxManJr-proxy-mtx-"));
                Assert.Contains(first.Args, a => a.StartsWith("--rpc={"));
                Assert.Contains(first.Args, a => a.StartsWith("--log-level="));
                // Killing the proxy must not lose the next fax. The status is awaited for up to 40
                // s to allow the restart, and the pid seen afterwards must differ.
                Process.GetProcessById(first.Pid).Kill();

                var fax = Fax("sent by the restarted proxy");
                h.SendFromDataServer(FaxUid, fax);
                var status = h.WaitFor<xwmStatus>(40);
                Assert.Equal(fax.MessageUid, status.RefMessageUid);
                Assert.Equal(kvStatusCode.CONTINUE, status.StatusCode);
                Assert.NotEqual(first.Pid, Proxy(h).Pid);
            }
        }

        [Fact]
        public void J030_2_LineClosedAndOpenedThroughTheProxy_TheTranslatorSeesEachState()
        {
            using (var h = new EngineHarness())
            {
                h.Start(Module());
                var translator = h.Translator(FaxUid);
                WaitForLinkState(translator, eLinkState.OPEN);

                // Closing the line through the connector, not the translator, checks that the
                // translator follows the line state the connector reports.
                translator.m_Connector.Post(new xmCloseResource(FaxUid, Guid.Empty));
                WaitForLinkState(translator, eLinkState.CLOSED);
                var fax = Fax("waits for the line");
                h.SendFromDataServer(FaxUid, fax);
                // While the line is closed, no status may arrive within 4 seconds: the fax must
                // wait, not fail.
                Assert.Throws<TimeoutException>(() => h.WaitFor<xwmStatus>(4));

                translator.m_Connector.Post(new xmOpenResource(FaxUid));
                WaitForLinkState(translator, eLinkState.OPEN);
                // Reopening sends the held fax, so its status arrives once the link is OPEN again.
                Assert.Equal(fax.MessageUid, h.WaitFor<xwmStatus>(30).RefMessageUid);
            }
        }

        [Fact]
        public void J030_3_EachRoutedFax_IsQueuedInTheFaxQueueDatabase()
        {
            using (var h = new EngineHarness())
            {
                h.Start(Module());
                var translator = h.Translator(FaxUid);
                WaitForLinkState(translator, eLinkState.OPEN);
                // Closing the line first keeps both faxes pending, so the table can be read before
                // either is sent.
                translator.m_Connector.Post(new xmCloseResource(FaxUid, Guid.Empty));
                WaitForLinkState(translator, eLinkState.CLOSED);

                var faxes = new[] { Fax("first"), Fax("second") };
                foreach (var fax in faxes)
                    h.SendFromDataServer(FaxUid, fax);
                // xFaxQueueTable is used statically, and its file lies in this harness's database
                // folder, named after the module.
                Assert.Equal(Path.Combine(h.Config.DatabaseDir, "fax-fax-queue.db"), xFaxQueueTable.DbFilenameProvider());
                // Waits up to 20 s for both rows, because SendFromDataServer does not wait for the
                // fax to be stored.
                for (var until = DateTime.Now.AddSeconds(20); xFaxQueueTable.Pending().Count < 2 && DateTime.Now < until; )
                    Thread.Sleep(100);
                var queued = xFaxQueueTable.Pending();
                // Pending returns the faxes in the order they were sent, with uids and blobs
                // unchanged.
                Assert.Equal(faxes.Select(f => f.MessageUid), queued.Select(f => f.MessageUid));
                Assert.Equal(faxes.Select(f => f.BinaryBlob), queued.Select(f => f.BinaryBlob));
            }
        }

        [Fact]
        public void J030_4_RpcMessageFromTheProxy_IsAnswered_UnknownOnesWithFailure()
        {
            using (var h = new EngineHarness())
            {
                h.Start(Module());
                // Substring(6) drops --rpc= and leaves the guid in braces, a form Guid.Parse
                // accepts.
                var connectorRpc = Guid.Parse(Proxy(h).Args.First(a => a.StartsWith("--rpc=")).Substring(6));
                var caller = new xRpcApi(null, null, Guid.NewGuid());

                // An RPC message the connector does not handle is answered with Failure and
                // InvalidMessage, with its type name in the message.
                var answer = Assert.IsType<xwmRpcResponse>(caller.CallServer(connectorRpc, new xwmOrder()));
                Assert.Equal(kvStatusCode.Failure, answer.StatusCode);
                Assert.Equal(kvErrorCode.InvalidMessage, answer.ErrorCode);
                Assert.Equal("Unknown RPC message: xwmOrder", answer.Message);

                var status = new xwmStatus { StatusCode = kvStatusCode.CONTINUE, Message = "Fax sent" };
                status.Params["message_uid"] = Guid.NewGuid().ToString();
                // A status carrying message_uid is answered with Success and forwarded to the data
                // server, where that uid becomes RefMessageUid.
                answer = Assert.IsType<xwmRpcResponse>(caller.CallServer(connectorRpc, status));
                Assert.Equal(kvStatusCode.Success, answer.StatusCode);
                Assert.Equal(status.Params["message_uid"], h.WaitFor<xwmStatus>().RefMessageUid.ToString());
            }
        }
    }
}
