using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace prineTia.Framework.MsRpc
{
    /// <summary>The server side of an RPC endpoint: it answers each message called on it.</summary>
    public interface IRpcServerCallback
    {
        xWireMessageBase OnMessage(xWireMessageBase xwm_);
    }

    /// <summary>
    /// RPC between the processes of this machine. An endpoint is named by a uid (AcceptUid): it
    /// listens on a loopback TCP port, kept under the uid in the temp folder's endpoint map, so a
    /// caller needs only the uid. Each call is one connection: the request, then the answer, both
    /// wire messages in their own serialization.
    /// </summary>
    public class xRpcApi
    {
        private static readonly string s_endpointDir = Path.Combine(Path.GetTempPath(), "prineTia.MsRpc");
        private const int CallTimeoutMs = 30000;

        private readonly IRpcServerCallback m_callback;
        private readonly ILogger m_log;
        private TcpListener m_listener;

        public xRpcApi(IRpcServerCallback callback_, ILogger log_, Guid acceptUid_)
        {
            m_callback = callback_;
            m_log = log_;
            AcceptUid = acceptUid_;
        }

        /// <summary>The uid callers name this endpoint by.</summary>
        public Guid AcceptUid { get; }

        private static string EndpointFile(Guid uid_) => Path.Combine(s_endpointDir, uid_.ToString("N"));

        public void StartListening()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Directory.CreateDirectory(s_endpointDir);
            File.WriteAllText(EndpointFile(AcceptUid), ((IPEndPoint)listener.LocalEndpoint).Port.ToString());
            m_listener = listener;
            new Thread(() => AcceptProc(listener)) { IsBackground = true, Name = "RPC " + AcceptUid }.Start();
            m_log.Debug2("RPC endpoint {0} listening on port {1}", AcceptUid, ((IPEndPoint)listener.LocalEndpoint).Port);
        }

        public void StopListening()
        {
            File.Delete(EndpointFile(AcceptUid));
            m_listener?.Stop();
            m_listener = null;
        }

        /// <summary>Sends the request to the endpoint serverUid_ names and returns its answer; throws when it cannot be reached.</summary>
        public xWireMessageBase CallServer(Guid serverUid_, xWireMessageBase request_)
        {
            string file = EndpointFile(serverUid_);
            if (!File.Exists(file))
                throw new IOException("No RPC endpoint " + serverUid_);
            using (var client = new TcpClient())
            {
                client.Connect(IPAddress.Loopback, int.Parse(File.ReadAllText(file)));
                client.ReceiveTimeout = CallTimeoutMs;
                var stream = client.GetStream();
                var data = request_.Serialize();
                stream.Write(data, 0, data.Length);
                return Read(stream) ?? throw new IOException("RPC endpoint " + serverUid_ + " answered with an unknown message");
            }
        }

        private void AcceptProc(TcpListener listener_)
        {
            for (; ; )
            {
                TcpClient client;
                try
                {
                    client = listener_.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                ThreadPool.QueueUserWorkItem(_ => Answer(client));
            }
        }

        private void Answer(TcpClient client_)
        {
            using (client_)
            {
                try
                {
                    var stream = client_.GetStream();
                    var request = Read(stream);
                    var answer = request != null ? m_callback.OnMessage(request) : new xwmRpcResponse
                    {
                        StatusCode = kvStatusCode.Failure,
                        ErrorCode = kvErrorCode.InvalidMessage,
                        Message = "Unknown wire message type"
                    };
                    var data = answer.Serialize();
                    stream.Write(data, 0, data.Length);
                }
                catch (Exception e_)
                {
                    m_log.Warning("RPC call on {0} failed: {1}", AcceptUid, e_.Message);
                }
            }
        }

        /// <summary>One wire message from the stream; null if its type is not mapped.</summary>
        private static xWireMessageBase Read(NetworkStream stream_)
        {
            var ps = new xWireParseState();
            var buf = new byte[8192];
            while (!ps.TryParseHeader())
            {
                int n = stream_.Read(buf, 0, buf.Length);
                if (n <= 0)
                    throw new IOException("RPC connection closed before a whole message");
                var pb = new PacketBuffer();
                pb.Write(buf, n);
                ps.AppendData(pb);
            }
            return xWireMessageBase.Deserialize(ps);
        }
    }
}
