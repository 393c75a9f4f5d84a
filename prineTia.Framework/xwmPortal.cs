using System;
using System.Collections.Generic;

namespace prineTia.Framework
{
    /// <summary>A portal client asks the portal server (037) for its compendium, its results or its licence.</summary>
    public class xwmInfoRequest : xWireMessageBase
    {
        public kvCommandCode CommandCode { get; set; }
        public Guid ClientUid { get; set; }
        public Guid RefMessageUid { get; set; }

        protected override void SerializeDerived(PacketBuffer pb_)
        {
            pb_.Write((int)CommandCode);
            pb_.Write(ClientUid);
            pb_.Write(RefMessageUid);
        }

        protected override void DeserializeDerived(PacketBuffer pb_)
        {
            CommandCode = (kvCommandCode)pb_.ReadInt32();
            ClientUid = pb_.ReadGuid();
            RefMessageUid = pb_.ReadGuid();
        }
    }

    /// <summary>A blob for one portal client (ClientUid) with its outcome.</summary>
    public abstract class xwmPortalBlobMessage : xwmBlobMessage
    {
        public Guid ClientUid { get; set; }
        public kvStatusCode StatusCode { get; set; }

        protected override void SerializeDerived(PacketBuffer pb_)
        {
            base.SerializeDerived(pb_);
            pb_.Write(ClientUid);
            pb_.Write((int)StatusCode);
        }

        protected override void DeserializeDerived(PacketBuffer pb_)
        {
            base.DeserializeDerived(pb_);
            ClientUid = pb_.ReadGuid();
            StatusCode = (kvStatusCode)pb_.ReadInt32();
        }
    }

    /// <summary>The answer to an xwmInfoRequest (ResponseCode); the compendium is the blob.</summary>
    public class xwmInfoResponse : xwmPortalBlobMessage
    {
        public kvCommandCode ResponseCode { get; set; }
        public string StatusDescription { get; set; }

        protected override void SerializeDerived(PacketBuffer pb_)
        {
            base.SerializeDerived(pb_);
            pb_.Write((int)ResponseCode);
            pb_.WriteStringWithLen(StatusDescription);
        }

        protected override void DeserializeDerived(PacketBuffer pb_)
        {
            base.DeserializeDerived(pb_);
            ResponseCode = (kvCommandCode)pb_.ReadInt32();
            StatusDescription = pb_.ReadStringWithLen();
        }
    }

    /// <summary>A portal client's results (the blob), pushed by the data server.</summary>
    public class xwmPortalResults : xwmPortalBlobMessage { }

    /// <summary>An order a portal client placed (the blob), on its way to the data server.</summary>
    public class xwmPortalOrder : xwmPortalBlobMessage { }

    /// <summary>What a web portal client starts with (the blob), pushed by the data server.</summary>
    public class xwmWebPortalInit : xwmPortalBlobMessage { }

    /// <summary>A block of accession numbers asked for by a portal client.</summary>
    public class xwmAccessionBlock : xWireMessageBase
    {
        public kvCommandCode ResponseCode { get; set; }

        protected override void SerializeDerived(PacketBuffer pb_) => pb_.Write((int)ResponseCode);
        protected override void DeserializeDerived(PacketBuffer pb_) => ResponseCode = (kvCommandCode)pb_.ReadInt32();
    }

    /// <summary>One client's licence: until when it runs.</summary>
    public class LicenseInfo
    {
        public Guid clientUid;
        public string clientExpDate;
    }

    /// <summary>The licences the data server grants to portal clients.</summary>
    public class xwmLicense : xWireMessageBase
    {
        public List<LicenseInfo> Licenses { get; set; } = new List<LicenseInfo>();

        protected override void SerializeDerived(PacketBuffer pb_)
        {
            pb_.Write(Licenses.Count);
            foreach (var l in Licenses)
            {
                pb_.Write(l.clientUid);
                pb_.WriteStringWithLen(l.clientExpDate);
            }
        }

        protected override void DeserializeDerived(PacketBuffer pb_)
        {
            for (int n = pb_.ReadInt32(); n > 0; n--)
                Licenses.Add(new LicenseInfo { clientUid = pb_.ReadGuid(), clientExpDate = pb_.ReadStringWithLen() });
        }
    }

    /// <summary>The answer to a licence query: SUCCESS with the expiry date, or FAILURE.</summary>
    public class xwmLicenseResponse : xWireMessageBase
    {
        public Guid clientUid;
        public string clientExpDate;
        public kvStatusCode StatusCode { get; set; }

        protected override void SerializeDerived(PacketBuffer pb_)
        {
            pb_.Write(clientUid);
            pb_.WriteStringWithLen(clientExpDate);
            pb_.Write((int)StatusCode);
        }

        protected override void DeserializeDerived(PacketBuffer pb_)
        {
            clientUid = pb_.ReadGuid();
            clientExpDate = pb_.ReadStringWithLen();
            StatusCode = (kvStatusCode)pb_.ReadInt32();
        }
    }
}
