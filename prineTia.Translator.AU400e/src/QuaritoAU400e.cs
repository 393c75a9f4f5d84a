/*
 * Translator module for the AU analyzer. It connects to its connector resource on run, gathers
 * received bytes into STX…ETX+checksum frames, ACKs each frame and acts on its two-character
 * command code. Orders routed in from the framework are held in a disk-backed queue. A sample-ID
 * query ("R ") is answered with the matching order frame, after which that entry is removed; when
 * nothing matches, the reply is SE. Result frames become result messages posted to the data
 * server. Each outgoing frame puts the line in Wait4AckNak, and the leading ACK or NAK of the next
 * read either frees the line or causes the last frame to be resent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using prineTia.Framework;

namespace prineTia.Translator.AU400e
{
    public class QuaritoAU400e : xTranslatorBase, IAuCallBack
    {
        public QuaritoAU400e(xModule module_, xParamDictionary params_, IPluginActivator activator_)
            : base(module_, params_, activator_)
        {
            // The queue file is "<ModuleName>-queue.db" in the database directory, and
            // InitializeTranslator reloads it with ReadFromDisk.
            m_RoutedMsgBuffer = new DiskBackedSyncList<xAstmQueueEntry>(m_log, Path.Combine(ConfigDb.Instance.DatabaseDir, ModuleName + "-queue.db"));
        }

        private IAuCallBack m_cb;
        private xTranslatorBase m_trans;
        /// <summary>
        /// Bytes received but not yet used as a frame. They are kept across reads, so a frame split
        /// over several reads is completed later.
        /// </summary>
        private PacketBuffer m_pb = new PacketBuffer();
        /// <summary>
        /// Copy of the last frame written, resent on NAK. It is null until the first send.
        /// </summary>
        private PacketBuffer m_pb_last;
        /// <summary>
        /// A value of -1 means no NAK has come for the current frame. Each NAK increments the count
        /// before comparing: 0, 1 and 2 resend, and the fourth NAK (3) drops the frame.
        /// </summary>
        private int m_resendCount = -1;
        private SyncList<PacketBuffer> m_FramesToDevice = new SyncList<PacketBuffer>();
        private VarMutex<xAstmQueueEntry> vmMsg = new VarMutex<xAstmQueueEntry>();
        private int m_sampleIdLength;
        private eauLineStatus m_lineStatus;
        private DiskBackedSyncList<xAstmQueueEntry> m_RoutedMsgBuffer;
        #region xTranslatorBase Interface
        private Guid m_ResourceUid = Guid.Empty;
        void IAuCallBack.OnCompleteMessageSent() { }
        /// <summary>
        /// Returns the id from the last xmResourceOpen. It is Guid.Empty before the open and after
        /// a close, so writes made at those times carry the empty id.
        /// </summary>
        Guid IAuCallBack.ProvideResourceUid(){ return m_ResourceUid; }
        void IAuCallBack.OnCompleteMessage()
        {
        }

        /// <summary>
        /// LinkState stays CONNECTING until xmResourceOpen arrives.
        /// </summary>
        private void ConnectToResource()
        {
            LinkState = eLinkState.CONNECTING;
            m_Connector.Post(new xmOpenResource(ModuleUid));
        }
        private void HandleMessage(xmResourceOpen xm_)
        {
            m_log.Debug4("Connected");
            m_ResourceUid = xm_.ResourceUid;
            LinkState = eLinkState.CONNECTED;
        }
        private void HandleMessage(xmResourceClosed xm_)
        {
            m_log.Debug4("Disconnected");
            m_ResourceUid = Guid.Empty;
            LinkState = eLinkState.NOT_CONNECTED;
        }
        private void HandleMessage(xmDataAvailable xm_)
        {
            HandleNewData(xm_.Data);
        }
        /// <summary>
        /// BROKEN_PIPE triggers a reconnect and ACCESS_DENIED only marks the link disconnected.
        /// Other transport errors are ignored, and non-transport errors are forwarded to the
        /// parent.
        /// </summary>
        private void HandleMessage(xmError xm_)
        {
            if (xm_ is xmTransportError)
            {
                xmTransportError xm = xm_ as xmTransportError;
                switch (xm.TransportError)
                {
                    case eTransportError.ACCESS_DENIED: LinkState = eLinkState.NOT_CONNECTED; break;
                    case eTransportError.BROKEN_PIPE:
                        {
                            LinkState = eLinkState.NOT_CONNECTED;
                            ConnectToResource();
                            break;
                        }
                }
            }
            else PostToParent(xm_);
        }
        /// <summary>
        /// Sets where outgoing bytes are written (the translator's connector) and where the
        /// resource id comes from. InitializeTranslator passes this instance for both, so all sends
        /// go through this module's own connector.
        /// </summary>
        public void Initialize(xTranslatorBase translator_, IAuCallBack cb_, xParamDictionary params_)
        {
            m_cb = cb_;
            m_trans = translator_;
            sampleIdLength = 26;
            lineStatus = eauLineStatus.Idle;
        }
        public void HandleNewData(PacketBuffer pb_)
        {
            PacketBuffer rest = new PacketBuffer();
            try
            {
                m_log.Debug4("Data Received from AU:");
                m_log.Debug4(pb_.GetRangeCopyAsString(0, pb_.Length));

                // The first byte after a send is taken as the reply to that frame. If it is
                // neither ACK nor NAK, the status stays Wait4AckNak and the bytes are parsed as
                // frame data.
                if (lineStatus == eauLineStatus.Wait4AckNak)
                {
                    byte first = pb_.PeekByte();
                    if (first == (byte)eAstmControlChar.ACK)
                    {
                        m_log.Debug("Received Ack");
                        lineStatus = eauLineStatus.Idle;
                        m_resendCount = -1;
                        // A frame in the same read as the ACK is handled below.
                        pb_.ReadByte();
                        if (pb_.Length == 0)
                            return;
                    }
                    else if (first == (byte)eAstmControlChar.NAK)
                    {
                        if (++m_resendCount > 2)
                        {
                            lineStatus = eauLineStatus.Idle;
                            m_resendCount = -1;
                            m_log.Debug("Exceeded Retry Count of 3");
                            return;
                        }
                        m_log.Debug("Received Nak");
                        // The NAK byte is not consumed here. It lies before any STX, so the STX
                        // scan below drops it.
                        resendDataWithLog();
                    }
                }
                m_pb.Write(pb_, 0, pb_.Length);
                int stxPos = m_pb.GetPatternPosition((byte)eAstmControlChar.STX);
                // With no STX, nothing in the buffer can start a frame, so all of it, including
                // lone control bytes, is discarded.
                if (stxPos < 0)
                {
                    m_pb.Clear();
                    return;
                }
                // This drops the bytes before STX, so STX sits at index 0 and the positions below
                // count from it.
                m_pb.RemoveRange(0, stxPos);
                int etxPos = m_pb.GetPatternPosition((byte)eAstmControlChar.ETX);
                // ETX has not arrived yet, so the partial frame stays in m_pb for the next read.
                if (etxPos < 0) return;

                // A frame is processed once its checksum byte, after ETX, is in. Bytes after it
                // (CR LF, the next frame) are handled after this frame.
                if (m_pb.Length >= etxPos + 2)
                {
                    // Example: STX R B ETX cs gives etxPos 3 and length 5, which meets 5, so the
                    // frame is complete and anything from index 5 on moves to rest.
                    rest.Write(m_pb, etxPos + 2, m_pb.Length - etxPos - 2);
                    m_pb.RemoveRange(etxPos + 2, rest.Length);
                    // The command code is the two characters after STX. "RB" appears twice in the
                    // table, so IndexOf returns its first position, and the switch matches on the
                    // string itself.
                    int index = Array.IndexOf(auCommands.au_commands, m_pb.GetRangeCopyAsString(1, 2));
                    if (index < 0)
                    {
                        m_log.Info("Unknown AU Message received" + Environment.NewLine + m_pb.GetRangeCopyAsString(0, m_pb.Length));
                        sendControlWithLog(eAstmControlChar.ACK);
                        m_pb.Clear();
                        return;
                    }
                    m_log.Debug("AU Command Received:" + Environment.NewLine + m_pb.GetRangeCopyAsString(0, m_pb.Length));
                    // Every recognized frame is ACKed before it is acted on, so any reply, whether
                    // SE or an order frame, follows the ACK.
                    sendControlWithLog(eAstmControlChar.ACK);
                    switch (auCommands.au_commands[index])
                    {
                        case "RB":
                            //download done
                            m_pb.Clear();
                            break;

                        case "RH":
                        case "Rh":
                            //HH QC
                            sendSE();
                            m_pb.Clear();
                            break;

                        case "R ":
                            //sample id request
                            auQuery sampleQuery = new auQuery();
                            auQuery query = sampleQuery.deSerailize(m_pb);
                            // Only queued entries whose container type is xwmOrder are searched.
                            // The first order holding a specimen equal to the trimmed sample ID is
                            // answered.
                            var orderList = m_RoutedMsgBuffer.Find(itm => itm.ContainerXwmType == typeof(xwmOrder).AssemblyQualifiedName);
                            foreach (var item in orderList)
                            {
                                xAstmHeader header = item.Storage.Header;
                                foreach (xAstmPatient patient in header.Patients)
                                {
                                    foreach (xAstmOrder order in patient.Orders)
                                    {
                                        if (order.ContainsSpecimen(query.sampleID.Trim()))
                                        {
                                            m_log.Debug2("Sending Query Response");
                                            auOrder orderMsg = new auOrder();
                                            PacketBuffer pb = orderMsg.serialize(item, query, m_log);
                                            sendDataWithLog(pb);
                                            m_pb_last = new PacketBuffer();
                                            m_pb_last.Write(pb, 0, pb.Length);
                                            // The order is reported complete and removed as soon
                                            // as the reply is written, before the analyzer ACKs
                                            // it. A later NAK resends from m_pb_last, but the
                                            // queue entry is already gone. Tests left out of the
                                            // frame are named in a warning instead.
                                            if (orderMsg.errorlist.Count > 0)
                                                SendStatusMessage(item.MessageUid, kvStatusCode.WARNING, string.Join(Environment.NewLine, orderMsg.errorlist));
                                            else
                                                SendStatusMessage(item.MessageUid, kvStatusCode.COMPLETE_NOERROR, "Download Complete");
                                            m_RoutedMsgBuffer.Remove(item);
                                            m_pb.Clear();
                                            // Returning skips the clear after the switch, but the
                                            // finally block still handles any rest bytes.
                                            return;
                                        }
                                    }
                                }
                            }

                            // No queued order matched the sample ID, so the analyzer gets SE.
                            sendSE();
                            m_pb.Clear();
                            break;

                        case "RE":
                            //QT Query received. No support required. Send SE
                            sendSE();
                            m_pb.Clear();
                            break;

                        case "DB":
                            // Download Beginning 
                            m_pb.Clear();
                            break;

                        case "D ":
                        case "DH":
                        case "d ":
                        case "dH":
                            // Sample Results received. Build the Result Object
                            auResults resultBuilder = new auResults();
                            // The digit count comes from the test_digits parameter, which defaults
                            // to 3.
                            xwmResults auResult = resultBuilder.auMakeResult(m_pb, this, m_params.ParamInt("test_digits", "3"), m_params, m_log);
                            // A frame that could not be read gives no result to post.
                            if (auResult != null)
                                PostToParent(new xmRoutedWireMessage(ModuleUid, ConfigDb.Instance.QuaritoDataServerUid, auResult));
                            m_pb.Clear();
                            break;

                        case "DQ":
                            // QC Curve Result Received
                            auResults qcBuilder = new auResults();
                            xwmResults auqc = qcBuilder.auMakeResult(m_pb, this, m_params.ParamInt("test_digits", "3"), m_params, m_log);
                            if (auqc != null)
                                PostToParent(new xmRoutedWireMessage(ModuleUid, ConfigDb.Instance.QuaritoDataServerUid, auqc));
                            m_pb.Clear();
                            break;

                        case "DE":
                            // Download Ending
                            m_pb.Clear();
                            break;
                    }
                    // This also clears codes that are in the table but have no case, such as "DR"
                    // and "DA"; those are ACKed and otherwise ignored.
                    m_pb.Clear();
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed so that one bad frame does not stop reception.
                // The frame that failed is dropped, so it is not handled again with the next data.
                m_log.Error(ex.StackTrace);
                m_pb.Clear();
            }
            finally
            {
                // Leftover bytes are handled as a new read once the buffer is cleared, so each
                // further frame in one read adds a recursion level. This also runs after an
                // exception or an early return.
                if (rest.Length > 0)
                {
                    m_pb.Clear();
                    HandleNewData(rest);
                }
            }
        }
        /// <summary>
        /// The stored frame is resent unchanged, and the line stays in Wait4AckNak for the reply.
        /// </summary>
        private void resendDataWithLog()
        {
            m_log.Debug("Resending Data to AU:" + Environment.NewLine + m_pb_last.GetRangeCopyAsString(0, m_pb_last.Length));
            m_trans.WriteDataToConnector(m_cb.ProvideResourceUid(), m_pb_last);
        }
        /// <summary>
        /// Waits ack_delay milliseconds, keeps a copy for NAK resends, then marks the line
        /// Wait4AckNak with a fresh retry count, so the next read's first byte is treated as the
        /// reply.
        /// </summary>
        private void sendDataWithLog(PacketBuffer pb_)
        {
            Thread.Sleep(m_params.ParamInt("ack_delay", "1"));
            m_log.Debug("Sending Data to AU:" + Environment.NewLine + pb_.GetRangeCopyAsString(0, pb_.Length));
            m_pb_last = new PacketBuffer();
            m_pb_last.Write(pb_, 0, pb_.Length);
            m_trans.WriteDataToConnector(m_cb.ProvideResourceUid(), pb_);
            lineStatus = eauLineStatus.Wait4AckNak;
            m_resendCount = -1;
        }
        /// <summary>
        /// Control bytes leave the line status unchanged, since no ACK is expected for them.
        /// </summary>
        private void sendControlWithLog(eAstmControlChar char_)
        {
            Thread.Sleep(m_params.ParamInt("ack_delay", "1"));
            m_log.Debug("Ack/Nak :" + char_.ToString());
            m_trans.WriteDataToConnector(m_cb.ProvideResourceUid(), char_);
        }
        /// <summary>
        /// SE goes through sendDataWithLog, so it is awaited like any frame, and with that method's
        /// own pause the delay runs twice.
        /// </summary>
        private void sendSE()
        {
            Thread.Sleep(m_params.ParamInt("ack_delay", "1"));
            auSE seMsg = new auSE();
            sendDataWithLog(seMsg.serialize());
        }
        #endregion xTranslatorBase Interface
        #region Public Members

        public int sampleIdLength
        {
            get { return m_sampleIdLength; }
            set { m_sampleIdLength = value; }
        }

        /// <summary>
        /// The setter logs every assignment, even one that sets the same value again.
        /// </summary>
        public eauLineStatus lineStatus
        {
            get { return m_lineStatus; }
            set
            {
                m_lineStatus = value;
                m_log.Debug("AU Line Status = " + m_lineStatus);
            }
        }
        #endregion Public Members 

        public override void ReceiveMessage(xmIMessage xm_)
        {
            // The dynamic cast picks the HandleMessage overload by the message's runtime type.
            HandleMessage(xm_ as dynamic);
        }

        private void HandleMessage(xmRun xm_)
        {
            ConnectToResource();
        }
        private void HandleMessage(xmDeviceInfoReq xm_)
        {
            xmDeviceInfoAvailable xmdia = new xmDeviceInfoAvailable(ModuleUid);
            xmdia.DevInfo = new DeviceInfo()
            {
                DeviceUid = ModuleUid,
                DeviceType = kvDeviceType.DEV_TYPE_ANALYZER,
                DeviceName = ModuleName,
                DeviceDesc = m_module.description
            };
            PostToParent(xmdia);
        }
        
        /// <summary>
        /// Only xwmOrder payloads are handled. The blob is parsed as ASTM, and a blob that fails to
        /// parse is logged and dropped without a status reply.
        /// </summary>
        private void HandleMessage(xmRoutedWireMessage xm_)
        {
            if (xm_.xwmMessage is xwmOrder)
            {
                xwmOrder xo = xm_.xwmMessage as xwmOrder;
                PacketBuffer pb = new PacketBuffer(xo.BinaryBlob, false);
                xAstmStorage storage = new xAstmStorage();
                if (!storage.Deserialize(pb, true))
                {
                    m_log.Error("Unable to deserilize ASTM from " + xo.GetType() + ", " + xo.MessageUid);
                    return;
                }
                xAstmQueueEntry entry = new xAstmQueueEntry()
                {
                    ContainerXwmType = xo.GetType().AssemblyQualifiedName,
                    MessageUid = xo.MessageUid,
                    Storage = storage
                };
                // QueryBased, Auto and Manual all queue the entry, which is sent only in answer to
                // an "R " query. UploadOnly refuses the order with a status, and any other value
                // queues nothing and sends no status.
                switch (m_params["download_type"])
                {
                    case "QueryBased": m_RoutedMsgBuffer.Add(entry); break;
                    case "Auto": 
                        m_RoutedMsgBuffer.Add(entry); 
                        break;
                    case "Manual":
                        m_RoutedMsgBuffer.Add(entry); 
                        break;
                    case "UploadOnly": 
                        SendStatusMessage(xo.MessageUid, kvStatusCode.RESOURCE_DOES_NOT_ACCEPT_DATA, "Instrument set to Upload Only"); 
                        break;
                }
            }
        }
        /// <summary>
        /// The callbacks are wired first, then the queued orders saved by earlier runs are reloaded
        /// from disk.
        /// </summary>
        protected override void InitializeTranslator() 
        {
            Initialize(this, this, m_params);
            m_RoutedMsgBuffer.ReadFromDisk();
            // Since this is a query based instrument, no need to check for queued orders.
            if (m_params["download_type"] == "QueryBased") return;
            var orderList = m_RoutedMsgBuffer.Find(itm => itm.ContainerXwmType == typeof(xwmOrder).AssemblyQualifiedName);

        }
        /// <summary>
        /// Teardown only marks the link not connected.
        /// </summary>
        protected override void DestroyTranslator()
        {
            LinkState = eLinkState.NOT_CONNECTED;
        }

    }
}
