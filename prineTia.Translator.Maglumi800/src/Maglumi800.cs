/*
 * Runs an ASTM-style dialogue with an analyzer over a connector resource, with the class passing
 * itself as both translator and callback, so every m_cb call lands back in this class. Bytes from
 * the connector go through HandleNewData, a state machine keyed on MaglumiLineState that answers
 * ENQ, STX, ETX and EOT, collects records until the "L|1|N" terminator record, then parses them
 * and hands the result to OnMessageReceived. Host orders arriving as routed wire messages are kept
 * in a disk-backed buffer when download_type is QueryBased; an analyzer query looks one up by
 * specimen id, xLate rewrites a copy, and it joins the outgoing queue. A background loop polls
 * every 500 ms and starts a send with ENQ when the link is Connected, the line is Idle and no send
 * is active; each ACK then moves OutputState through STX, the message with ETX, and EOT in
 * OnLineStateChange. Timers on m_TimerBox end a stalled exchange through the error callbacks,
 * which put the line back to Idle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using prineTia.Framework;

namespace prineTia.Translator.Maglumi800
{
    public class Maglumi800 : xTranslatorBase, IMaglumiCallBack
    {
        public PacketBuffer Buffer = new PacketBuffer();

        //Data Structures
        DiskBackedSyncList<xAstmQueueEntry> m_RoutedMsgBuffer;
        /// <summary>
        /// Entries waiting to go to the analyzer. The head stays in the list while it is being
        /// sent; only OnCompleteMessageSent and OnMesageError remove it.
        /// </summary>
        SyncList<xAstmQueueEntry> m_ToDeviceMsgQue = new SyncList<xAstmQueueEntry>();
        /// <summary>
        /// The entry currently on the line, or null when no outgoing transfer is active; the device
        /// loop starts a send only while it is null.
        /// </summary>
        VarMutex<xAstmQueueEntry> vmMsg = new VarMutex<xAstmQueueEntry>();
        const string m_DummyQuery = "internal-dummy-query-type";
        /// <summary>
        /// Id of the open connector resource, Guid.Empty when none is open; every write goes to it
        /// through ProvideResourceUid.
        /// </summary>
        private Guid m_ResourceUid = Guid.Empty;
        /// <summary>
        /// Set to this instance by InitializeTranslator, so calls through it reach the explicit
        /// interface methods of this class.
        /// </summary>
        IMaglumiCallBack m_cb;
        xTranslatorBase m_trans;
        /// <summary>
        /// Its two timeout events are hooked in Initialize and unhooked in DestroyTranslator.
        /// </summary>
        public MaglumiTimerBox m_TimerBox = new MaglumiTimerBox();
        /// <summary>
        /// Shared by both directions: the receive side collects incoming records in it from STX
        /// until EOT, and the send side rebuilds it with the serialized outgoing message plus ETX.
        /// </summary>
        PacketBuffer m_pb;
        SyncList<PacketBuffer> m_FramesFromDevice = new SyncList<PacketBuffer>();
        SyncList<PacketBuffer> m_FramesToDevice = new SyncList<PacketBuffer>();
        

        /// <summary>
        /// The last message parsed at EOT; a new object replaces it for each received message.
        /// </summary>
        public xAstmStorage Storage;

        //Threads
        ThreadProcImpl m_ThreadToDevice;

        #region IMAGLUMI CALLBACK

        /// <summary>
        /// Called once the analyzer ACKs the final EOT of an outgoing transfer; drops the sent
        /// entry from the outgoing queue whether or not it came from a host order.
        /// </summary>
        void IMaglumiCallBack.OnCompleteMessageSent()
        {
            if (vmMsg.Value != null)
            {
                m_ToDeviceMsgQue.Remove(vmMsg.Value);
                // Only entries that carry a host MessageUid are dropped from the disk-backed buffer,
                // and the host gets one status reply when the buffered order leaves it.
                if (vmMsg.Value.MessageUid != Guid.Empty && m_RoutedMsgBuffer.Remove(xAstmUtil.findQueueEntry(vmMsg.Value.MessageUid, m_RoutedMsgBuffer)))
                {
                    SendStatusMessage(vmMsg.Value.MessageUid, kvStatusCode.Complete, "Download Complete", kvErrorCode.None, null);
                }
                // Clearing the active entry is what lets ToDeviceQueProc start the next queued
                // one.
                vmMsg.Value = null;
            }
        }

        Guid IMaglumiCallBack.ProvideResourceUid()
        {
            return m_ResourceUid;
        }

        /// <summary>
        /// Receives each message parsed at EOT. A message with a query record is answered from
        /// stored orders; any other message goes upstream as a results blob.
        /// </summary>
        void IMaglumiCallBack.OnMessageReceived(xAstmStorage storage_)
        {
            // Only the first query record is looked at; any further ones are ignored.
            xAstmQuery qry = storage_.Header.Queries.FirstOrDefault();

            PacketBuffer pb = new PacketBuffer();
            // The serialized copy is only used for the log line below.
            pb = storage_.Serialize(pb);
            m_log.Debug4("Astm Message Received: " + Environment.NewLine + pb.GetRangeCopyAsString(0, pb.Length));
            bool matched = false;
            if (qry != null)
            {
                // Looks up a stored host order by the specimen id from the query record. A copy of
                // a match is rewritten by xLate and queued for the device thread.
                xAstmQueueEntry qe = xAstmUtil.makeQueue(qry.f03_StartingRangeId.c02_SpecimenId, m_RoutedMsgBuffer)?.Clone();
                if (qe != null)
                {
                    m_log.Debug4("Queing Query Response");
                    // The device loop picks this up on a later 500 ms pass, once the line is Idle
                    // and no other send is active.
                    m_ToDeviceMsgQue.Add(xLate(qe));
                    matched = true;
                }
                // With no match the reply is an empty exchange: ENQ now, then EOT from
                // OnOrderResponse once the analyzer answers, with Wait4Ack guarding the first
                // answer.
                if (!matched)
                {
                    m_log.Debug4("No sample for Query");
                    MaglumiLineState = eMaglumiLineState.WaitENQACK;
                    OutputState = eOutputState.SendENQ;
                    WriteData(eAstmControlChar.ENQ);
                    m_TimerBox.StartTimer(eMaglumiTimer.Wait4Ack);
                }
            }
            else
            {
                PacketBuffer AstmPacket = new PacketBuffer();
                xwmResults results = new xwmResults
                {
                    MessageUid = Guid.NewGuid(),
                    SendingEntityUidType = kvKey.engineUid,
                    SendingEntityUid = ConfigDbBase<ConfigDb>.Instance.EngineUid,
                    RecipientEntityUidType = kvKey.translatorUid,
                    RecipientEntityUid = Guid.Empty, //Translator will fill in with Specific device UID
                    SourceDeviceUid = ModuleUid,
                    BlobType = kvKey.ASTM,
                    BinaryBlob = storage_.Serialize(AstmPacket).GetRangeCopy(0,AstmPacket.Length)
                };
                // Results are routed to the data server uid taken from ConfigDb, with this module
                // as sender.
                PostToParent(
                    new xmRoutedWireMessage(
                    ModuleUid,
                    ConfigDbBase<ConfigDb>.Instance.QuaritoDataServerUid,
                    results));
            }
        }

        /// <summary>
        /// Abandons the exchange in progress. The backing fields are set directly, so unlike
        /// OnResponseError no transition is logged. An active outgoing entry leaves the queue for
        /// good; when it carries a host MessageUid the host gets a Failure status with this text
        /// and the stored order is dropped from the disk-backed buffer.
        /// </summary>
        void IMaglumiCallBack.OnMesageError(eMessageStatus status_, string msg_)
        {
            m_log.Error(String.Format("Maglumi Response Error: {0} {1}", status_, msg_));
            m_MaglumiLineState = eMaglumiLineState.Idle;
            m_OutputState = eOutputState.None;
            m_MessageStatus = eMessageStatus.None;
            if (vmMsg.Value != null)
            {
                m_ToDeviceMsgQue.Remove(vmMsg.Value);
                if (vmMsg.Value.MessageUid != Guid.Empty)
                {
                    SendStatusMessage(vmMsg.Value.MessageUid, kvStatusCode.Failure, msg_, kvErrorCode.None, null);

                    m_RoutedMsgBuffer.Remove(xAstmUtil.findQueueEntry(vmMsg.Value.MessageUid, m_RoutedMsgBuffer));
                }
                vmMsg.Value = null;
            }
            
        }

        /// <summary>
        /// Used for timeouts of the empty query reply; resets the three states through their
        /// properties, so each change is logged, and leaves the active entry and both buffers as
        /// they are.
        /// </summary>
        void IMaglumiCallBack.OnResponseError(eMessageStatus status_, string msg_)
        {
            m_log.Error(String.Format("Maglumi Response Error: {0} {1}", status_, msg_));
            MaglumiLineState = eMaglumiLineState.Idle;
            OutputState = eOutputState.None;
            MessageStatus = eMessageStatus.None;
        }

        #endregion

        /// <summary>
        /// Builds a new outgoing ASTM message from a stored host order, stores it in the entry and
        /// returns that same entry. Only the first patient and its first order are read, so both
        /// must exist, along with at least one specimen id, or the indexing throws. Each test id of
        /// that order becomes its own order record.
        /// </summary>
        xAstmQueueEntry xLate(xAstmQueueEntry qe)
        {
            xAstmStorage ast = new xAstmStorage();

            // Used as the receiver id in the header; the default applies when the parameter is
            // absent.
            string ReceiverName = m_params.ParamString("receiver_name", "Maglumi User");

            #region make Header
            xAstmHeader hdr = new xAstmHeader(ast)
            {
                f05_SenderId = new List<string>() { "LIS" },
                f10_ReceiverID = new xAstmReceiverIdInfo(ast) { c01_c1 = ReceiverName, TrimBlankFields = true },
                f13_Version = "1",
                f14_Timestamp = qe.Storage.Header.f14_Timestamp
            };
            ast.Header = hdr;

            #endregion

            // Last and first name joined by a space and cut to 30 characters; a last name ABC and
            // first name DE give "ABC DE".
            string nm = StringExtensions.Trunicate(
                qe.Storage.Header.Patients[0].f06_Patient.c01_LastName + " " +
                    qe.Storage.Header.Patients[0].f06_Patient.c02_FirstName, 30);

            // The date of birth is written into the visit id field in its ASTM text form.
            xAstmPatient pat = new xAstmPatient(ast)
            {
                f06_Patient = new xAstmPatientInfo(ast) { c01_LastName = nm },
                f09_Sex = qe.Storage.Header.Patients[0].f09_Sex,
                f15_VisitId = qe.Storage.Header.Patients[0].f08_DOB.ToAstm(),
            };

            ast.Header.Patients.Add(pat);

            qe.Storage.Header.f05_SenderId = new List<string>() { "MAGLUMI" };
            int ordseq = 1;
            // One order record per test id, numbered from 1; two test ids give sequence numbers 1
            // and 2.
            foreach (xAstmTestInfo test in qe.Storage.Header.Patients[0].Orders[0].f05_TestIds)
            {
                #region Build Order,Result
                xAstmSerializableList<xAstmTestInfo> table = new xAstmSerializableList<xAstmTestInfo>();
                table.Add(new xAstmTestInfo(ast) { c04_TestCode = test.c04_TestCode });
                // Specimen type digit chosen from the order's specimen source; any source not
                // listed in the switch, null included, keeps 5.
                string type = "5";
                switch (qe.Storage.Header.Patients[0].Orders[0].f16_SpecimenDescriptor.c02_SpecimenSource)
                {
                    case "SRM":
                        type = "1";
                        break;
                    case "URN":
                        type = "2";
                        break;
                    case "CSF":
                        type = "3";
                        break;
                    case "SUP":
                        type = "4";
                        break;
                }
                // Every record repeats the first specimen id of the stored order and priority R.
                xAstmOrder ord = new xAstmOrder(ast)
                {
                    f02_SequenceNr = ordseq++,
                    f03_SpecimenIds = new List<string>() { qe.Storage.Header.Patients[0].Orders[0].f03_SpecimenIds[0] },
                    f05_TestIds = table,
                    f06_Priorities = new List<string>() { "R" },
                    f16_SpecimenDescriptor = new xAstmSpecimenInfo(ast) { c01_SpecimenType = type },
                    TrimBlankFields = true
                };
                ast.Header.Patients[0].Orders.Add(ord);
                #endregion
            }

            ast.Terminator = new xAstmTerminator(ast)
            {
                f02_SequenceNr = 1,
                f03_TerminationCode = "N"
            };

            // The caller gets back the object it passed in, now holding the outgoing message in
            // place of the host order.
            qe.Storage = ast;

            return qe;
        }

        /// <summary>
        /// Builds a reply with an empty patient record and one order per test id of the entry's
        /// first order, with the backquote as repeat delimiter and termination code N.
        /// </summary>
        private xAstmStorage createQueryResponse(xAstmQueueEntry qe_)
        {
            xAstmStorage ast = new xAstmStorage();
            
            ast.Header = new xAstmHeader(ast);
            ast.RepeatDelimiter = '`';

            xAstmPatient pat = new xAstmPatient(ast){ TrimBlankFields = true};
            ast.Header.Patients.Add(pat);

            xAstmOrder tstOrder = qe_.Storage.Header.Patients[0].Orders[0];
            int seq = 1;
            foreach (xAstmTestInfo test in tstOrder.f05_TestIds)
            {
                xAstmOrder ord = new xAstmOrder(ast){
                    f02_SequenceNr = seq++,
                    f03_SpecimenIds = new List<string>() { tstOrder.f03_SpecimenIds[0] },
                    f05_TestIds = new xAstmSerializableList<xAstmTestInfo>() { new xAstmTestInfo(ast) { c04_TestCode = test.c04_TestCode } },
                    f06_Priorities = new List<string>() { "R" },
                    TrimBlankFields = true
                };

                ast.Header.Patients[0].Orders.Add(ord);
            }

            ast.Terminator.f03_TerminationCode = "N";

            return ast;
        }

        /// <summary>
        /// The connector answers with xmResourceOpen, handled below.
        /// </summary>
        private void ConnectToResource()
        {
            LinkState = eLinkState.Connecting;
            m_Connector.Post(new xmOpenResource(ModuleUid));
        }

        /// <summary>
        /// Keeps only one resource in use: a resource opened earlier is closed before the new id is
        /// stored.
        /// </summary>
        private void HandleMessage(xmResourceOpen xm_)
        {
            m_log.Debug4("Connected: Guid= " + xm_.ResourceUid.ToString());
            if (m_ResourceUid != Guid.Empty)
            {
                m_log.Debug4("Closing previous connection: " + m_ResourceUid.ToString());
                m_Connector.Post(new xmCloseResource(this.ModuleUid, m_ResourceUid));
            }
            m_ResourceUid = xm_.ResourceUid;
            LinkState = eLinkState.Connected;
        }

        /// <summary>
        /// While the link is not Connected the device loop starts no new transfer.
        /// </summary>
        private void HandleMessage(xmResourceClosed xm_)
        {
            m_log.Debug4("Disconnected " + xm_.ResourceUid.ToString());
            m_ResourceUid = Guid.Empty;
            LinkState = eLinkState.Disconnected;
        }

        private void HandleMessage(xmDataAvailable xm_)
        {
            // Connector data goes straight into the state machine on the thread that delivered the
            // message.
            HandleNewData(xm_.Data);
        }

        /// <summary>
        /// A read error marks the link down and forgets the active send without removing it from
        /// the queue, so the same entry is sent again from the start once the link is Connected. A
        /// timeout reconnects. Other transport errors are ignored here, and non-transport errors go
        /// to the parent.
        /// </summary>
        private void HandleMessage(xmError xm_)
        {
            if (xm_ is xmTransportError)
            {
                xmTransportError e = xm_ as xmTransportError;
                switch (e.TransportError)
                {
                    case eTransportError.Read:
                        m_log.Debug("Connection Error Guid: " + xm_.Message + " " + xm_.ResourceUid.ToString());
                        LinkState  = eLinkState.Disconnected;
                        vmMsg.Value = null;
                        break;
                    case eTransportError.Timeout:
                        m_log.Debug("Connection Timeout Guid: " + xm_.ResourceUid.ToString());
                        LinkState = eLinkState.Disconnected;
                        ConnectToResource();
                        break;
                }
            }
            else
            {
                this.PostToParent(xm_);
            }
        }

        /// <summary>
        /// Hooks timers and the device thread through Initialize, resets the three states, then
        /// reloads the disk-backed buffer and queues each stored entry whose container type name is
        /// that of xAstmQueueEntry.
        /// </summary>
        protected override void InitializeTranslator()
        {
            Initialize(this, this, m_params);
            MessageStatus = eMessageStatus.None;
            MaglumiLineState = eMaglumiLineState.Idle;
            OutputState = eOutputState.None;

            m_RoutedMsgBuffer.ReadFromDisk();
            var queued = m_RoutedMsgBuffer.Find(itm => { return itm.ContainerXwmType == typeof(xAstmQueueEntry).AssemblyQualifiedName; });

            Log.Debug1("Preparing " + queued.Count.ToString() + " que entries for Host Results");
            foreach (xAstmQueueEntry msg in queued)
            {
                m_ToDeviceMsgQue.Add(msg);
            }
            vmMsg.Value = null;
        }

        /// <summary>
        /// Stop signals the device loop, the timer handlers are detached and the timer box
        /// destroyed, and WaitForExit then waits for the loop, which checks its exit event every
        /// 500 ms. The finally block leaves LinkState Disconnected even if a step throws.
        /// </summary>
        protected override void DestroyTranslator()
        {
            try
            {
                this.LinkState = eLinkState.Disconnecting;
                m_ThreadToDevice.Stop();
                m_TimerBox.Wait4AckTimeOut -= new EventHandler<EventArgs>(Handle_Wait4AckTimeOut);
                m_TimerBox.Wait4ResponseTimeOut -= new EventHandler<EventArgs>(Handle_Wait4ResponseTimeOut);
                m_TimerBox.Destroy();
                m_ThreadToDevice.WaitForExit();
            }
            finally
            {
                this.LinkState = eLinkState.Disconnected;
            }
        }

        public Maglumi800(xModule module_, xParamDictionary params_, IPluginActivator activator_) :
            base(module_, params_, activator_)
        {
            // The buffer file is named after the module inside DatabaseDir; a module named M1
            // gives "M1-queue.db".
            m_RoutedMsgBuffer = new DiskBackedSyncList<xAstmQueueEntry>(m_log, Path.Combine(ConfigDbBase<ConfigDb>.Instance.DatabaseDir, ModuleName + "-queue.db"));
        }

        #region ASTM Message Handlers
        /// <summary>
        /// These three setters log each transition at Debug2; code that writes the backing fields
        /// directly changes state without a log line.
        /// </summary>
        public eMessageStatus MessageStatus
        {
            get
            {
                return m_MessageStatus;
            }
            set
            {
                m_MessageStatus = value;
                m_log.Debug2(String.Format("Maglumi Message Status transation: {0}", m_MessageStatus));
            }
        }

        public eMaglumiLineState MaglumiLineState
        {
            get 
            {
                return m_MaglumiLineState;
            }
            set
            {
                m_MaglumiLineState = value;
                m_log.Debug2("MaglumiLineState transition: eMaglumiLineState." + m_MaglumiLineState.ToString());
            }
        }

        public eOutputState OutputState
        {
            get
            {
                return m_OutputState;
            }
            set
            {
                m_OutputState = value;
                m_log.Debug2("MaglumiLineState Output State transition: eOutputState." + m_OutputState.ToString());
            }
        }

        #endregion

        /// <summary>
        /// The timeout handlers and polling period are set before Init is called on the timer box.
        /// The device thread is named after the translator's module.
        /// </summary>
        private void Initialize(xTranslatorBase translator_, IMaglumiCallBack cb_, xParamDictionary params_)
        {
            m_cb = cb_;
            m_trans = translator_;

            m_TimerBox.Wait4AckTimeOut += new EventHandler<EventArgs>(Handle_Wait4AckTimeOut);
            m_TimerBox.Wait4ResponseTimeOut += new EventHandler<EventArgs>(Handle_Wait4ResponseTimeOut);

            string polling_period_str = string.Empty;
            if (params_.TryGetValue("polling_period", out polling_period_str))
            {
                // Convert.ToInt32 throws FormatException on text that is not a whole number; 30 is
                // used only when the parameter is absent.
                m_TimerBox.polling_period = Convert.ToInt32(polling_period_str);
            }
            else
            {
                m_TimerBox.polling_period = 30; //seconds
            }

            m_TimerBox.Init();


            m_ThreadToDevice = ThreadProcImpl.CreateThread("EnvoyOutFrameQue-" + translator_.ModuleName, ToDeviceQueProc);
        }

        #region Device Side Logic

        /// <summary>
        /// Volatile because the device loop and the timer handlers read these while message
        /// handling writes them.
        /// </summary>
        volatile eMessageStatus m_MessageStatus;
        volatile eMaglumiLineState m_MaglumiLineState = eMaglumiLineState.Idle;

        volatile eOutputState m_OutputState;

        /// <summary>
        /// Each call gets one read from the connector and treats it by the current line state.
        /// Handshake bytes are tested only at the front with PeekByte. Only WaitSTX and the
        /// terminator search pass leftover bytes of the same read back in by recursion.
        /// </summary>
        public void HandleNewData(PacketBuffer pb_)
        {

            m_log.Debug4("Data Received: " + pb_.GetRangeCopyAsString(0, pb_.Length));
            m_log.BinaryDump("Data in Binary", pb_.RawUnsafeBuffer);
            // Reset on every chunk, before the state is looked at.
            MessageStatus = eMessageStatus.None;
            switch (MaglumiLineState)
            {
                
                // The analyzer starts its own transfer with ENQ; ACK is returned and Wait4Response
                // guards the STX.
                case eMaglumiLineState.Idle:
                    if (pb_.PeekByte() == ((byte)eAstmControlChar.ENQ))
                    {
                        pb_.ReadByte();
                        WriteData(eAstmControlChar.ACK);
                        MaglumiLineState = eMaglumiLineState.WaitSTX;
                        m_TimerBox.StartTimer(eMaglumiTimer.Wait4Response);
                        break;
                    }
                    break;

                // A fresh buffer drops anything left from an earlier message, and the timer is
                // restarted to a full period.
                case eMaglumiLineState.WaitSTX:
                    if (pb_.PeekByte() == ((byte)eAstmControlChar.STX))
                    {
                        m_TimerBox.StopTimer(eMaglumiTimer.Wait4Response);
                        m_pb = new PacketBuffer();
                        pb_.ReadByte(); //read the STX out of the buffer
                        m_TimerBox.StartTimer(eMaglumiTimer.Wait4Response);
                        WriteData(eAstmControlChar.ACK);
                        MaglumiLineState = eMaglumiLineState.WaitForMessage;
                        // Records in the same read as the STX are the start of the message.
                        if (pb_.Length > 0)
                            HandleNewData(pb_);
                        break;
                    }
                    //else ignore trash
                    break;
                
                // The chunk is appended and the whole buffer searched from its start for the
                // 6-character terminator record. With 40 bytes buffered and the pattern at 30,
                // bytes 36 to 39 go into rest and the buffer keeps 36.
                case eMaglumiLineState.WaitForMessage:
                    m_pb.Write(pb_ ,0 ,pb_.Length);
                    int mgpos = m_pb.GetPatternPosition(0, String.Format("L|1|N{0}", '\r'), PacketEncoding.StringEncoding);
                    if (mgpos > -1)
                    {
                        // What follows the terminator record (the ETX, if it came in the same read)
                        // is handled in WaitETX.
                        PacketBuffer rest = new PacketBuffer(m_pb.GetRangeCopy(mgpos + 6, m_pb.Length - mgpos - 6), true);
                        m_pb.RemoveRange(mgpos + 6, rest.Length);
                        m_TimerBox.StopTimer(eMaglumiTimer.Wait4Response);
                        m_TimerBox.StartTimer(eMaglumiTimer.Wait4Response);
                        MaglumiLineState = eMaglumiLineState.WaitETX;
                        if (rest.Length > 0)
                            HandleNewData(rest);
                        break;
                    }
                    // No terminator yet; later chunks go to ProcessingMessage, which repeats the
                    // same search over the growing buffer.
                    m_MaglumiLineState = eMaglumiLineState.ProcessingMessage;
                    break;

                case eMaglumiLineState.ProcessingMessage:
                    m_pb.Write(pb_, 0, pb_.Length);
                    int mprpos = m_pb.GetPatternPosition(0, String.Format("L|1|N{0}", '\r'), PacketEncoding.StringEncoding);
                    if (mprpos > -1)
                    {
                        PacketBuffer rest = new PacketBuffer(m_pb.GetRangeCopy(mprpos + 6, m_pb.Length - mprpos - 6), true);
                        m_pb.RemoveRange(mprpos + 6, rest.Length);
                        m_TimerBox.StopTimer(eMaglumiTimer.Wait4Response);
                        m_TimerBox.StartTimer(eMaglumiTimer.Wait4Response);
                        MaglumiLineState = eMaglumiLineState.WaitETX;
                        if (rest.Length > 0)
                            HandleNewData(rest);
                        break;
                    }
                    // Each chunk gives the analyzer the full wait again for the next one.
                    m_TimerBox.StartTimer(eMaglumiTimer.Wait4Response);
                    MaglumiLineState = eMaglumiLineState.ProcessingMessage;
                    break;

                // Anything but ETX at the front is ignored and the state kept, so Wait4Response
                // ends the exchange if none arrives.
                case eMaglumiLineState.WaitETX:
                    if (pb_.PeekByte() == ((byte)eAstmControlChar.ETX))
                    {
                        m_TimerBox.StopTimer(eMaglumiTimer.Wait4Response);
                        WriteData(eAstmControlChar.ACK);
                        MaglumiLineState = eMaglumiLineState.WaitEOT;
                        m_TimerBox.StartTimer(eMaglumiTimer.Wait4Response);
                        break;
                    }
                    break;

                // The line is Idle before the callbacks run, so the query reply path in
                // OnMessageReceived can set its own states. A parse failure goes to OnMesageError
                // with Failure and empty text.
                case eMaglumiLineState.WaitEOT:
                    if (pb_.PeekByte() == ((byte)eAstmControlChar.EOT))
                    {
                        m_TimerBox.StopTimer(eMaglumiTimer.Wait4Response);
                        WriteData(eAstmControlChar.ACK);
                        MaglumiLineState = eMaglumiLineState.Idle;
                        Storage = new xAstmStorage();
                        if (Storage.Deserialize(m_pb, true) == false)
                        {
                            m_cb.OnMesageError(eMessageStatus.Failure, "");
                            break;
                        }
                        m_cb.OnMessageReceived(Storage);
                        break;
                    }
                    break;
                // ACK and NAK are left in the chunk, which is not used again; any other byte has
                // one byte read and nothing else happens.
                case eMaglumiLineState.WaitACK:
                    if (pb_.PeekByte() == ((byte)eAstmControlChar.ACK))
                    {
                        m_cb.OnLineStateChange(eMessageStatus.AckReceived);
                    }
                    else if (pb_.PeekByte() == ((byte)eAstmControlChar.NAK))
                    {
                        m_cb.OnLineStateChange(eMessageStatus.NakReceived);
                    }
                    else
                    {
                        pb_.ReadByte();
                    }
                    break;
                // Both ACK and NAK go to OnOrderResponse during the empty query reply.
                case eMaglumiLineState.WaitENQACK:
                    if (pb_.PeekByte() == ((byte)eAstmControlChar.ACK))
                    {
                        m_cb.OnOrderResponse(eAstmControlChar.ACK);
                    }
                    else if (pb_.PeekByte() == ((byte)eAstmControlChar.NAK))
                    {
                        m_cb.OnOrderResponse(eAstmControlChar.NAK);
                    }
                    else
                    {
                        pb_.ReadByte();
                    }
                    break;
                // The line returns to Idle after either answer to the closing EOT.
                case eMaglumiLineState.WaitEOTACK:
                    if (pb_.PeekByte() == ((byte)eAstmControlChar.ACK))
                    {
                        m_cb.OnOrderResponse(eAstmControlChar.ACK);
                        MaglumiLineState = eMaglumiLineState.Idle;
                    }
                    else if (pb_.PeekByte() == ((byte)eAstmControlChar.NAK))
                    {
                        m_cb.OnOrderResponse(eAstmControlChar.NAK);
                        MaglumiLineState = eMaglumiLineState.Idle;
                    }
                    else
                    {
                        pb_.ReadByte();
                    }
                    break;
            }
        }

        /// <summary>
        /// Maps the state at timeout to an error. Idle is not listed, so a timeout in it does
        /// nothing. The ENQ and EOT reply states use OnResponseError, which leaves the outgoing
        /// queue untouched.
        /// </summary>
        public void Handle_Wait4ResponseTimeOut(object sender, EventArgs e)
        {
            switch (MaglumiLineState)
            {
                case eMaglumiLineState.WaitSTX:
                    m_cb.OnMesageError(eMessageStatus.Timeout, "Timed out waiting for STX");
                    break;
                case eMaglumiLineState.WaitACK:
                    m_cb.OnMesageError(eMessageStatus.Timeout, "Timed out waiting for ACK");
                    break;
                case eMaglumiLineState.WaitETX:
                    m_cb.OnMesageError(eMessageStatus.Timeout, "Timed out waiting for ETX");
                    break;
                case eMaglumiLineState.WaitForMessage:
                case eMaglumiLineState.ProcessingMessage:
                    m_cb.OnMesageError(eMessageStatus.Timeout, "Timed out waiting for ACK");
                    break;
                case eMaglumiLineState.WaitEOT:
                    m_cb.OnMesageError(eMessageStatus.Timeout, "Timed out waiting for EOT");
                    break;
                case eMaglumiLineState.WaitENQACK:
                    m_cb.OnResponseError(eMessageStatus.Timeout, "Timed out wating for ACK to ENQ");
                    break;
                case eMaglumiLineState.WaitEOTACK:
                    m_cb.OnResponseError(eMessageStatus.Timeout, "Timed out wating for ACK to EOT");
                    break;
            }
        }

        /// <summary>
        /// Wait4Ack is started only for the ENQ of the empty query reply. OnMesageError here also
        /// drops any active outgoing entry before the line goes Idle.
        /// </summary>
        public void Handle_Wait4AckTimeOut(object sender, EventArgs e)
        {
            m_cb.OnMesageError(eMessageStatus.Timeout, "Ack Receive Timeout");
            MaglumiLineState = eMaglumiLineState.Idle;
        }

        #endregion

        /// <summary>
        /// Steps the empty query reply. Both timers stop first. After the ENQ is answered EOT is
        /// sent and the line waits in WaitEOTACK; after the EOT is answered the line and output
        /// state return to Idle and None. The character is not examined, so NAK advances it as ACK
        /// does.
        /// </summary>
        void IMaglumiCallBack.OnOrderResponse(eAstmControlChar value_)
        {
            m_TimerBox.StopTimer(eMaglumiTimer.Wait4Ack);
            m_TimerBox.StopTimer(eMaglumiTimer.Wait4Response);
            switch (m_OutputState)
            {
                case eOutputState.SendEOT:
                    MaglumiLineState = eMaglumiLineState.Idle;
                    OutputState = eOutputState.None;
                    break;

                case eOutputState.SendENQ:
                    MaglumiLineState = eMaglumiLineState.WaitEOTACK;
                    OutputState = eOutputState.SendEOT;
                    WriteData(eAstmControlChar.EOT);
                    m_TimerBox.StartTimer(eMaglumiTimer.Wait4Response);
                    break;
            }
        }

        /// <summary>
        /// Each ACK moves an outgoing transfer one step: ENQ sent with None, ACK sends STX; SendSTX
        /// sends the records plus ETX; SendETX sends EOT; SendEOT completes, removing the entry and
        /// going Idle. Every step but the last restarts Wait4Response.
        /// </summary>
        void IMaglumiCallBack.OnLineStateChange(eMessageStatus status_)
        {
            m_TimerBox.StopTimer(eMaglumiTimer.Wait4Response);
            m_TimerBox.StopTimer(eMaglumiTimer.Wait4Ack);
            switch (status_)
            {
                case eMessageStatus.AckReceived:
                    switch (m_OutputState)
                    {
                        case eOutputState.None:
                            MaglumiLineState = eMaglumiLineState.WaitACK;
                            OutputState = eOutputState.SendSTX;
                            WriteData(eAstmControlChar.STX);
                            m_TimerBox.StartTimer(eMaglumiTimer.Wait4Response);
                            break;

                        case eOutputState.SendSTX:
                            MaglumiLineState = eMaglumiLineState.WaitACK;
                            OutputState = eOutputState.SendETX;
                            m_pb = new PacketBuffer();
                            // The active entry is set by the device loop before its ENQ, so it is
                            // present here.
                            m_pb = vmMsg.Value.Storage.Serialize(m_pb);
                            m_pb.Write(eAstmControlChar.ETX);
                            WriteData(m_pb);
                            m_TimerBox.StartTimer(eMaglumiTimer.Wait4Response);
                            break;
                        case eOutputState.SendETX:
                            MaglumiLineState = eMaglumiLineState.WaitACK;
                            OutputState = eOutputState.SendEOT;
                            WriteData(eAstmControlChar.EOT);
                            m_TimerBox.StartTimer(eMaglumiTimer.Wait4Response);
                            break;
                        case eOutputState.SendEOT:
                            m_cb.OnCompleteMessageSent();
                            MaglumiLineState = eMaglumiLineState.Idle;
                            OutputState = eOutputState.None;
                            break;
                    }
                    break;
                case eMessageStatus.NakReceived:
                    // A NAK ends the exchange as a timeout does: the status goes out and the line
                    // is Idle again.
                    m_cb.OnMesageError(eMessageStatus.NakReceived, "Instrument Nak'ed message");
                    break;
                // HandleNewData passes only AckReceived and NakReceived; these two values just
                // stop the timers.
                case eMessageStatus.Failure:
                case eMessageStatus.Complete:
                    break;
            }
        }

        private void WriteData(PacketBuffer pb_)
        {
            m_log.Debug4("Send to Maglumi: " + pb_.GetRangeCopyAsString(0, pb_.Length));
            m_trans.WriteDataToConnector(m_cb.ProvideResourceUid(), m_pb);
        }

        private void WriteData(eAstmControlChar chr_)
        {
            m_log.Debug4(String.Format("Send to Maglumi: {0}", chr_));
            // Sends a single control character to the current resource.
            m_trans.WriteDataToConnector(m_cb.ProvideResourceUid(), chr_);
        }

        /// <summary>
        /// Wakes every 500 ms and exits as soon as the exit event is set.
        /// </summary>
        private void ToDeviceQueProc(ManualResetEvent exitEvent_)
        {
            while (true)
            {
                if (exitEvent_.WaitOne(500))
                {
                    break;
                }
                if (this.LinkState == eLinkState.Connected)
                {
                    // A non-null vmMsg means a send is in progress, so only one outgoing message
                    // is on the line at a time; a line not Idle is busy with the analyzer's own
                    // transfer or the empty reply, and the entry waits for it to end.
                    if (vmMsg.Value == null && MaglumiLineState == eMaglumiLineState.Idle)
                    {
                        if (!(m_ToDeviceMsgQue.isEmpty))
                        {
                            // Peek leaves the entry in the queue; the completion and error
                            // callbacks remove it.
                            vmMsg.Value = m_ToDeviceMsgQue.Peek();
                            MaglumiLineState = eMaglumiLineState.WaitACK;
                            OutputState = eOutputState.None;
                            // OutputState None makes the first ACK in OnLineStateChange send STX.
                            WriteData(eAstmControlChar.ENQ);
                            m_TimerBox.StartTimer(eMaglumiTimer.Wait4Response);
                        }
                    }
                }
            }
        }

        public override void ReceiveMessage(xmIMessage xm_)
        {
            // Dynamic dispatch picks the HandleMessage overload by the runtime type; a type with
            // no matching overload makes the runtime binder throw.
            dynamic dynMsg = xm_ as dynamic;
            HandleMessage(dynMsg);
        }

        /// <summary>
        /// Starting the module opens the connector resource.
        /// </summary>
        private void HandleMessage(xmRun xm_)
        {
            ConnectToResource();
        }

        private void HandleMessage(xmDeviceInfoReq xm_)
        {
            // Describes this module as a lab controller with its own uid, name and description.
            xmDeviceInfoAvailable ms = new xmDeviceInfoAvailable(ModuleUid);
            ms.DevInfo = new DeviceInfo()
            {
                DeviceUid = this.ModuleUid,
                DeviceType = kvDeviceType.LabController,
                DeviceName = ModuleName,
                DeviceDesc = m_module.description
            };
            PostToParent(ms);
        }

        private void HandleMessage(xmRoutedWireMessage xm_)
        {
            // Only xwmOrder is handled; other wire messages are ignored, and an order whose blob
            // fails to parse is logged and dropped.
            if (xm_.xwmMessage is xwmOrder)
            {
                xwmOrder ord = xm_.xwmMessage as xwmOrder;
                PacketBuffer pb = new PacketBuffer(ord.BinaryBlob, false);
                xAstmStorage Ast = new xAstmStorage();
                if (Ast.Deserialize(pb, true) == false)
                {
                    m_log.Error("Unable to deserilize ASTM from " + ord.GetType().ToString() + ", " + ord.MessageUid.ToString());
                    return;
                }
                xAstmQueueEntry qe = new xAstmQueueEntry()
                {
                    ContainerXwmType = ord.GetType().AssemblyQualifiedName,
                    MessageUid = ord.MessageUid,
                    Storage = Ast
                };
                // QueryBased keeps the order until the analyzer asks for its specimen; UploadOnly
                // and any other value discard it.
                switch (m_params["download_type"])
                {
                    case "QueryBased":	//as per receiving a Query-Blast of files back
                        m_RoutedMsgBuffer.Add(qe);
                        break;
                    case "UploadOnly":
                        m_log.Debug("Order received for an Upload Only Instrument");
                        break;
                    default:
                        break;

                }

            }
        }
    }
}
