/*
 * Defines the RPC request and response wire messages. Each writes its own fields after the base
 * message in SerializeDerived and reads them back in the same order in DeserializeDerived.
 */
namespace prineTia.Framework
{
    /// <summary>A request over an RPC link (prineTia.Framework.MsRpc.xRpcApi) or a connector.</summary>
    public class xwmRpcRequest : xWireMessageBase
    {
        public xwmRpcRequest() { }

        public xwmRpcRequest(kvRequestCode requestCode_)
        {
            RequestCode = requestCode_;
        }

        public kvRequestCode RequestCode { get; set; }
        public xParamDictionary Params { get; set; } = new xParamDictionary();

        protected override void SerializeDerived(PacketBuffer pb_)
        {
            // Layout: the request code as an int, the pair count, then each key and value as
            // length-prefixed strings.
            pb_.Write((int)RequestCode);
            pb_.Write(Params.Count);
            foreach (var kv in Params)
            {
                pb_.WriteStringWithLen(kv.Key);
                pb_.WriteStringWithLen(kv.Value);
            }
        }

        protected override void DeserializeDerived(PacketBuffer pb_)
        {
            RequestCode = (kvRequestCode)pb_.ReadInt32();
            for (int n = pb_.ReadInt32(); n > 0; n--)
                Params[pb_.ReadStringWithLen()] = pb_.ReadStringWithLen();
        }
    }

    /// <summary>The answer to an RPC call.</summary>
    public class xwmRpcResponse : xWireMessageBase
    {
        public kvStatusCode StatusCode { get; set; }
        public kvErrorCode ErrorCode { get; set; }
        public string Message { get; set; }

        protected override void SerializeDerived(PacketBuffer pb_)
        {
            // Status, error code, then message; DeserializeDerived reads these three in this
            // order.
            pb_.Write((int)StatusCode);
            pb_.Write((int)ErrorCode);
            pb_.WriteStringWithLen(Message);
        }

        protected override void DeserializeDerived(PacketBuffer pb_)
        {
            StatusCode = (kvStatusCode)pb_.ReadInt32();
            ErrorCode = (kvErrorCode)pb_.ReadInt32();
            Message = pb_.ReadStringWithLen();
        }
    }
}
