using System;

namespace prineTia.Framework
{
    /// <summary>A message between the engine, a translator and its connector.</summary>
    public interface xmIMessage
    {
        /// <summary>The module (or engine) that sent the message.</summary>
        Guid SourceUid { get; }
    }

    public abstract class xmMessageBase : xmIMessage
    {
        protected xmMessageBase(Guid sourceId)
        {
            SourceUid = sourceId;
        }

        public Guid SourceUid { get; }
    }

    /// <summary>The engine tells a translator to start work.</summary>
    public class xmRun : xmMessageBase
    {
        public xmRun(Guid sourceId) : base(sourceId) { }
    }

    /// <summary>The engine asks a translator to describe its device.</summary>
    public class xmDeviceInfoReq : xmMessageBase
    {
        public xmDeviceInfoReq(Guid sourceId) : base(sourceId) { }
    }

    public class DeviceInfo
    {
        public Guid DeviceUid;
        public kvDeviceType DeviceType;
        public string DeviceName;
        public string DeviceDesc;
    }

    /// <summary>A translator's answer to xmDeviceInfoReq.</summary>
    public class xmDeviceInfoAvailable : xmMessageBase
    {
        public xmDeviceInfoAvailable(Guid sourceId) : base(sourceId) { }
        public DeviceInfo DevInfo;
    }

    /// <summary>A translator asks its connector to open the resource (connect or listen).</summary>
    public class xmOpenResource : xmMessageBase
    {
        public xmOpenResource(Guid sourceId) : base(sourceId) { }

        /// <summary>What the connector needs for this resource (e.g. an HTTP connector's base_url).</summary>
        public xParamDictionary Params { get; set; } = new xParamDictionary();
    }

    public abstract class xmResourceMessage : xmMessageBase
    {
        protected xmResourceMessage(Guid sourceId, Guid resourceUid) : base(sourceId)
        {
            ResourceUid = resourceUid;
        }

        /// <summary>The one connection (resource) the message is about.</summary>
        public Guid ResourceUid { get; set; }
    }

    /// <summary>A translator asks its connector to close a resource.</summary>
    public class xmCloseResource : xmResourceMessage
    {
        public xmCloseResource(Guid sourceId, Guid resourceUid) : base(sourceId, resourceUid) { }
    }

    /// <summary>A connector tells its translator that a resource is open.</summary>
    public class xmResourceOpen : xmResourceMessage
    {
        public xmResourceOpen(Guid sourceId, Guid resourceUid) : base(sourceId, resourceUid) { }
    }

    /// <summary>A connector tells its translator that a resource has closed.</summary>
    public class xmResourceClosed : xmResourceMessage
    {
        public xmResourceClosed(Guid sourceId, Guid resourceUid) : base(sourceId, resourceUid) { }
    }

    /// <summary>A connector hands its translator the bytes that came in on a resource.</summary>
    public class xmDataAvailable : xmResourceMessage
    {
        public xmDataAvailable(Guid sourceId, Guid resourceUid, PacketBuffer data) : base(sourceId, resourceUid)
        {
            Data = data;
        }

        public PacketBuffer Data { get; set; }
        public xParamDictionary Params { get; set; } = new xParamDictionary();
    }

    /// <summary>A translator asks its connector to write bytes to a resource.</summary>
    public class xmSendData : xmResourceMessage
    {
        public xmSendData(Guid sourceId, Guid resourceUid, Guid packetUid, PacketBuffer data) : base(sourceId, resourceUid)
        {
            PacketUid = packetUid;
            Data = data;
        }

        public Guid PacketUid { get; }
        public PacketBuffer Data { get; }
        /// <summary>What the connector needs for this packet (a request's endpoint and method, a file's name).</summary>
        public xParamDictionary Params { get; set; } = new xParamDictionary();
    }

    /// <summary>A connector tells its translator that the packet was written.</summary>
    public class xmPacketSent : xmResourceMessage
    {
        public xmPacketSent(Guid sourceId, Guid resourceUid, Guid packetUid) : base(sourceId, resourceUid)
        {
            PacketUid = packetUid;
        }

        public Guid PacketUid { get; }
    }

    public class xmError : xmMessageBase
    {
        public xmError(Guid sourceId, string message) : base(sourceId)
        {
            Message = message;
        }

        public string Message { get; set; }
        public xParamDictionary Params { get; set; } = new xParamDictionary();
        /// <summary>The resource the error is about; Guid.Empty for the link as a whole.</summary>
        public Guid ResourceUid { get; set; }
    }

    /// <summary>A connector reports a failure of the link or of one resource.</summary>
    public class xmTransportError : xmError
    {
        public xmTransportError(Guid sourceId, Guid resourceUid, eTransportError error, string message) : base(sourceId, message)
        {
            ResourceUid = resourceUid;
            TransportError = error;
        }

        public eTransportError TransportError { get; set; }
    }

    /// <summary>A wire message on its way between a module and another module or the data server.</summary>
    public class xmRoutedWireMessage : xmMessageBase
    {
        public xmRoutedWireMessage(Guid sourceId, Guid recipientUid, xWireMessageBase xwm) : base(sourceId)
        {
            RecipientUid = recipientUid;
            xwmMessage = xwm;
        }

        public Guid RecipientUid { get; }
        public xWireMessageBase xwmMessage { get; set; }
    }
}
