/*
 * Translator that opens a transport resource, takes raw bytes from an instrument line and turns
 * them into one message per transfer. Incoming chunks drive a small state machine: an ENQ starts a
 * transfer, each frame ending in ETX is checked against its checksum and answered with ACK or NAK,
 * and EOT hands the gathered data to the callback. Timer expiries from EnvoyTimerBox move the line
 * between Idle and AckIn and restart polling. Routed orders from the host are decoded and kept in
 * a disk-backed list, and a sent-message callback reports their status and removes them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using prineTia.Framework;

namespace prineTia.Translator.LabProt {
    public enum eLabProtLineStatus {
        None,
        Idle,
        AckIn,
        Receive,
        EOT,
    }

    public enum eLabProtHostStatus {
        None,
        OffLine,
        OnLine
    }
    
    /// <summary>
    /// Acts as its own callback: Initialize is given this object both as translator and as
    /// ILabProtCallBack, so writes go out through its own connector and resource id.
    /// </summary>
    public class QuaritoLabProt : xTranslatorBase, ILabProtCallBack {
        private ILabProtCallBack    m_cb;
        private xTranslatorBase     m_trans;

        public EnvoyTimerBox        m_TimerBox;

        /// <summary>
        /// Single-character record type identifiers kept as constants.
        /// </summary>
        private class eCmd {
            public const char   eHeader     = 'H';
            public const char   ePatient    = 'P';
            public const char   eComment    = 'C';
            public const char   eFreeText   = 'F';
            public const char   eTrace      = 'Q';
            public const char   eSpecimen   = 'B';
            public const char   eIsolate    = 'R';
            public const char   eMic        = 'M';
            public const char   eEnd        = 'L';
    } 

    private PacketBuffer m_pb;
        SyncList<PacketBuffer>  m_FramesFromDevice  = new SyncList<PacketBuffer>();
        SyncList<PacketBuffer>  m_FramesToDevice    = new SyncList<PacketBuffer>();
        
        /// <summary>
        /// Volatile because timer handlers and resource messages can read and change the state from
        /// different threads.
        /// </summary>
        private volatile eLabProtLineStatus m_LabProtLineState;
        private volatile eLabProtHostStatus m_LabProtHostStatus;
        /// <summary>
        /// Maps numeric reason codes, as strings, to display text; filled once in the constructor.
        /// </summary>
        private xParamDictionary reasons;

        public  xMicroStorage   m_Storage;
        public  PacketBuffer    Buffer;

        public eLabProtLineStatus LabProtLineState {
            get { return m_LabProtLineState; }
            set {
                m_LabProtLineState = value;
                m_log.Debug2("LabProtLineState transition: " + m_LabProtLineState.ToString());
            }
        }

        public eLabProtHostStatus LabProtHostStatus {
            get { return m_LabProtHostStatus; }
            set {
                m_LabProtHostStatus = value;
                m_log.Debug2($"LabProtHostStatus transition: {m_LabProtHostStatus}");
            }
        }

        /// <summary>
        /// Persisted to a file named after the module, so routed orders outlive a restart and are
        /// reloaded in InitializeTranslator.
        /// </summary>
        private DiskBackedSyncList<xAstmQueueEntry> m_RoutedMsgBuffer;
        private SyncList<LabProtQueEntry>  m_ToDeviceMsgQue;
        /// <summary>
        /// Holds the id of an outstanding outbound message; Guid.Empty means nothing is pending,
        /// which ToDeviceQueProc checks before doing more.
        /// </summary>
        private VarMutex<Guid>             vmGuid;
        private VarMutex<xAstmQueueEntry>  vmMsg;

        #region Connection Management
        private Guid m_ResourceUid;

        /// <summary>
        /// Sets OpenWait before posting, so LinkState is not Open until the xmResourceOpen reply
        /// arrives and stores the resource id.
        /// </summary>
        private void ConnectToResource() {
            LinkState    = eLinkState.OpenWait;
            m_Connector.Post(new xmOpenResource(ModuleUid));
        }

        private void HandleMessage(xmResourceOpen xm_) {
            m_log.Debug4("Connected");
            m_ResourceUid = xm_.ResourceUid;
            LinkState    = eLinkState.Open;
        }

        private void HandleMessage(xmResourceClosed xm_) {
            m_log.Debug4("Disconnected");
            m_ResourceUid = Guid.Empty;
            LinkState = eLinkState.Closed;
        }

        private void HandleMessage(xmDataAvailable xm_) {
            HandleNewData(xm_.Data);
        }

        /// <summary>
        /// Transport errors are dealt with here and never reach the parent; any transport error
        /// other than the two cases below is silently dropped.
        /// </summary>
        private void HandleMessage(xmError xm_) {
            if (xm_ is xmTransportError) {
                var tpe = xm_ as xmTransportError;

                switch (tpe.TransportError) {
                case eTransportError.Cant_Set_Connection_Options:
                    LinkState = eLinkState.Closed;
                    vmGuid.Value = Guid.Empty;
                    break;

                // An exception on the transport closes the link and at once requests the resource
                // again.
                case eTransportError.Exception:
                    LinkState = eLinkState.Closed;
                    ConnectToResource();
                    break;
                }
                return;
            }

            // Send any other error message to our parent...
            PostToParent(xm_);
        }
        #endregion

        /// <summary>
        /// Subscribes the timeout handlers and leaves the line Idle, ready to see an ENQ.
        /// </summary>
        private void Initialize(xTranslatorBase translator_, ILabProtCallBack cb_, xParamDictionary params_) {
            m_cb    = cb_;
            m_trans = translator_;

            m_TimerBox.ReportRequestTimeOut += Handle_ReportRequestTimeout;
            m_TimerBox.Wait4AckTimeOut      += Handle_Wait4AckTimeOut;
            m_TimerBox.Wait4ResponseTimeOut += Handle_Wait4ResponseTimeOut;
            m_TimerBox.Wait4ReportTimeOut   += Handle_Wait4ReportTimeOut;

            LabProtLineState = eLabProtLineStatus.Idle;
        }

        /// <summary>
        /// Feeds one received chunk into the line state machine; a chunk is handled by whichever
        /// state the line is in when it arrives.
        /// </summary>
        public void HandleNewData(PacketBuffer pb_) {
            switch (LabProtLineState) {
            // Bytes before an ENQ are dropped. An ENQ resets the frame, message and storage
            // buffers for a new transfer; one that comes while the report request waits for its
            // ACK ends that wait.
            case eLabProtLineStatus.Idle:
            case eLabProtLineStatus.AckIn:
                // The rest of the chunk that holds the ENQ is not kept, since only the Receive
                // state writes chunk bytes into the frame buffer.
                int p = pb_.GetPatternPosition((byte)eAstmControlChar.ENQ);
                if (-1 == p) {
                    return;
                }
                m_TimerBox.StopTimer(eEnvoyTimer.Wait4Ack);
                Buffer = new PacketBuffer();
                m_pb = new PacketBuffer();
                m_Storage = new xMicroStorage();
                LabProtLineState = eLabProtLineStatus.Receive;
                SendData(eAstmControlChar.ACK);
                break;
            case eLabProtLineStatus.Receive:
                // Bytes gather across chunks until a chunk with ETX arrives, so a frame split over
                // several reads is checked as one.
                m_pb.Write(pb_, 0, pb_.Length);
                if (pb_.GetPatternPosition((byte)eAstmControlChar.ETX) > -1) {
                    m_log.Debug4(m_pb.GetRangeCopyAsString(0, m_pb.Length));
                    // The shortest frame that can be checked is STX, ETX and two checksum digits,
                    // 4 bytes.
                    if (m_pb.Length < 4) {
                        m_log.Error("Frame too short, discarded: " + m_pb.Length.ToString() + " bytes");
                        m_pb.Clear();
                        break;
                    }
                    // The sum runs from after STX through ETX and is sent after ETX as two hex
                    // digits; a frame it does not match is refused, to be sent again.
                    var cs = xAstmUtil.ChecksumMod256(m_pb.RawUnsafeBuffer, 1, m_pb.Length - 3);
                    // The last two bytes of the gathered frame must be the digits; the computed
                    // sum is formatted as uppercase hex, so for example a sum of 0x3A must arrive
                    // as "3A".
                    if (m_pb.GetRangeCopyAsString(m_pb.Length - 2, 2) != cs.ToString("X2")) {
                        SendData(eAstmControlChar.NAK);
                        m_pb.Clear();
                        break;
                    }
                    // Keeps only the data: for a 10-byte frame with STX at 0, ETX at 7 and digits
                    // at 8 and 9, the sum covers bytes 1 to 7 (count 10-3) and this copies bytes 1
                    // to 6 (count 10-4).
                    Buffer.Write(m_pb.RawUnsafeBuffer, 1, m_pb.Length - 4);
                    SendData(eAstmControlChar.ACK);
                    m_pb.Clear();

                } else if (pb_.GetPatternPosition((byte)eAstmControlChar.EOT) > -1)
                {
                   
                    // A chunk holding both ETX and EOT takes the ETX branch only, so completion
                    // waits for a later chunk carrying EOT.
                    m_cb.OnCompleteMessageReceived(new PacketBuffer(Buffer));
                    LabProtLineState = eLabProtLineStatus.Idle;
                }
                break;
            }
        }

        /// <summary>
        /// All three wait timeouts end the same way: the line returns to Idle and the polling timer
        /// starts again.
        /// </summary>
        public void Handle_Wait4ResponseTimeOut(object sender, EventArgs e) {
            m_log.Error("No Checksum Acknowledgment Received after 5 seconds");
            LabProtLineState = eLabProtLineStatus.Idle;
            m_TimerBox.StartTimer(eEnvoyTimer.ReportRequest);
        }

        public void Handle_Wait4ReportTimeOut(object sender, EventArgs e) {
            m_log.Error("No Report Sent after 10 seconds:");
            LabProtLineState = eLabProtLineStatus.Idle;
            m_TimerBox.StartTimer(eEnvoyTimer.ReportRequest);
        }

        public void Handle_Wait4AckTimeOut(object sender, EventArgs e) {
            m_log.Debug("Ack Receive Timeout");
            LabProtLineState = eLabProtLineStatus.Idle;
            m_TimerBox.StartTimer(eEnvoyTimer.ReportRequest);
        }

        /// <summary>
        /// Polling tick: the line moves to AckIn and Wait4Ack starts; an ENQ seen in AckIn stops
        /// that timer, otherwise Handle_Wait4AckTimeOut returns to Idle.
        /// </summary>
        public void Handle_ReportRequestTimeout(object sender, EventArgs e) {
            LabProtLineState = eLabProtLineStatus.AckIn;
            SendData(eAstmControlChar.STX);
            m_TimerBox.StartTimer(eEnvoyTimer.Wait4Ack);
        }

        /// <summary>
        /// Adds bytes and keeps only the low 8 bits, e.g. 0x80 + 0x90 = 0x110 gives 0x10; start_
        /// must index an existing byte, so an empty buffer throws even when count_ is 0.
        /// </summary>
        public byte CalculateChecksum8(PacketBuffer pb_, int start_, int count_) {
            if (start_ < 0 || start_ > pb_.Length - 1) 
                throw new ArgumentOutOfRangeException("start_ out of range of array LabProts");
             if (count_ < 0 || start_ + count_ > pb_.Length) 
                throw new ArgumentOutOfRangeException("count_ out of range of array LabProts");


            int iSum = 0;
            for (int i = start_; i < start_ + count_; i++) {
                iSum += pb_.RawUnsafeBuffer[i];
                iSum &= 0xff;
            }
            return (byte)(iSum & 0xff);
        }

        /// <summary>
        /// Sleeps on the calling thread before each control byte, ack_delay seconds with a default
        /// of 1, e.g. 2 gives a 2000 ms pause; 0 or less sends at once.
        /// </summary>
        private void SendData(eAstmControlChar chr_)
        {
            m_log.Debug4(string.Format("Sending To LabProt: {0}", chr_));
            var delay = m_params.ParamInt("ack_delay", "1");
            if (delay > 0)
                Thread.Sleep(delay * 1000);
            m_trans.WriteDataToConnector(m_cb.ProvideResourceUid(), chr_);
        }

        /// <summary>
        /// Wakes once a second until exitEvent_ is set, and goes no further while the link is not
        /// Open, the queue is empty or a message is still outstanding.
        /// </summary>
        private void ToDeviceQueProc(ManualResetEvent exitEvent_)
        {
            while (false == exitEvent_.WaitOne(1000)) {
                if (LinkState != eLinkState.Open) 
                    continue; // transport link is closed, try again after a nap.

                if (m_ToDeviceMsgQue.isEmpty) 
                    continue;

                if(vmGuid.Value != Guid.Empty)  // I have an outstanding message.
                    continue;
            }
        }

        /// <summary>
        /// Called from the resource threadpool
        /// </summary>
        /// <param name="xm_"></param>
        public override void ReceiveMessage(xmIMessage xm_) {
            // The runtime type of xm_ picks the HandleMessage overload; a message type with no
            // matching overload makes the runtime binder throw.
            HandleMessage((dynamic)xm_);
        }

        private void HandleMessage(xmRun xm_) {
            ConnectToResource();
        }

        /// <summary>
        /// Replies to the parent with this module's id, name and description as device info.
        /// </summary>
        private void HandleMessage(xmDeviceInfoReq xm_) {
            
            xmDeviceInfoAvailable xmda = new xmDeviceInfoAvailable(base.ModuleUid);

            xmda.DevInfo = new DeviceInfo {
                DeviceUid   = base.ModuleUid,
                DeviceType  = kvDeviceType.PhenoProfiler,
                DeviceName  = base.ModuleName,
                DeviceDesc  = m_module.description
            };

            PostToParent(xmda);
        }

        /// <summary>
        /// Only xwmOrder messages are taken; others are ignored, and an order whose blob does not
        /// decode as ASTM is logged and dropped.
        /// </summary>
        private void HandleMessage(xmRoutedWireMessage xm_) {
            if (xm_.xwmMessage is xwmOrder) {
                var xwmo = xm_.xwmMessage as xwmOrder;

                PacketBuffer pb = new PacketBuffer(xwmo.BinaryBlob, false);

                xAstmStorage store = new xAstmStorage();

                if (!store.Deserialize( pb, true )) {
                    m_log.Error("Unable to deserilize ASTM from " + xwmo.GetType() + ", " + xwmo.MessageUid.ToString());
                    return;
                }
                
                // The entry gets a new Guid rather than the order's MessageUid, and records the
                // order's full type name for later matching.
                var itmQue = new xAstmQueueEntry {
                    MessageUid          = Guid.NewGuid(),
                    Timestamp           = DateTime.Now,
                    ContainerXwmType    = xwmo.GetType().AssemblyQualifiedName,
                    Storage             = store
                };

                m_RoutedMsgBuffer.Add(itmQue);
            }
        }


        /// <summary>
        /// With a current message, its id gets a failed or complete status and it leaves the
        /// disk-backed list; in every case the slot is then cleared.
        /// </summary>
        void ILabProtCallBack.OnCompleteMessageSent(bool fHasError, string err) {
            if(vmMsg.Value != null)
            if (vmMsg.Value.MessageUid != Guid.Empty) {
                if (fHasError) 
                    SendStatusMessage(vmMsg.Value.MessageUid, kvStatusCode.MsgTransportFailed, err);
                else 
                    SendStatusMessage(vmMsg.Value.MessageUid, kvStatusCode.MsgTransportComplete, err);
                        
                m_RoutedMsgBuffer.Remove(vmMsg.Value);
            }
            vmMsg.Value = null;
        }

        /// <summary>
        /// Timers, queues and mutex slots are built here, but timer handlers are attached only
        /// later in InitializeTranslator.
        /// </summary>
        public QuaritoLabProt(xModule module_, xParamDictionary params_, IPluginActivator activator_ ):base(module_, params_, activator_) {
            m_TimerBox  = new EnvoyTimerBox();
            reasons     = new xParamDictionary();
            reasons.Add("1", "Request in process");
            reasons.Add("2", "Result no longer available");
            reasons.Add("3", "Sample carrier in use");
            reasons.Add("4", "No memory to store request");
            reasons.Add("5", "Error in test request");
            reasons.Add("6", "Reserved");
            reasons.Add("7", "Sample carrier full");
            reasons.Add("8", "No known carriers");
            reasons.Add("9", "Incorrect Fluid Type");
            Buffer      = new PacketBuffer();
            m_ToDeviceMsgQue = new SyncList<LabProtQueEntry>();
            vmGuid      = new VarMutex<Guid>();
            vmMsg       = new VarMutex<xAstmQueueEntry>();
            m_ResourceUid   = Guid.Empty;
            // The queue file lives in the configuration database directory as the module name plus
            // "-queue.db".
            m_RoutedMsgBuffer   = new DiskBackedSyncList<xAstmQueueEntry>(m_log, Path.Combine(ConfigDbBase<ConfigDb>.Instance.DatabaseDir, ModuleName + "-queue.db"));
        }

        /// <summary>
        /// Reloads the persisted queue after wiring handlers, then marks nothing as outstanding.
        /// </summary>
        protected override void InitializeTranslator() {
            Initialize(this, this, m_params);

            m_RoutedMsgBuffer.ReadFromDisk();

            // Counts reloaded entries whose container type name equals xAstmQueueEntry's, only for
            // the log line below.
            List<xAstmQueueEntry> queuedEntries = m_RoutedMsgBuffer.Find(itm => itm.ContainerXwmType == typeof(xAstmQueueEntry).AssemblyQualifiedName);
   
            Log.Debug1("Preparing " + queuedEntries.Count.ToString() + " que entries for Host Results");

            vmGuid.Value = Guid.Empty;
        }

        /// <summary>
        /// Unsubscribes before destroying the timers so no handler fires during teardown, and the
        /// finally leaves the link Closed even if teardown throws.
        /// </summary>
        protected override void DestroyTranslator() {

            try {
                LinkState = eLinkState.Closing;

                m_TimerBox.ReportRequestTimeOut -= Handle_ReportRequestTimeout;
                m_TimerBox.Wait4AckTimeOut      -= Handle_Wait4AckTimeOut;
                m_TimerBox.Wait4ResponseTimeOut -= Handle_Wait4ResponseTimeOut;
                m_TimerBox.Wait4ReportTimeOut   -= Handle_Wait4ReportTimeOut;

                m_TimerBox.Destroy();
            } finally {
                LinkState = eLinkState.Closed;
            }
        }

        #region ILabProtCallBack (Declarations)
        /// <summary>
        /// Empty until a resource open arrives and again after it closes, so writes before that use
        /// Guid.Empty.
        /// </summary>
        Guid ILabProtCallBack.ProvideResourceUid() {
            return m_ResourceUid;
        }

        /// <summary>
        /// A finished inbound message is only logged here as text.
        /// </summary>
        void ILabProtCallBack.OnCompleteMessageReceived(PacketBuffer pb_) {
            m_log.Debug2(pb_.GetRangeCopyAsString(0, pb_.Length));
        }
        #endregion
    }
}
