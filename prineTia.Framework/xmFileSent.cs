using System;

namespace prineTia.Framework
{
    /// <summary>A connector tells its translator that a packet was uploaded, with where it went (URL, Port, uploaded_file).</summary>
    public class xmFileSent : xmResourceMessage
    {
        public xmFileSent(Guid sourceId, Guid resourceUid, Guid packetUid, xParamDictionary params_) : base(sourceId, resourceUid)
        {
            PacketUid = packetUid;
            Params = params_;
        }

        public Guid PacketUid { get; }
        public xParamDictionary Params { get; }
    }
}
