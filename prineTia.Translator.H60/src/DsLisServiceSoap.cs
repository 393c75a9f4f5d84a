/*
 * Implements the SOAP endpoint the H60 analyser calls. Each ReceiveDSxxCmd request is logged,
 * dispatched on its numeric CMD, and answered with a single string in the response body. A
 * connection test gets a fixed reply. Sample and QC results are parsed as newline-separated HL7,
 * acknowledged with a built ACK and handed to the QuaritoH60 translator. Sample queries are
 * answered by the translator's ProcessQuery. All calls share the translator passed to the
 * constructor and write to its log; the data-contract body classes fix the wire fields and their
 * order.
 */
using System;
using System.Runtime;
using System.Runtime.Serialization;
using System.ServiceModel;

using prineTia.Framework;

#pragma warning disable 0429
#pragma warning disable 192
#pragma warning disable 1591 // Turn off warnings about missing comments. We don't have or need them.
#pragma warning disable 1573 // Turn off warnings about missing comments. We don't have or need them.

namespace prineTia.Translator.H60
{
    /// <summary>
    /// The Action and ReplyAction URIs are what requests are routed on, so they must match what the
    /// analyser sends; the request and response message types expose a Body built from the
    /// data-contract classes below.
    /// </summary>
    [ServiceContract(Namespace="http://www.unitlab.com/DSXX_LIS/")]
    public interface IDsLisServiceSoap
    {
        // CODEGEN: Generating message contract since the wrapper operation has more than one return value.
        [OperationContract(Action="http://www.unitlab.com/DSXX_LIS/ReceiveDSxxCmd", ReplyAction="http://www.unitlab.com/DSXX_LIS/ReceiveDSxxCmdResponse")]
        ReceiveDSxxCmdResponse ReceiveDSxxCmd(ReceiveDSxxCmdRequest request);
    }

    /// <summary>
    /// InstanceContextMode.Single makes WCF use this one object for every call, which is what
    /// allows H60SoapServiceHost to be built around an already-created instance.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class DsLisServiceSoap : IDsLisServiceSoap
    {
        private QuaritoH60 m_quarito;

        public DsLisServiceSoap(QuaritoH60 quaritoInstance)
        {
            m_quarito = quaritoInstance;
        }

        public ReceiveDSxxCmdResponse ReceiveDSxxCmd(ReceiveDSxxCmdRequest request)
        {
            LogRequest(request);

            string msg = string.Empty;

            // CMD is compared against eH60Commands cast to int; an unrecognised CMD echoes strInfo
            // back unchanged, so CMD 5 with strInfo "x" is answered with "x".
            switch (request.Body.CMD)
            {
                case (int)eH60Commands.TestConnection:
                    msg = "AA";
                    break;
                case (int)eH60Commands.SampleResults:
                    // Sample results and QC results take the same path: an ACK is built and the
                    // parsed message is forwarded to the translator, which converts only ORU
                    // messages.
                    msg = CreateAck(request.Body.strInfo);
                    break;
                case (int)eH60Commands.QcResults:
                    msg = CreateAck(request.Body.strInfo);
                    break;
                case (int)eH60Commands.SampleQuery:
                    // ProcessQuery returns null when no queued order matches the sample, and a
                    // fixed text is sent instead so the reply is never null.
                    msg = m_quarito.ProcessQuery(request.Body.strInfo) ?? "Query Response Message";
                    break;
                default:
                    msg = request.Body.strInfo;
                    break;
            }

            var response = new ReceiveDSxxCmdResponse()
            {
                Body = new ReceiveDSxxCmdResponseBody()
                {
                    ReceiveDSxxCmdResult = msg
                }
            };

            // The blank lines only separate one exchange from the next in the log.
            LogText("");
            LogResponse(response);
            LogText("");
            LogText("");

            return response;
        }

        /// <summary>
        /// Parses body_ as HL7 and builds an ACK whose MSA control id echoes the request's MSH
        /// control id, or "100" when body_ is null. It serializes the ACK and only then passes the
        /// parsed request to the translator's HandleMessage.
        /// </summary>
        private string CreateAck(string body_)
        {
            xHL7Storage request = null;
            var buffer = new PacketBuffer();

            if (body_ != null)
            {
                byte[] bufBytes = PacketEncoding.GetBytes(body_);
                buffer = new PacketBuffer(bufBytes, takeOwnership_: true);
                request = new xHL7Storage();
                // The delimiter must be set before Deserialize so incoming records are split on
                // newlines rather than the default.
                request.RecordDelimiter1 = '\n';
                request.Deserialize(buffer, advanceBufferCursor_: true);
            }
            
            var storage = new xHL7Storage();
            storage.RecordDelimiter1 = '\n';

            storage.Header = new xHL7Header(storage)
            {
                f03_SendingApplication = new xHL7DH(storage) { NameSpaceID = "H60" },
                f04_SendingFacility = new xHL7DH(storage) { NameSpaceID = "EDANLAB" },
                f07_Timestamp = DateTime.Now,
                f09_MessageType = "ACK",
                MSA_Segment = new xHL7MSA(storage)
                {
                    f01_AcknowledgementCode = "AA",
                }
            };

            if (request != null)
            {
                // Echoing the sender's control id is what lets the analyser match this ACK to the
                // message it sent.
                storage.Header.MSA_Segment.f02_MessageControlId = request.Header.f10_MessageControlId;
            }
            else
            {
                storage.Header.MSA_Segment.f02_MessageControlId = "100";
            }

            PacketBuffer ackReplyBuffer = new PacketBuffer();
            ackReplyBuffer = storage.Serialize(ackReplyBuffer);
            
            if (request != null)
            {
                m_quarito.HandleMessage(request);
            }

            // The whole serialized buffer, from offset 0 to its length, becomes the reply text.
            return ackReplyBuffer.GetRangeCopyAsString(0, ackReplyBuffer.Length);
        }

        private void LogResponse(ReceiveDSxxCmdResponse resp)
        {
            m_quarito.Log.Info("Response Sent:");
            m_quarito.Log.Info(resp.Body.ReceiveDSxxCmdResult);
        }

        private void LogText(string msg_)
        {
            m_quarito.Log.Info(msg_);
        }

        private void LogRequest(ReceiveDSxxCmdRequest request)
        {
            m_quarito.Log.Info("Request Received:");
            m_quarito.Log.Info("CMD = " + request.Body.CMD.ToString());
            m_quarito.Log.Info("Device = " + request.Body.Device.ToString());
            m_quarito.Log.Info("StrInfo = " + request.Body.strInfo);
        }
    }

    /// <summary>
    /// Namespace matches the service contract. Order fixes the element sequence as CMD, Device,
    /// strInfo, and EmitDefaultValue = false omits strInfo when it is null.
    /// </summary>
    [DataContractAttribute(Namespace = "http://www.unitlab.com/DSXX_LIS/")]
    public class ReceiveDSxxCmdRequestBody
    {
        [DataMemberAttribute(Order = 0)]
        public int CMD;

        [DataMemberAttribute(Order = 1)]
        public int Device;

        [DataMemberAttribute(EmitDefaultValue = false, Order = 2)]
        public string strInfo;

        public ReceiveDSxxCmdRequestBody()
        {
        }

        public ReceiveDSxxCmdRequestBody(int CMD, int Device, string strInfo)
        {
            this.CMD = CMD;
            this.Device = Device;
            this.strInfo = strInfo;
        }
    }

    [DataContractAttribute(Namespace = "http://www.unitlab.com/DSXX_LIS/")]
    public class ReceiveDSxxCmdResponseBody
    {
        /// <summary>
        /// With EmitDefaultValue = false, a null result is left out of the response XML rather than
        /// sent as an empty element.
        /// </summary>
        [DataMemberAttribute(EmitDefaultValue = false, Order= 0)]
        public string ReceiveDSxxCmdResult;

        public ReceiveDSxxCmdResponseBody()
        {
        }

        public ReceiveDSxxCmdResponseBody(string ReceiveDSxxCmdResult)
        {
            this.ReceiveDSxxCmdResult = ReceiveDSxxCmdResult;
        }
    }
}
