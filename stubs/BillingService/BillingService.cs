// Stand-in for the outside billing service that the billing link (041, SolmeNex) posts its
// "ppmdmsg" XML calls to over HTTP; the service cannot be had here. It listens on a loopback port,
// answers the calls 041 makes (login, then login again at the web server it names; lookups of
// profiles, patients, procedure and diagnosis codes; add patient; add visit; save charges) from
// what it is sent, and keeps the sessions, patients, visits, codes and charges it made (in memory)
// and prints each. The providers' profiles are given at start: BillingService.exe PORT CODE=Name...
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace prineTia.Stubs.BillingService
{
    public sealed class BillingService : IDisposable
    {
        public class Patient { public string Id, Chart, Name, Sex, Dob, Profile, Address; }
        public class Charge { public string ProcCode, Units, DiagCodes; }
        public class Visit { public string Id, PatientId, Profile; public List<Charge> Charges = new List<Charge>(); }

        public readonly int Port;
        public readonly List<Patient> Patients = new List<Patient>();
        public readonly List<Visit> Visits = new List<Visit>();
        /// <summary>Profile id by the provider's code.</summary>
        private readonly Dictionary<string, string> m_profiles = new Dictionary<string, string>();
        private readonly Dictionary<string, string> m_profileNames = new Dictionary<string, string>();
        /// <summary>Procedure and diagnosis ids by code, made at the first lookup of a code.</summary>
        private readonly Dictionary<string, string> m_procIds = new Dictionary<string, string>(), m_diagIds = new Dictionary<string, string>();
        private readonly HashSet<string> m_sessions = new HashSet<string>();
        private readonly HttpListener m_listener = new HttpListener();
        private readonly object m_lock = new object();
        private int m_next;

        private string WebServer => $"http://127.0.0.1:{Port}/api/";

        /// <summary>A service on port_ with the given providers ("CODE=Name").</summary>
        public BillingService(int port_, IEnumerable<string> profiles_)
        {
            Port = port_;
            foreach (var p in profiles_)
            {
                var kv = p.Split(new[] { '=' }, 2);
                m_profiles[kv[0]] = NewId("prof");
                m_profileNames[kv[0]] = kv.Length > 1 ? kv[1] : kv[0];
            }
            m_listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            m_listener.Start();
            new Thread(ListenProc) { IsBackground = true }.Start();
        }

        public static int Main(string[] args_)
        {
            if (args_.Length < 1 || !int.TryParse(args_[0], out int port))
            {
                Console.Error.WriteLine("usage: BillingService.exe PORT [PROVIDERCODE=Name ...]");
                return 2;
            }
            new BillingService(port, args_.Skip(1));
            Console.WriteLine($"Billing service stand-in on http://127.0.0.1:{port}/");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        private string NewId(string prefix_) => prefix_ + Interlocked.Increment(ref m_next);

        private void ListenProc()
        {
            try
            {
                for (; ; )
                {
                    var ctx = m_listener.GetContext();
                    XElement answer;
                    try
                    {
                        var request = XDocument.Load(ctx.Request.InputStream).Root;
                        lock (m_lock)
                            answer = Answer(request, ctx.Request.Url.AbsolutePath);
                    }
                    catch (Exception e_)
                    {
                        answer = Failure("bad request: " + e_.Message);
                    }
                    Console.WriteLine($"{ctx.Request.Url.AbsolutePath}: {answer}");
                    var body = Encoding.UTF8.GetBytes(new XDocument(new XElement("PPMDResults", answer)).ToString());
                    ctx.Response.ContentType = "text/xml";
                    ctx.Response.KeepAlive = false;
                    ctx.Response.OutputStream.Write(body, 0, body.Length);
                    ctx.Response.Close();
                }
            }
            catch (Exception) { }
        }

        private static XElement Success(params object[] content_) => new XElement("Results", new XAttribute("success", "1"), content_);
        private static XElement Failure(string why_) => new XElement("Results", new XAttribute("success", "0"), new XElement("error", why_));
        private static string Attr(XElement e_, string name_) => e_?.Attribute(name_)?.Value ?? "";

        /// <summary>The Results element for one ppmdmsg.</summary>
        private XElement Answer(XElement msg_, string path_)
        {
            string action = Attr(msg_, "action");
            if (action == "login")
            {
                if (Attr(msg_, "username") == "" || Attr(msg_, "psw") == "" || Attr(msg_, "officecode") == "")
                    return Failure("username, psw and officecode are needed");
                // The first login names the web server to log in at; the login there opens a session.
                if (!path_.StartsWith("/api/"))
                    return Success(new XElement("usercontext", new XAttribute("webserver", WebServer)));
                string session = Guid.NewGuid().ToString("N");
                m_sessions.Add(session);
                return Success(new XElement("usercontext", new XAttribute("webserver", WebServer), session),
                    new XElement("variation", new XAttribute("code", Attr(msg_, "officecode"))));
            }
            if (!m_sessions.Contains(msg_.Element("usercontext")?.Value ?? ""))
                return Failure("not logged in");
            switch (action)
            {
                case "lookupprofile":
                    return Success(new XElement("profilelist", new XAttribute("itemcount", m_profiles.Count),
                        m_profiles.Select(p => new XElement("profile", new XAttribute("id", p.Value), new XAttribute("code", p.Key),
                            new XAttribute("name", m_profileNames[p.Key]), new XAttribute("status", "active")))));
                case "lookuppatient":
                    var found = Patients.Where(p => p.Chart == Attr(msg_, "chart")).ToList();
                    return Success(new XElement("patientlist", new XAttribute("itemcount", found.Count), found.Select(PatientElement)));
                case "addpatient":
                    var pe = msg_.Element("patientlist")?.Element("patient");
                    if (pe == null || Attr(pe, "name") == "" || Attr(pe, "chart") == "")
                        return Failure("a patient needs a name and a chart");
                    if (!m_profiles.ContainsValue(Attr(pe, "profile")))
                        return Failure("no profile " + Attr(pe, "profile"));
                    var a = msg_.Element("patientlist").Element("address");
                    var patient = new Patient
                    {
                        Id = NewId("pat"), Chart = Attr(pe, "chart"), Name = Attr(pe, "name"), Sex = Attr(pe, "sex"), Dob = Attr(pe, "dob"),
                        Profile = Attr(pe, "profile"), Address = string.Join(", ", new[] { "address1", "address2", "city", "state", "zip" }.Select(n => Attr(a, n)).Where(v => v != ""))
                    };
                    Patients.Add(patient);
                    return Success(new XElement("patientlist", PatientElement(patient)));
                case "addvisit":
                    var appt = msg_.Element("appt");
                    if (!Patients.Any(p => p.Id == Attr(appt, "patient")) || !m_profiles.ContainsValue(Attr(appt, "profile")))
                        return Failure("no patient " + Attr(appt, "patient") + " or profile " + Attr(appt, "profile"));
                    var visit = new Visit { Id = NewId("visit"), PatientId = Attr(appt, "patient"), Profile = Attr(appt, "profile") };
                    Visits.Add(visit);
                    return Success(new XElement("visit", new XAttribute("id", visit.Id), new XAttribute("patient", visit.PatientId)));
                case "lookupproccode":
                    return Success(CodeList("proccodelist", "proccode", m_procIds, "proc", Attr(msg_, "code")));
                case "lookupdiagcode":
                    return Success(CodeList("diagcodelist", "diagcode", m_diagIds, "diag", Attr(msg_, "code")));
                case "savecharges":
                    var v = Visits.FirstOrDefault(x => x.Id == Attr(msg_.Element("visit"), "id") && x.PatientId == Attr(msg_, "patientid"));
                    if (v == null)
                        return Failure("no visit " + Attr(msg_.Element("visit"), "id") + " of patient " + Attr(msg_, "patientid"));
                    var charges = msg_.Element("visit").Element("chargelist")?.Elements("charge").ToList() ?? new List<XElement>();
                    if (charges.Count == 0 || charges.Any(c => !m_procIds.ContainsValue(Attr(c, "proccode"))))
                        return Failure("each charge needs a procedure code that was looked up");
                    v.Charges.AddRange(charges.Select(c => new Charge { ProcCode = Attr(c, "proccode"), Units = Attr(c, "units"), DiagCodes = Attr(c, "diagcodes") }));
                    return Success(new XElement("visit", new XAttribute("id", v.Id), new XAttribute("chargecount", v.Charges.Count)));
                default:
                    return Failure("unknown action " + action);
            }
        }

        private static XElement PatientElement(Patient p_) =>
            new XElement("patient", new XAttribute("id", p_.Id), new XAttribute("chart", p_.Chart), new XAttribute("name", p_.Name),
                new XAttribute("sex", p_.Sex), new XAttribute("dob", p_.Dob), new XAttribute("address", p_.Address));

        /// <summary>The code looked up, with the id it has here (made at its first lookup).</summary>
        private XElement CodeList(string list_, string item_, Dictionary<string, string> ids_, string prefix_, string code_)
        {
            if (code_ == "")
                return new XElement(list_, new XAttribute("itemcount", 0));
            if (!ids_.TryGetValue(code_, out var id))
                ids_[code_] = id = NewId(prefix_);
            return new XElement(list_, new XAttribute("itemcount", 1), new XElement(item_, new XAttribute("id", id), new XAttribute("code", code_)));
        }

        public void Dispose() => m_listener.Close();
    }
}
