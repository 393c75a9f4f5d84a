using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace prineTia.Framework
{
    /// <summary>
    /// A translator for an analyser that talks ASTM E1394 over the E1381 link (xAstm1381Impl) on
    /// the module's connector.
    /// From the device: a message with queries is handed, query by query, to ProcessQuery, which
    /// answers by adding entries to m_DeviceMsgQue (orders found in m_RoutedMsgBuffer, or a reply
    /// of its own); any other message gets the sample type map (m_mapSampleType: a device code
    /// found as a key in an order's specimen type becomes its value) and goes to ProcessResult;
    /// what that returns (null drops it) goes to the data server as xwmResults.
    /// To the device: orders the data server routes to the module (xwmOrder, ASTM text) are kept
    /// on disk in m_RoutedMsgBuffer; with download_type Auto or Manual they are queued for the
    /// device at once (and again at start), with QueryBased (the default) only when a query asks
    /// for them, with UploadOnly not kept. Entries of m_DeviceMsgQue are sent one at a time
    /// (vmMsg holds the one in flight), each made ready by ProcessDeviceQueDerived first unless it
    /// has no patient (a reply to a query that matched nothing is sent as it is); a buffered order
    /// is made ready on a copy, so that it stays as the data server sent it. When the device has
    /// taken a routed order (or what a part queued under its uid) it is reported Download Complete
    /// and leaves m_RoutedMsgBuffer; when the device refuses it (NAKs) it is reported and stays
    /// buffered for a later query.
    /// Params: download_type (QueryBased).
    /// </summary>
    public abstract class xAstmTranslatorBase : xTranslatorBase, IAstm1381Callback
    {
        private const int ReconnectSeconds = 5;

        private readonly xAstm1381Impl m_AstmImpl = new xAstm1381Impl();
        protected DiskBackedSyncList<xAstmQueueEntry> m_RoutedMsgBuffer;
        protected SyncList<xAstmQueueEntry> m_DeviceMsgQue = new SyncList<xAstmQueueEntry>();
        protected VarMutex<xAstmQueueEntry> vmMsg = new VarMutex<xAstmQueueEntry>();
        protected xParamDictionary m_mapSampleType = new xParamDictionary();
        /// <summary>Frame size and framing of messages to the device; set in InitializeAstmTranslator.</summary>
        protected eAstm1381FrameFlags m_Astm1381FrameFlag = eAstm1381FrameFlags.NONE;
        protected eAstm1381FrameSize m_Astm1381FrameSize = eAstm1381FrameSize.STANDARD;
        /// <summary>The resource (connection) the device is on.</summary>
        private Guid m_ResourceUid = Guid.Empty;

        private DateTime m_LastConnect = DateTime.MinValue;
        private ThreadProcImpl m_TickThread;

        /// <summary>Posted to itself once a second, so the device queue moves on the translator's thread.</summary>
        private class xmDeviceQueTick : xmMessageBase
        {
            public xmDeviceQueTick(Guid sourceId) : base(sourceId) { }
        }

        /// <summary>The link's outcome for the message in flight, handed to the translator's thread.</summary>
        private class xmAstmSendDone : xmMessageBase
        {
            public xmAstmSendDone(Guid sourceId, bool sent_) : base(sourceId) { Sent = sent_; }
            public readonly bool Sent;
        }

        protected xAstmTranslatorBase(xModule module_, xParamDictionary params_, IPluginActivator activator_)
            : base(module_, params_, activator_)
        {
        }

        #region Hooks
        protected virtual void InitializeAstmTranslator() { }

        /// <summary>Makes a queued entry ready for the device (its Storage is what is sent).</summary>
        protected abstract void ProcessDeviceQueDerived(xAstmQueueEntry msg_);

        /// <summary>A query from the device: answer it by adding to m_DeviceMsgQue.</summary>
        protected abstract void ProcessQuery(xAstmQuery query_);

        /// <summary>A message from the device: what goes to the data server, or null for nothing.</summary>
        protected abstract xAstmStorage ProcessResult(xAstmStorage storage_);

        #endregion Hooks

        #region Helpers
        /// <summary>A message as its ASTM text.</summary>
        protected string AstmToString(xAstmStorage storage_)
        {
            return storage_.Serialize(new PacketBuffer()).ToString();
        }

        /// <summary>The order's first ordering physician as "Last,First", cut to maxLength_.</summary>
        protected string PhysicianToString(xAstmOrder order_, int maxLength_)
        {
            var phy = order_.f17_OrderingPhysician.FirstOrDefault();
            if (phy == null)
                return string.Empty;
            string name = phy.c02_LastName + (phy.c03_FirstName.Length > 0 ? "," + phy.c03_FirstName : string.Empty);
            return name.Trunicate(maxLength_);
        }
        #endregion Helpers

        #region Plugin
        protected sealed override void InitializeTranslator()
        {
            m_RoutedMsgBuffer = new DiskBackedSyncList<xAstmQueueEntry>(m_log, Path.Combine(ConfigDb.Instance.DatabaseDir, ModuleName + "-queue.db"));
            m_RoutedMsgBuffer.ReadFromDisk();
            InitializeAstmTranslator();
            m_AstmImpl.FrameSize = m_Astm1381FrameSize;
            m_AstmImpl.FrameFlags = m_Astm1381FrameFlag;
            m_AstmImpl.Initialize(this);
            if (DownloadType == "Auto" || DownloadType == "Manual")
                foreach (var entry in m_RoutedMsgBuffer.Find(e => e.ContainerXwmType == typeof(xwmOrder).AssemblyQualifiedName))
                    m_DeviceMsgQue.Add(entry);
            vmMsg.Value = null;
            m_TickThread = ThreadProcImpl.CreateThread("AstmTick-" + ModuleName, exit_ =>
            {
                while (!exit_.WaitOne(1000))
                    Post(new xmDeviceQueTick(ModuleUid));
            });
        }

        protected sealed override void DestroyTranslator()
        {
            m_TickThread?.Stop();
            m_TickThread?.WaitForExit(5000);
            m_AstmImpl.Destroy();
            LinkState = eLinkState.Down;
        }

        private string DownloadType => m_params.ParamString("download_type", "QueryBased");

        public override void ReceiveMessage(xmIMessage xm_)
        {
            HandleMessage((dynamic)xm_);
        }

        private void HandleMessage(xmRun xm_) => ConnectToResource();

        private void HandleMessage(xmDeviceInfoReq xm_)
        {
            PostToParent(new xmDeviceInfoAvailable(ModuleUid)
            {
                DevInfo = new DeviceInfo { DeviceUid = ModuleUid, DeviceType = kvDeviceType.Instrument, DeviceName = ModuleName, DeviceDesc = m_module.description }
            });
        }

        private void ConnectToResource()
        {
            m_LastConnect = DateTime.Now;
            LinkState = eLinkState.Connecting;
            m_Connector.Post(new xmOpenResource(ModuleUid));
        }

        private void HandleMessage(xmResourceOpen xm_)
        {
            m_ResourceUid = xm_.ResourceUid;
            LinkState = eLinkState.Up;
            m_AstmImpl.AstmLinkState = eAstmLinkState.IDLE;
        }

        private void HandleMessage(xmResourceClosed xm_)
        {
            if (xm_.ResourceUid != m_ResourceUid)
                return;
            LinkDown();
        }

        private void HandleMessage(xmError xm_)
        {
            if (xm_ is xmTransportError te && (te.ResourceUid == Guid.Empty || te.ResourceUid == m_ResourceUid))
            {
                m_log.Warning("Link: {0} {1}", te.TransportError, te.Message);
                LinkDown();
            }
            else
                PostToParent(xm_);
        }

        /// <summary>The link is gone: a message in flight is abandoned (and sent again on the next link).</summary>
        private void LinkDown()
        {
            m_ResourceUid = Guid.Empty;
            LinkState = eLinkState.Down;
            m_AstmImpl.AstmLinkState = eAstmLinkState.DISCONNECTED;
        }

        private void HandleMessage(xmDeviceQueTick xm_)
        {
            if (m_ResourceUid == Guid.Empty)
            {
                if (LinkState == eLinkState.Down && (DateTime.Now - m_LastConnect).TotalSeconds >= ReconnectSeconds)
                    ConnectToResource();
                return;
            }
            ProcessDeviceQue();
        }

        private void HandleMessage(xmDataAvailable xm_)
        {
            m_AstmImpl.HandleNewData(xm_.Data);
        }
        #endregion Plugin

        #region To the device
        /// <summary>An order routed to the module: kept on disk, and queued for the device when downloads are not by query.</summary>
        private void HandleMessage(xmRoutedWireMessage xm_)
        {
            if (!(xm_.xwmMessage is xwmOrder order))
                return;
            var storage = new xAstmStorage();
            if (!storage.Deserialize(new PacketBuffer(order.BinaryBlob ?? new byte[0], false), true))
            {
                m_log.Error("Unable to deserialize ASTM from {0}, {1}", order.GetType(), order.MessageUid);
                SendStatusMessage(order.MessageUid, kvStatusCode.Error, "Not an ASTM message", kvErrorCode.InvalidMessage);
                return;
            }
            var entry = new xAstmQueueEntry
            {
                MessageUid = order.MessageUid,
                Timestamp = DateTime.Now,
                ContainerXwmType = order.GetType().AssemblyQualifiedName,
                Storage = storage
            };
            switch (DownloadType)
            {
                case "Auto":
                case "Manual":
                    m_RoutedMsgBuffer.Add(entry);
                    m_DeviceMsgQue.Add(entry);
                    ProcessDeviceQue();
                    break;
                case "UploadOnly":
                    m_log.Debug("Order received for an Upload Only Instrument");
                    break;
                default:
                    m_RoutedMsgBuffer.Add(entry);
                    break;
            }
        }

        /// <summary>Hands the next queued entry to the link when the link is up and nothing is in flight.</summary>
        private void ProcessDeviceQue()
        {
            if (m_ResourceUid == Guid.Empty || vmMsg.Value != null)
                return;
            var entry = m_DeviceMsgQue.Peek();
            if (entry == null)
                return;
            vmMsg.Value = entry;
            var msg = m_RoutedMsgBuffer.Find(e => e == entry).Count > 0 ? entry.Clone() : entry;
            if (msg.Storage.Header.Patients.Count > 0)
            {
                try
                {
                    ProcessDeviceQueDerived(msg);
                }
                catch (Exception e_)
                {
                    m_log.Error("Message {0} not sent: {1}", entry.MessageUid, e_.Message);
                    m_DeviceMsgQue.Remove(entry);
                    vmMsg.Value = null;
                    if (entry.MessageUid != Guid.Empty && m_RoutedMsgBuffer.Remove(xAstmUtil.findQueueEntry(entry.MessageUid, m_RoutedMsgBuffer)))
                        SendStatusMessage(entry.MessageUid, kvStatusCode.Error, "Order not translated: " + e_.Message, kvErrorCode.DataError);
                    return;
                }
            }
            m_log.Debug1("Queuing ASTM message:\n{0}", AstmToString(msg.Storage));
            m_AstmImpl.QueMessageToDevice(msg.Storage);
        }

        private void HandleMessage(xmAstmSendDone xm_)
        {
            var entry = vmMsg.Value;
            if (entry == null)
                return;
            vmMsg.Value = null;
            if (!xm_.Sent && m_ResourceUid == Guid.Empty)
                return; // the link went down: the entry stays queued and goes out on the next link
            m_DeviceMsgQue.Remove(entry);
            var buffered = xAstmUtil.findQueueEntry(entry.MessageUid, m_RoutedMsgBuffer);
            if (entry.MessageUid != Guid.Empty && buffered != null)
            {
                if (xm_.Sent)
                {
                    m_RoutedMsgBuffer.Remove(buffered);
                    SendStatusMessage(entry.MessageUid, kvStatusCode.COMPLETE, "Download Complete");
                }
                else
                    SendStatusMessage(entry.MessageUid, kvStatusCode.NotAcknowledged, "Instrument Nak'ed message", kvErrorCode.InvalidMessage);
            }
            ProcessDeviceQue();
        }
        #endregion To the device

        #region From the device
        private void OnMessage(xAstmStorage storage_)
        {
            string asRead = AstmToString(storage_);
            m_log.Debug1("ASTM message received:\n{0}", asRead);
            if (storage_.Header.Queries.Count > 0)
            {
                foreach (var query in storage_.Header.Queries)
                    ProcessQuery(query);
                ProcessDeviceQue();
                return;
            }
            foreach (var order in storage_.Header.Patients.SelectMany(p => p.Orders))
                if (m_mapSampleType.TryGetValue(order.f16_SpecimenDescriptor.c01_SpecimenType, out var mapped))
                    order.f16_SpecimenDescriptor.c01_SpecimenType = mapped;
            var result = ProcessResult(storage_);
            if (result == null)
            {
                m_log.Debug1("Message not sent on (the translator dropped it)");
                return;
            }
            string text = AstmToString(result);
            var xwm = new xwmResults
            {
                SendingEntityUidType = kvKey.Module,
                SendingEntityUid = ModuleUid,
                RecipientEntityUid = ConfigDb.Instance.QuaritoDataServerUid,
                SourceDeviceUid = ModuleUid,
                BlobType = kvKey.xAstm,
                // a message the part left as it was goes on as the device sent it
                BinaryBlob = PacketEncoding.GetBytes(text == asRead ? storage_.ReadText ?? text : text)
            };
            PostToParent(new xmRoutedWireMessage(ModuleUid, ConfigDb.Instance.QuaritoDataServerUid, xwm));
        }
        #endregion From the device

        #region IAstm1381Callback
        void IAstm1381Callback.SendToDevice(eAstmControlChar val_) => WriteDataToConnector(m_ResourceUid, val_);
        void IAstm1381Callback.SendToDevice(Guid frameUid_, PacketBuffer pb_) => WriteDataToConnector(m_ResourceUid, frameUid_, pb_);
        void IAstm1381Callback.OnAstmMessageReceived(xAstmStorage storage_) => OnMessage(storage_);
        void IAstm1381Callback.OnAstmMessageSent(xAstmStorage storage_) => Post(new xmAstmSendDone(ModuleUid, true));
        void IAstm1381Callback.OnAstmMessageFail(xAstmStorage storage_) => Post(new xmAstmSendDone(ModuleUid, false));
        ILogger IAstm1381Callback.ProvideLogger() => m_log;
        string IAstm1381Callback.ProvideModuleName() => ModuleName;
        #endregion IAstm1381Callback
    }
}
