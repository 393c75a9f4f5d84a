// Stand-in for the FaxManJr fax proxy (prineTia.Connector.ClientFax.FaxManJrProxy.exe), the
// outside program around the FaxMan Jr fax-modem library, which cannot be had here (see README).
// The fax connector (030) starts it with --mtx (its stop signal: the connector releases the named
// mutex), --rpc (the connector's RPC endpoint), --queue (the fax queue database), --log-level and
// --fixed-log. It calls the connector once its own RPC endpoint is up (ProxyReady), answers the
// connector's OpenResource/CloseResource, and while the line is open "sends" each queued fax by
// writing its document into a folder (the connector param "outbox", relative to the queue's folder;
// by default "<module>-fax-queue.sent" beside the queue), then reports the fax's status to the connector.
using System;
using System.Collections.Generic;
using System.IO;
using prineTia.Connector.ClientFax;
using prineTia.Framework;
using prineTia.Framework.MsRpc;

namespace prineTia.Stubs.FaxManJrProxy
{
    public class FaxManJrProxy : IRpcServerCallback, IProvideLoggerContext
    {
        private readonly Dictionary<string, string> m_args = new Dictionary<string, string>();
        private readonly Dictionary<Guid, int> m_tries = new Dictionary<Guid, int>();
        private readonly ILogger m_log;
        private readonly xRpcApi m_rpc;
        private readonly Guid m_connectorUid;
        private volatile bool m_lineOpen;
        private ClientFaxParams m_faxParams;
        private string m_outbox;

        public string CallerName => "FaxManJrProxy";
        public string LogDirectory => null;
        public LL MaxLogLevel => Logger.Options.MaxLogLevel;

        /// <summary>prineTia.Connector.ClientFax.FaxManJrProxy.exe --mtx=NAME --rpc=UID --queue=PATH [--log-level=LL] [--fixed-log=FILE]</summary>
        public static int Main(string[] args_)
        {
            return new FaxManJrProxy(args_).Run();
        }

        private FaxManJrProxy(string[] args_)
        {
            foreach (var arg in args_)
            {
                int eq = arg.IndexOf('=');
                if (arg.StartsWith("--") && eq > 0)
                    m_args[arg.Substring(2, eq - 2)] = arg.Substring(eq + 1).Trim('"');
            }
            Logger.Options.MaxLogLevel = (LL)Enum.Parse(typeof(LL), Arg("log-level", "Info"));
            m_args.TryGetValue("fixed-log", out Logger.Options.FixedLogFile);
            m_log = new Logger(this);
            m_connectorUid = Guid.Parse(Arg("rpc", null));
            string queue = Arg("queue", null);
            xFaxQueueTable.DbFilenameProvider = () => queue;
            m_rpc = new xRpcApi(this, m_log, Guid.NewGuid());
        }

        private string Arg(string name_, string default_)
        {
            if (m_args.TryGetValue(name_, out var v))
                return v;
            if (default_ == null)
                throw new ArgumentException("--" + name_ + " is missing");
            return default_;
        }

        private int Run()
        {
            var stop = new xNamedMutex(false, Arg("mtx", null));
            m_rpc.StartListening();
            m_rpc.CallServer(m_connectorUid, new xwmRpcRequest(kvRequestCode.ProxyReady) { SendingEntityUid = m_rpc.AcceptUid });
            m_log.Info("FaxManJr proxy stand-in ready, RPC endpoint {0}", m_rpc.AcceptUid);
            // Holding the stop mutex means the connector has released it (or has ended).
            while (!stop.WaitOne(1000))
                if (m_lineOpen)
                    SendQueued();
            m_log.Info("Stop signalled; FaxManJr proxy stand-in ends");
            m_rpc.StopListening();
            return 0;
        }

        public xWireMessageBase OnMessage(xWireMessageBase xwm_)
        {
            var request = xwm_ as xwmRpcRequest;
            switch (request?.RequestCode)
            {
                case kvRequestCode.OpenResource:
                    m_faxParams = new ClientFaxParams(request.Params);
                    m_outbox = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(Arg("queue", null))),
                        request.Params.ParamString("outbox", Path.GetFileNameWithoutExtension(Arg("queue", null)) + ".sent"));
                    m_lineOpen = true;
                    m_log.Info("Fax line open ({0}, init '{1}'); faxes go to {2}", m_faxParams.fax_class, m_faxParams.fax_init, m_outbox);
                    return new xwmRpcResponse { StatusCode = kvStatusCode.Success };
                case kvRequestCode.CloseResource:
                    m_lineOpen = false;
                    m_log.Info("Fax line closed");
                    return new xwmRpcResponse { StatusCode = kvStatusCode.Success };
                default:
                    return new xwmRpcResponse { StatusCode = kvStatusCode.Failure, ErrorCode = kvErrorCode.InvalidMessage, Message = "Unknown RPC message: " + xwm_.GetType().Name };
            }
        }

        /// <summary>Writes each queued fax into the outbox and reports it; a fax that fails retry_count times is reported failed.</summary>
        private void SendQueued()
        {
            foreach (var fax in xFaxQueueTable.Pending())
            {
                if (!m_lineOpen)
                    return;
                var status = new xwmStatus { SendingEntityUid = m_rpc.AcceptUid, RefMessageUid = fax.MessageUid };
                status.Params["message_uid"] = fax.MessageUid.ToString();
                try
                {
                    Directory.CreateDirectory(m_outbox);
                    string file = Path.Combine(m_outbox, $"{DateTime.Now:yyyyMMdd-HHmmss}-{fax.MessageUid:N}.fax");
                    File.WriteAllBytes(file, fax.BinaryBlob ?? new byte[0]);
                    status.StatusCode = kvStatusCode.CONTINUE;
                    status.Message = "Fax sent";
                    status.Params["file"] = file;
                    m_log.Info("Fax {0} sent: {1}", fax.MessageUid, file);
                }
                catch (Exception e_)
                {
                    m_tries.TryGetValue(fax.MessageUid, out int tries);
                    m_tries[fax.MessageUid] = ++tries;
                    m_log.Warning("Fax {0}, try {1} of {2}: {3}", fax.MessageUid, tries, m_faxParams.retry_count, e_.Message);
                    if (tries < m_faxParams.retry_count)
                        continue;
                    status.StatusCode = kvStatusCode.Failure;
                    status.Message = e_.Message;
                    status.Params["tries"] = tries.ToString();
                }
                xFaxQueueTable.Delete(fax.MessageUid);
                try
                {
                    m_rpc.CallServer(m_connectorUid, status);
                }
                catch (Exception e_)
                {
                    m_log.Error("Status of fax {0} not reported: {1}", fax.MessageUid, e_.Message);
                }
            }
        }
    }
}
