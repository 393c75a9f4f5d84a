using System;

namespace prineTia.Framework
{
    /// <summary>
    /// A translator: it talks to its device through its connector (m_Connector) and to the data
    /// server through the engine (PostToParent).
    /// </summary>
    public abstract class xTranslatorBase : xPluginBase
    {
        /// <summary>The module's connector; the engine sets it before initializing the translator.</summary>
        public xConnectorBase m_Connector;

        private eLinkState m_LinkState = eLinkState.Idle;

        /// <summary>Raised with a packet's uid when the connector has written it.</summary>
        public event Action<Guid> OnPacketSent;

        /// <summary>Raised with a packet's uid and where it went when the connector has uploaded it.</summary>
        public event Action<Guid, xParamDictionary> OnFileSent;

        protected xTranslatorBase(xModule module_, xParamDictionary params_, IPluginActivator activator_)
            : base(module_, params_, activator_)
        {
        }

        public eLinkState LinkState
        {
            get { return m_LinkState; }
            set
            {
                m_LinkState = value;
                m_log.Debug2("LinkState transition: eLinkState.{0}", value);
            }
        }

        protected abstract void InitializeTranslator();
        protected abstract void DestroyTranslator();

        protected override void InitializePlugin() => InitializeTranslator();
        protected override void DestroyPlugin() => DestroyTranslator();

        protected override void Dispatch(xmIMessage xm_)
        {
            if (xm_ is xmPacketSent sent)
                OnPacketSent?.Invoke(sent.PacketUid);
            else if (xm_ is xmFileSent file)
                OnFileSent?.Invoke(file.PacketUid, file.Params);
            else
                base.Dispatch(xm_);
        }

        public void WriteDataToConnector(Guid resourceUid_, Guid packetUid_, PacketBuffer pb_)
        {
            m_Connector.Post(new xmSendData(ModuleUid, resourceUid_, packetUid_, pb_));
        }

        public void WriteDataToConnector(Guid resourceUid_, PacketBuffer pb_)
        {
            WriteDataToConnector(resourceUid_, Guid.NewGuid(), pb_);
        }

        /// <summary>Writes with the params the connector needs for the packet (e.g. a request's endpoint).</summary>
        public void WriteDataToConnector(Guid resourceUid_, PacketBuffer pb_, xParamDictionary params_)
        {
            m_Connector.Post(new xmSendData(ModuleUid, resourceUid_, Guid.NewGuid(), pb_) { Params = params_ ?? new xParamDictionary() });
        }

        /// <summary>Writes the first length_ bytes of data_; the connector writes every packet at once, so fWait_ changes nothing here.</summary>
        public void WriteDataToConnector(Guid resourceUid_, byte[] data_, int length_, bool fWait_)
        {
            var pb = new PacketBuffer();
            pb.Write(data_, length_);
            WriteDataToConnector(resourceUid_, pb);
        }

        /// <summary>Writes a wire message in its serialized form; the packet's uid is the message's.</summary>
        public void WriteDataToConnector(Guid resourceUid_, xWireMessageBase xwm_)
        {
            WriteDataToConnector(resourceUid_, xwm_.MessageUid, new PacketBuffer(xwm_.Serialize(), true));
        }

        public void WriteDataToConnector(Guid resourceUid_, eAstmControlChar c_)
        {
            var pb = new PacketBuffer();
            pb.Write(c_);
            WriteDataToConnector(resourceUid_, pb);
        }

        /// <summary>Reports the outcome of the message refMessageUid_ names to the data server.</summary>
        public void SendStatusMessage(Guid refMessageUid_, kvStatusCode statusCode_, string message_, kvErrorCode errorCode_ = kvErrorCode.NONE, xParamDictionary params_ = null)
        {
            var xwm = new xwmStatus
            {
                SendingEntityUidType = kvKey.Module,
                SendingEntityUid = ModuleUid,
                RecipientEntityUid = ConfigDb.Instance.QuaritoDataServerUid,
                SourceDeviceUid = ModuleUid,
                RefMessageUid = refMessageUid_,
                StatusCode = statusCode_,
                ErrorCode = errorCode_,
                Message = message_,
                Params = params_ ?? new xParamDictionary()
            };
            PostToParent(new xmRoutedWireMessage(ModuleUid, ConfigDb.Instance.QuaritoDataServerUid, xwm));
        }
    }
}
