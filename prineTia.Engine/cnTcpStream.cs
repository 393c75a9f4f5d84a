/*
 * Carries bytes between a translator and TCP connections, each connection known to the translator
 * by its own resource uid. In client mode an open starts one connecting thread that retries every
 * RetrySeconds until it connects or the translator no longer wants the link, and a connection
 * dropped by the far end starts that thread again. In listen mode one accept thread adds every
 * incoming connection. Each connection gets a read thread that posts every received chunk as data
 * and reports the close; m_conns, m_wanted and m_connecting are shared by these threads and change
 * only under the m_conns lock.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using prineTia.Framework;

namespace prineTia.Engine
{
    /// <summary>
    /// The TCP stream connector. As a client (the default) it connects to host:port when its
    /// translator opens the resource; with listen=true it listens on port and each accepted
    /// connection is a resource of its own. Serial devices are reached the same way, through a
    /// terminal server.
    /// </summary>
    public class cnTcpStream : xConnectorBase
    {
        /// <summary>
        /// Open connections by resource uid; whichever of the read thread and a close message
        /// removes a uid first is the only one that reports its close.
        /// </summary>
        private readonly Dictionary<Guid, TcpClient> m_conns = new Dictionary<Guid, TcpClient>();
        private TcpListener m_listener;
        // As a client: the translator wants the link (from its open until it closes the resource),
        // and a thread is trying to connect.
        private bool m_wanted, m_connecting;
        private readonly ManualResetEvent m_stop = new ManualResetEvent(false);

        public cnTcpStream(xModule module_, xParamDictionary params_, IPluginActivator activator_)
            : base(module_, params_, activator_)
        {
        }

        /// <summary>
        /// Read from the params on every use.
        /// </summary>
        private bool Listen => m_params.ParamBool("listen", "false");

        protected override void InitializeConnector()
        {
        }

        protected override void DestroyConnector()
        {
            m_stop.Set();
            // Stopping the listener makes the blocked AcceptTcpClient throw, which ends
            // AcceptProc.
            m_listener?.Stop();
            lock (m_conns)
            {
                // Closing the sockets ends their read threads; as the map is then cleared, those
                // threads post nothing.
                foreach (var c in m_conns.Values)
                    c.Close();
                m_conns.Clear();
            }
        }

        public override void ReceiveMessage(xmIMessage xm_)
        {
            HandleMessage((dynamic)xm_);
        }

        private void HandleMessage(xmOpenResource xm_)
        {
            // With the default port 0 in listen mode the system picks a free port, which the next
            // log line shows.
            int port = m_params.ParamInt("port", "0");
            if (Listen)
            {
                // Already listening: the open gets no reply here, since each accepted connection
                // reports itself.
                if (m_listener != null)
                    return;
                try
                {
                    m_listener = new TcpListener(IPAddress.Parse(m_params.ParamString("host", "127.0.0.1")), port);
                    m_listener.Start();
                    m_log.Info("Listening on port {0}", ((IPEndPoint)m_listener.LocalEndpoint).Port);
                    new Thread(AcceptProc) { IsBackground = true, Name = "Accept-" + ModuleName }.Start();
                }
                catch (Exception e_)
                {
                    m_listener = null;
                    PostToParent(new xmTransportError(ModuleUid, Guid.Empty, eTransportError.IoError, e_.Message));
                }
                return;
            }
            lock (m_conns)
            {
                // Already connected: the existing connection's uid is reported again; the loop
                // returns on its first key.
                foreach (var uid in m_conns.Keys)
                {
                    PostToParent(new xmResourceOpen(ModuleUid, uid));
                    return;
                }
                m_wanted = true;
                // The first try is made at once, without the retry wait.
                StartConnecting(false);
            }
        }

        /// <summary>Starts the connecting thread unless one runs (called under the m_conns lock).</summary>
        private void StartConnecting(bool waitFirst_)
        {
            if (m_connecting)
                return;
            m_connecting = true;
            new Thread(() => ConnectProc(waitFirst_)) { IsBackground = true, Name = "Connect-" + ModuleName }.Start();
        }

        /// <summary>Connects to the device, trying every few seconds while the translator wants the link.</summary>
        private void ConnectProc(bool waitFirst_)
        {
            int port = m_params.ParamInt("port", "0");
            bool reported = false;
            for (; ; )
            {
                // On every pass after the first, waits RetrySeconds (3 s) before trying; a Stop
                // during the wait ends the thread.
                if (waitFirst_ && m_stop.WaitOne(RetrySeconds * 1000))
                    return;
                waitFirst_ = true;
                // Checked on each pass, so a close that came in meanwhile ends the retries and
                // frees the flag for a later open.
                lock (m_conns)
                    if (!m_wanted)
                    {
                        m_connecting = false;
                        return;
                    }
                var client = new TcpClient();
                try
                {
                    var ar = client.BeginConnect(m_params.ParamString("host", "127.0.0.1"), port, null, null);
                    // connect_timeout is in seconds: the default 5 waits 5000 ms for the connect
                    // before giving up on this try.
                    if (!ar.AsyncWaitHandle.WaitOne(m_params.ParamInt("connect_timeout", "5") * 1000))
                        throw new TimeoutException("Connect timed out");
                    client.EndConnect(ar);
                }
                catch (Exception e_)
                {
                    client.Close();
                    m_log.Debug1("Connect to port {0} failed: {1}", port, e_.Message);
                    // The translator hears of the first failure of a run; the tries go on.
                    if (!reported)
                        PostToParent(new xmTransportError(ModuleUid, Guid.Empty, eTransportError.IoError, e_.Message));
                    // Set per run of this thread, so each new run reports its own first failure
                    // again.
                    reported = true;
                    continue;
                }
                lock (m_conns)
                {
                    m_connecting = false;
                    // The translator may have closed the resource while this connect was in
                    // progress; then the fresh socket is dropped.
                    if (m_wanted)
                        AddConnection(client);
                    else
                        client.Close();
                }
                return;
            }
        }

        private const int RetrySeconds = 3;

        private void AcceptProc()
        {
            // Taken once, so the loop keeps using the listener it was started for.
            var listener = m_listener;
            try
            {
                for (; ; )
                    AddConnection(listener.AcceptTcpClient());
            }
            catch (Exception e_)
            {
                m_log.Debug1("Listener stopped: {0}", e_.Message);
            }
        }

        private void AddConnection(TcpClient client_)
        {
            var uid = Guid.NewGuid();
            lock (m_conns)
                m_conns[uid] = client_;
            m_log.Debug1("Resource {0} open ({1})", uid, client_.Client.RemoteEndPoint);
            PostToParent(new xmResourceOpen(ModuleUid, uid));
            new Thread(() => ReadProc(uid, client_)) { IsBackground = true, Name = "Read-" + ModuleName }.Start();
        }

        private void ReadProc(Guid uid_, TcpClient client_)
        {
            var buf = new byte[8192];
            try
            {
                var stream = client_.GetStream();
                int n;
                while ((n = stream.Read(buf, 0, buf.Length)) > 0)
                {
                    // Each read becomes its own packet, so the chunks follow TCP read boundaries,
                    // not the device's message boundaries.
                    var pb = new PacketBuffer();
                    pb.Write(buf, n);
                    PostToParent(new xmDataAvailable(ModuleUid, uid_, pb));
                }
            }
            catch (Exception e_)
            {
                m_log.Debug2("Read on {0} ended: {1}", uid_, e_.Message);
            }
            lock (m_conns)
                if (!m_conns.Remove(uid_))
                    return; // closed by the translator, which has been told already
            client_.Close();
            PostToParent(new xmResourceClosed(ModuleUid, uid_));
            // In listen mode the far end dials again, so there is no error report and no reconnect
            // here.
            if (Listen)
                return;
            // In client mode the translator hears of the disconnect, and if it still wants the
            // link the connecting thread starts again after one retry wait.
            PostToParent(new xmTransportError(ModuleUid, uid_, eTransportError.RemoteDisconnect, "Remote end closed the connection"));
            lock (m_conns)
                if (m_wanted)
                    StartConnecting(true);
        }

        private void HandleMessage(xmCloseResource xm_)
        {
            TcpClient client;
            lock (m_conns)
            {
                // Any close ends the client-mode wish for the link, even when the uid is no longer
                // open.
                m_wanted = false;
                if (!m_conns.TryGetValue(xm_.ResourceUid, out client))
                    return;
                m_conns.Remove(xm_.ResourceUid);
            }
            // Closed outside the lock; the read thread then finds the uid gone and posts nothing
            // more.
            client.Close();
            PostToParent(new xmResourceClosed(ModuleUid, xm_.ResourceUid));
        }

        private void HandleMessage(xmSendData xm_)
        {
            TcpClient client;
            lock (m_conns)
                m_conns.TryGetValue(xm_.ResourceUid, out client);
            try
            {
                if (client == null)
                    throw new InvalidOperationException("Resource " + xm_.ResourceUid + " is not open");
                // The whole buffer, from offset 0 to its length, is copied and written in one
                // call.
                var data = xm_.Data.GetRangeCopy(0, xm_.Data.Length);
                client.GetStream().Write(data, 0, data.Length);
            }
            catch (Exception e_)
            {
                PostToParent(new xmTransportError(ModuleUid, xm_.ResourceUid, eTransportError.WriteError, e_.Message));
                return;
            }
            // Acknowledged only after Write returned; a failure above posts the error instead.
            PostToParent(new xmPacketSent(ModuleUid, xm_.ResourceUid, xm_.PacketUid));
        }
    }
}
