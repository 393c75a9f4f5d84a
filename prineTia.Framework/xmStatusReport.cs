using System;

namespace prineTia.Framework
{
    /// <summary>A connector reports the outcome of a job to its translator; Params name the job (message_uid).</summary>
    public class xmStatusReport : xmMessageBase
    {
        public xmStatusReport(Guid sourceId, kvStatusCode statusCode, string statusMessage) : base(sourceId)
        {
            StatusCode = statusCode;
            StatusMessage = statusMessage;
        }

        public kvStatusCode StatusCode { get; set; }
        public string StatusMessage { get; set; }
        public xParamDictionary Params { get; set; } = new xParamDictionary();
    }
}
