/*
 * Relays lab results routed to this module to a remote XML service as patients, visits and
 * charges. A run message starts a two-connection login: the first reply names a web server, the
 * resource is closed and reopened there, and the second reply supplies the usercontext and
 * variation elements that every later request embeds, followed by a profile lookup that sets the
 * link Active. Incoming results are converted to HL7 storage, adjusted, and queued both on disk
 * and in memory. A worker thread then advances one result at a time through m_DialogState, sending
 * requests through PushXml. Replies come back through the data handler, which uses m_DataState to
 * decide whether to queue them in m_Response for the worker or to parse them into lookup lists.
 * Each result ends in onMessageComplete, which reports its status, either directly or through
 * Fail.
 */
using System;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Threading;
using prineTia.Framework;
using System.IO;

namespace prineTia.Translator.SolmeNex
{
    /// <summary>
    /// Sends each queued lab result to the service as a visit with charges, one result at a time.
    /// It finds or adds the patient, then adds the visit, then looks up codes, then saves the
    /// charges.
    /// </summary>
    public class QuaritoSolmeNex : xTranslatorBase
    {
        #region Types and Constants
        const int mshControlId = 9;
        const int mshType = 8;
        const int qrdSampleId = 8;

        private const string MAGIC_LOGIN_REDIRECT_CODE = "-2147220476";
        /// <summary>
        /// eDataState decides how the next incoming reply is parsed.
        /// </summary>
        public enum eDataState
        {
            None,
            /// <summary>
            /// Set by the run message, so the first resource open sends the initial login and its
            /// reply is checked for a web server URL.
            /// </summary>
            StartLogin,
            /// <summary>
            /// Set when the first resource closes; the reopened resource sends the second login,
            /// and its reply supplies the session context.
            /// </summary>
            RedirectLogin,
            /// <summary>
            /// Default state for PushXml: the reply is queued whole in m_Response for the worker to
            /// inspect, and the state returns to None.
            /// </summary>
            WaitResultsAck,
            /// <summary>
            /// The reply carries the profile list; parsing it is the last login step and sets the
            /// link Active.
            /// </summary>
            LookupProfile,
            /// <summary>
            /// Data that arrives in this state is ignored by the data handler.
            /// </summary>
            Complete,
            /// <summary>
            /// The reply is parsed into m_ListProcedures, and the dialog state is set so the worker
            /// sends the next lookup.
            /// </summary>
            LookUpProcedure,
            /// <summary>
            /// The reply is parsed into m_listDiagCodes, and the worker then moves on to the next
            /// diagnosis code or to the charges.
            /// </summary>
            LookUpDiagCodes
        }

        /// <summary>
        /// eDialogState is the per-result step run by the worker thread.
        /// </summary>
        public enum eDialogState
        {
            /// <summary>
            /// No result is in flight; on its next pass the worker takes the queue head and sends a
            /// patient lookup.
            /// </summary>
            None = 0,
            /// <summary>
            /// The worker has a case for this state, and that case does nothing.
            /// </summary>
            GetDemographics,
            /// <summary>
            /// The worker handles a visit list reply here, failing the result if a visit id equals
            /// PV1-19 and otherwise adding the visit.
            /// </summary>
            GetPatientVisits,
            AddPatient,
            AddVisit,
            AddCharges,
            /// <summary>
            /// Waits for the lookuppatient reply; its itemcount decides between adding the patient
            /// and going straight to the visit.
            /// </summary>
            LookUpPatient,
            LookUpWait,
            LookUpProfile,
            /// <summary>
            /// Set by the data handler after a procedure reply; the worker then sends the next test
            /// code or moves on to the first diagnosis code.
            /// </summary>
            LookUpProcedure,
            /// <summary>
            /// Set by the data handler after a diagnosis reply; the worker sends the next code, or
            /// moves to PrepLookFinished once all codes are done.
            /// </summary>
            LookUpDiagCodes,
            /// <summary>
            /// The charges were accepted; the next pass reports success and returns to None.
            /// </summary>
            Completed,
            PrepLookup,
            /// <summary>
            /// Both lookup lists are complete; the next pass builds and sends the savecharges
            /// request.
            /// </summary>
            PrepLookFinished

        }

        private enum eSuccess
        {
            None,
            Error,
            Success,
            NoSuccess
        }

        /// <summary>
        /// One profile from the profile lookup reply, with every attribute kept as a raw string.
        /// code is matched against the ordering provider ID, and profileId is what goes out as the
        /// profile on addpatient and addvisit.
        /// </summary>
        private class Profiles
        {
            public string profileId { get; set; }
            public string code { get; set; }
            public string name { get; set; }
            public string chargefeesched { get; set; }
            public string fullinactive { get; set; }
            public string status { get; set; }
            public string codesetpreference { get; set; }
        }

        /// <summary>
        /// Maps a lab test code, taken from a lookup reply's code attribute, to the service's
        /// procedure id, taken from its id attribute.
        /// </summary>
        private class Procedures
        {
            public string xTestCode { get; set; }
            public string amdTestCode { get; set; }
        }
        /// <summary>
        /// Maps a lab diagnosis code, taken from a reply's code attribute, to the service's
        /// diagnosis id, taken from its id attribute.
        /// </summary>
        private class DiagCodes
        {
            public string xDiag { get; set; }
            public string amdDiag { get; set; }
        }



        #endregion
        /// <summary>
        /// The result currently in flight, or null when there is none. The worker sets it,
        /// onMessageComplete clears it, and the transport error handler checks it to tell a result
        /// error from a login error.
        /// </summary>
        private VarMutex<xHL7LogEntry> vmHL7Log = new VarMutex<xHL7LogEntry>();
        private PacketBuffer m_pb = new PacketBuffer();
        /// <summary>
        /// Replies to requests sent in WaitResultsAck state. The data handler adds them, and the
        /// worker takes one with Next in whichever step is waiting.
        /// </summary>
        private SyncList<XDocument> m_Response = new SyncList<XDocument>();
        /// <summary>
        /// In-memory queue that the worker reads. Its head is only peeked, and an entry leaves the
        /// queue only through onMessageComplete.
        /// </summary>
        private SyncList<xHL7LogEntry> m_ToDeviceMsgQue = new SyncList<xHL7LogEntry>();

        /// <summary>
        /// The usercontext element copied from the second login reply. Each API request carries its
        /// own copy.
        /// </summary>
        private XElement m_context;
        /// <summary>
        /// The variation element from the second login reply, copied into every request next to
        /// m_context.
        /// </summary>
        private XElement m_Variation;
        /// <summary>
        /// Passed as base_url when a resource is opened. It starts as the base_url parameter and is
        /// replaced by the webserver attribute of the first login reply.
        /// </summary>
        private string m_redirectUrl;
        /// <summary>
        /// Id of the resource that is currently open. It is set on each login open, then used by
        /// PushXml for every request and by DisconnectFromResource.
        /// </summary>
        private Guid m_ResourceUid = Guid.Empty;

        /// <summary>
        /// Service patient id for the current result, taken from the lookup or addpatient reply.
        /// AddVisit and AddCharges both read it.
        /// </summary>
        private string amd_PatientId { get; set; }
        /// <summary>
        /// Chart number of the current result, taken from the first patient's internal id. It is
        /// sent on lookuppatient and addpatient.
        /// </summary>
        private string amd_ChartNo { get; set; }
        private string amd_Profile { get; set; }
        /// <summary>
        /// Visit id from the addvisit reply. AddCharges attaches all charge lines to this visit.
        /// </summary>
        private string amd_VisitId { get; set; }
        /// <summary>
        /// profileId of the profile matched to the first ORC's ordering provider. It is sent on
        /// addpatient and addvisit.
        /// </summary>
        private string m_currentProfile { get; set; }

        private const string Userid = "demolab";
        private const string Password = "<password>";
        private const string Facility = "demolab";

        /// <summary>
        /// Decides how the data handler parses the next reply. The login handlers, PushXml and the
        /// run handler set it before a request goes out, and it returns to None after most replies
        /// and on any failure.
        /// </summary>
        private eDataState m_DataState = eDataState.None;
        /// <summary>
        /// Step of the current result. The worker advances it, the data handler sets it after
        /// lookup replies, and Fail returns it to None.
        /// </summary>
        private eDialogState m_DialogState = eDialogState.None;
        /// <summary>
        /// Filled from the profile reply once login completes. The worker searches it by code for
        /// the ordering provider of each result.
        /// </summary>
        private List<Profiles> m_listProfiled = new List<Profiles>();
        /// <summary>
        /// Filled from procedure lookup replies; GetAmdProcCode searches it when the charges are
        /// built.
        /// </summary>
        private List<Procedures> m_ListProcedures = new List<Procedures>();
        /// <summary>
        /// Filled from diagnosis lookup replies; GetAmdDiagCode searches it when the charges are
        /// built.
        /// </summary>
        private List<DiagCodes> m_listDiagCodes = new List<DiagCodes>();
        /// <summary>
        /// Test code of every OBR in the current result, in order, duplicates included, and each is
        /// looked up once.
        /// </summary>
        private List<string> m_testList = new List<string>();
        /// <summary>
        /// Diagnosis codes to look up for the current result. default_dg1 comes first, then each
        /// DG1 code in order.
        /// </summary>
        private List<string> m_diagList = new List<string>();        
        /// <summary>
        /// Persisted copy of the queue. The constructor creates it, InitializeTranslator reloads
        /// it, and onMessageComplete removes finished entries.
        /// </summary>
        private DiskBackedSyncList<xHL7LogEntry> m_RoutedMsgBuffer;
        private ThreadProcImpl m_ThreadToDevice;
        /// <summary>
        /// Index of the next entry of m_testList to look up. It is reset to 0 for each visit.
        /// </summary>
        int m_testListCount = 0;
        /// <summary>
        /// Index of the next entry of m_diagList to look up. It is reset to 0 for each visit.
        /// </summary>
        int m_diagListCount = 0;

        #region Private Callbacks
        /// <summary>
        /// Asks the connector to open a resource at m_redirectUrl. The open reply then sends
        /// whichever login the current m_DataState calls for, so callers set that state first.
        /// </summary>
        private void ConnectToResource()
        {
            LinkState = eLinkState.Connecting;
            xmOpenResource xd = new xmOpenResource(ModuleUid)
            {
                Params = new xParamDictionary()
                {
                    {"user_agent", m_params.ParamString("user_agent") },
                    {"base_url", m_redirectUrl },
                }
            };
            m_Connector.Post(xd);

        }
        /// <summary>
        /// Asks the connector to close the resource opened by the first login. The xmResourceClosed
        /// that follows drives the reconnect.
        /// </summary>
        private void DisconnectFromResource()
        {
            m_log.Debug4("Disconnecting from Resource");
            xmCloseResource xd = new xmCloseResource(ModuleUid, m_ResourceUid);
            m_Connector.Post(xd);
        }
        private void HandleMessage(xmResourceClosed xm_)
        {
            m_log.Debug("Resource Closed.  m_datastate = " + m_DataState.ToString());
            // The link is marked Unknown on every close, so the worker stops processing until a
            // later login sets it Active again.
            LinkState = eLinkState.Unknown;
            // Login takes two connections. The first login reply supplies the web server URL, and
            // this handler then disconnects. Closing while still in StartLogin moves to
            // RedirectLogin and reconnects to m_redirectUrl. A close in any other state only
            // resets the link state.
            if (m_DataState == eDataState.StartLogin)
            {
                // redirect url found,  reconnect to server
                m_DataState = eDataState.RedirectLogin;
                ConnectToResource();
            }
        }
        private void onPacketSent(Guid packetUid)
        {
        }
        private string MaskPassword(XDocument xml_)
        {
            // The log gets a copy with psw masked, so the document actually sent still carries the
            // real password.
            XDocument copy = new XDocument(xml_);
            // Null-conditional access leaves the copy unchanged when there is no root or no psw
            // attribute.
            copy.Root?.Attribute("psw")?.SetValue("****");
            return copy.ToString();
        }
        /// <summary>
        /// Sends a login request on a newly opened resource. Both login states send the same
        /// document built from the auth_* parameters and differ only in log text, because
        /// m_DataState is what tells their replies apart. A resource opened in any other state gets
        /// no request.
        /// </summary>
        private void HandleMessage(xmResourceOpen xm_)
        {
            switch (m_DataState)
            {
                case eDataState.StartLogin:
                    m_log.Debug4("Initial Logging into GarbeVex");
                    XDocument xComLogin = new XDocument(
                        new XElement("ppmdmsg",
                            new XAttribute("action", "login"),
                            new XAttribute("class", "login"),
                            new XAttribute("msgtime", DateTime.Now.ToString()),
                            new XAttribute("username", m_params.ParamString("auth_username")),
                            new XAttribute("psw", m_params.ParamString("auth_password")),
                            new XAttribute("officecode", m_params.ParamString("auth_office_code")),
                            new XAttribute("appname", m_params.ParamString("auth_app_name")),
                            new XAttribute("nocookie", "1")));

                    // set the outgoing parameters and write the data
                    xParamDictionary parms = new xParamDictionary();
                    // The res1_* parameters supply the HTTP endpoint, method and content types.
                    // PushXml reads the same four for every later request.
                    parms.Add("endpoint", m_params.ParamString("res1_endpoint"));
                    parms.Add("method", m_params.ParamString("res1_method"));
                    parms.Add("content_type", m_params.ParamString("res1_content_type"));
                    parms.Add("accept", m_params.ParamString("res1_accept"));
                    m_log.Debug4("Initial Login:\n" + MaskPassword(xComLogin));
                    // The login text goes out without the XML declaration that PushXml adds to
                    // later requests.
                    WriteDataToConnector(xm_.ResourceUid,
                    new PacketBuffer(
                            PacketEncoding.GetBytes(xComLogin.ToString()), false), parms);
                    // The id is kept so that DisconnectFromResource can close this resource once
                    // the first reply arrives.
                    m_ResourceUid = xm_.ResourceUid;
                    break;
                case eDataState.RedirectLogin:
                    m_log.Debug4("Redirect Logging into GarbeVex");
                    XDocument xRedirectLogin = new XDocument(
                        new XElement("ppmdmsg",
                            new XAttribute("action", "login"),
                            new XAttribute("class", "login"),
                            new XAttribute("msgtime", DateTime.Now.ToString()),
                            new XAttribute("username", m_params.ParamString("auth_username")),
                            new XAttribute("psw", m_params.ParamString("auth_password")),
                            new XAttribute("officecode", m_params.ParamString("auth_office_code")),
                            new XAttribute("appname", m_params.ParamString("auth_app_name")),
                            new XAttribute("nocookie", "1")));


                    // set the outgoing parameters and write the data
                    xParamDictionary parmsRedirect = new xParamDictionary();
                    parmsRedirect.Add("endpoint", m_params.ParamString("res1_endpoint"));
                    parmsRedirect.Add("method", m_params.ParamString("res1_method"));
                    parmsRedirect.Add("content_type", m_params.ParamString("res1_content_type"));
                    parmsRedirect.Add("accept", m_params.ParamString("res1_accept"));
                    m_log.Debug4("Redirect Login:\n" + MaskPassword(xRedirectLogin));
                    WriteDataToConnector(xm_.ResourceUid,
                    new PacketBuffer(
                            PacketEncoding.GetBytes(xRedirectLogin.ToString()), false), parmsRedirect);

                    // This id replaces the first one, and every request after login goes to it.
                    m_ResourceUid = xm_.ResourceUid;

                    break;
            }
        }
        /// <summary>
        /// Parses a reply according to m_DataState. Login and profile replies move the login
        /// forward, lookup replies fill lists and hand control back to the worker through
        /// m_DialogState, and any other reply is queued in m_Response. A login failure sets
        /// m_DataState to None and never sets the link Active, so no result is processed.
        /// </summary>
        private void HandleMessage(xmDataAvailable xm_)
        {
            switch (m_DataState)
            {
                default:

                    break;

                case eDataState.StartLogin:

                    PacketBufferStream pbsPLogin = new PacketBufferStream(xm_.Data);
                    XDocument xLoginResponse = XDocument.Load(pbsPLogin);
                    XElement xRootLogin = xLoginResponse?.Root;
                    if(xRootLogin == null)
                    {
                        m_log.Error("GarbeVex did not respond to the initial Login");
                        m_DataState = eDataState.None;
                        return;
                    }
                    // The first login counts as successful only when Results carries success="1".
                    String sSuccess = xRootLogin.Element("Results")?.Attribute("success")?.Value;
                    if (String.IsNullOrEmpty(sSuccess))
                    {
                        m_log.Error("Initial Logon did not return a <Result>");
                        m_DataState = eDataState.None;
                        return;
                    }
                    if (sSuccess.Equals("1"))
                    {
                        // The webserver attribute of usercontext becomes the URL used when the
                        // resource is reopened.
                        m_redirectUrl = xRootLogin?.Element("Results")?.Element("usercontext")?.Attribute("webserver")?.Value;
                        if (String.IsNullOrEmpty(m_redirectUrl))
                        {
                            m_log.Error("GarbeVex did not return a Redirect URL");
                            m_DataState = eDataState.None;
                            return;
                        }

                        // disconnect from the base URL
                        DisconnectFromResource();
                    }
                    else
                    {
                        m_log.Error("GarbeVex did not return a Redirect URL");
                        m_DataState = eDataState.None;
                        return;

                    }
                    break;

                case eDataState.RedirectLogin:

                    PacketBufferStream pbsPRedirectLogin = new PacketBufferStream(xm_.Data);

                    m_log.Debug4("Redirect Login Response");

                    XDocument xRedirectLoginResponse = XDocument.Load(pbsPRedirectLogin);

                    XElement xRootRedirectLogin = xRedirectLoginResponse?.Root;
                    if (xRootRedirectLogin == null)
                    {
                        m_log.Error("Response not received");
                        m_DataState = eDataState.None;
                        return;
                    }
                    String sRedirectSuccess = xRootRedirectLogin.Element("Results")?.Attribute("success")?.Value;
                    if (String.IsNullOrEmpty(sRedirectSuccess))
                    {
                        m_log.Error("Success Value not received");
                        m_DataState = eDataState.None;
                        return;
                    }
                    // Only an explicit "0" stops here. Any other non-empty value goes on to the
                    // field checks below.
                    if (sRedirectSuccess.Equals("0"))
                    {
                        m_log.Error("Redirect not successful, Success = 0");
                        m_DataState = eDataState.None;
                        return;
                    }

                    XAttribute wwwServer = xRootRedirectLogin.Element("Results")?.Element("usercontext")?.Attribute("webserver");
                    XAttribute variationCode = xRootRedirectLogin.Element("Results")?.Element("variation")?.Attribute("code");
                    // XAttribute.ToString returns text of the form name="value", so these checks
                    // test whether each attribute exists, not whether its value is empty.
                    if (String.IsNullOrEmpty(wwwServer?.ToString()) || String.IsNullOrEmpty(variationCode?.ToString()))
                    {
                        m_log.Error("Mal-formed Response");
                        m_log.Error(xRootRedirectLogin.ToString());
                        m_DataState = eDataState.None;
                        return;
                    }
                    // The usercontext and variation elements are copied and attached to every
                    // later API request. Copying keeps them independent of this response document.
                    m_context = new XElement(xRootRedirectLogin.Element("Results")?.Element("usercontext"));
                    m_Variation = new XElement(xRootRedirectLogin.Element("Results").Element("variation"));
                    if (String.IsNullOrEmpty(m_context.ToString()))
                    {
                        m_log.Error("Auth Token not received");
                        m_DataState = eDataState.None;
                        return;
                    }
                    // The profile lookup goes to the redirected session, and its reply is handled
                    // under LookupProfile.
                    LookUpProvider();
                    break;
                case eDataState.LookupProfile:
                    PacketBufferStream pbsPLookupProfile = new PacketBufferStream(xm_.Data);
                    XDocument xLookupProfileResponse = XDocument.Load(pbsPLookupProfile);
                    XElement xLkpRoot = xLookupProfileResponse?.Root;
                    if (xLkpRoot == null)
                    {
                        m_log.Error("Lookupprofile: AdvancedMD return a Null root");
                        m_DataState = eDataState.None;
                        m_DialogState = eDialogState.None;
                        return;
                    }
                    // A missing Results or profilelist gives null here. A profilelist with no
                    // profile elements gives an empty sequence, and the link still becomes Active
                    // with no profiles.
                    IEnumerable<XElement> lookupResult = xLkpRoot.Element("Results")?.Element("profilelist")?.Elements("profile");

                    // This returns before the link is set Active, so queued results stay waiting.
                    if (lookupResult == null)
                    {
                        m_DataState = eDataState.None;
                        m_DialogState = eDialogState.None;
                        return;
                    }
                    foreach (XElement el in lookupResult)
                    {
                        // Profiles without an id are skipped.
                        string id = el.Attribute("id")?.Value;
                        if (id == null)
                        {
                            continue;
                        }
                        Profiles prfl = new Profiles()
                        {
                            profileId = el.Attribute("id")?.Value,
                            code = el.Attribute("code")?.Value,
                            name = el.Attribute("name")?.Value,
                            chargefeesched = el.Attribute("chargefeesched")?.Value,
                            fullinactive = el.Attribute("fullinactive")?.Value,
                            status = el.Attribute("status")?.Value,
                            codesetpreference = el.Attribute("codesetpreference")?.Value,
                        };
                        m_listProfiled.Add(prfl);

                    }
                    m_DataState = eDataState.None;
                    // The worker thread only processes queued results while the link is Active.
                    // Login therefore counts as finished only after the profiles are loaded, not
                    // when the redirect login succeeds.
                    LinkState = eLinkState.Active;

                    break;
                case eDataState.LookUpProcedure:
                    PacketBufferStream pbsPLookUpProcedure = new PacketBufferStream(xm_.Data);
                    XDocument xLookupProcedureResponse = XDocument.Load(pbsPLookUpProcedure);
                    XElement xLookPDroot = xLookupProcedureResponse?.Root;
                    if (xLookPDroot == null)
                    {
                        m_log.Error("Lookupprocesure: AdvancedMD return a Null root");
                        m_DataState = eDataState.None;
                        m_DialogState = eDialogState.None;
                        return;
                    }
                    IEnumerable<XElement> procedureresult = xLookPDroot.Element("Results")?.Element("proccodelist")?.Elements("proccode");

                    if (procedureresult == null)
                    {
                        // A code the service does not know has no list: nothing is added, and the
                        // lookups go on with the next code.
                        m_DialogState = eDialogState.LookUpProcedure;
                        return;
                    }
                    foreach (XElement el in procedureresult)
                    {
                        // Entries without an id are skipped. In each kept entry, code is the
                        // lab-side key and id the service-side value.
                        string id = el.Attribute("id")?.Value;
                        if (id == null)
                        {
                            continue;
                        }
                        Procedures proc = new Procedures()
                        {
                            xTestCode = el.Attribute("code")?.Value,
                            amdTestCode = el.Attribute("id")?.Value,
                        };
                        m_ListProcedures.Add(proc);

                    }
                    // Setting the dialog state here lets the worker send the next lookup on its
                    // next pass.
                    m_DialogState = eDialogState.LookUpProcedure;
                    break;
                case eDataState.LookUpDiagCodes:
                    PacketBufferStream pbsPLookUpDiagCode = new PacketBufferStream(xm_.Data);
                    XDocument xLookupDiagCodeResponse = XDocument.Load(pbsPLookUpDiagCode);
                    XElement xLookPDiagCoderoot = xLookupDiagCodeResponse?.Root;
                    if (xLookPDiagCoderoot == null)
                    {
                        m_log.Error("Lookupdiagcode: AdvancedMD return a Null root");
                        m_DataState = eDataState.None;
                        m_DialogState = eDialogState.None;
                        return;
                    }
                    IEnumerable<XElement> lookupDiagresult = xLookPDiagCoderoot.Element("Results")?.Element("diagcodelist")?.Elements("diagcode");

                    if (lookupDiagresult == null)
                    {
                        // A code the service does not know has no list: nothing is added, and the
                        // lookups go on with the next code.
                        m_DialogState = eDialogState.LookUpDiagCodes;
                        return;
                    }
                    foreach (XElement el in lookupDiagresult)
                    {
                        // Entries without an id are skipped, the same way as in the procedure
                        // reply.
                        string id = el.Attribute("id")?.Value;
                        if (id == null)
                        {
                            continue;
                        }
                        DiagCodes diag = new DiagCodes()
                        {
                            xDiag = el.Attribute("code")?.Value,
                            amdDiag = el.Attribute("id")?.Value
                        };
                        m_listDiagCodes.Add(diag);

                    }
                    // This hands control back to the worker, which then sends the next diagnosis
                    // code or marks the lookups finished.
                    m_DialogState = eDialogState.LookUpDiagCodes;
                    break;


                // Generic replies are queued without any checks. The worker step that is waiting
                // checks success or ids itself.
                case eDataState.WaitResultsAck:
                    PacketBufferStream pbsPResultsAck = new PacketBufferStream(xm_.Data);
                    
                    m_Response.Add(XDocument.Load(pbsPResultsAck));
                    m_DataState = eDataState.None;
                    break;
                // Replies that arrive in None or Complete are dropped.
                case eDataState.None:
                case eDataState.Complete:
                    break;
            }
        }

        private void HandleMessage(xmTransportError xm_)
        {
            m_log.Error("Rest Transport Error" + xm_.Message);
            if (vmHL7Log.Value != null)
            {
                // A result waiting on an API reply, a call or a lookup, is reported as failed and
                // both state machines are reset, so the next result starts on the same session.
                // Transport errors during login mark the link as faulted.
                Fail("Message Transport Error:\n" + xm_.Message);
                return;
            }
            // With no result in flight, the worker pauses until a later login sets the link Active
            // again.
            LinkState = eLinkState.Fault;
        }

        private void ApplicationRegistration()
        {
        }

        /// <summary>
        /// Shared send path for every request made after login. It writes to m_ResourceUid, the
        /// resource from the redirected login, using the same res1_* parameters as the login
        /// requests.
        /// </summary>
        private void PushXml(XDocument xml_, eDataState state_ = eDataState.WaitResultsAck)
        {
            xParamDictionary parms = new xParamDictionary();
            parms.Add("endpoint", m_params.ParamString("res1_endpoint"));
            parms.Add("method", m_params.ParamString("res1_method"));
            parms.Add("content_type", m_params.ParamString("res1_content_type"));
            parms.Add("accept", m_params.ParamString("res1_accept"));
            // The state is set before the write, so even a reply that comes at once is parsed for
            // this call: WaitResultsAck stores it in m_Response for the worker thread, and the
            // lookup callers pass their own state so their replies are parsed into lists instead.
            m_DataState = state_;
            WriteDataToConnector(m_ResourceUid,
            new PacketBuffer(
                    PacketEncoding.GetBytes(AddDeclaration(xml_)), false)
                    , parms);
        }

        private string AddDeclaration(XDocument xml)
        {
            // XDocument.ToString leaves out the declaration, so it is prepended by hand.
            // DisableFormatting sends the body on a single line.
            string declaration = new XDeclaration("1.0", "ISO-8859-1", null).ToString();
            // The result has the form <?xml version="1.0" encoding="ISO-8859-1"?><ppmdmsg
            // ...>...</ppmdmsg> on one line.
            return declaration + xml.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Requests the visit list for a service patient id. Its reply is queued for the
        /// GetPatientVisits step, which checks each visit id against PV1-19.
        /// </summary>
        private void GetPatientVisits(string AMDUid)
        {
            // Each request gets new copies of m_context and m_Variation, so the stored elements
            // never belong to an outgoing document.
            XDocument xmlGetPatientVisitsMsg = new XDocument(new XElement("ppmdmsg",
                                            new XAttribute("action", "getpatientvisits"),
                                            new XAttribute("class", "api"),
                                            new XAttribute("msgtime", DateTime.Now.ToString()),
                                            new XAttribute("patientid", AMDUid),
                                            new XAttribute("nocookie", "1"),
                                            new XElement(m_context),
                                            new XElement(m_Variation)));
            PushXml(xmlGetPatientVisitsMsg);
        }
        /// <summary>
        /// Looks up one lab test code. Only page 1 is requested, so only the matches on that page
        /// are mapped.
        /// </summary>
        private void LookUpProcedures(string code_)
        {
            XDocument xmlLookUpProcedure = new XDocument(new XElement("ppmdmsg",
                                            new XAttribute("action", "lookupproccode"),
                                            new XAttribute("class", "api"),
                                            new XAttribute("msgtime", DateTime.Now.ToString()),
                                            new XAttribute("page", "1"),
                                            new XAttribute("code", code_),
                                            new XAttribute("nocookie", "1"),
                                            new XElement(m_context),
                                            new XElement(m_Variation)));
            // The reply goes into m_ListProcedures rather than m_Response.
            PushXml(xmlLookUpProcedure, eDataState.LookUpProcedure);
        }
        /// <summary>
        /// codeset 10 matches the codeset attribute sent on each charge line in AddCharges.
        /// </summary>
        private void LookUpDiagCodes(string code_)
        {
            XDocument xmlLookUpDiagCode = new XDocument(new XElement("ppmdmsg",
                                            new XAttribute("action", "lookupdiagcode"),
                                            new XAttribute("class", "api"),
                                            new XAttribute("msgtime", DateTime.Now.ToString()),
                                            new XAttribute("code", code_),
                                            new XAttribute("codeset", "10"),
                                            new XAttribute("page", "1"),
                                            new XAttribute("nocookie", "1"),
                                            new XElement(m_context),
                                            new XElement(m_Variation)));
            // The reply fills m_listDiagCodes instead of landing in m_Response.
            PushXml(xmlLookUpDiagCode, eDataState.LookUpDiagCodes);

        }
        /// <summary>
        /// Only page 1 of the profile lookup is requested, so only those profiles are stored.
        /// </summary>
        private void LookUpProvider()
        {
            XDocument xLookUpProvider = new XDocument(
                new XElement("ppmdmsg",
                    new XAttribute("action", "lookupprofile"),
                    new XAttribute("class", "api"),
                    new XAttribute("msgtime", DateTime.Now.ToString()),
                    new XAttribute("exactmatch","-1"),
                    new XAttribute("page", "1"),
                    new XAttribute("nocookie", "1"),
                    new XElement(m_context),
                    new XElement(m_Variation))
                    );
            // The profile reply fills m_listProfiled. Finishing that list is what sets the link
            // Active.
            PushXml(xLookUpProvider, eDataState.LookupProfile);
        }

        /// <summary>
        /// The reply is queued for the LookUpPatient step, where the patientlist itemcount decides
        /// between addpatient and addvisit.
        /// </summary>
        private void LookupPatient(string ChartNo)
        {
            XDocument xLookUpPatient = new XDocument(
                new XElement("ppmdmsg",
                    new XAttribute("action", "lookuppatient"),
                    new XAttribute("class", "api"),
                    new XAttribute("msgtime", DateTime.Now.ToString()),
                    new XAttribute("chart", ChartNo),
                    new XAttribute("nocookie", "1"),
                    new XElement(m_context),
                    new XElement(m_Variation))
                    );
            PushXml(xLookUpPatient);
        }

        /// <summary>
        /// Sends an addvisit request with class chargeentry. The reply's visit id is what
        /// AddCharges attaches the charges to.
        /// </summary>
        private void AddVisit(xHL7Storage Storage)
        {
            XElement AddVisitMessage = new XElement("ppmdmsg", new XAttribute("action", "addvisit"),
                    new XAttribute("class", "chargeentry"),
                    new XAttribute("msgtime", DateTime.Now.ToString()),
                    new XAttribute("nocookie", "1"),
                    new XElement(m_context),
                    new XElement(m_Variation)
                );
            // This uses amd_PatientId and m_currentProfile as set by the lookup or add-patient
            // step just before.
            XElement appt = new XElement("appt", new XAttribute("patient", amd_PatientId), new XAttribute("profile", m_currentProfile));
            AddVisitMessage.Add(appt);

            XDocument xmlAddVisit = new XDocument(AddVisitMessage);
            PushXml(xmlAddVisit);
        }

        private void AddPatient(xHL7Storage Storage)
        {
            // Only the first patient in the message is sent. The name is formatted "Last,First"
            // and the date of birth MM/dd/yyyy.
            xHL7Patient e = Storage.Header.Patients[0];

            XElement AddPatientMessage = new XElement("ppmdmsg", new XAttribute("action", "addpatient"),
                    new XAttribute("class", "api"),
                    new XAttribute("msgtime", DateTime.Now.ToString()),
                    new XAttribute("nocookie", "1"),
                    new XElement(m_context),
                    new XElement(m_Variation)
                );
            XElement patientlist = new XElement("patientlist");
            // Most attributes are fixed: the patient is their own responsible party with
            // relationship 1 and hipaarelationship 18. A null sex is sent as an empty string.
            patientlist.Add(new XElement("patient",
                            new XAttribute("respparty", "SELF"),
                            new XAttribute("name", e.f05_Patient.c01_LastName + "," + e.f05_Patient.c02_FirstName),
                            new XAttribute("sex", e.f08_sex ?? ""),
                            new XAttribute("relationship", "1"),
                            new XAttribute("hipaarelationship", "18"),
                            new XAttribute("dob", e.f07_DOB.ToString("MM/dd/yyyy")),
                            new XAttribute("chart", amd_ChartNo),
                            new XAttribute("additionalmrn", ""),
                            new XAttribute("profile", m_currentProfile),
                            new XAttribute("finclass", ""),
                            new XAttribute("deceased", string.Empty),
                            new XAttribute("title", ""),
                            new XAttribute("maritalstatus", ""),
                            new XAttribute("insorder", ""),
                            new XAttribute("employer", "")));

            // The address attributes come from the PID-11 components of the first patient.
            patientlist.Add(new XElement("address",
                            new XAttribute("zip", e.f11_Address.c05_Zip),
                            new XAttribute("city", e.f11_Address.c03_City),
                            new XAttribute("state", e.f11_Address.c04_State),
                            new XAttribute("address1", e.f11_Address.c01_Address),
                            new XAttribute("address2", e.f11_Address.c02_Address2)));
            AddPatientMessage.Add(patientlist);

            // One responsible party, named self with accttype 4, is sent along with the patient
            // list.
            XElement respartylist = new XElement("resppartylist");
            respartylist.Add(new XElement("resparty", new XAttribute("name", "self"), new XAttribute("accttype", "4")));
            AddPatientMessage.Add(respartylist);

            XDocument xmlAddPatient = new XDocument(AddPatientMessage);
            PushXml(xmlAddPatient);
        }

        private void UpdatePatient(xHL7Storage Storage)
        {

        }
        /// <summary>
        /// Builds a single savecharges request for the whole result, with one charge for each OBR
        /// whose test code was resolved, carrying that OBR's resolved diagnoses. It must run after
        /// both lookup lists are filled and amd_VisitId is set. A Fail inside returns before
        /// anything is sent.
        /// </summary>
        private void AddCharges(xHL7Storage Storage)
        {
            XElement ChargeMessage = new XElement("ppmdmsg", new XAttribute("action", "savecharges"),
                new XAttribute("class", "api"),
                new XAttribute("msgtime", DateTime.Now.ToString()),
                new XAttribute("patientid", amd_PatientId),
                new XAttribute("nocookie", "1"),
                new XElement(m_context),
                new XElement(m_Variation)
                );
            XElement visit = new XElement("visit",
                    new XAttribute("id", amd_VisitId),
                    new XAttribute("force", "0"));
            ChargeMessage.Add(visit);

            XElement chargeList = new XElement("chargelist");

            // Only the first patient's orders are charged.
            foreach (xHL7CommonOrderSegment o in Storage.Header.Patients[0].ORC)
            {
                foreach (xHL7ObservationRequest obr in o.OBR)
                {
                    //Get the Dg1 value
                    string diagcode = String.Empty;
                    // Multiple DG1 codes are joined with spaces. For example, codes mapping to 11
                    // and 22 give "11 22".
                    foreach (xHL7DG1 dg in obr.DG1)
                    {
                        // A diagnosis the service does not know fails the result.
                        if (GetAmdDiagCode(dg.f03_coding.c01_Code) == null)
                        {
                            Fail("Diagnosis code " + dg.f03_coding.c01_Code + " was not found in GarbeVex");
                            return;
                        }
                        if (diagcode == String.Empty)
                        {
                            diagcode = GetAmdDiagCode(dg.f03_coding.c01_Code);
                        }
                        else
                        {
                            diagcode = diagcode + " " + GetAmdDiagCode(dg.f03_coding.c01_Code);
                        }
                    }
                    // With no DG1 on the OBR, the default_dg1 parameter (default "D00.00") is
                    // mapped instead.
                    if (diagcode == String.Empty)
                    {
                        // default_dg1 is put first in m_diagList at the addvisit step, so its id
                        // is normally resolved by the time this runs.
                        diagcode = GetAmdDiagCode(m_params.ParamString("default_dg1", "D00.00"));
                        if (diagcode == null)
                        {
                            Fail("Diagnosis code " + m_params.ParamString("default_dg1", "D00.00") + " was not found in GarbeVex");
                            return;
                        }
                    }
                    //Check if the testcode is in the list
                    string sProcCode = GetAmdProcCode(obr.f04_TestId.c01_TestId);
                    // A test whose code was not found in the procedure lookup gets no charge line.
                    // It is not an error.
                    if (sProcCode != null)
                    {
                        // Each charge is one unit, using the service's procedure id and diagnosis
                        // ids with codeset 10.
                        XElement charge = new XElement("charge", new XAttribute("proccode", sProcCode), new XAttribute("units", "1"), new XAttribute("diagcodes", diagcode), new XAttribute("codeset", "10"));
                        chargeList.Add(charge);
                    }               
                }
            }
            // If no OBR had a resolved procedure code, the chargelist is sent empty.
            visit.Add(chargeList);

            XDocument xmlCharge = new XDocument(ChargeMessage);
            PushXml(xmlCharge);
        }

        private string GetAmdProcCode(string testid_)
        {
            // This maps a lab test code to the service's procedure id through the per-visit lookup
            // list. It returns null when the code is not in the list.
            Procedures proc = m_ListProcedures.Find(p => p.xTestCode == testid_);
            if (proc == null)
            {
                return null;
            }
            return proc.amdTestCode;
        }

        private string GetAmdDiagCode(string diag_)
        {
            // This maps a lab diagnosis code to the service's diagnosis id. It returns null when
            // the code is not in the list.
            DiagCodes diag = m_listDiagCodes.Find(d => d.xDiag == diag_);
            if (diag == null)
            {
                return null;
            }
            return diag.amdDiag;
        }
        /// <summary>
        /// Connector errors are passed to the parent unchanged, and neither state machine is reset
        /// here.
        /// </summary>
        private void HandleMessage(xmError xm_)
        {
            PostToParent(xm_);
        }

        private void sendToDevice()
        {

        }

        #endregion
        #region Module Overrides
        public override void ReceiveMessage(xmIMessage xm_)
        {
            // The dynamic cast makes the runtime choose the HandleMessage overload that matches
            // the message's actual type. A message type with no matching overload raises a runtime
            // binder exception here.
            HandleMessage((dynamic)xm_);
        }
        /// <summary>
        /// Starts the two-step login. The state is set before connecting so that the open handler
        /// sends the first login.
        /// </summary>
        private void HandleMessage(xmRun xm_)
        {
            m_DataState = eDataState.StartLogin;
            ConnectToResource();
        }
        /// <summary>
        /// Answers a device-info request by describing this module as a host device, using its uid,
        /// name and description.
        /// </summary>
        private void HandleMessage(xmDeviceInfoReq xm_)
        {
            xmDeviceInfoAvailable xavailable = new xmDeviceInfoAvailable(ModuleUid);
            xavailable.DevInfo = new DeviceInfo()
            {
                DeviceUid =  ModuleUid,
                DeviceType = kvDeviceType.HostType,
                DeviceName = ModuleName,
                DeviceDesc = m_module.description
            };
            PostToParent(xavailable);

        }
        private void HandleMessage(xmRoutedWireMessage xm_)
        {
            // Only result messages are forwarded; any other routed wire message is ignored. A
            // conversion failure is logged and the message is dropped without being queued or
            // reported.
            if(xm_.xwmMessage is xwmResults)
            {
                xHL7Conversions xc = new xHL7Conversions();
                xHL7Storage Storage = null;
                try
                {
                    // Timestamps are formatted as yyyyMMddHHmmss during the conversion.
                    Storage = xc.xwmToHL7(xm_.xwmMessage, m_params, m_module, "yyyyMMddHHmmss");
 
                }
                catch (Exception ex)
                {
                    m_log.Error(ex.Message);
                    return;
                }
                // The header is edited before the entry is queued, so the persisted copy holds the
                // adjusted message.
                xLate(Storage);
                xHL7LogEntry logentry = new xHL7LogEntry()
                {
                    MessageUid = xm_.xwmMessage.MessageUid,
                    Timestamp = DateTime.MinValue,
                    ContainerXwmType = typeof(xHL7LogEntry).AssemblyQualifiedName,
                    Storage = Storage
                };
                // The entry goes to both lists: the disk-backed buffer lets it survive a restart,
                // and the in-memory queue is what the worker thread reads. onMessageComplete
                // removes it from both.
                m_RoutedMsgBuffer.Add(logentry);
                m_ToDeviceMsgQue.Add(logentry);
            }
        }

        /// <summary>
        /// Rewrites header fields of the converted message in place: receiving application and
        /// facility, message type and version. When use_obr3_as_obr2 is set, it also copies order
        /// numbers on the first patient's OBRs.
        /// </summary>
        private void xLate(xHL7Storage storage_)
        {
            storage_.Header.f05_ReceivingApplication = new xHL7DH(storage_)
            {
                NameSpaceID = "Practice Fusion"
            };
            storage_.Header.f06_ReceivingFacility = new xHL7DH(storage_)
            {
                NameSpaceID = "sampleclinic"
            };
            storage_.Header.f09_MessageType = "ORU^R01";
            storage_.Header.f12_VersionId = "2.3";

            // With use_obr3_as_obr2 (default true), every OBR's placer order number is overwritten
            // with its filler order number.
            if (m_params.ParamBool("use_obr3_as_obr2", "true"))
            {
                foreach (xHL7CommonOrderSegment o in storage_.Header.Patients[0].ORC)
                {
                    foreach (xHL7ObservationRequest obr in o.OBR)
                    {
                        obr.f02_PlacerOrderNumber = obr.f03_FillerOrderNumber;
                    }
                }
            }
        }

        /// <summary>
        /// Reports the final status of the in-flight result and then removes it from both lists.
        /// vmHL7Log must be non-null on entry, because its MessageUid is read throughout. The error
        /// code is NoError in both cases, so the outcome lies only in the status code and text.
        /// </summary>
        private void onMessageComplete(bool pass_, string statusmsg_ = "Successfully sent")
        {
            if (pass_)
            {
                SendStatusMessage(vmHL7Log.Value.MessageUid, kvStatusCode.CompletedSuccess, statusmsg_, kvErrorCode.NoError, null);
            }
            else
            {
                SendStatusMessage(vmHL7Log.Value.MessageUid, kvStatusCode.CompletedUnsuccessful, statusmsg_, kvErrorCode.NoError, null);
            }

            // Only the first matching entry is removed from each list. Clearing vmHL7Log lets the
            // worker thread peek the next entry.
            List<xHL7LogEntry> rme = m_RoutedMsgBuffer.Find(le => le.MessageUid == vmHL7Log.Value.MessageUid);
            if (rme.Count > 0)
            {
                m_RoutedMsgBuffer.Remove(rme[0]);
            }

            List<xHL7LogEntry> sme = m_ToDeviceMsgQue.Find(le => le.MessageUid == vmHL7Log.Value.MessageUid);
            if (sme.Count > 0)
            {
                m_ToDeviceMsgQue.Remove(sme[0]);
            }

            vmHL7Log.Value = null;
        }

        /// <summary>
        /// Worker loop that moves queued results through their dialog steps. Requests are sent from
        /// here, and replies come back through the data handler, which either queues them in
        /// m_Response or, after lookups, sets m_DialogState directly. Steps that wait on m_Response
        /// do nothing until a reply is there.
        /// </summary>
        private void ToDeviceQueProc(ManualResetEvent exitEvent_)
        {
            xHL7LogEntry e = null;
            while (true)
            {
                // The loop checks for exit every 5 seconds and runs at most one dialog step per
                // pass. A result therefore takes several passes, and waiting states simply wait
                // for the next pass.
                if (exitEvent_.WaitOne(5000))
                    break;

                if (LinkState == eLinkState.Active)
                {
                    if (!m_ToDeviceMsgQue.isEmpty)
                    {
                        // A null vmHL7Log means no result is in flight. Only then is the head of
                        // the queue peeked. Otherwise e keeps the entry from an earlier pass,
                        // since e lives outside the loop.
                        if (vmHL7Log.Value == null)
                        {
                            e = m_ToDeviceMsgQue.Peek();
                        }

                        switch (m_DialogState)
                        {
                            case eDialogState.None:
                                // Peek leaves the entry at the head of the queue. It is removed
                                // only by onMessageComplete, on success or through Fail.
                                vmHL7Log.Value = e;
                                m_DialogState = eDialogState.LookUpPatient;
                                // The chart number is the internal patient id of the first
                                // patient.
                                amd_ChartNo = e.Storage.Header.Patients[0].f03_PatientIdInternal;
                                LookupPatient(amd_ChartNo);
                                break;
                            case eDialogState.LookUpPatient:
                                if (m_Response.isEmpty)
                                {
                                    break;
                                }
                                XDocument result = m_Response.Next();
                                XElement xRoot = result?.Root;
                                if (xRoot == null)
                                {
                                    string xMsg = "Patient Lookup: Advanced Md Returned an Null root";
                                    Fail(xMsg);
                                    break;
                                }
                                // itemcount is read as a string and compared with "0" exactly.
                                string patientListCount = xRoot.Element("Results")?.Element("patientlist")?.Attribute("itemcount")?.Value;
                                if (patientListCount == null)
                                {
                                    string xMsg = "Patient Lookup: Advanced Md Returned an Null value";
                                    Fail(xMsg);
                                    break;
                                }
                                // itemcount "0" means the chart number is not known to the
                                // service, so the patient is added before the visit. Otherwise the
                                // first patient returned is used.
                                if (patientListCount == "0")
                                {
                                    //Add a Patient
                                    string _provider = e.Storage.Header.Patients[0].ORC[0].f12_OrderingProvider.c01_ID;
                                    Profiles prof = m_listProfiled.Find(p => p.code == _provider);
                                    if (prof == null)
                                    {
                                        string xMsg = "Profile for this Samples ordering Physician: " + _provider + " was not found in GarbeVex";
                                        Fail(xMsg);
                                        break;
                                    }
                                    m_currentProfile = prof.profileId;
                                    m_DialogState = eDialogState.AddPatient;
                                    AddPatient(e.Storage);
                                    break;
                                }
                                else
                                {
                                    // When several patients match, the id of the first patient
                                    // element is used.
                                    amd_PatientId = xRoot.Element("Results")?.Element("patientlist")?.Element("patient")?.Attribute("id")?.Value;
                                    if (amd_PatientId == null)
                                    {
                                        string xMsg = "Patient Lookup: Advanced Md Did not return a Patient ID";
                                        Fail(xMsg);
                                        break;
                                    }
                                    string _provider = e.Storage.Header.Patients[0].ORC[0].f12_OrderingProvider.c01_ID;
                                    Profiles prof = m_listProfiled.Find(p => p.code == _provider);
                                    if (prof == null)
                                    {
                                        string xMsg = "Profile for this Samples ordering Physician: " + _provider + " was not found in GarbeVex";
                                        Fail(xMsg);
                                        break;
                                    }
                                    m_currentProfile = prof.profileId;
                                    m_DialogState = eDialogState.AddVisit;
                                    AddVisit(e.Storage);
                                    break;
                                }
                            // LookUpWait does nothing. It is left only when the data handler sets
                            // LookUpProcedure or LookUpDiagCodes after parsing a lookup reply.
                            case eDialogState.LookUpWait:
                                break;
                            case eDialogState.LookUpProfile:
                                break;
                            case eDialogState.GetDemographics:
                                break;
                            case eDialogState.LookUpProcedure:
                                // Procedure codes are looked up one at a time, one request per
                                // reply. After the last test, the flow switches to diagnosis
                                // lookups, starting at index 0.
                                if(m_testListCount < m_testList.Count)
                                {
                                    m_DialogState = eDialogState.LookUpWait;
                                    LookUpProcedures(m_testList[m_testListCount]);
                                    m_testListCount++;
                                    break;
                                }
                                else
                                {
                                    // The post-increment leaves m_diagListCount at 1, so
                                    // LookUpDiagCodes continues with the second entry. m_diagList
                                    // always holds at least default_dg1.
                                    m_DialogState = eDialogState.LookUpWait;
                                    LookUpDiagCodes(m_diagList[m_diagListCount++]);
                                    break;
                                }
                            case eDialogState.LookUpDiagCodes:
                                if (m_diagListCount < m_diagList.Count)
                                {
                                    m_DialogState = eDialogState.LookUpWait;
                                    LookUpDiagCodes(m_diagList[m_diagListCount]);
                                    m_diagListCount++;
                                    break;
                                }
                                else
                                {
                                    // Done with Lookup,  time to submit charges
                                    m_DialogState = eDialogState.PrepLookFinished;
                                    break;
                                }
                            case eDialogState.PrepLookFinished:
                                // The charges are built on this pass, from the lists filled during
                                // the earlier passes.
                                m_DialogState = eDialogState.AddCharges;
                                AddCharges(e.Storage);
                                break;
                            case eDialogState.GetPatientVisits:
                                if (m_Response.isEmpty)
                                {
                                    break;
                                }
                                XDocument respPatientVisits = m_Response.Next();
                                XElement xRootpatientvisits = respPatientVisits?.Root;
                                if (xRootpatientvisits == null)
                                {
                                    string xMsg = "Get Patient Visits: Advanced Md Returned an Null root";
                                    Fail(xMsg);
                                    break;
                                }
                                string visitcount = xRootpatientvisits.Element("Results")?.Attribute("visitcount")?.Value;
                                if (visitcount == null)
                                {
                                    string xMsg = "Get Patient Visits: Advanced Md Returned an Null value";
                                    Fail(xMsg);
                                    break;
                                }
                                // bFound stays false when visitcount is "0", so the visit is
                                // added.
                                bool bFound = false;
                                // A visit list whose id equals PV1-19 is treated as a duplicate,
                                // and the result fails without adding a visit.
                                if (visitcount != "0")
                                {
                                    //Check for duplicate visits
                                    IEnumerable<XElement> lookupResult = xRootpatientvisits.Element("Results")?.Elements("visitlist");
                                    if (lookupResult == null)
                                    {
                                        string xMsg = "Get Patient Visits: Advanced Md Returned an Null visitlist";
                                        Fail(xMsg);
                                        break;
                                    }
                                    foreach (XElement el in lookupResult)
                                    {
                                        string id = el.Attribute("id")?.Value;
                                        if (id == null)
                                        {
                                            string xMsg = "Get Patient Visits: Advanced Md Returned an Null id";
                                            Fail(xMsg);
                                        }
                                        else if (id == e.Storage.Header.Patients[0].PV1.f19_VisitId)
                                        {
                                            bFound = true;
                                            break;
                                        }
                                    }
                                }
                                if (bFound)
                                {
                                    string xMsg = e.Storage.Header.Patients[0].PV1.f19_VisitId + " Already exists in GarbeVex,  Cannot add this visit";
                                    m_log.Error(xMsg);
                                    Fail(xMsg);
                                    break;
                                }
                                // Without a duplicate, the visit is added, and its reply is
                                // handled in the AddVisit step.
                                m_DialogState = eDialogState.AddVisit;
                                AddVisit(e.Storage);
                                break;

                            case eDialogState.AddPatient:
                                if (m_Response.isEmpty)
                                {
                                    break;
                                }
                                XDocument respAddPatient = m_Response.Next();
                                XElement xRootAddPatient = respAddPatient?.Root;
                                if (xRootAddPatient == null)
                                {
                                    string xMsg = "Add Patient: Advanced Md Returned a Null root";
                                    Fail(xMsg);
                                    break;
                                }
                                // Success must be exactly "1", the same test as the first login
                                // uses.
                                string addPatientSuccess = xRootAddPatient.Element("Results")?.Attribute("success")?.Value;
                                if (String.IsNullOrEmpty(addPatientSuccess))
                                {
                                    string xMsg = "Get Patient Visits: Advanced Md Returned an Null Results or Success Attribute";
                                    Fail(xMsg);
                                    break;
                                }
                                if (!addPatientSuccess.Equals("1"))
                                {
                                    string xMsg = "Get Patient Visits: Advanced Md Returned Success <> 1";
                                    Fail(xMsg);
                                    break;
                                }

                                // The new patient's id is read from the same path as in a
                                // lookuppatient reply.
                                amd_PatientId = xRootAddPatient.Element("Results")?.Element("patientlist")?.Element("patient")?.Attribute("id")?.Value;
                                if (amd_PatientId == null)
                                {
                                    string xMsg = "Patient Lookup: Advanced Md Did not return a Patient ID";
                                    Fail(xMsg);
                                    break;
                                }
                                m_DialogState = eDialogState.AddVisit;
                                AddVisit(e.Storage);
                                break;

                            case eDialogState.AddVisit:
                                if (m_Response.isEmpty)
                                {
                                    break;
                                }
                                XDocument respAddVisit = m_Response.Next();
                                XElement xRootAddVisit = respAddVisit?.Root;
                                if (xRootAddVisit == null)
                                {
                                    string xMsg = "Add Visit: Advanced Md Returned a Null root";
                                    Fail(xMsg);
                                    break;
                                }
                                // The visit id is needed by savecharges, so an empty one fails the
                                // result before any lookup is sent.
                                amd_VisitId = xRootAddVisit.Element("Results")?.Element("visit")?.Attribute("id")?.Value;
                                if (String.IsNullOrEmpty(amd_VisitId))
                                {
                                    string xMsg = "Add Visit: Advanced Md Returned a Null or empty id";
                                    Fail(xMsg);
                                    break;
                                }
                                // The lookup lists and counters are rebuilt for each visit, so
                                // codes resolved for an earlier result never carry over.
                                m_ListProcedures = new List<Procedures>();
                              
                                m_listDiagCodes = new List<DiagCodes>();
                                m_DialogState = eDialogState.PrepLookup;
                                m_testList = new List<string>();
                                m_diagList = new List<string>();
                                m_testListCount = 0;
                                m_diagListCount = 0;
                                // The default_dg1 parameter (default "D00.00") is always looked up
                                // first, so the default diagnosis used by AddCharges can be
                                // resolved even when no DG1 is present.
                                m_diagList.Add(m_params.ParamString("default_dg1", "D00.00"));
                                foreach (xHL7CommonOrderSegment o in e.Storage.Header.Patients[0].ORC)
                                {
                                    
                                    foreach (xHL7ObservationRequest obr in o.OBR)
                                    {
                                        // Example: two OBRs with tests T1 and T2, and one DG1 X.
                                        // This gives m_testList [T1, T2] and m_diagList ["D00.00",
                                        // X]. Requests then go T1, T2, D00.00, X, followed by the
                                        // charges.
                                        m_testList.Add(obr.f04_TestId.c01_TestId);
                                        // Get the Dg1 Values List
                                        foreach (xHL7DG1 dg in obr.DG1)
                                        {
                                            m_diagList.Add(dg.f03_coding.c01_Code);
                                        }
                                        
                                    }
                                }

                                m_DialogState = eDialogState.LookUpWait;
                                // The first procedure lookup is sent here. The post-increment
                                // leaves m_testListCount at 1 for the LookUpProcedure step.
                                LookUpProcedures(m_testList[m_testListCount++]);
                                break;
                            case eDialogState.AddCharges:
                                if (m_Response.isEmpty)
                                {
                                    break;
                                }
                                XDocument respAddCharges = m_Response.Next();
                                XElement xAddCharges = respAddCharges?.Root;
                                if (xAddCharges == null)
                                {
                                    string xMsg = "Add Charges: Advanced Md Returned a Null root";
                                    Fail(xMsg);
                                    break;
                                }
                                string addChargesSuccess = xAddCharges.Element("Results")?.Attribute("success")?.Value;
                                if (String.IsNullOrEmpty(addChargesSuccess))
                                {
                                    string xMsg = "Add Charges: Advanced Md Returned Success of Null or Empty";
                                    Fail(xMsg);
                                    break;
                                }
                                if (!addChargesSuccess.Equals("1"))
                                {
                                    string xMsg = "Add Charges: Advanced Md Returned Success <> 1" ;
                                    Fail(xMsg);
                                    break;
                                }

                                // Mark as completed
                                m_DialogState = eDialogState.Completed;
                                break;
                            case eDialogState.Completed:
                                // The entry leaves both lists, and vmHL7Log is cleared, so the
                                // next pass peeks a new head.
                                onMessageComplete(true, "Successfully sent");
                                m_DialogState = eDialogState.None;
                                break;

                        }

                    }
                }
            }
        }

        private void Fail(string s_msg)
        {
            // Both state machines are reset so the next pass starts a new result.
            // onMessageComplete has already removed the failed one from both lists.
            m_log.Debug4(s_msg);
            // onMessageComplete reads vmHL7Log, so Fail is only called while a result is in
            // flight.
            onMessageComplete(false, s_msg);
            m_DataState = eDataState.None;
            m_DialogState = eDialogState.None;
        }

        #endregion

        public QuaritoSolmeNex(xModule module_, xParamDictionary params_, IPluginActivator activator_)
        : base(module_, params_, activator_)
        {
            // The queue file is named after the module, so each instance keeps its own persisted
            // queue.
            m_RoutedMsgBuffer = new DiskBackedSyncList<xHL7LogEntry>(m_log,
                Path.Combine(ConfigDb.Instance.DatabaseDir, ModuleName + "-queue.db"));
        }
        #region IExclusiveModule
        protected override void InitializeTranslator()
        {
            // Clearing the in-flight entry makes the worker start with a fresh peek of the queue
            // head.
            vmHL7Log.Value = null;
            // Entries saved before a restart are reloaded. Only log entries of this container type
            // are queued again.
            m_RoutedMsgBuffer.ReadFromDisk();
            List<xHL7LogEntry> results = m_RoutedMsgBuffer.Find(itm =>
                                    itm.ContainerXwmType == typeof(xHL7LogEntry).AssemblyQualifiedName);
            Log.Debug1("Preparing " + results.Count.ToString() + " que entries for Host Results");
            foreach (xHL7LogEntry le in results)
            {
                m_ToDeviceMsgQue.Add(le);
            }

            // This is the first connection's URL. The login redirect replaces it later.
            m_redirectUrl = m_params.ParamString("base_url");
            // The worker thread runs ToDeviceQueProc, named after the module. It does nothing
            // until login sets the link Active.
            m_ThreadToDevice = ThreadProcImpl.CreateThread("AcumenFrameQue-" + ModuleName, ToDeviceQueProc);

        }


        protected override void DestroyTranslator()
        {
            try
            {
                LinkState = eLinkState.Disconnecting;
                m_ThreadToDevice.Stop();
                // This waits without a time limit for the worker thread to leave its 5-second
                // loop. The finally block sets the link state even if stopping throws.
                m_ThreadToDevice.WaitForExit(-1);
            }
            finally
            {
                LinkState = eLinkState.Unknown;
            }

        }
        #endregion
    }
}
