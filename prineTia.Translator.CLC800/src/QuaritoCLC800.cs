/*
 * Bridges an ASTM 1381 link to a CLC800 instrument and the host engine. Orders routed from the
 * parent are parsed and kept in a disk-backed buffer. When the instrument sends a query, matching
 * buffered orders are cloned, rewritten into the instrument's layout and put on a device queue;
 * messages without queries are treated as result uploads and posted to the parent. A background
 * thread sends the head of the device queue only while the link is connected and no message is in
 * flight, which is tracked by vmMsg. The ASTM sent and fail callbacks clear vmMsg and dequeue, and
 * that is what allows the next send.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using prineTia.Framework;

namespace prineTia.Translator.CLC800
{
    /// <summary>
    /// Acts both as a translator module and as the callback target of its own ASTM implementation,
    /// which receives this instance in InitializeTranslator.
    /// </summary>
    public class QuaritoCLC800 : prineTia.Framework.xTranslatorBase, IAstm1381Callback
    {
        /// <summary>
        /// Protocol engine that frames outgoing messages and parses incoming bytes; it reports back
        /// to this class through IAstm1381Callback.
        /// </summary>
        private prineTia.Framework.xAstm1381Impl m_AstmImpl = new xAstm1381Impl();
        /// <summary>
        /// Orders received from the parent, persisted to a per-module queue file so they survive
        /// restarts; an entry is removed only when the instrument accepts a message that carried
        /// its uid.
        /// </summary>
        private DiskBackedSyncList<xAstmQueueEntry> m_RoutedMsgBuffer;

        /// <summary>
        /// Messages built for the instrument, taken from the head in order by ProcessDeviceQue.
        /// </summary>
        private SyncList<xAstmCLC800QueueEntry> m_DeviceMsgQue = new SyncList<xAstmCLC800QueueEntry>();
        /// <summary>
        /// Holds the entry currently handed to the ASTM layer; null means nothing is in flight, so
        /// the send thread may take the next entry.
        /// </summary>
        private VarMutex<xAstmCLC800QueueEntry> vmMsg = new VarMutex<xAstmCLC800QueueEntry>();
        private ThreadProcImpl m_ThreadToDevice;
        /// <summary>
        /// Connector resource handle, Guid.Empty while disconnected; every write to the device
        /// targets it.
        /// </summary>
        private Guid m_ResourceUid = Guid.Empty;

        #region IAstm1381Callback
        /// <summary>
        /// Called when you need to send data to a device
        /// </summary>
        /// <param name="val_"></param>
        void IAstm1381Callback.SendToDevice(eAstmControlChar val_) { WriteDataToConnector(m_ResourceUid, val_); }

        /// <summary>
        /// Called when you need to send data to a device
        /// </summary>
        /// <param name="frameUid_"></param>
        /// <param name="pb_"></param>
        void IAstm1381Callback.SendToDevice(Guid frameUid_, PacketBuffer pb_) { WriteDataToConnector(m_ResourceUid, frameUid_, pb_); }

        /// <summary>
        /// Provide a logger for Astm use
        /// </summary>
        /// <returns></returns>
        ILogger IAstm1381Callback.ProvideLogger()
        {
            return m_log;
        }

        /// <summary>
        /// Provide a module name for Astm use
        /// </summary>
        /// <returns></returns>
        string IAstm1381Callback.ProvideModuleName()
        {
            return ModuleName;
        }
        /// <summary>
        /// Called when the Orders are sent sucess
        /// </summary>
        /// <param name="storage_"></param>
        void IAstm1381Callback.OnAstmMessageSent(xAstmStorage storage_)
        {
            // Acts only when a message is in flight; a sent callback with no tracked entry changes
            // nothing.
            if (vmMsg.Value != null)
            {

                // Each order uid carried by the reply gets a success status, and its buffered
                // entry is dropped so a later query cannot send it again. A terminator-only reply
                // has an empty uid list, so no status is sent for it.
                foreach (var msgUid in vmMsg.Value.OrdersMessageUid)
                {
                    //update status
                    SendStatusMessage(msgUid, kvStatusCode.OPERATION_SUCCESS, "Download Successful");

                    xAstmQueueEntry queEntry = xAstmUtil.findQueueEntry(msgUid, m_RoutedMsgBuffer);
                    if (queEntry != null)
                    {
                        m_RoutedMsgBuffer.Remove(queEntry);
                    }
                }
                //Message is sent, remove it from buffer
                //in case UpLoad failed, where msgUid is empty, dont update status
                m_DeviceMsgQue.Remove(vmMsg.Value);
                // Clearing the marker lets ToDeviceQueProc pick up the next queued message.
                vmMsg.Value = null;
            }
        }

        /// <summary>
        /// On a failed send, each carried order uid gets a NAK status and the entry leaves the
        /// device queue, but the orders stay in m_RoutedMsgBuffer, so a later query for the same
        /// patient can match them again.
        /// </summary>
        void IAstm1381Callback.OnAstmMessageFail(xAstmStorage storage_)
        {
            //The last message failed, clear the message
            if (vmMsg.Value != null)
            {
                foreach (var msgUid in vmMsg.Value.OrdersMessageUid)
                {
                    //update status
                    SendStatusMessage(msgUid, kvStatusCode.INSTRUMENT_NAKED_MESSAGE, "Instrument Nak'ed message");
                    xAstmQueueEntry queEntry = xAstmUtil.findQueueEntry(msgUid, m_RoutedMsgBuffer);
                }
                //remove it from buffer
                m_DeviceMsgQue.Remove(vmMsg.Value);
                vmMsg.Value = null;
            }
        }

        /// <summary>
        /// Splits incoming ASTM messages into result uploads and order queries: uploads go to the
        /// parent, and each query message is answered by queueing exactly one reply on
        /// m_DeviceMsgQue.
        /// </summary>
        void IAstm1381Callback.OnAstmMessageReceived(xAstmStorage storage_)
        {
            PacketBuffer dbg = new PacketBuffer();
            dbg = storage_.Serialize(dbg);
            m_log.Debug1("Astm Message Received: " + Environment.NewLine + dbg.GetRangeCopyAsString(0, dbg.Length));
            List<xAstmQuery> Queries = storage_.Header.Queries;
            // A message with no query records counts as a result upload.
            if (Queries.Count == 0)
            {
                //No Query found; Access uploaded
                xAstmStorage ret = new xAstmStorage();
                foreach (xAstmPatient pat_rec in storage_.Header.Patients)
                {
                    ret.Header = storage_.Header.Clone(ret, false);
                    xAstmPatient pat = pat_rec.Clone(ret, false);

                    ret.Header.Patients.Add(pat);

                    foreach (xAstmOrder ord_temp in pat_rec.Orders)
                    {
                        foreach (xAstmResult rec in ord_temp.Results)
                        {
                            xAstmOrder ord = ord_temp.Clone(ret, false);
                            ord.f05_TestIds = new xAstmSerializableList<xAstmTestInfo>();

                            // This appends to the clone ord, whose test list was just reset. It
                            // uses only the first test id of the result.
                            ord.f05_TestIds.Add(new xAstmTestInfo(ret) { c04_TestCode = rec.f03_TestIds[0].c04_TestCode });                            //need code, index 4 of testcode
                            ord.Results.Add(rec.Clone(ret));
                            pat.Orders.Add(ord);
                        }
                    }
                }

                //To post the results to the parent
                PacketBuffer pbTemp = new PacketBuffer();
                // The received storage is serialized whole into the blob and sent to the data
                // server through the parent, addressed by QuaritoDataServerUid.
                xwmResults xwmRes = new xwmResults()
                {
                    MessageUid = Guid.NewGuid(),
                    SendingEntityUidType = kvKey.ENGINE,
                    SendingEntityUid = ConfigDb.Instance.EngineUid,
                    RecipientEntityUidType = kvKey.QUARITO_DATA_SERVER,
                    RecipientEntityUid = Guid.Empty,
                    SourceDeviceUid = ModuleUid,
                    BlobType = kvKey.BLOB_ASTM,
                    BinaryBlob = storage_.Serialize(pbTemp).GetRangeCopy(0, pbTemp.Length),
                };
                PostToParent(new xmRoutedWireMessage(ModuleUid, ConfigDb.Instance.QuaritoDataServerUid, xwmRes));
                return;
            }

            //find matching queries (by SampleId) and add the sample ids to the matching queue entry
            List<xAstmQueueEntry> queriedOrders = new List<xAstmQueueEntry>();
            // Each query record is matched by its patient id against the buffered orders; the
            // returned entry is cloned, and only the clone is edited below.
            foreach (var query in Queries)
            {
                m_log.Debug("Processing Instrument Query: " + query.f03_StartingRangeId.c01_PatientId);
                xAstmQueueEntry queEntry = xAstmUtil.makeQueue(query.f03_StartingRangeId.c01_PatientId, m_RoutedMsgBuffer)?.Clone();
                if (queEntry != null)
                {
                    // Specimen ids go into the first order of the first patient: the query's
                    // specimen id, then any extra components; element 1 is then overwritten with a
                    // generated sample number and a literal "1" is appended. Example: from an
                    // empty list, specimen "S1" and one extra "X" give ["S1","X"], then ["S1",next
                    // id], then ["S1",next id,"1"].
                    queEntry.Storage.Header.Patients[0].Orders[0].f03_SpecimenIds.Add(query.f03_StartingRangeId.c02_SpecimenId); //sample id
                    foreach (string se in query.f03_StartingRangeId.ExtraComps)
                    {
                        queEntry.Storage.Header.Patients[0].Orders[0].f03_SpecimenIds.Add(se);
                    }
                    queEntry.Storage.Header.Patients[0].Orders[0].f03_SpecimenIds[1] = GetNextSampleId();
                    queEntry.Storage.Header.Patients[0].Orders[0].f03_SpecimenIds.Add("1");

                    queriedOrders.Add(queEntry);
                }
            }

            // When no query matched, the reply is a lone terminator with code "N" and an empty uid
            // list, so sending it updates no order status.
            if (queriedOrders.Count == 0)
            {
                //nothing matched, send a terminator only
                xAstmStorage ret_eolRec = new xAstmStorage();
                ret_eolRec.Terminator.f03_TerminationCode = "N";
                xAstmCLC800QueueEntry queueEntry_NotFound = new xAstmCLC800QueueEntry();
                queueEntry_NotFound.MessageUid = Guid.Empty;
                queueEntry_NotFound.ContainerXwmType = typeof(xwmOrder).AssemblyQualifiedName;
                queueEntry_NotFound.Storage = ret_eolRec;
                m_DeviceMsgQue.Add(queueEntry_NotFound);
            }
            else
            {
                //send data on astm
                xAstmStorage ret = new xAstmStorage();
                xAstmCLC800QueueEntry queueEntry = new xAstmCLC800QueueEntry();
                // Patient records in the reply are numbered from 1 in the order of the matched
                // queries.
                int patientSeqNr = 1;

                foreach (var queriedOrder in queriedOrders)
                {
                    // Every matched order uid is recorded so that OnAstmMessageSent or
                    // OnAstmMessageFail can report a status for each one.
                    queueEntry.OrdersMessageUid.Add(queriedOrder.MessageUid);
                    //take the patient from (n-th) queried order 
                    var sourcePatient = queriedOrder.Storage.Header.Patients[0];
                    xAstmPatient pat = sourcePatient.Clone(ret, false);
                    pat.f02_SequenceNr = patientSeqNr++;

                        /* pat */
                        pat.f03_PracticeId = string.Empty;
                        pat.f04_LabId = string.Empty;
                        // Last and first names are joined as "Last,First" in the last-name field;
                        // padding to 30 and then trimming only strips surrounding spaces and never
                        // shortens a longer name.
                        pat.f06_Patient.c01_LastName = (pat.f06_Patient.c01_LastName + "," + pat.f06_Patient.c02_FirstName).PadRight(30).Trim();
                        pat.f06_Patient.c02_FirstName = string.Empty;
                        pat.f06_Patient.c03_Initial = string.Empty;
                        pat.f06_Patient.c04_Suffix = string.Empty;
                        // The date of birth is sent as an age in the visit id field: whole years
                        // with unit "Y" when at least one year, otherwise months with "M", split
                        // by the storage's component delimiter. Example: with delimiter "^", 3
                        // years gives "3^Y" and 7 months gives "7^M".
                        var age = pat.f08_DOB.ToAge();
                        String sCalculatedAge = string.Empty;
                        if (age.Years > 0)
                        {
                            sCalculatedAge = String.Format("{0}{1}Y", age.Years.ToString(), ret.ComponentDelimiter);
                        }
                        else
                        {
                            sCalculatedAge = String.Format("{0}{1}M", age.Months.ToString(), ret.ComponentDelimiter);
                        }

                        pat.f15_VisitId = sCalculatedAge;
                        pat.componentVisit = true;

                        // Once the age is derived, the date of birth, physicians, location and
                        // patient type are cleared from the reply.
                        pat.f08_DOB = DateTime.MinValue;
                        pat.f14_Physicians = new xAstmSerializableList<xAstmPhysicianInfo>(); //no physician names
                        pat.f26_Location = String.Empty; //no answer to Access about location;
                        pat.f36x_PatientType = string.Empty; //no answer to Acceess about Patient cl

                        // Order sequence numbers run from 1 across all tests of this patient, not
                        // per source order.
                        int orderCounter = 1;
                    foreach (var order in sourcePatient.Orders)
                    {
                        // Each test id of each source order becomes its own order with priority
                        // "R", the current time, record type "O" and a copy of the source order's
                        // specimen ids.
                        foreach (var test in order.f05_TestIds)
                        {
                            //create new order for each test code
                            xAstmOrder singleTestCodeOrder = new xAstmOrder(ret)
                            {
                                f02_SequenceNr = orderCounter++
                                ,
                                f06_Priorities = new List<string> { "R" }
                                ,
                                f07_RequestedOrderedTimestamp = DateTime.Now
                                ,
                                f26_RecordType = "O"
                            };
                            singleTestCodeOrder.f05_TestIds.Add(test); //only add this test code
                            foreach (var spec in order.f03_SpecimenIds)
                            {
                                singleTestCodeOrder.f03_SpecimenIds.Add(spec);
                            }
                            string specimenType =  string.Empty;
                            // Specimen types map to numeric codes: SRM to 1, URN to 2, CSF to 3,
                            // and any other value, including null, to 5.
                            switch(order.f16_SpecimenDescriptor.c01_SpecimenType)
                            {
                                case "SRM":
                                    specimenType = "1";
                                    break;
                                case "URN":
                                    specimenType = "2";
                                    break;
                                case "CSF":
                                    specimenType = "3";
                                    break;
                                default:
                                    specimenType = "5";//Other
                                    break;
                            }
                            singleTestCodeOrder.f16_SpecimenDescriptor.c01_SpecimenType = specimenType;

                            pat.Orders.Add(singleTestCodeOrder);
                        }
                    }
                    ret.Header.Patients.Add(pat);
                }
                // One reply carries all matched patients and ends with termination code "N"; its
                // own uid is empty, and the order uids are kept in OrdersMessageUid.
                ret.Terminator.f03_TerminationCode = "N";
                //Set the correct type for the ASTM record
                queueEntry.MessageUid = Guid.Empty;
                queueEntry.ContainerXwmType = typeof(xwmOrder).AssemblyQualifiedName;
                queueEntry.Storage = ret;
                m_DeviceMsgQue.Add(queueEntry);
            }
        }
        #endregion
        /// <summary>
        /// Produces the sample number used in query replies. It is a counter kept in the module
        /// parameters that restarts at 1 on the first call of a new day and otherwise increments,
        /// and it is saved through ConfigDb so it persists. Example: stored 41 on the same day
        /// returns "42", and on a new day returns "1".
        /// </summary>
        private String GetNextSampleId()
        {
            int last_sample_id = 1;
            if (!m_params.ContainsKey("last_sampleid")) m_params.Add("last_sampleid", "0");
            last_sample_id = m_params.ParamInt("last_sampleid");
            if (LastSampleDateChanged() == true) { last_sample_id = 1; }
            else { last_sample_id += 1; }
            m_params["last_sampleid"] = last_sample_id.ToString();

            ConfigDb.Instance.InsertOrReplaceParams(m_params, this.ModuleName);
            return last_sample_id.ToString();
        }

        /// <summary>
        /// Compares today's yyyyMMdd with the stored date, stores today and returns true only when
        /// they differ; a missing date is recorded as today and counts as unchanged. The caller's
        /// InsertOrReplaceParams saves the stored date.
        /// </summary>
        private bool LastSampleDateChanged()
        {
            if (!m_params.ContainsKey("last_sampledate"))
            {
                m_params.Add("last_sampledate", DateTime.Now.ToString("yyyyMMdd"));
                return false;
            }
            string last_sampledate = m_params.ParamString("last_sampledate");
            if (last_sampledate == DateTime.Now.ToString("yyyyMMdd"))
            {
                return false;
            }
            m_params["last_sampledate"] = DateTime.Now.ToString("yyyyMMdd");
            return true;
        }
        /// <summary>
        /// Prepare connection to a device or Connector
        /// </summary>
        private void ConnectToResource()
        {
            // Link state stays CONNECTING until the connector answers with xmResourceOpen or an
            // error.
            LinkState = eLinkState.CONNECTING;
            //Request our connector to open the resource in the instrument link properties field
            m_Connector.Post(new xmOpenResource(ModuleUid));
        }

        #region xModule handlers
        /// <summary>
        /// Records the handle and marks both the module and the ASTM layer connected; the send
        /// thread checks LinkState before each send.
        /// </summary>
        private void HandleMessage(xmResourceOpen xm_)
        {
            m_log.Debug4("Connected");
            m_ResourceUid = xm_.ResourceUid;
            LinkState = eLinkState.CONNECTED;
            m_AstmImpl.AstmLinkState = eAstmLinkState.AL_Connected;
        }

        /// <summary>
        /// Clearing the handle and leaving CONNECTED stops the send thread from starting new sends.
        /// </summary>
        private void HandleMessage(xmResourceClosed xm_)
        {
            m_log.Debug4("Disconnected");
            m_ResourceUid = Guid.Empty;
            LinkState = eLinkState.DISCONNECTED;
        }

        private void HandleMessage(xmDataAvailable xm_)
        {
            // Raw connector bytes go to the ASTM layer, which answers through the callbacks above.
            m_AstmImpl.HandleNewData(xm_.Data);
        }

        private void HandleMessage(xmError xm_)
        {
            // Transport errors are consumed here. A remote error resets both link states and
            // reconnects at once. An access exception resets them, reports a NAK for the in-flight
            // entry and clears the marker. Any other transport error is ignored, while errors of
            // other types go to the parent.
            if (xm_ is xmTransportError)
            {
                xmTransportError ste = xm_ as xmTransportError;
                switch (ste.TransportError)
                {
                    case eTransportError.RemoteError:
                        {
                            LinkState = eLinkState.DISCONNECTED;
                            m_AstmImpl.AstmLinkState = eAstmLinkState.AL_Idle;
                            ConnectToResource();
                        }
                        break;
                    case eTransportError.AccessException:
                        {
                            LinkState = eLinkState.DISCONNECTED;
                            m_AstmImpl.AstmLinkState = eAstmLinkState.AL_Idle;
                            if (vmMsg.Value != null)
                            {
                               SendStatusMessage(vmMsg.Value.MessageUid, kvStatusCode.INSTRUMENT_NAKED_MESSAGE, "Access II disconnected preventing an upload or order " + xm_.Message+ " prineTia will attempt to reconnect and send this message");
                            }
                            // The entry is not removed from m_DeviceMsgQue, so ProcessDeviceQue
                            // peeks it again once LinkState is CONNECTED.
                            vmMsg.Value = null; //just let it bleed off the queue, access is not connected.
                        }
                        break;
                }
                return;
            }
            PostToParent(xm_);
        }

        public override void ReceiveMessage(xmIMessage xm_)
        {
            // The dynamic cast selects, at run time, the HandleMessage overload that matches the
            // message's actual type.
            HandleMessage((dynamic)xm_);
        }

        private void HandleMessage(xmRun xm_)
        {
            // Running the module only starts the connection; sending waits until xmResourceOpen
            // arrives.
            ConnectToResource();
        }


        private void HandleMessage(xmDeviceInfoReq xm_)
        {
            xmDeviceInfoAvailable m = new xmDeviceInfoAvailable(ModuleUid);
            m.DevInfo = new DeviceInfo()
            {
                DeviceUid = ModuleUid,
                DeviceType = kvDeviceType.MAIN_ANALYZER,
                DeviceName = ModuleName,
                DeviceDesc = m_module.description,
            };
            PostToParent(m);
        }

        /// <summary>
        /// Only xwmOrder payloads are handled. The blob is parsed as ASTM and, for the QueryBased,
        /// Auto and Manual download types, stored in the disk buffer under the order's message uid,
        /// where later queries find it. UploadOnly only logs, and a blob that fails to parse is
        /// logged and dropped.
        /// </summary>
        private void HandleMessage(xmRoutedWireMessage xm_)
        {
            if (xm_.xwmMessage is xwmOrder)
            {
                xwmOrder xwmo = xm_.xwmMessage as xwmOrder;
                PacketBuffer pb = new PacketBuffer(xwmo.BinaryBlob, false);

                xAstmStorage astm = new xAstmStorage();
                if (astm.Deserialize(pb, true) == false)
                {
                    m_log.Error("Unable to deserilize ASTM from " + xwmo.GetType() + ", " + xwmo.MessageUid);
                    return;
                }

                xAstmQueueEntry queEntry = new xAstmQueueEntry
                {
                    ContainerXwmType = xwmo.GetType().AssemblyQualifiedName
                   ,
                    MessageUid = xwmo.MessageUid
                   ,
                    Storage = astm
                };
                //depending on settings, add to buffer
                switch (m_params["download_type"]) //upload_type / download_type for consistency with AS versions
                {
                    case "QueryBased":
                        m_RoutedMsgBuffer.Add(queEntry);
                        break;
                    case "Auto":
                        {
                            //queue the record to be sent upon device connected state
                            m_RoutedMsgBuffer.Add(queEntry);
                        }
                        break;
                    case "Manual":
                        {
                            m_RoutedMsgBuffer.Add(queEntry);
                        }
                        break;
                    case "UploadOnly":
                        {
                            m_log.Debug("Order received for an Upload Only Instrument");
                        }
                        break;
                }
            }
        }
        private void logMsg(xAstmStorage storage_)
        {
            PacketBuffer pb = new PacketBuffer();
            pb = storage_.Serialize(pb);
            string strMsg = pb.GetRangeCopyAsString(0, pb.Length);
            m_log.Debug4("Sent to CLC800:");
            m_log.Debug4(strMsg);
        }
        /// <summary>
        /// Peeks rather than dequeues: the entry stays queued until a sent or fail callback removes
        /// it, and vmMsg marks it in flight so no second send starts.
        /// </summary>
        private void ProcessDeviceQue()
        {
            //get the top message from the que
            xAstmCLC800QueueEntry msg = m_DeviceMsgQue.Peek();
            if (msg == null)
            {
                return;
            }
            vmMsg.Value = msg;
            xAstmStorage astm = msg.Storage;
            logMsg(astm);
            m_AstmImpl.QueMessageToDevice(astm);
        }

        /// <summary>
        /// Wakes once a second, or exits when the event is set, and sends only when connected, the
        /// queue is non-empty and nothing is in flight, so the ASTM layer holds at most one message
        /// at a time.
        /// </summary>
        private void ToDeviceQueProc(ManualResetEvent exitEvent_)
        {
            Int32 sleepTime = 1000;
            while (true)
            {
                if (exitEvent_.WaitOne(sleepTime))
                    break;

                if (LinkState == eLinkState.CONNECTED && m_DeviceMsgQue.isEmpty == false && vmMsg.Value == null)
                {
                    ProcessDeviceQue();
                }
            }
        }
        #endregion


        public QuaritoCLC800(xModule module_, xParamDictionary params_, IPluginActivator activator_) : base(module_, params_, activator_)
        {
            // The buffer file sits in the database directory and is named after the module, giving
            // each instance its own queue.
            m_RoutedMsgBuffer = new DiskBackedSyncList<xAstmQueueEntry>(m_log, Path.Combine(ConfigDb.Instance.DatabaseDir, ModuleName + "-queue.db"));
        }

        /// <summary>
        /// Persisted orders are loaded before the ASTM layer starts, so queries arriving after
        /// startup can match them; the send thread is created last.
        /// </summary>
        protected override void InitializeTranslator()
        {
            m_RoutedMsgBuffer.ReadFromDisk();
            m_AstmImpl.Initialize(this);
            vmMsg.Value = null;
            m_ThreadToDevice = ThreadProcImpl.CreateThread("AccessOut-" + ModuleName, ToDeviceQueProc);
        }

        /// <summary>
        /// Sets DESTROYED first, stops the send thread and waits for it with no timeout, then tears
        /// down the ASTM layer; the finally block leaves the state DISCONNECTED even if teardown
        /// throws.
        /// </summary>
        protected override void DestroyTranslator()
        {
            try
            {
                LinkState = eLinkState.DESTROYED;
                if (m_ThreadToDevice != null)
                {
                    m_ThreadToDevice.Stop();
                    m_ThreadToDevice.WaitForExit(-1);
                }
                m_AstmImpl.Destroy();
            }
            finally
            {
                LinkState = eLinkState.DISCONNECTED;
            }
        }
    }
}
