using System;
using System.IO;
using System.Net;
using prineTia.Framework;

namespace prineTia.Engine
{
    /// <summary>
    /// The HTTP (REST) connector: each packet its translator writes is sent as one request, with
    /// the packet's params: endpoint (a full URL, or a path under base_url), method (POST),
    /// content_type and accept; the packet is the body. The answer's body comes back as
    /// xmDataAvailable (with status_code in its params) and the packet as sent; an answer other
    /// than 2xx, or none, is an xmTransportError on the resource (ERROR_PATH_NOT_FOUND for 404,
    /// ERROR_TIMEOUT when no answer came in time, else ERROR_EXCEPTION_IO). After a 2xx answer the translator
    /// also gets xmFileSent (URL, Port, uploaded_file: where the packet went). Connector params:
    /// base_url, user_agent; the translator's xmOpenResource may give others for the resource.
    /// </summary>
    public class cnRestClient : xConnectorBase
    {
        private Guid m_ResourceUid = Guid.Empty;
        private xParamDictionary m_openParams = new xParamDictionary();

        public cnRestClient(xModule module_, xParamDictionary params_, IPluginActivator activator_)
            : base(module_, params_, activator_)
        {
        }

        protected override void InitializeConnector()
        {
        }

        protected override void DestroyConnector()
        {
        }

        public override void ReceiveMessage(xmIMessage xm_)
        {
            HandleMessage((dynamic)xm_);
        }

        /// <summary>Requests need no connection: the resource is open at once.</summary>
        private void HandleMessage(xmOpenResource xm_)
        {
            if (m_ResourceUid == Guid.Empty)
                m_ResourceUid = Guid.NewGuid();
            m_openParams = xm_.Params ?? new xParamDictionary();
            PostToParent(new xmResourceOpen(ModuleUid, m_ResourceUid));
        }

        private void HandleMessage(xmCloseResource xm_)
        {
            if (xm_.ResourceUid != m_ResourceUid)
                return;
            m_ResourceUid = Guid.Empty;
            PostToParent(new xmResourceClosed(ModuleUid, xm_.ResourceUid));
        }

        private void HandleMessage(xmSendData xm_)
        {
            string method = Param(xm_, "method") ?? "POST";
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(Url(Param(xm_, "endpoint")));
                request.Method = method;
                if (Param(xm_, "content_type") != null)
                    request.ContentType = Param(xm_, "content_type");
                if (Param(xm_, "accept") != null)
                    request.Accept = Param(xm_, "accept");
                if (Setting("user_agent") != null)
                    request.UserAgent = Setting("user_agent");
                var body = xm_.Data.GetRangeCopy(0, xm_.Data.Length);
                if (method != "GET" && method != "HEAD")
                    using (var stream = request.GetRequestStream())
                        stream.Write(body, 0, body.Length);
                using (var response = (HttpWebResponse)request.GetResponse())
                    Answered(xm_, response);
            }
            catch (WebException e_) when (e_.Response is HttpWebResponse response)
            {
                using (response)
                    PostToParent(new xmTransportError(ModuleUid, xm_.ResourceUid,
                        response.StatusCode == HttpStatusCode.NotFound ? eTransportError.ERROR_PATH_NOT_FOUND : eTransportError.ERROR_EXCEPTION_IO,
                        method + " answered " + (int)response.StatusCode + " " + response.StatusDescription + ": " + PacketEncoding.GetString(ReadBody(response))));
            }
            catch (Exception e_)
            {
                m_log.Debug1("{0} failed: {1}", method, e_.Message);
                bool timeout = e_ is WebException we && we.Status == WebExceptionStatus.Timeout;
                PostToParent(new xmTransportError(ModuleUid, xm_.ResourceUid, timeout ? eTransportError.ERROR_TIMEOUT : eTransportError.ERROR_EXCEPTION_IO, e_.Message));
            }
        }

        private void Answered(xmSendData xm_, HttpWebResponse response_)
        {
            var pb = new PacketBuffer(ReadBody(response_), true);
            var data = new xmDataAvailable(ModuleUid, xm_.ResourceUid, pb);
            data.Params["status_code"] = ((int)response_.StatusCode).ToString();
            PostToParent(data);
            PostToParent(new xmPacketSent(ModuleUid, xm_.ResourceUid, xm_.PacketUid));
            var uri = response_.ResponseUri;
            PostToParent(new xmFileSent(ModuleUid, xm_.ResourceUid, xm_.PacketUid, new xParamDictionary
            {
                { "URL", uri.GetLeftPart(UriPartial.Authority) }, { "Port", uri.Port.ToString() }, { "uploaded_file", uri.AbsolutePath }
            }));
        }

        /// <summary>A packet's param; one that is absent, null or empty (an unset setting) is null.</summary>
        private static string Param(xmSendData xm_, string key_)
        {
            return xm_.Params != null && xm_.Params.TryGetValue(key_, out var v) && !string.IsNullOrEmpty(v) ? v : null;
        }

        /// <summary>The endpoint as given when it is a full URL, else under base_url.</summary>
        private Uri Url(string endpoint_)
        {
            if (endpoint_ != null && Uri.TryCreate(endpoint_, UriKind.Absolute, out var abs) && (abs.Scheme == "http" || abs.Scheme == "https"))
                return abs;
            string baseUrl = Setting("base_url");
            if (baseUrl == null)
                throw new InvalidOperationException("No base_url for the endpoint '" + endpoint_ + "'");
            if (string.IsNullOrEmpty(endpoint_))
                return new Uri(baseUrl);
            return new Uri(baseUrl.TrimEnd('/') + "/" + endpoint_.TrimStart('/'));
        }

        /// <summary>A setting of the open resource, else of the connector; null if neither gives one.</summary>
        private string Setting(string key_)
        {
            string v = m_openParams.ParamString(key_, null);
            return string.IsNullOrEmpty(v) ? m_params.ParamString(key_, null) : v;
        }

        private static byte[] ReadBody(HttpWebResponse response_)
        {
            using (var stream = response_.GetResponseStream())
            using (var ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }
}
