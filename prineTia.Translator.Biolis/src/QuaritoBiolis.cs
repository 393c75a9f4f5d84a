/*
 * Bridges the engine and a laboratory analyzer that talks ASTM over a 1381-style link. Orders
 * arrive as routed wire messages. They are unpacked into ASTM storage and kept in a disk-backed
 * buffer, and the download_type setting decides whether they also join the outgoing device queue.
 * A background thread sends the head of that queue, one entry at a time, whenever the link is
 * connected and no entry is in flight; vmMsg holds that in-flight entry. The ASTM layer calls back
 * when a send succeeds or fails and when the analyzer sends a message. Queries are answered from
 * the buffer or with an empty reply, and result uploads are reshaped into one order per test and
 * posted to the data server.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using prineTia.Framework;
using System.IO;
using System.Net.Sockets;

namespace prineTia.Translator.Biolis
{
    public class QuaritoBiolis : xTranslatorBase, IAstm1381Callback
    {
        #region private variables
        /// <summary>
        /// ASTM link-layer engine. It gets this object as its callback in InitializeTranslator and
        /// hands complete messages back through the IAstm1381Callback methods.
        /// </summary>
        xAstm1381Impl m_AstmImpl = new xAstm1381Impl();

        /// <summary>
        /// Entries waiting to go to the analyzer. The head is only peeked when sent and stays
        /// queued until a send callback, the response timer or a reply removes it, so an
        /// interrupted send is retried.
        /// </summary>
        SyncList<xAstmQueueEntry> m_DeviceMsgQue = new SyncList<xAstmQueueEntry>();
        /// <summary>
        /// The queue entry currently being sent or awaiting the analyzer's answer. Null means the
        /// link is free, and ToDeviceQueProc only starts a new send while it is null.
        /// </summary>
        VarMutex<xAstmQueueEntry> vmMsg = new VarMutex<xAstmQueueEntry>();
        /// <summary>
        /// Persistent copy of received orders. It lets queries and auto downloads find them after a
        /// restart, and entries leave it only once the analyzer has answered or the response wait
        /// has expired.
        /// </summary>
        DiskBackedSyncList<xAstmQueueEntry> m_RoutedMsgBuffer;

        /// <summary>
        /// Raises Wait4QueryResponse when the analyzer has not answered a sent order within the
        /// configured period.
        /// </summary>
        quaritoBiolis_TimerBox m_TimerBox = new quaritoBiolis_TimerBox();

        /// <summary>
        /// Handle of the opened transport resource that every write to the analyzer uses; it is
        /// Guid.Empty while no resource is open.
        /// </summary>
        Guid m_ResourceUid = Guid.Empty;

        /// <summary>
        /// Sender thread created in InitializeTranslator and stopped in DestroyTranslator.
        /// </summary>
        ThreadProcImpl m_ThreadToDevice = null;
        /// <summary>
        /// Maps analyzer comment codes to readable text for getError. Keys are matched exactly and
        /// case-sensitively, so "t" and "T" give different messages.
        /// </summary>
        Dictionary<string, string> m_Errors = new Dictionary<string, string>
            {
              {"1","A shortage of R1 reagent"},
                {"2","A shortage of R2 reagent"},
                {"0","Shortage of R1 and R2"},
                {"A","Shortage of sample, R1 and R2"},
                {"3","Shortage of sample and R1"},
                {"4","Shortage of sample and R2 " },
                {"S","A shortage of sample"},
                {"C","The cell blank value is over 0.3700 Abs. or lower than 0.001 Abs. (The cuvette is unreliable.)"},
                {"P","The value exceeded the upper limit/the lower limit by prozone check."},
                {"E","The value exceeded the end point limit in the end point assay."},
                {"B","All  the  points  of  the  measurement  range  (main  wavelength)  or  the absorbance of the first point is lower than the ABS limit Low."},
                {"G","All  the  points  of  the  measurement  range  (main  wavelength)  or  the absorbance of the first point is higher than the ABS limit High."},
                {"T","The temperature of the reaction tray under measurement exceeded ±1℃to the set temperature."},
                {"t"," The measurement data under warming up."},
                {"L","The value exceeded the linearity limit in the rate assay."},
                {"V","Highest concentration in multi-point calibration is beyond STD Abs.."},
                {"ISE Error","6 digits error code. Refer to Appendix E (In case ISE module is assembled)"},
                {"A1","The measurement order registration error (system error)"},
                {"A2","The designated sample for which measurement order entry was done is under measurement, or has been finished to measure."},
                {"A3","Sample position error. Measurement  order  entry  of  patient  sample  or  control  sample  was performed to STAT sample position. Measurement  order  entry  of  patient  sample  or  STAT  sample  was performed to control sample position."},
                {"A4","No designated sample. Cancellation for un-registered measurement order in analyzer was done."}
                
            };
        #endregion

        #region Constructor

        /// <summary>
        /// The buffer file is "&lt;ModuleName&gt;-queue.db" in the configuration database
        /// directory, so each module instance keeps its own persisted orders.
        /// </summary>
        public QuaritoBiolis(xModule module_, xParamDictionary params_, IPluginActivator activator_)
           : base(module_, params_, activator_)
        {
            m_RoutedMsgBuffer = new DiskBackedSyncList<xAstmQueueEntry>(m_log, Path.Combine(ConfigDb.Instance.DatabaseDir, ModuleName + "-queue.db"));
            
        }

        #endregion

        #region Common Translator Routines

        /// <summary>
        /// Only asks for the connection. LinkState becomes LS_CONNECTED later, when the connector
        /// answers with xmResourceOpen.
        /// </summary>
        private void ConnectToResource()
        {
            LinkState = eLinkState.LS_CONNECT_REQUESTED;
            m_Connector.Post(new xmOpenResource(ModuleUid));
        }

        /// <summary>
        /// Accepts engine orders only; other wire message types are ignored. The blob is
        /// deserialized into ASTM storage, and on failure the order is logged and dropped without a
        /// status message.
        /// </summary>
        private void HandleMessage(xmRoutedWireMessage xm_)
        {
            if (xm_.xwmMessage is xwmOrder)
            {
                var msg = xm_.xwmMessage as xwmOrder;
                var pb = new PacketBuffer(msg.BinaryBlob, multicastBuffer_: false);
                var storage = new xAstmStorage();
                if (!storage.Deserialize(pb, true)) { m_log.Error("Unable to deserilize ASTM from " + msg.GetType() + ", " + msg.MessageUid); return; }
                var entry = new xAstmQueueEntry() { ContainerXwmType = msg.GetType().AssemblyQualifiedName, MessageUid = msg.MessageUid, Storage = storage };
                // QueryBased keeps the order only in the buffer until the analyzer asks for it.
                // Auto and Manual also queue it for immediate download. UploadOnly, and any other
                // value, drops it.
                switch (m_params["download_type"])
                {
                    case "QueryBased":
                        m_RoutedMsgBuffer.Add(entry);
                        break;
                    case "Auto":
                        m_RoutedMsgBuffer.Add(entry);
                        m_DeviceMsgQue.Add(entry);
                        break;
                    case "Manual":
                        m_RoutedMsgBuffer.Add(entry);
                        m_DeviceMsgQue.Add(entry);
                        break;
                    case "UploadOnly":
                        m_log.Debug("Order received for an Upload Only Instrument");
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// The dynamic cast makes overload resolution happen at run time on the message's actual
        /// class, so each message type reaches its matching private HandleMessage.
        /// </summary>
        public override void ReceiveMessage(xmIMessage xm_)
        {
            HandleMessage((dynamic)xm_);
        }

        /// <summary>
        /// Answers a device-info request by describing this module as an analyzer to the parent.
        /// </summary>
        private void HandleMessage(xmDeviceInfoReq xm_)
        {
            var devInfo = new xmDeviceInfoAvailable(ModuleUid)
            {
                DevInfo = new DeviceInfo()
                {
                    DeviceUid = ModuleUid,
                    DeviceType = kvDeviceType.TSDT_ANALYZER,
                    DeviceName = ModuleName,
                    DeviceDesc = m_module.description,
                }
            };

            PostToParent(devInfo);
        }

        /// <summary>
        /// Stores the resource handle used by both SendToDevice callbacks, then marks the transport
        /// and the ASTM link as ready. The sender thread waits for LS_CONNECTED before sending.
        /// </summary>
        private void HandleMessage(xmResourceOpen xm_)
        {
            m_log.Debug4("Connected");

            m_ResourceUid = xm_.ResourceUid;
            LinkState = eLinkState.LS_CONNECTED;

            m_AstmImpl.AstmLinkState = eAstmLinkState.LINK_IDLE;
        }

        /// <summary>
        /// Only clears the handle; LinkState is left as it was.
        /// </summary>
        private void HandleMessage(xmResourceClosed xm_)
        {
            m_log.Debug4("Disconnected");
            m_ResourceUid = Guid.Empty;
        }

        private void HandleMessage(xmDataAvailable xm_)
        {
            m_AstmImpl.HandleNewData(xm_.Data);
        }

        private void HandleMessage(xmError xm_)
        {
            // Only transport errors are handled here; every other error is passed up to the
            // parent.
            if (xm_ is xmTransportError)
            {
                var e = xm_ as xmTransportError;
                switch (e.TransportError)
                {
                    // A TCP error marks both links down and immediately requests a new connection.
                    case eTransportError.TCP_ERROR:
                        LinkState = eLinkState.LS_DISCONNECTED;
                        m_AstmImpl.AstmLinkState = eAstmLinkState.LINK_OFFLINE;
                        ConnectToResource();
                        break;
                    // A terminated connection reports failure for the in-flight entry and frees
                    // vmMsg. The entry is still at the head of the device queue, so it is sent
                    // again once the link is connected.
                    case eTransportError.E_CONNTERM:
                        LinkState = eLinkState.LS_DISCONNECTED;
                        m_AstmImpl.AstmLinkState = eAstmLinkState.LINK_OFFLINE;
                        if (vmMsg.Value != null)
                        {
                            SendStatusMessage(vmMsg.Value.MessageUid, kvStatusCode.TSSC_FAILURE, "Access II disconnected preventing an upload or order " + e.Message + " prineTia will attempt to reconnect and send this message");
                          
                        }
                        vmMsg.Value = null;
                        break;
                    default:
                        break;
                }
            }
            else
            {
                PostToParent(xm_);
            }
        }
        #endregion

        /// <summary>
        /// Starting the module opens the connection to the analyzer.
        /// </summary>
        private void HandleMessage(xmRun xm_)
        {
            ConnectToResource();
        }

        /// <summary>
        /// Sends the head of the device queue. vmMsg is set before queuing to the ASTM layer, so
        /// the sender thread starts nothing else until a callback, the timer or a reply clears it.
        /// </summary>
        private void ProcessDeviceQue()
        {
            
            var msg = m_DeviceMsgQue.Peek();
            if (msg == null) return;
            vmMsg.Value = msg;
            var pb = new PacketBuffer();

            // Engine orders are reshaped for the analyzer. The empty query replies built by xQuery
            // are sent as they are, and entries of any other type set vmMsg but queue nothing.
            if (msg.ContainerXwmType == typeof(xwmOrder).AssemblyQualifiedName)
            {
                // The order is shaped on a copy, so the buffered order stays as routed for a
                // later query or a resend.
                var storage = msg.Storage.Clone();
                foreach (var pat in storage.Header.Patients)
                {
                    pat.FormatDateTime_f08 = "yyyyMMdd";
                    // The setting defaults to true when it is absent.
                    if (m_params.ParamBool("no_sampleTag", "true") == true)
                    {
                        foreach (var ord in pat.Orders)
                        {
                            ord.TrimBlankFields = false;
                            ord.f04_InstumentSpecimenIds = new List<string>() { "0", "", "" };
                        }
                    }
                }

                // xLateOrder rewrites the clone in place. Its result is serialized only for the
                // debug log, and the storage object itself is what goes to the ASTM layer.
                storage = xLateOrder(storage);
                pb = new PacketBuffer();
                pb = storage.Serialize(pb);
                m_log.Debug1("Queing ASTM Message:\n" + pb.GetRangeCopyAsString(0, pb.Length));                
                m_AstmImpl.QueMessageToDevice(storage);
            }
            else if (msg.ContainerXwmType == m_DummyQuery)
            {
                pb = new PacketBuffer();
                pb = msg.Storage.Serialize(pb);
                m_log.Debug1("Queing ASTM Message:\n" + pb.GetRangeCopyAsString(0, pb.Length));

                m_AstmImpl.QueMessageToDevice(msg.Storage);
            }

        }
        /// <summary>
        /// Polls once a second until the exit event is set. The event is checked before any work,
        /// so a stop request is seen within about a second.
        /// </summary>
        private void ToDeviceQueProc(ManualResetEvent exitEvent_)
        {
            while (true)
            {
                if (exitEvent_.WaitOne(1000)) break;

                if (LinkState == eLinkState.LS_CONNECTED)
                {
                    if (!m_DeviceMsgQue.isEmpty)
                    {
                        if (vmMsg.Value == null)
                            ProcessDeviceQue();

                    }
                }
            }
        }

        /// <summary>
        /// The disk buffer must be loaded first, because the auto-download step below reads it.
        /// </summary>
        protected override void InitializeTranslator()
        {
            m_RoutedMsgBuffer.ReadFromDisk();
            m_AstmImpl.Initialize(this);

            m_TimerBox.Wait4QueryResponse += new EventHandler<EventArgs>(m_TimerBox_Wait4QueryResponse);
            // Time the analyzer is given to answer a downloaded order before the order is treated
            // as complete. The unit is defined by quaritoBiolis_TimerBox.
            m_TimerBox.timeout_Period = 2;
            // Init runs after the handler and period are set.
            m_TimerBox.Init();
           
            // Except in QueryBased mode, orders left in the buffer from a previous run are queued
            // again, so they download without a new request from the engine.
            if (m_params["download_type"] != "QueryBased")
            {
                var newItems = m_RoutedMsgBuffer.Find(itm => itm.ContainerXwmType == typeof(xwmOrder).AssemblyQualifiedName);
                Log.Debug1("Preparing " + newItems.Count.ToString() + " que entries for auto download");
                foreach (var item in newItems)
                {
                    m_DeviceMsgQue.Add(item);
                }
            }
           
            // Starts with no entry in flight so the new thread can begin sending.
            vmMsg.Value = null;

            // The thread is started last, after the queue and the ASTM engine are ready.
            m_ThreadToDevice = ThreadProcImpl.CreateThread("BiolisOut-" + this.ModuleName, ToDeviceQueProc);
        }

        /// <summary>
        /// The sender thread is stopped and joined before the ASTM engine is destroyed, so no
        /// queued send reaches a destroyed engine. The finally block leaves LinkState disconnected
        /// even if shutdown throws.
        /// </summary>
        protected override void DestroyTranslator()
        {
            try
            {
                LinkState = eLinkState.LS_DISCONNECT_REQUESTED;

                if (m_ThreadToDevice != null)
                {
                    m_ThreadToDevice.Stop();
                    m_ThreadToDevice.WaitForExit();
                }

               

                m_AstmImpl.Destroy();
            }
            finally
            {
                LinkState = eLinkState.LS_DISCONNECTED;
            }
        }

        /// <summary>
        /// Fires when the analyzer gave no answer within the wait period; the sent order is then
        /// treated as delivered. It leaves the device queue, and an entry with a real MessageUid
        /// reports COMPLETE and leaves the disk buffer so it is not sent again.
        /// </summary>
        void m_TimerBox_Wait4QueryResponse(object sender, EventArgs e)
        {

            if (vmMsg.Value != null)
            {
                m_DeviceMsgQue.Remove(vmMsg.Value);

            }
            if (vmMsg.Value != null && vmMsg.Value.MessageUid != Guid.Empty)
            {
                SendStatusMessage(vmMsg.Value.MessageUid, kvStatusCode.TSSC_COMPLETE, "Download Complete");
                m_RoutedMsgBuffer.Remove(vmMsg.Value);
            }
            vmMsg.Value = null;
        }
        /// <summary>
        /// Marker type for the empty replies xQuery builds; ProcessDeviceQue recognises them by it.
        /// </summary>
        const string m_DummyQuery = "internal-dummy-query-type";
        /// <summary>
        /// Answers an analyzer query using only its first query record. A patient id of "ALL", in
        /// any case, skips the lookup. Any other id looks up the query's specimen id in the routed
        /// buffer through xAstmUtil.makeQueue, and a non-null result is queued for sending.
        /// </summary>
        public void xQuery(xAstmStorage storage_)
        {
            var query = storage_.Header.Queries.FirstOrDefault();
            var handled = false;
            PacketBuffer pb = new PacketBuffer();
            pb = storage_.Serialize(pb);
            m_log.Debug2("Astm Query Message Received From " + ModuleName + "\n" + pb.GetRangeCopyAsString(0,pb.Length));

            if (query.f03_StartingRangeId.c01_PatientId.ToUpper() != "ALL")
            {
                var msg = xAstmUtil.makeQueue(query.f03_StartingRangeId.c02_SpecimenId, m_RoutedMsgBuffer);
                if (msg != null)
                {
                    msg.Storage.Terminator.f03_TerminationCode = "N";
                    m_DeviceMsgQue.Add(msg);
                    handled = true;
                }

            }
            // When nothing matched, the analyzer still gets an answer: a header and terminator
            // with no patients. Its empty MessageUid means no status message is sent for it.
            if (!handled)
            {
                //We don't have it so we'll create a null order and send it
                var storage = new xAstmStorage();
                storage.Header = new xAstmHeader(storage);
                storage.Header.f05_SenderId.Add(m_params.ParamString("sender_name", "HOST"));
                storage.Header.f05_SenderId.Add(m_params.ParamString("xlab_systemid", "P_1"));
                storage.Header.f10_ReceiverID.c01_c1 = m_params.ParamString("analyzer_name", "BIOLOS NEO");
                storage.Header.f10_ReceiverID.c02_c2 = m_params.ParamString("analyzer_id", "SYSTEM1");
                storage.Header.f12_ProcessingID = "P";
                storage.Header.f13_Version = "1";
                // Uses local time.
                storage.Header.f14_Timestamp = (DateTime.Now);
                storage.Terminator = new xAstmTerminator(storage);
                storage.Terminator.f03_TerminationCode = "N";
                var entry = new xAstmQueueEntry();
                entry.MessageUid = System.Guid.Empty;
                entry.ContainerXwmType = m_DummyQuery;


                entry.Storage = storage;
                m_DeviceMsgQue.Add(entry);

            }

        }

        /// <summary>
        /// Turns an analyzer comment code into text. Codes containing "ASTM" are split on '_': the
        /// second part picks the record kind and the fourth part names the field. For example
        /// "ASTM_9_x_F3" gives "ASTM Error in Message Order Field: F3". An exact key in m_Errors
        /// then overrides the result, so "S" gives "A shortage of sample". Anything else gives
        /// "Unknown Error".
        /// </summary>
        string getError(string code)
        {
            string err = "Unknown Error";

            if (code.Contains("ASTM"))
            {
                var parts = code.Split(new char[] { '_' });
                switch (parts[1])
                {
                    case "7":
                        err = "ASTM Error in Message Header Field: " + parts[3];
                        break;
                    case "8":
                        err = "ASTM Error in Message Patient Field: " + parts[3];

                        break;
                    case "9":
                        err = "ASTM Error in Message Order Field: " + parts[3];
                        break;
                    case "10":
                        err = "ASTM Error in Message Result Field: " + parts[3];
                        break;
                    case "11":
                        err = "ASTM Error in Message Comment Field: " + parts[3];

                        break;
                    case "12":
                        err = "ASTM Error in Message Enquiry Field: " + parts[3];

                        break;
                    case "13":
                        err = "ASTM Error in Message Terminator Field: " + parts[3];

                        break;
                    default:
                        break;
                }
            }
            if (m_Errors.ContainsKey(code))
            {

                err = m_Errors[code];

            }

            return err;
        }


        /// <summary>
        /// Converts an analyzer upload into the engine's form. Each test becomes its own order.
        /// Results are matched to it by the test code and the component after it, and codes become
        /// "code:component".
        /// </summary>
        public void xResults(xAstmStorage storage_)
        {
            m_log.Debug4("Message Received from Biolis: ");
            // Uploads without patients are logged and ignored.
            if (storage_.Header.Patients == null || storage_.Header.Patients.Count == 0)
            {
                m_log.Debug4("Message Received with no Patients");
                return;
            }
            // A reply with no results answers a downloaded order. It ends the response wait early
            // and reports the analyzer's comment code, if it sent one, as text with status STARTED.
            if (storage_.Header.Patients[0].Orders[0].Results.Count == 0)
            {
                m_log.Debug4("Message Received with no Results");
                // Stopping the timer keeps Wait4QueryResponse from also completing the same entry
                // later.
                m_TimerBox.StopTimer(eBiolisTimer.QueryResponse);

                if (vmMsg.Value != null)
                {
                    m_DeviceMsgQue.Remove(vmMsg.Value);
                }
                // Entries with Guid.Empty, such as the empty query replies, get no status message.
                if (vmMsg.Value != null && vmMsg.Value.MessageUid != System.Guid.Empty)
                {
                    SendStatusMessage(vmMsg.Value.MessageUid, kvStatusCode.TSSC_STARTED, storage_.Header.Patients[0].Orders[0].Comments.Count > 0 ? getError(storage_.Header.Patients[0].Orders[0].Comments[0].f04c1_CommentCode) : string.Empty);
                    m_RoutedMsgBuffer.Remove(vmMsg.Value);
                }
              
                vmMsg.Value = null;

                return;
            }
            // The outgoing message gets a new header that copies only the first sender id, the
            // receiver, processing id, version and timestamp from the analyzer's header.
            var final = new xAstmStorage();
            final.Header = new xAstmHeader(final)
            {
                f05_SenderId = new List<string>() { storage_.Header.f05_SenderId[0] },
                f10_ReceiverID = new xAstmReceiverIdInfo(final)
                {
                    c01_c1 = storage_.Header.f10_ReceiverID.c01_c1,
                    c02_c2 = storage_.Header.f10_ReceiverID.c02_c2
                },
                f12_ProcessingID = storage_.Header.f12_ProcessingID,
                f13_Version = storage_.Header.f13_Version,
                f14_Timestamp = storage_.Header.f14_Timestamp
            };
            foreach (var pat in storage_.Header.Patients)
            {
                
                // The patient is cloned into the new message.
                var p = pat.Clone(final, true);
                final.Header.Patients.Add(p);
                // The converted orders replace the patient's own in the outgoing message.
                p.Orders.Clear();

                xAstmOrder ord = null;
                // Numbers the outgoing orders from 1 across all of one patient's analyzer orders,
                // one number per test. Two orders with three tests each give sequence numbers 1 to
                // 6.
                int j = 1;
                foreach (var ordr in pat.Orders)
                {
                    if (ordr.Comments.Count != 0)
                    {
                        // Only the first order comment is given readable text; it is copied onto
                        // the outgoing order below.
                        ordr.Comments[0].f04c2_CommentText = getError(ordr.Comments[0].f04c1_CommentCode); 
                    }
                    // The first three instrument specimen ids are copied into every order made
                    // from this analyzer order. Fewer than three makes the indexing throw.
                    var sid = new List<string>() { ordr.f04_InstumentSpecimenIds[0], ordr.f04_InstumentSpecimenIds[1], ordr.f04_InstumentSpecimenIds[2] };
                    // When the third instrument specimen id contains "C", it replaces the first
                    // specimen id, which the new orders then use.
                    if (sid[2].Contains("C"))
                    {
                        
                        ordr.f03_SpecimenIds[0] = sid[2];
                    }
                    
                    
                    // Query-originated orders ("Q") mark the outgoing patient type as "12". All
                    // other action codes are normalised to "N" before the outgoing orders copy it.
                    if (ordr.f12_ActionCode == "Q")
                    {
                        p.f36x_PatientType = "12";
                    }
                    else
                    {
                        ordr.f12_ActionCode = "N";
                    }

                    foreach (var tc in ordr.f05_TestIds)
                    {
                        // For example test code "GLU" with first extra component "S" becomes
                        // "GLU:S". This is the form xLateOrder splits apart when sending orders
                        // back.
                        var tinfo = new xAstmTestInfo(final) { c04_TestCode = tc.c04_TestCode + ":" + tc.ExtraComps[0] };
                        ord = new xAstmOrder(final) { f02_SequenceNr = j++, f03_SpecimenIds = new List<string>() { ordr.f03_SpecimenIds[0] }, f04_InstumentSpecimenIds = sid, f06_Priorities = new List<string>() { ordr.f06_Priorities[0] }, f12_ActionCode = ordr.f12_ActionCode };
                        ord.f05_TestIds.Add(tinfo);
                        var type = "Other";
                        // Reverses the mapping in xLateOrder. "Serum", "Plasma", "Urine" and "CSF"
                        // become engine codes, and any other type becomes "Other".
                        switch (ordr.f16_SpecimenDescriptor.c01_SpecimenType)
                        {
                            case "Serum":
                                type = "SRM";
                                break;
                            case "Plasma":
                                type = "PLA";
                                break;
                            case "Urine":
                                type = "URN";
                                break;
                            case "CSF":
                                type = "CSF";
                                break;
                            default:
                                break;

                        }

                        ord.f16_SpecimenDescriptor = new xAstmSpecimenInfo(final) { c01_SpecimenType = type };
                        //store order with one test code - grouping can be only one test

                        p.Orders.Add(ord);

                        // Only results whose test code and component match this test are attached
                        // to its order.
                        var results = getResults4Order(ordr, tc);
                        // Result sequence numbers restart at 1 for each test and count only
                        // results that are kept.
                        var i = 1;
                        foreach (var rslt in results)
                        {
                            // Incomplete results are dropped. "F" results keep their status, and
                            // any other status is sent as "W".
                            if (rslt.f09_ResultStatus == "I") //Result Incomplete
                            {
                                continue;
                            }
                            else
                            {
                                if(rslt.f09_ResultStatus == "F")
                                {

                                }
                                else
                                {
                                    rslt.f09_ResultStatus = "W";
                                }

                                var r = new xAstmResult(final);
                                r.f02_SequenceNr = i++;
                                r.f04_ResulValues = new List<string> { rslt.f04_ResulValues[0] };
                                r.f05_Units = rslt.f05_Units;
                                r.f09_ResultStatus = rslt.f09_ResultStatus;
                                r.f13_CompletedTimestamp = rslt.f13_CompletedTimestamp;
                                // The test code uses the same "code:component" form as the order.
                                // The component also becomes the test name, or an empty string
                                // when it is null.
                                var rtest = new xAstmTestInfo(final) { c04_TestCode = rslt.f03_TestIds[0].c04_TestCode + ":" + rslt.f03_TestIds[0].ExtraComps[0] , c02_TestName = rslt.f03_TestIds[0].ExtraComps[0] ?? ""};
                                r.f03_TestIds.Add(rtest);
                                // A reference range is always added. Only the first of the
                                // analyzer's ranges is copied, and with none an empty range is
                                // sent.
                                xAstmRefRange rr = new xAstmRefRange(final);
                                if (rslt.f06_ReferenceRanges.Count > 0)
                                {
                                   
                                    rr.c01_Lo = rslt.f06_ReferenceRanges[0].c01_Lo;
                                    rr.c01_Hi = rslt.f06_ReferenceRanges[0].c01_Hi;
                                    rr.c02_Description = rslt.f06_ReferenceRanges[0].c02_Description;
                                }
                                r.f06_ReferenceRanges.Add(rr);

                                if (rslt.Comments.Count > 0)
                                {
                                    foreach (var com in rslt.Comments)
                                    {
                                        // Result comments keep their code and other fields, but
                                        // the text is always rebuilt from the code through
                                        // getError.
                                        var c = new xAstmComment(storage_) { f02_SequenceNr = com.f02_SequenceNr, f03_CommentSource = com.f03_CommentSource, f04c1_CommentCode = com.f04c1_CommentCode, f04c2_CommentText = getError(com.f04c1_CommentCode), f05_CommentType = com.f05_CommentType };
                                        r.Comments.Add(c);
                                    }
                                }
                                string abnormal = string.Empty;
                                // Only the first abnormal flag is read. PH and PL become HH and
                                // LL, H, L and N pass through, and any other flag becomes an empty
                                // string.
                                switch (rslt.f07_ResultAbnormal[0])
                                {
                                    case "H":
                                        abnormal = "H";
                                        break;
                                    case "PH":
                                        abnormal = "HH";
                                        break;
                                    case "L":
                                        abnormal = "L";
                                        break;
                                    case "PL":
                                        abnormal = "LL";
                                        break;
                                    case "N":
                                        abnormal = "N";
                                        break;
                                    default:
                                        break;
                                }

                                r.f07_ResultAbnormal.Add(abnormal);
                                ord.Results.Add(r);

                            }
                        }
                    }
                    // Order-level comments are attached to the order built for the last test of
                    // this analyzer order.
                    foreach (var com in ordr.Comments)
                    {
                        var c = new xAstmComment(storage_) { f02_SequenceNr = com.f02_SequenceNr, f03_CommentSource = com.f03_CommentSource, f04c1_CommentCode = com.f04c1_CommentCode, f04c2_CommentText = com.f04c2_CommentText, f05_CommentType = com.f05_CommentType };
                        ord.Comments.Add(c);
                    }
                }
                



            }

            //test code syntax
            //use - code:tubeType
            PacketBuffer pb = new PacketBuffer();
            // The converted message is serialized once, and the same bytes are logged and sent as
            // the results blob.
            pb = final.Serialize(pb);
            m_log.Debug4("Complete Messages received:\n" + pb.GetRangeCopyAsString(0, pb.Length));
            // Each upload gets a fresh MessageUid. The engine is the sender, and the data server
            // is the routing target.
            var resp = new xwmResults()
            {
                MessageUid = Guid.NewGuid(),
                SendingEntityUidType = kvKey.TSK_ITEMTYPE_DEVICE,
                SendingEntityUid = ConfigDb.Instance.EngineUid,
                RecipientEntityUidType = kvKey.TSK_ITEMTYPE_ENGINE_PROCESS,
                RecipientEntityUid = Guid.Empty,
                SourceDeviceUid = ModuleUid,
                BlobType = kvKey.TSK_WM_BLOB_CONTAINER_TYPE_ASTM,
                BinaryBlob = pb.GetRangeCopy(0,pb.Length)
            };
            PostToParent(new xmRoutedWireMessage(ModuleUid, ConfigDb.Instance.QuaritoDataServerUid, resp));

        }

        /// <summary>
        /// Results belong to a test when their test code and first extra component equal the
        /// test's.
        /// </summary>
        List<xAstmResult> getResults4Order(xAstmOrder order, xAstmTestInfo tc)
        {
           // FindAll returns a new list in the results' original order, possibly empty. Each
           // result's first test id and its first extra component are compared.
           return order.Results.FindAll((xr) =>
            {
                if (xr.f03_TestIds[0].c04_TestCode == tc.c04_TestCode && xr.f03_TestIds[0].ExtraComps[0] == tc.ExtraComps[0])
                    return true;
                else return false;
            });
        }

      

        #region OrderPrep - convert from ASTM to AstmBiolis
        /// <summary>
        /// Rewrites the engine's order message in place for the analyzer and returns the same
        /// object. ProcessDeviceQue passes it a clone, so the buffered order is untouched.
        /// </summary>
        public xAstmStorage xLateOrder(xAstmStorage storage_)
        {
            //Translate Header

            storage_.Header.f05_SenderId[0] = string.Format("{0}{1}{2}", m_params.ParamString("sender_name", "xLab").Trim(),storage_.ComponentDelimiter,  m_params.ParamString("xlab_systemid", "P_1").Trim());
            // Receiver name and id come from settings, trimmed, with defaults when absent.
            storage_.Header.f10_ReceiverID.c01_c1 = m_params.ParamString("analyzer_name", "BIOLIS50i").Trim();
            storage_.Header.f10_ReceiverID.c02_c2 = m_params.ParamString("analyzer_id", "System1").Trim();
            storage_.Header.f13_Version = "1";
            //Translate Patient
            foreach (var pat in storage_.Header.Patients)
            {
                pat.f06_Patient.c03_Initial = string.Empty;
                pat.f06_Patient.c04_Suffix = string.Empty;
                pat.f04_LabId = string.Empty;
                pat.f05_SSN = string.Empty;
                pat.f07_MothersMaidenName = string.Empty;
                // The first physician is sent as one id of the form "LastName,FirstName", and the
                // name parts are cleared.
                if (pat.f14_Physicians.Count > 0)
                {
                    pat.f14_Physicians[0].c01_ID = pat.f14_Physicians[0].c02_LastName + "," + pat.f14_Physicians[0].c03_FirstName;
                    pat.f14_Physicians[0].c02_LastName = string.Empty;
                    pat.f14_Physicians[0].c03_FirstName = string.Empty;
                    pat.f14_Physicians[0].c04_Initial = string.Empty;
                    pat.f14_Physicians[0].c05_Suffix = string.Empty;
                    pat.f14_Physicians[0].c06_Title = string.Empty;

                }
                pat.f15_VisitId = string.Empty;
                pat.f26_Location = String.Empty;
                pat.f35_DoseCat = string.Empty;
                pat.f36x_PatientType = string.Empty;
                foreach (var ord in pat.Orders)
                {
                    // Every order is sent with instrument specimen ids "0", "1", "1", replacing
                    // any earlier values.
                    ord.f04_InstumentSpecimenIds = new List<System.String>() { "0", "1", "1" };
                    foreach (var test in ord.f05_TestIds)
                    {
                        // Splits "code:component" back into parts. For example "GLU:S" becomes
                        // test code "GLU" with extra components "S" and "0". Codes without a colon
                        // are left unchanged.
                        var parts = test.c04_TestCode.Split(new char[] { ':' });
                        if (parts.Length >= 2)
                        {
                            test.ExtraComps.Add(parts[1]);
                            test.ExtraComps.Add("0");
                            test.c01_TestId = string.Empty;
                            test.c02_TestName = string.Empty;
                            test.c03_TestIdType = string.Empty;
                            test.c04_TestCode = parts[0];
                        }
                    }
                    // All three order timestamps are set to DateTime.MinValue.
                    ord.f07_RequestedOrderedTimestamp = DateTime.MinValue;
                    ord.f08_SpecimenCollectionTimestamp = DateTime.MinValue;
                    ord.f09_CollectionEndTimestamp = DateTime.MinValue;
                    var type = "Other";

                        // Engine specimen codes SRM, PLA, URN and CSF map to the analyzer's names;
                        // every other code becomes "Other".
                        switch (ord.f16_SpecimenDescriptor.c01_SpecimenType)
                        {
                            case "SRM":
                                type = "Serum";
                                break;
                            case "PLA":
                                type = "Plasma";
                                break;
                            case "URN":
                                type = "Urine";
                                break;
                            case "CSF":
                                type = "CSF";
                                break;
                            default:
                                break;

                        }

                        ord.f16_SpecimenDescriptor.c01_SpecimenType = type;
                        ord.f16_SpecimenDescriptor.c02_SpecimenSource = string.Empty;
                    ord.f26_RecordType = "O";

                }
            }
            return storage_;
        }
        #endregion

        #region IAstmCallback Methods

        /// <summary>
        /// After a successful send, engine orders stay in flight and start the response timer,
        /// ending either at the timeout or at an empty-result reply. Any other entry type, such as
        /// an empty query reply, is complete at once and leaves the queue.
        /// </summary>
        void IAstm1381Callback.OnAstmMessageSent(xAstmStorage storage_)
        {
            
            
            if (vmMsg.Value != null)
            {
                if (vmMsg.Value.ContainerXwmType == typeof(xwmOrder).AssemblyQualifiedName)
                {
                    m_TimerBox.StartTimer(eBiolisTimer.QueryResponse);
                }
                else
                {
                    m_DeviceMsgQue.Remove(vmMsg.Value);
                    vmMsg.Value = null;
                }
            }
        }

        /// <summary>
        /// A rejected message is reported as failed and removed from the queue, so it is not
        /// retried.
        /// </summary>
        void IAstm1381Callback.OnAstmMessageFail(xAstmStorage storage_)
        {
            SendStatusMessage(vmMsg.Value.MessageUid, kvStatusCode.TSSC_FAILURE, "Instrument Nak'ed message");
            m_DeviceMsgQue.Remove(vmMsg.Value);
            vmMsg.Value = null;


        }

        /// <summary>
        /// A message with any query record is treated as a query; everything else is handled as a
        /// result upload.
        /// </summary>
        void IAstm1381Callback.OnAstmMessageReceived(xAstmStorage storage_)
        {
            var qry = storage_.Header.Queries.FirstOrDefault();
            if (qry != null)
            {
                xQuery(storage_);
            }
            else
            {
                xResults(storage_);
            }
        }

        ILogger IAstm1381Callback.ProvideLogger()
        {
            return m_log;
        }

        string IAstm1381Callback.ProvideModuleName()
        {
            return ModuleName;
        }

        void IAstm1381Callback.SendToDevice(eAstmControlChar val_)
        {
            // Writes a single link control character to the resource opened in
            // HandleMessage(xmResourceOpen).
            WriteDataToConnector(m_ResourceUid, val_);
        }

        void IAstm1381Callback.SendToDevice(Guid frameUid_, PacketBuffer pb_)
        {
            // Writes a framed block to the same resource, tagged with the frame id from the ASTM
            // layer.
            WriteDataToConnector(m_ResourceUid, frameUid_, pb_);
        }

      
        #endregion
    }
}
