// Stand-in for the maker's patient portal server (PortalMergeServer), which cannot be had. It
// listens on loopback over plain HTTP and publishes reports stored under its root folder:
// POST api/refresh-report {"fileName": path} (header X-WPDS-TOKEN) answers {"otp",
// "reportPageUrl", "reportQrBase64"}: a new one-time code, the page of the report and a PNG QR
// code of that page. GET report/<id>?otp=<code> serves the PDF. Errors are answered as JSON
// {"title", "detail"} with their HTTP status, as 004 reads them.
// PortalServer.exe --port=N --root=DIR
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QRCoder;

namespace prineTia.Stubs.PortalServer
{
    public sealed class PortalServer : IDisposable
    {
        public readonly string Url;
        private readonly string m_root;
        private readonly HttpListener m_listener = new HttpListener();
        private readonly ConcurrentDictionary<string, (string File, string Otp)> m_reports = new ConcurrentDictionary<string, (string, string)>();

        public PortalServer(int port_, string root_)
        {
            m_root = Path.GetFullPath(root_).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            Url = "http://127.0.0.1:" + port_ + "/";
            m_listener.Prefixes.Add(Url);
            m_listener.Start();
            new Thread(ListenProc) { IsBackground = true }.Start();
        }

        public static int Main(string[] args_)
        {
            string Arg(string name_) => args_.FirstOrDefault(a => a.StartsWith("--" + name_ + "="))?.Substring(name_.Length + 3);
            if (Arg("port") == null || Arg("root") == null)
            {
                Console.Error.WriteLine("usage: PortalServer.exe --port=N --root=DIR");
                return 2;
            }
            using (var server = new PortalServer(int.Parse(Arg("port")), Arg("root")))
            {
                Console.WriteLine("Portal on " + server.Url + " for reports under " + server.m_root);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }

        private void ListenProc()
        {
            try
            {
                for (; ; )
                {
                    var context = m_listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => Handle(context));
                }
            }
            catch (Exception) { }
        }

        private void Handle(HttpListenerContext context_)
        {
            var request = context_.Request;
            var response = context_.Response;
            try
            {
                string path = request.Url.AbsolutePath.Trim('/');
                if (request.HttpMethod == "POST" && path == "api/refresh-report")
                {
                    string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
                    Console.WriteLine("POST " + path + " " + body);
                    if (string.IsNullOrEmpty(request.Headers["X-WPDS-TOKEN"]))
                        Answer(response, 401, Error("Unauthorized", "No X-WPDS-TOKEN header"));
                    else
                        Answer(response, Publish(JToken.Parse(body).Value<string>("fileName"), out var answer), answer);
                }
                else if (request.HttpMethod == "GET" && path.StartsWith("report/") && m_reports.TryGetValue(path.Substring(7), out var report)
                         && report.Otp == request.QueryString["otp"])
                {
                    var pdf = File.ReadAllBytes(report.File);
                    response.ContentType = "application/pdf";
                    response.OutputStream.Write(pdf, 0, pdf.Length);
                    response.Close();
                }
                else
                    Answer(response, 404, Error("Not Found", request.HttpMethod + " " + path));
            }
            catch (Exception e_)
            {
                Answer(response, 400, Error("Bad Request", e_.Message));
            }
        }

        /// <summary>Publishes the report at fileName_ (a PDF under the root): the status and the answer.</summary>
        private int Publish(string fileName_, out JObject answer_)
        {
            string file = string.IsNullOrEmpty(fileName_) ? string.Empty : Path.GetFullPath(fileName_);
            if (!file.StartsWith(m_root) || !File.Exists(file))
            {
                answer_ = Error("Report not found", "No report " + fileName_ + " under " + m_root);
                return 404;
            }
            var random = new byte[20];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(random);
            string id = string.Concat(random.Take(16).Select(b => b.ToString("x2")));
            string otp = (BitConverter.ToUInt32(random, 16) % 1000000).ToString("D6");
            m_reports[id] = (file, otp);
            string page = Url + "report/" + id;
            var png = new PngByteQRCode(new QRCodeGenerator().CreateQrCode(page, QRCodeGenerator.ECCLevel.M)).GetGraphic(4);
            answer_ = new JObject { ["otp"] = otp, ["reportPageUrl"] = page, ["reportQrBase64"] = Convert.ToBase64String(png) };
            return 200;
        }

        private static JObject Error(string title_, string detail_) => new JObject { ["title"] = title_, ["detail"] = detail_ };

        private static void Answer(HttpListenerResponse response_, int status_, JObject body_)
        {
            Console.WriteLine(" -> " + status_ + " " + body_.ToString(Formatting.None));
            var data = Encoding.UTF8.GetBytes(body_.ToString(Formatting.None));
            response_.StatusCode = status_;
            response_.ContentType = "application/json";
            response_.OutputStream.Write(data, 0, data.Length);
            response_.Close();
        }

        public void Dispose() => m_listener.Close();
    }
}
