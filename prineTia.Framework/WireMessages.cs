using System;
using System.Collections.Generic;

namespace prineTia.Framework
{
    /// <summary>The kind of a wire message: the first byte of its serialized form.</summary>
    public enum kvMessageType : byte
    {
        Unknown,
        Status,
        DeviceInfo,
        Results,
        Order,
        Print,
        InboundResults,
        Fax,
        RpcRequest,
        RpcResponse,
        InfoRequest,
        InfoResponse,
        PortalResults,
        PortalOrder,
        WebPortalInit,
        License,
        LicenseResponse,
        AccessionBlock,
    }

    /// <summary>
    /// A message between modules and the data server. Serialized as one byte of kvMessageType, a
    /// 32-bit length, then the header fields and the fields of the derived message.
    /// </summary>
    public abstract class xWireMessageBase
    {
        private static readonly Dictionary<kvMessageType, Type> s_msgTypeMap = new Dictionary<kvMessageType, Type>
        {
            { kvMessageType.Status, typeof(xwmStatus) },
            { kvMessageType.DeviceInfo, typeof(xwmDeviceInfo) },
            { kvMessageType.Results, typeof(xwmResults) },
            { kvMessageType.Order, typeof(xwmOrder) },
            { kvMessageType.Print, typeof(xwmPrint) },
            { kvMessageType.InboundResults, typeof(xwmInboundResults) },
            { kvMessageType.Fax, typeof(xwmFax) },
            { kvMessageType.RpcRequest, typeof(xwmRpcRequest) },
            { kvMessageType.RpcResponse, typeof(xwmRpcResponse) },
            { kvMessageType.InfoRequest, typeof(xwmInfoRequest) },
            { kvMessageType.InfoResponse, typeof(xwmInfoResponse) },
            { kvMessageType.PortalResults, typeof(xwmPortalResults) },
            { kvMessageType.PortalOrder, typeof(xwmPortalOrder) },
            { kvMessageType.WebPortalInit, typeof(xwmWebPortalInit) },
            { kvMessageType.License, typeof(xwmLicense) },
            { kvMessageType.LicenseResponse, typeof(xwmLicenseResponse) },
            { kvMessageType.AccessionBlock, typeof(xwmAccessionBlock) },
        };

        public Guid MessageUid { get; set; } = Guid.NewGuid();
        public DateTime Timestamp { get; set; } = DateTime.Now;
        public kvKey SendingEntityUidType { get; set; }
        public Guid SendingEntityUid { get; set; }
        public kvKey RecipientEntityUidType { get; set; }
        public Guid RecipientEntityUid { get; set; }
        public Guid SourceDeviceUid { get; set; }

        public kvMessageType MessageType
        {
            get
            {
                foreach (var kv in s_msgTypeMap)
                    if (kv.Value == GetType())
                        return kv.Key;
                return kvMessageType.Unknown;
            }
        }

        protected virtual void SerializeDerived(PacketBuffer pb_) { }
        protected virtual void DeserializeDerived(PacketBuffer pb_) { }

        public byte[] Serialize()
        {
            var body = new PacketBuffer();
            body.Write(MessageUid);
            body.Write(Timestamp);
            body.Write((int)SendingEntityUidType);
            body.Write(SendingEntityUid);
            body.Write((int)RecipientEntityUidType);
            body.Write(RecipientEntityUid);
            body.Write(SourceDeviceUid);
            SerializeDerived(body);
            var pb = new PacketBuffer();
            pb.Write((byte)MessageType);
            pb.WriteBlobWithLen(body.RawUnsafeBuffer);
            return pb.RawUnsafeBuffer;
        }

        /// <summary>The message of the given type from its body (what follows the length); null if the type is not mapped.</summary>
        public static xWireMessageBase Deserialize(kvMessageType type_, PacketBuffer body_)
        {
            if (!s_msgTypeMap.TryGetValue(type_, out var type))
                return null;
            var xwm = (xWireMessageBase)Activator.CreateInstance(type);
            xwm.MessageUid = body_.ReadGuid();
            xwm.Timestamp = body_.ReadDateTime();
            xwm.SendingEntityUidType = (kvKey)body_.ReadInt32();
            xwm.SendingEntityUid = body_.ReadGuid();
            xwm.RecipientEntityUidType = (kvKey)body_.ReadInt32();
            xwm.RecipientEntityUid = body_.ReadGuid();
            xwm.SourceDeviceUid = body_.ReadGuid();
            xwm.DeserializeDerived(body_);
            return xwm;
        }

        /// <summary>Takes the message whose header TryParseHeader found out of the parse state.</summary>
        public static xWireMessageBase Deserialize(xWireParseState ps_)
        {
            return Deserialize(ps_.MessageType, ps_.TakeBody());
        }
    }

    /// <summary>Collects bytes from a stream until a whole wire message is there.</summary>
    public class xWireParseState
    {
        private readonly PacketBuffer m_pb = new PacketBuffer();
        private int m_bodyLength = -1;

        public kvMessageType MessageType { get; private set; }

        public void AppendData(PacketBuffer data_)
        {
            m_pb.Write(data_);
        }

        /// <summary>Reads wire messages from stream_ until it ends, handing each on (null for a type not mapped).</summary>
        public void ReadAll(System.IO.Stream stream_, Action<xWireMessageBase> onMessage_)
        {
            var buf = new byte[8192];
            int n;
            while ((n = stream_.Read(buf, 0, buf.Length)) > 0)
            {
                var pb = new PacketBuffer();
                pb.Write(buf, n);
                AppendData(pb);
                while (TryParseHeader())
                    onMessage_(xWireMessageBase.Deserialize(this));
            }
        }

        /// <summary>True when a whole message (type, length and body) is buffered.</summary>
        public bool TryParseHeader()
        {
            if (m_bodyLength < 0)
            {
                if (m_pb.Length < 5)
                    return false;
                MessageType = (kvMessageType)m_pb.ReadByte();
                m_bodyLength = m_pb.ReadInt32();
            }
            return m_pb.Length >= m_bodyLength;
        }

        internal PacketBuffer TakeBody()
        {
            var body = new PacketBuffer(m_pb.ReadBytes(m_bodyLength), true);
            m_bodyLength = -1;
            return body;
        }
    }

    /// <summary>A wire message that carries one blob, typed by BlobType.</summary>
    public abstract class xwmBlobMessage : xWireMessageBase
    {
        public kvKey BlobType { get; set; }
        public byte[] BinaryBlob { get; set; }

        protected override void SerializeDerived(PacketBuffer pb_)
        {
            pb_.Write((int)BlobType);
            pb_.WriteBlobWithLen(BinaryBlob);
        }

        protected override void DeserializeDerived(PacketBuffer pb_)
        {
            BlobType = (kvKey)pb_.ReadInt32();
            BinaryBlob = pb_.ReadBlobWithLen();
        }
    }

    /// <summary>Results on their way to the data server.</summary>
    public class xwmResults : xwmBlobMessage { }

    /// <summary>Orders from the data server (or an order-entry system).</summary>
    public class xwmOrder : xwmBlobMessage { }

    /// <summary>A print job: the blob is sent to the printer as it is.</summary>
    public class xwmPrint : xwmBlobMessage { }

    /// <summary>The outcome of the message RefMessageUid names, reported to the data server.</summary>
    public class xwmStatus : xWireMessageBase
    {
        public Guid RefMessageUid { get; set; }
        public kvStatusCode StatusCode { get; set; }
        public kvErrorCode ErrorCode { get; set; }
        public string Message { get; set; }
        public xParamDictionary Params { get; set; } = new xParamDictionary();

        protected override void SerializeDerived(PacketBuffer pb_)
        {
            pb_.Write(RefMessageUid);
            pb_.Write((int)StatusCode);
            pb_.Write((int)ErrorCode);
            pb_.WriteStringWithLen(Message);
            pb_.Write(Params.Count);
            foreach (var kv in Params)
            {
                pb_.WriteStringWithLen(kv.Key);
                pb_.WriteStringWithLen(kv.Value);
            }
        }

        protected override void DeserializeDerived(PacketBuffer pb_)
        {
            RefMessageUid = pb_.ReadGuid();
            StatusCode = (kvStatusCode)pb_.ReadInt32();
            ErrorCode = (kvErrorCode)pb_.ReadInt32();
            Message = pb_.ReadStringWithLen();
            for (int n = pb_.ReadInt32(); n > 0; n--)
                Params[pb_.ReadStringWithLen()] = pb_.ReadStringWithLen();
        }
    }

    /// <summary>A module's device info, handed on by the engine to the data server.</summary>
    public class xwmDeviceInfo : xWireMessageBase
    {
        public DeviceInfo DevInfo { get; set; } = new DeviceInfo();

        protected override void SerializeDerived(PacketBuffer pb_)
        {
            pb_.Write(DevInfo.DeviceUid);
            pb_.Write((int)DevInfo.DeviceType);
            pb_.WriteStringWithLen(DevInfo.DeviceName);
            pb_.WriteStringWithLen(DevInfo.DeviceDesc);
        }

        protected override void DeserializeDerived(PacketBuffer pb_)
        {
            DevInfo.DeviceUid = pb_.ReadGuid();
            DevInfo.DeviceType = (kvDeviceType)pb_.ReadInt32();
            DevInfo.DeviceName = pb_.ReadStringWithLen();
            DevInfo.DeviceDesc = pb_.ReadStringWithLen();
        }
    }

    /// <summary>Results that came in from an outside system (an HL7 interface or a dropped file), on their way to the data server.</summary>
    public class xwmInboundResults : xwmBlobMessage
    {
        /// <summary>The file the results came from, if any.</summary>
        public string FileName { get; set; }

        protected override void SerializeDerived(PacketBuffer pb_)
        {
            base.SerializeDerived(pb_);
            pb_.WriteStringWithLen(FileName);
        }

        protected override void DeserializeDerived(PacketBuffer pb_)
        {
            base.DeserializeDerived(pb_);
            FileName = pb_.ReadStringWithLen();
        }
    }
}
