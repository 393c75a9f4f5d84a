// Stand-in for the Quarito data server, which cannot be had here (see README). It reads the
// engine's settings file, accepts the engine's link on DataServerPort, prints and saves every
// wire message it gets, and sends each file dropped in its inbox as the wire message its name
// says: "<module>.<kind>.<ext>", e.g. "printer.print.txt" as an xwmPrint to the module "printer".
// It never grants a licence.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using prineTia.Framework;

namespace prineTia.Stubs.DataServer
{
    public static class DataServer
    {
        private static ConfigDb s_config;
        private static string s_inbox, s_received;
        private static TcpClient s_engine;
        private static readonly object s_lock = new object();
        private static int s_count;

        /// <summary>DataServer.exe SETTINGS</summary>
        public static int Main(string[] args_)
        {
            if (args_.Length != 1)
            {
                Console.Error.WriteLine("usage: DataServer.exe SETTINGS");
                return 2;
            }
            s_config = ConfigDb.Load(args_[0]);
            string dir = Path.GetDirectoryName(s_config.SettingsFile);
            s_inbox = Path.Combine(dir, s_config.Settings.ParamString("DataServerInbox", "dataserver/inbox"));
            s_received = Path.Combine(dir, s_config.Settings.ParamString("DataServerReceived", "dataserver/received"));
            Directory.CreateDirectory(Path.Combine(s_inbox, "sent"));
            Directory.CreateDirectory(s_received);
            var listener = new TcpListener(IPAddress.Loopback, s_config.DataServerPort);
            listener.Start();
            Console.WriteLine($"Data server stand-in on port {s_config.DataServerPort}; inbox {s_inbox}; received {s_received}");
            new Thread(InboxProc) { IsBackground = true }.Start();
            for (; ; )
            {
                var client = listener.AcceptTcpClient();
                Console.WriteLine("Engine linked from " + client.Client.RemoteEndPoint);
                lock (s_lock)
                    s_engine = client;
                new Thread(() => ReadProc(client)) { IsBackground = true }.Start();
            }
        }

        private static string NameOf(Guid uid_)
        {
            return s_config.Modules.FirstOrDefault(m => m.module_uid == uid_)?.module_name ?? uid_.ToString();
        }

        private static void ReadProc(TcpClient client_)
        {
            var ps = new xWireParseState();
            try
            {
                ps.ReadAll(client_.GetStream(), xwm =>
                {
                    if (xwm == null)
                        Console.WriteLine("Unmapped wire message " + ps.MessageType);
                    else
                        Report(xwm);
                });
            }
            catch (IOException)
            {
            }
            Console.WriteLine("Engine link closed");
        }

        /// <summary>Prints a wire message and saves the same text under the received folder.</summary>
        private static void Report(xWireMessageBase xwm_)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"{xwm_.GetType().Name} {xwm_.MessageUid} from {NameOf(xwm_.SendingEntityUid)} ({xwm_.SendingEntityUidType}), source device {NameOf(xwm_.SourceDeviceUid)}, at {xwm_.Timestamp:yyyy-MM-dd HH:mm:ss}");
            switch (xwm_)
            {
                case xwmStatus status:
                    sb.AppendLine($"  status {status.StatusCode}, error {status.ErrorCode}, for message {status.RefMessageUid}: {status.Message}");
                    foreach (var kv in status.Params)
                        sb.AppendLine($"  {kv.Key} = {kv.Value}");
                    break;
                case xwmDeviceInfo info:
                    sb.AppendLine($"  device {info.DevInfo.DeviceName} ({info.DevInfo.DeviceUid}), type {info.DevInfo.DeviceType}: {info.DevInfo.DeviceDesc}");
                    break;
                case xwmBlobMessage blob:
                    sb.AppendLine($"  blob {blob.BlobType}, {blob.BinaryBlob?.Length ?? 0} bytes:");
                    sb.AppendLine(PacketEncoding.GetString(blob.BinaryBlob ?? new byte[0]).Replace("\r", "\r\n"));
                    break;
            }
            Console.Write(sb.ToString());
            int n = Interlocked.Increment(ref s_count);
            File.WriteAllText(Path.Combine(s_received, $"{DateTime.Now:yyyyMMdd-HHmmss}-{n:D4}-{xwm_.GetType().Name}.txt"), sb.ToString());
        }

        /// <summary>Sends each file of the inbox, once the engine is linked, and moves it to inbox/sent.</summary>
        private static void InboxProc()
        {
            for (; ; Thread.Sleep(1000))
            {
                TcpClient engine;
                lock (s_lock)
                    engine = s_engine;
                if (engine == null || !engine.Connected)
                    continue;
                foreach (var file in Directory.GetFiles(s_inbox).OrderBy(f => f))
                {
                    try
                    {
                        var xwm = MakeMessage(Path.GetFileName(file), File.ReadAllBytes(file));
                        var data = xwm.Serialize();
                        engine.GetStream().Write(data, 0, data.Length);
                        File.Move(file, Path.Combine(s_inbox, "sent", xwm.MessageUid + "-" + Path.GetFileName(file)));
                        Console.WriteLine($"Sent {Path.GetFileName(file)} as {xwm.GetType().Name} {xwm.MessageUid} to {NameOf(xwm.RecipientEntityUid)}");
                    }
                    catch (Exception e_)
                    {
                        Console.WriteLine($"Cannot send {Path.GetFileName(file)}: {e_.Message}");
                        File.Move(file, Path.Combine(s_inbox, "sent", "failed-" + Path.GetFileName(file)));
                    }
                }
            }
        }

        /// <summary>The wire message a file name "module.kind.ext" asks for, with the file as its blob.</summary>
        private static xWireMessageBase MakeMessage(string fileName_, byte[] content_)
        {
            var parts = fileName_.Split('.');
            if (parts.Length < 3)
                throw new FormatException("name the file <module>.<kind>.<ext>");
            var module = s_config.Modules.FirstOrDefault(m => string.Equals(m.module_name, parts[0], StringComparison.OrdinalIgnoreCase))
                ?? throw new FormatException("no module named " + parts[0]);
            var type = typeof(xwmBlobMessage).Assembly.GetTypes().FirstOrDefault(t =>
                typeof(xwmBlobMessage).IsAssignableFrom(t) && !t.IsAbstract && string.Equals(t.Name, "xwm" + parts[1], StringComparison.OrdinalIgnoreCase))
                ?? throw new FormatException("no wire message xwm" + parts[1]);
            var xwm = (xwmBlobMessage)Activator.CreateInstance(type);
            xwm.SendingEntityUidType = kvKey.DataServer;
            xwm.SendingEntityUid = s_config.QuaritoDataServerUid;
            xwm.RecipientEntityUidType = kvKey.Module;
            xwm.RecipientEntityUid = module.module_uid;
            xwm.BlobType = Enum.TryParse(parts[parts.Length - 1], true, out kvKey blobType) ? blobType : kvKey.undefined;
            xwm.BinaryBlob = content_;
            // A push to the portal server (037) names its client: "<module>.<kind>.<clientUid>.<ext>";
            // an InfoResponse pushed is that client's compendium.
            if (xwm is xwmPortalBlobMessage portal && parts.Length > 3 && Guid.TryParse(parts[2], out var client))
            {
                portal.ClientUid = client;
                portal.StatusCode = kvStatusCode.SUCCESS;
            }
            if (xwm is xwmInfoResponse info)
                info.ResponseCode = kvCommandCode.COMPENDIUM_QUERY;
            return xwm;
        }
    }
}
