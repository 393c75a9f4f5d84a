/*
 * WCF message contracts for the ReceiveDSxxCmd request and response. Because IsWrapped is false,
 * no wrapper element is added around the body, so each body object is written directly into the
 * SOAP body under the name and namespace given on its member.
 */
using System.ServiceModel;

namespace prineTia.Translator.H60
{
    [MessageContract(IsWrapped = false)]
    public class ReceiveDSxxCmdRequest
    {
        [MessageBodyMember(Namespace = "http://www.unitlab.com/DSXX_LIS/", Order = 0, Name = "ReceiveDSxxCmd")]
        public ReceiveDSxxCmdRequestBody Body;

        public ReceiveDSxxCmdRequest()
        {
        }

        /// <summary>
        /// Stores the given body as-is, null included.
        /// </summary>
        public ReceiveDSxxCmdRequest(ReceiveDSxxCmdRequestBody Body)
        {
            this.Body = Body;
        }
    }

    [MessageContract(IsWrapped = false)]
    public class ReceiveDSxxCmdResponse
    {
        /// <summary>
        /// The response element name adds a Response suffix to the request's name, in the same
        /// namespace.
        /// </summary>
        [MessageBodyMember(Namespace = "http://www.unitlab.com/DSXX_LIS/", Order = 0, Name = "ReceiveDSxxCmdResponse")]
        public ReceiveDSxxCmdResponseBody Body;

        public ReceiveDSxxCmdResponse()
        {
        }

        public ReceiveDSxxCmdResponse(ReceiveDSxxCmdResponseBody Body)
        {
            this.Body = Body;
        }
    }
}
