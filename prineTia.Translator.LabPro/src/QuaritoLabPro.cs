/*
 * Translates a LabPro instrument's ASTM-style serial exchange into framework messages. A polling
 * timer sends STX and waits for an ENQ. HandleNewData then ACKs each frame whose checksum matches
 * and collects the frame data in Buffer until EOT. It hands that data to
 * OnCompleteMessageReceived, which reparses it as xMicroStorage and routes it to the data server
 * as a results blob. Framework messages arrive through ReceiveMessage and are dispatched by
 * runtime type to the HandleMessage overloads for connection, errors, device info and routed
 * orders. Routed orders are parsed as ASTM and kept in a disk-backed list, and the line state is
 * shared by the data path and the timer handlers.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using prineTia.Framework;
using System.IO;

namespace prineTia.Translator.LabPro
{
    /// <summary>
    /// Implements its own callback interface: InitializeTranslator passes this as both translator
    /// and callback, so writes and completed receives come back into this class.
    /// </summary>
    public class QuaritoLabPro : xTranslatorBase, ILabProCallBack
    {
        private ILabProCallBack m_cb;
        private xTranslatorBase m_trans;
        public EnvoyTimerBox m_TimerBox;
        /// <summary>
        /// Bytes of the frame currently being received; it is cleared after each frame is ACKed or
        /// NAKed.
        /// </summary>
        private PacketBuffer m_pb;
        private SyncList<PacketBuffer> m_FramesFromDevice;
        private SyncList<PacketBuffer> m_FramesToDevice;
        /// <summary>
        /// Read and written by HandleNewData and by the timer handlers; volatile so each read sees
        /// the latest write.
        /// </summary>
        private volatile eLabProLineStatus m_LabProLineState;
        private volatile eLabProHostStatus m_LabProHostStatus;
        /// <summary>
        /// Reason-code table filled in the constructor with keys "1" to "9".
        /// </summary>
        private xParamDictionary reasons;
        public xMicroStorage m_Storage;
        /// <summary>
        /// Data from all frames of the current transfer, without STX, ETX and checksum digits; it
        /// is recreated on each ENQ.
        /// </summary>
        public PacketBuffer Buffer;
        /// <summary>
        /// Routed orders held for the device, persisted in a per-module file and reloaded in
        /// InitializeTranslator.
        /// </summary>
        private DiskBackedSyncList<xAstmQueueEntry> m_RoutedMsgBuffer;
        private SyncList<LabProQueEntry> m_ToDeviceMsgQue;
        /// <summary>
        /// Cleared at start-up and on a refused connection; ToDeviceQueProc skips its pass while it
        /// holds a non-empty value.
        /// </summary>
        private VarMutex<Guid> vmGuid;
        /// <summary>
        /// Entry currently being sent; OnCompleteMessageSent reports its status and then clears it.
        /// </summary>
        private VarMutex<xAstmQueueEntry> vmMsg;
        /// <summary>
        /// Guid.Empty until xmResourceOpen arrives, and again after xmResourceClosed.
        /// </summary>
        private Guid m_ResourceUid;


        #region Network
        /// <summary>
        /// Sets Listening before posting the open request; the reply comes later as xmResourceOpen,
        /// which moves the link to Open.
        /// </summary>
        private void ConnectToResource() // e.g. not connected
        {
            LinkState = eLinkState.Listening;
            m_Connector.Post(new xmOpenResource(this.ModuleUid));
        }
        private void HandleMessage(xmResourceOpen xm_)
        {
            m_log.Debug4("Connected");
            m_ResourceUid = xm_.ResourceUid;
            LinkState = eLinkState.Open;
        }
        private void HandleMessage(xmResourceClosed xm_)
        {
            m_log.Debug4("Disconnected");
            m_ResourceUid = Guid.Empty;
            LinkState = eLinkState.NoUnit;
        }
        private void HandleMessage(xmDataAvailable xm_) { HandleNewData(xm_.Data); }

        /// <summary>
        /// Only InitFailure and ConnectRefused change state; other transport errors are dropped,
        /// and errors that are not transport errors go to the parent.
        /// </summary>
        private void HandleMessage(xmError xm_)
        {
            if (xm_ is xmTransportError)
            {
                xmTransportError xme = xm_ as xmTransportError;
                switch (xme.TransportError)
                {
                    case eTransportError.InitFailure:
                        {
                            LinkState = eLinkState.NoUnit;
                            // ConnectToResource sets Listening at once, so NoUnit lasts only until
                            // the retry is posted.
                            ConnectToResource();
                        }
                        break;
                    case eTransportError.ConnectRefused:
                        {
                            LinkState = eLinkState.NoUnit;
                            vmGuid.Value = Guid.Empty;
                        }
                        break;
                }
            }
            else
                PostToParent(xm_);
        }

        #endregion

        #region State
        /// <summary>
        /// Every set is logged at Debug2, so each line-state change appears in the log.
        /// </summary>
        public eLabProLineStatus LabProLineState
        {
            set
            {
                m_LabProLineState = value;
                m_log.Debug2("LabProLineState transition: " + m_LabProLineState.ToString());
            }
            get
            {
                return m_LabProLineState;
            }
        }

        public eLabProHostStatus LabProHostStatus
        {
            set
            {
                m_LabProHostStatus = value;
                m_log.Debug2(string.Format("LabProHostStatus transition: {0}", m_LabProHostStatus));
            }
            get { return m_LabProHostStatus; }
        }
        #endregion

        #region Helpers
        /// <summary>
        /// Wires the callback and translator, subscribes all four timer events and starts the line
        /// in Idle. DestroyTranslator removes the same subscriptions.
        /// </summary>
        private void Initialize(xTranslatorBase translator_, ILabProCallBack cb_, xParamDictionary params_)
        {
            m_cb = cb_;
            m_trans = translator_;
            m_TimerBox.ReportRequestTimeOut += Handle_ReportRequestTimeout;
            m_TimerBox.Wait4AckTimeOut += Handle_Wait4AckTimeOut;
            m_TimerBox.Wait4ResponseTimeOut += Handle_Wait4ResponseTimeOut;
            m_TimerBox.Wait4ReportTimeOut += Handle_Wait4ReportTimeOut;
            LabProLineState = eLabProLineStatus.Idle;
        }
        #endregion

        #region AstmEage
        /// <summary>
        /// This function/procedure handles all the wire interactions with the LabPro system. Every time we get a new data from the resource connector, we will trigger this because the 
        /// new data may mean new state. The state will determine what the buffer is then parsed for.
        /// </summary>
        /// <param name="pb_"></param>
        public void HandleNewData(PacketBuffer pb_)
        {
            // Each call gets one chunk from the connector, and the chunk is searched only for the
            // control bytes that matter in the current state.
            switch (LabProLineState)
            {
                case eLabProLineStatus.Idle:
                case eLabProLineStatus.AckIn:
                    // In Idle, only an ENQ starts a transfer; any other bytes received are
                    // dropped. An ENQ while the report request waits for its ACK ends that wait.
                    int pos = pb_.GetPatternPosition((byte)eAstmControlChar.ENQ);
                    if (pos == -1)
                        return;
                    // If this timer were left running, Handle_Wait4AckTimeOut would later force
                    // the line back to Idle in the middle of a transfer.
                    m_TimerBox.StopTimer(eEnvoyTimer.Wait4Ack);
                    // New buffers for each transfer keep data from an earlier transfer out of this
                    // one.
                    Buffer = new PacketBuffer();
                    m_pb = new PacketBuffer();
                    m_Storage = new xMicroStorage();

                    // The state changes before the ACK is sent, so the next chunk is parsed as
                    // frame data.
                    LabProLineState = eLabProLineStatus.Receive;
                    SendData(eAstmControlChar.ACK);
                    break;
                case eLabProLineStatus.Receive:
                    // The whole chunk is appended, and the frame is checked as soon as a chunk
                    // containing ETX arrives.
                    m_pb.Write(pb_,0,pb_.Length);
                    if (pb_.GetPatternPosition((byte)eAstmControlChar.ETX) > -1)
                    {
                        m_log.Debug4(m_pb.GetRangeCopyAsString(0, m_pb.Length));
                        // The checksum is the byte sum from after STX through ETX, sent after ETX
                        // as two hex digits; a frame it does not match is refused, to be sent
                        // again.
                        byte csum = xAstmUtil.ChecksumMod256(m_pb.RawUnsafeBuffer, 1, m_pb.Length - 3);
                        // Example: the frame STX 'A' ETX '4' '4' is 5 bytes long. The sum covers
                        // indices 1..2, 0x41 + 0x03 = 0x44, formatted as "44", which matches the
                        // last two bytes, so the frame is accepted.
                        if (m_pb.Length >= 4 && m_pb.GetRangeCopyAsString(m_pb.Length - 2, 2) != csum.ToString("X2"))
                        {
                            SendData(eAstmControlChar.NAK);
                            // Dropping the rejected frame lets the resent copy start from an empty
                            // buffer.
                            m_pb.Clear();
                            break;
                        }
                        // Copies indices 1 through Length-4. For the 5-byte example only 'A' is
                        // kept, skipping STX, ETX and both checksum digits.
                        if (m_pb.Length >= 4)
                            Buffer.Write(m_pb.RawUnsafeBuffer, 1, m_pb.Length - 4);
                        else
                            m_log.Error(string.Format("Frame too short ({0} bytes), discarded", m_pb.Length));
                        // A frame shorter than 4 bytes is logged and discarded but still ACKed.
                        SendData(eAstmControlChar.ACK);
                        m_pb.Clear();
                    }
                    else if (pb_.GetPatternPosition((byte)eAstmControlChar.EOT) > -1)
                    {
                        // EOT is acted on only when the same chunk has no ETX. The collected data
                        // goes to the callback, which here is this class's
                        // OnCompleteMessageReceived, and the line returns to Idle.
                        m_cb.OnCompleteMessageReceived(new PacketBuffer(Buffer));
                        LabProLineState = eLabProLineStatus.Idle;
                    }
                    break;
                // In None or EOT, incoming data is ignored.
                default:
                    break;
            }
        }

        /// <summary>
        /// Letters that open each record kind, such as 'H' for the header and 'L' for the end.
        /// </summary>
        private class eCmd
        {
            public const char eHeader = 'H';
            public const char ePatient = 'P';
            public const char eComment = 'C';      // comment can apply to anything
            public const char eFreeText = 'F';
            public const char eTrace = 'Q';
            public const char eSpecimen = 'B';
            public const char eIsolate = 'R';
            public const char eMic = 'M';
            public const char eEnd = 'L';
        }

        /// <summary>
        /// The Wait4Response, Wait4Report and Wait4Ack timeouts all abandon the exchange the same
        /// way: back to Idle, then the report-request timer restarts so polling resumes.
        /// </summary>
        public void Handle_Wait4ResponseTimeOut(object sender, EventArgs e)
        {
            m_log.Error("No Checksum Acknowledgment Received after 5 seconds");
            LabProLineState = eLabProLineStatus.Idle;
            m_TimerBox.StartTimer(eEnvoyTimer.ReportRequest);
        }
        public void Handle_Wait4ReportTimeOut(object sender, EventArgs e)
        {
            m_log.Error("No Report Sent after 10 seconds:");
            LabProLineState = eLabProLineStatus.Idle;
            m_TimerBox.StartTimer(eEnvoyTimer.ReportRequest);
        }
        public void Handle_Wait4AckTimeOut(object sender, EventArgs e)
        {
            m_log.Debug("Ack Receive Timeout");
            LabProLineState = eLabProLineStatus.Idle;
            m_TimerBox.StartTimer(eEnvoyTimer.ReportRequest);
        }
        /// <summary>
        /// Starts each poll. It marks the line as AckIn, sends STX and arms Wait4Ack. If no ENQ
        /// arrives, Handle_Wait4AckTimeOut returns the line to Idle and re-arms this timer.
        /// </summary>
        public void Handle_ReportRequestTimeout(object sender, EventArgs e)
        {
            LabProLineState = eLabProLineStatus.AckIn;
            SendData(eAstmControlChar.STX);
            m_TimerBox.StartTimer(eEnvoyTimer.Wait4Ack);
        }

        /// <summary>
        /// Byte sum mod 256 over count_ bytes starting at start_; for example, 0x80 and 0x90 give
        /// 0x110, which masks to 0x10. An empty buffer always throws, even with count_ 0, because
        /// start_ must be below Length.
        /// </summary>
        public byte CalculateChecksum8(PacketBuffer pb_, int start_, int count_)
        {
            if (start_ < 0 || start_ > pb_.Length - 1)
                throw new ArgumentOutOfRangeException("start_ out of range of array LabPros");
            if (count_ < 0 || start_ + count_ > pb_.Length)
                throw new ArgumentOutOfRangeException("count_ out of range of array LabPros");

            int checkSum = 0;

            for (int i = start_; i < start_ + count_; i++)
            {
                checkSum += pb_.RawUnsafeBuffer[i];
                checkSum &= 0xff;
            }
            return (byte)(checkSum & 0xff);
        }

        /// <summary>
        /// Blocks the calling thread for ack_delay seconds before every control byte (default 1;
        /// zero or negative skips the pause). It then writes the byte through the translator to the
        /// resource id from the callback.
        /// </summary>
        private void SendData(eAstmControlChar chr_)
        {
            m_log.Debug4(string.Format("Sending To LabPro: {0}", chr_));
            int delay = m_params.ParamInt("ack_delay", "1");
            if (delay > 0)
                Thread.Sleep(delay * 1000);	// pause for specified seconds
            m_trans.WriteDataToConnector(m_cb.ProvideResourceUid(), chr_);
        }

        /// <summary>
        /// Polls once a second until exitEvent_ is set; a pass is skipped while the link is not
        /// Open, the queue is empty or vmGuid is set.
        /// </summary>
        private void ToDeviceQueProc(ManualResetEvent exitEvent_)
        {
            while (true)
            {
                if (exitEvent_.WaitOne(1000))
                    break;
                if (LinkState != eLinkState.Open)
                    continue;

                if (m_ToDeviceMsgQue.isEmpty == true) 
                    continue;

                if(vmGuid.Value != Guid.Empty) 
                    continue;
            }
        }
        #endregion

        #region Overrides
        /// <summary>
        /// The dynamic cast makes overload resolution happen at run time, so the HandleMessage
        /// matching the message's actual type is chosen.
        /// </summary>
        public override void ReceiveMessage(xmIMessage xm_)
        {
            HandleMessage((dynamic)xm_);
        }

        private void HandleMessage(xmRun xm_)
        {
            ConnectToResource();
        }

        /// <summary>
        /// Replies with this module's uid, name and description, reporting the device as
        /// immunoassay.
        /// </summary>
        private void HandleMessage(xmDeviceInfoReq xm_)
        {
            xmDeviceInfoAvailable reply = new xmDeviceInfoAvailable(ModuleUid);
            reply.DevInfo = new DeviceInfo()
            {
                DeviceUid = ModuleUid,
                DeviceType = kvDeviceType.Immunoassay,
                DeviceName = ModuleName,
                DeviceDesc = m_module.description
            };
            PostToParent(reply);
        }

        /// <summary>
        /// Only xwmOrder payloads are kept and other routed messages are ignored. The blob is
        /// parsed as ASTM, and an order that fails to parse is logged and dropped.
        /// </summary>
        private void HandleMessage(xmRoutedWireMessage xm_)
        {
            if (xm_.xwmMessage is xwmOrder)
            {
                xwmOrder worder = xm_.xwmMessage as xwmOrder;
                PacketBuffer pb = new PacketBuffer(worder.BinaryBlob, false);
                xAstmStorage storage = new xAstmStorage();
                if (storage.Deserialize(pb, true) == false)
                {
                    m_log.Error($"Unable to deserilize ASTM from {worder.GetType()}, {worder.MessageUid.ToString()}");
                    return;
                }
                // Each entry gets a new uid rather than the order's MessageUid; ContainerXwmType
                // records the order's assembly-qualified type name.
                xAstmQueueEntry entry = new xAstmQueueEntry()
                {
                    MessageUid = Guid.NewGuid(),
                    Timestamp = DateTime.Now,
                    ContainerXwmType = worder.GetType().AssemblyQualifiedName,
                    Storage = storage
                };
                m_RoutedMsgBuffer.Add(entry);
            }
        }
        #endregion

        #region ILabProCallBack implementation

        /// <summary>
        /// Reports the outcome for the entry in vmMsg: TERM_PROC_ERROR when fHasError, otherwise
        /// TERM_PROC_WARNING. It then removes the entry from the routed buffer. vmMsg is cleared in
        /// every case, even when nothing was being sent.
        /// </summary>
        void ILabProCallBack.OnCompleteMessageSent(bool fHasError, string err)
        {
            if (vmMsg.Value != null && (vmMsg.Value.MessageUid != Guid.Empty))
            { // means we were sending    
                if (fHasError)
                    SendStatusMessage(vmMsg.Value.MessageUid, kvStatusCode.TERM_PROC_ERROR, err);
                else
                    SendStatusMessage(vmMsg.Value.MessageUid, kvStatusCode.TERM_PROC_WARNING, err);

                m_RoutedMsgBuffer.Remove(vmMsg.Value); // delete it from the routed message buffer
            }

            vmMsg.Value = null;
        }
        /// <summary>
        /// Returns Guid.Empty while no resource is open.
        /// </summary>
        Guid ILabProCallBack.ProvideResourceUid()
        {
            return m_ResourceUid;
        } // MUST be implemented if requestor intends to use the WriteDataToConnector callback
        /// <summary>
        /// Reparses the collected frame data as xMicroStorage; if parsing fails, each parse error
        /// is logged and nothing is forwarded.
        /// </summary>
        void ILabProCallBack.OnCompleteMessageReceived(PacketBuffer pb_)
        {
            m_log.Debug2(pb_.GetRangeCopyAsString(0, pb_.Length));

            m_Storage = new xMicroStorage();
            // What we need here is the post protocol message.
            if (!m_Storage.Deserialize(pb_, true))
            {
                foreach (var err in m_Storage.ErrorList)
                {
                    m_log.Error(err);
                }
                return;
            }
            // The parsed storage is serialized into a new buffer, and that buffer's bytes become
            // the results blob.
            PacketBuffer pb = new PacketBuffer();
            pb = m_Storage.Serialize(pb);

            // Results are sent from the engine with no specific recipient, tagged with this module
            // as source device and the LabPro blob type, and routed to the data server.
            xwmResults xm = new xwmResults();
            xm.SendingEntityUidType = kvKey.CID_Engine;
            xm.SendingEntityUid = ConfigDb.Instance.EngineUid;
            xm.RecipientEntityUidType = kvKey.CID_None;
            xm.RecipientEntityUid = Guid.Empty;
            xm.SourceDeviceUid = this.ModuleUid;
            xm.BlobType = kvKey.BlobTypeLabPro;
            xm.BinaryBlob = pb.GetRangeCopy(0, pb.Length);

            PostToParent(new xmRoutedWireMessage(ModuleUid, ConfigDb.Instance.QuaritoDataServerUid, xm));
        }
        #endregion

        #region Constructors

        /// <summary>
        /// Builds the queues, locks and timer box; timer handlers are attached later, in
        /// InitializeTranslator, not here.
        /// </summary>
        public QuaritoLabPro(xModule module_, xParamDictionary params_, IPluginActivator activator_) : base(module_, params_, activator_)
        {
            m_TimerBox = new EnvoyTimerBox();
            m_FramesFromDevice = new SyncList<PacketBuffer>();
            m_FramesToDevice = new SyncList<PacketBuffer>();

            // Maps the codes "1" to "9" to reason text; the table is kept in reasons.
            xParamDictionary reason = new xParamDictionary();
            reason.Add("1", "Request in process");
            reason.Add("2", "Result no longer available");
            reason.Add("3", "Sample carrier in use");
            reason.Add("4", "No memory to store request");
            reason.Add("5", "Error in test request");
            reason.Add("6", "Reserved");
            reason.Add("7", "Sample carrier full");
            reason.Add("8", "No known carriers");
            reason.Add("9", "Incorrect Fluid Type");

            reasons = reason;
            Buffer = new PacketBuffer();
            m_ToDeviceMsgQue = new SyncList<LabProQueEntry>();
            vmGuid = new VarMutex<Guid>();
            vmMsg = new VarMutex<xAstmQueueEntry>();
            m_ResourceUid = Guid.Empty;
            // The queue file is named after the module under the database directory, so each
            // module instance has its own file.
            m_RoutedMsgBuffer = new DiskBackedSyncList<xAstmQueueEntry>(m_log, Path.Combine(ConfigDb.Instance.DatabaseDir, ModuleName + "-queue.db"));
        }
        #endregion

        #region Iprinetia

        /// <summary>
        /// Initialize wires the timer events and sets Idle first. The disk queue is then reloaded,
        /// entries whose ContainerXwmType names xAstmQueueEntry are counted only for the log, and
        /// vmGuid starts empty.
        /// </summary>
        protected override void InitializeTranslator()
        {
            Initialize(this, this, m_params);
            m_RoutedMsgBuffer.ReadFromDisk();
            var entries = m_RoutedMsgBuffer.Find(itm => itm.ContainerXwmType == typeof(xAstmQueueEntry).AssemblyQualifiedName);
            Log.Debug1("Preparing " + entries.Count + " que entries for Host Results");
            vmGuid.Value = Guid.Empty;
        }
        /// <summary>
        /// The finally block leaves the link at NoUnit even if unsubscribing or destroying the
        /// timer box throws.
        /// </summary>
        protected override void DestroyTranslator()
        {
            try
            {
                LinkState = eLinkState.Offline;
                m_TimerBox.ReportRequestTimeOut -= Handle_ReportRequestTimeout;
                m_TimerBox.Wait4AckTimeOut -= Handle_Wait4AckTimeOut;
                m_TimerBox.Wait4ResponseTimeOut -= Handle_Wait4ResponseTimeOut;
                m_TimerBox.Wait4ReportTimeOut -= Handle_Wait4ReportTimeOut;
                m_TimerBox.Destroy();
            }
            finally
            {
                LinkState = eLinkState.NoUnit;
            }
        }
        #endregion
    }

}
