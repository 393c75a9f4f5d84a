using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using prineTia.Framework;

namespace prineTia.Tests
{
    /// <summary>
    /// An outside HL7 system played on a loopback port over MLLP: it accepts the module's
    /// connection, sends framed messages and keeps each framed message that arrives.
    /// </summary>
    public sealed class Hl7Peer : IDisposable
    {
        public readonly int Port;
        private readonly TcpListener m_listener;
        private TcpClient m_client;
        private readonly ManualResetEvent m_connected = new ManualResetEvent(false);
        private readonly BlockingCollection<string> m_received = new BlockingCollection<string>();

        public Hl7Peer()
        {
            m_listener = new TcpListener(IPAddress.Loopback, 0);
            m_listener.Start();
            Port = ((IPEndPoint)m_listener.LocalEndpoint).Port;
            new Thread(AcceptProc) { IsBackground = true }.Start();
        }

        private void AcceptProc()
        {
            try
            {
                for (; ; )
                {
                    var client = m_listener.AcceptTcpClient();
                    m_client = client;
                    m_connected.Set();
                    var impl = new xHL7Impl();
                    var buf = new byte[4096];
                    int n;
                    try
                    {
                        while ((n = client.GetStream().Read(buf, 0, buf.Length)) > 0)
                        {
                            var pb = new PacketBuffer();
                            pb.Write(buf, n);
                            foreach (var text in impl.Append(Guid.Empty, pb))
                                m_received.Add(text);
                        }
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }
        }

        /// <summary>Sends the text framed (VT ... FS CR), once the module has connected.</summary>
        public void Send(string text_)
        {
            if (!m_connected.WaitOne(20000))
                throw new TimeoutException("The module did not connect");
            var data = new xHL7Impl().Frame(text_).RawUnsafeBuffer;
            m_client.GetStream().Write(data, 0, data.Length);
        }

        /// <summary>The text of the next framed message that arrives.</summary>
        public string Receive(int seconds_ = 20)
        {
            if (m_received.TryTake(out var text, seconds_ * 1000))
                return text;
            throw new TimeoutException("No HL7 message reached the outside system");
        }

        /// <summary>Receives the next message and answers it with MSA-1 code_.</summary>
        public string ReceiveAndAck(string code_ = "AA")
        {
            var text = Receive();
            var msg = new xHL7Storage();
            msg.Deserialize(text);
            Send(new xHL7Impl().MakeAck(msg, code_, code_ == "AA" ? null : "refused").Serialize());
            return text;
        }

        /// <summary>Closes the module's connection; the next one is taken when the module connects again.</summary>
        public void Drop() => m_client.Close();

        public void Dispose()
        {
            m_client?.Close();
            m_listener.Stop();
        }
    }
}
