using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using prineTia.Engine;
using prineTia.Framework;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace prineTia.Tests
{
    /// <summary>
    /// Starts the engine in-process from settings text, with the data server played on a loopback
    /// port through the framework's own wire serialization.
    /// </summary>
    public sealed class EngineHarness : IDisposable
    {
        public static readonly Guid EngineUid = Guid.NewGuid();
        public static readonly Guid DataServerUid = Guid.NewGuid();

        public readonly string Dir;
        public ConfigDb Config;
        private xEngine m_engine;
        private TcpListener m_ds;
        private TcpClient m_link;
        private readonly BlockingCollection<xWireMessageBase> m_received = new BlockingCollection<xWireMessageBase>();

        /// <summary>A harness in a new folder, or in dir_ to start again where another stopped.</summary>
        public EngineHarness(string dir_ = null)
        {
            Dir = dir_ ?? Path.Combine(Path.GetTempPath(), "prineTia-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>A module section of the settings: the translator with a TCP connector to port_, then "key = value" lines.</summary>
        public static string Module(Guid uid_, string name_, string translatorType_, int port_, params string[] lines_)
        {
            return $"[module]\nuid = {uid_}\nname = {name_}\ndescription = {name_} under test\ntranslator = {translatorType_}\n" +
                   $"connector = prineTia.Engine.cnTcpStream, prineTia.Engine\nconnector.port = {port_}\n" + string.Join("\n", lines_) + "\n";
        }

        /// <summary>Writes the settings (header, then modules_), starts the engine and waits for its link.</summary>
        public void Start(string modules_)
        {
            m_ds = new TcpListener(IPAddress.Loopback, 0);
            m_ds.Start();
            string settings = Path.Combine(Dir, "engine.settings");
            File.WriteAllText(settings,
                $"EngineUid = {EngineUid}\nQuaritoDataServerUid = {DataServerUid}\nDatabaseDir = db\n" +
                $"DataServerPort = {((IPEndPoint)m_ds.LocalEndpoint).Port}\n" + modules_);
            Config = ConfigDb.Load(settings);
            m_engine = new xEngine(Config);
            m_engine.Start();
            m_link = m_ds.AcceptTcpClient();
            new Thread(ReadProc) { IsBackground = true }.Start();
        }

        private void ReadProc()
        {
            try
            {
                new xWireParseState().ReadAll(m_link.GetStream(), m_received.Add);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>Sends a wire message from the data server to the module named.</summary>
        public void SendFromDataServer(Guid moduleUid_, xWireMessageBase xwm_)
        {
            xwm_.SendingEntityUid = DataServerUid;
            xwm_.RecipientEntityUid = moduleUid_;
            var data = xwm_.Serialize();
            m_link.GetStream().Write(data, 0, data.Length);
        }

        /// <summary>The next wire message of type T that reaches the data server, passing over others.</summary>
        public T WaitFor<T>(int seconds_ = 20) where T : xWireMessageBase
        {
            var until = DateTime.Now.AddSeconds(seconds_);
            while (m_received.TryTake(out var xwm, Math.Max(0, (int)(until - DateTime.Now).TotalMilliseconds)))
                if (xwm is T t)
                    return t;
            throw new TimeoutException("No " + typeof(T).Name + " reached the data server");
        }

        /// <summary>The translator the engine runs for a module (to reach its state and its connector).</summary>
        public xTranslatorBase Translator(Guid moduleUid_)
        {
            var field = typeof(xEngine).GetField("m_translators", BindingFlags.NonPublic | BindingFlags.Instance);
            return ((Dictionary<Guid, xTranslatorBase>)field.GetValue(m_engine))[moduleUid_];
        }

        public void Stop()
        {
            m_engine?.Stop();
            m_engine = null;
            m_link?.Close();
            m_ds?.Stop();
        }

        public void Dispose() => Stop();
    }

    /// <summary>
    /// A device played on a loopback port: it accepts the connector's connections, keeps what they
    /// send, and sends on the latest one.
    /// </summary>
    public sealed class DevicePlayer : IDisposable
    {
        public readonly int Port;
        private readonly TcpListener m_listener;
        private readonly MemoryStream m_data = new MemoryStream();
        private TcpClient m_client;
        private int m_connections;

        public DevicePlayer(int port_ = 0)
        {
            m_listener = new TcpListener(IPAddress.Loopback, port_);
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
                    Interlocked.Increment(ref m_connections);
                    new Thread(() =>
                    {
                        var buf = new byte[4096];
                        int n;
                        try
                        {
                            while ((n = client.GetStream().Read(buf, 0, buf.Length)) > 0)
                                lock (m_data)
                                    m_data.Write(buf, 0, n);
                        }
                        catch (Exception) { }
                    }) { IsBackground = true }.Start();
                }
            }
            catch (Exception) { }
        }

        /// <summary>Sends on the latest connection, once the connector has connected.</summary>
        public void Send(byte[] data_)
        {
            var until = DateTime.Now.AddSeconds(10);
            while (m_client == null && DateTime.Now < until)
                Thread.Sleep(50);
            m_client.GetStream().Write(data_, 0, data_.Length);
        }

        public void Send(string text_) => Send(PacketEncoding.GetBytes(text_));

        /// <summary>The device closes the link (the next Send waits for the connector's next connection).</summary>
        public void Drop()
        {
            m_client?.Close();
            m_client = null;
        }

        /// <summary>Whether the connector has connected count_ times (within the time).</summary>
        public bool WaitForConnections(int count_, int seconds_ = 20)
        {
            var until = DateTime.Now.AddSeconds(seconds_);
            while (m_connections < count_ && DateTime.Now < until)
                Thread.Sleep(50);
            return m_connections >= count_;
        }

        /// <summary>What has arrived, once at least count_ bytes are there (or the time is up).</summary>
        public byte[] WaitForBytes(int count_, int seconds_ = 20)
        {
            var until = DateTime.Now.AddSeconds(seconds_);
            for (; ; Thread.Sleep(50))
                lock (m_data)
                    if (m_data.Length >= count_ || DateTime.Now > until)
                        return m_data.ToArray();
        }

        /// <summary>Takes what has arrived, once it contains text_ (or the time is up).</summary>
        public string TakeText(string text_, int seconds_ = 20)
        {
            var until = DateTime.Now.AddSeconds(seconds_);
            for (; ; Thread.Sleep(50))
                lock (m_data)
                {
                    string s = PacketEncoding.GetString(m_data.ToArray());
                    if (s.Contains(text_) || DateTime.Now > until)
                    {
                        m_data.SetLength(0);
                        return s;
                    }
                }
        }

        /// <summary>Takes the bytes up to and including the first end_ byte, once it has arrived.</summary>
        public byte[] TakeUntil(byte end_, int seconds_ = 20)
        {
            var until = DateTime.Now.AddSeconds(seconds_);
            for (; ; Thread.Sleep(20))
                lock (m_data)
                {
                    var data = m_data.ToArray();
                    int at = Array.IndexOf(data, end_);
                    if (at >= 0)
                    {
                        m_data.SetLength(0);
                        m_data.Write(data, at + 1, data.Length - at - 1);
                        return data.Take(at + 1).ToArray();
                    }
                    if (DateTime.Now > until)
                        throw new TimeoutException("No byte " + end_ + " came from the engine");
                }
        }

        public void Dispose()
        {
            m_listener.Stop();
            m_client?.Close();
        }
    }
}
