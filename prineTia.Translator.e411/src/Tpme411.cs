/*
 * Bridges an instrument that speaks ASTM over a connector resource and the parent message router.
 * Routed orders are deserialized, stored in a disk-backed buffer and, depending on the
 * "download_type" parameter, also queued for the instrument. A background thread checks once per
 * second and, while the link is Connected and no message is in flight, hands the head of
 * m_DeviceMsgQue to the ASTM engine. The engine's callbacks then clear the in-flight slot vmMsg,
 * send status messages and update both queues. Queries from the instrument are answered from the
 * disk buffer by sample id or with an empty reply. Result uploads are rebuilt record by record and
 * posted to the data server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using prineTia.Framework;

namespace prineTia.Translator.e411
{
    public class Tpme411 : xTranslatorBase, IAstm1381Callback
    {
        /// <summary>
        /// ASTM engine. It parses incoming bytes, calls back into this class through
        /// IAstm1381Callback, and writes frames through the SendToDevice methods below.
        /// </summary>
        private xAstm1381Impl        m_AstmImpl   = new xAstm1381Impl();

        /// <summary>
        /// Persistent store of routed orders in "&lt;ModuleName&gt;-queue.db" under the database
        /// directory. Entries stay until a download succeeds, so they can be requeued after a
        /// restart or found again when the instrument queries.
        /// </summary>
        private DiskBackedSyncList<xAstmQueueEntry> m_RoutedMsgBuffer;
        /// <summary>
        /// Messages waiting to be sent to the instrument. The head is only peeked when sent and is
        /// removed by the sent or fail callbacks.
        /// </summary>
        private SyncList<xAstmQueueEntry> m_DeviceMsgQue    = new SyncList<xAstmQueueEntry>();

        /// <summary>
        /// The message currently handed to the ASTM engine. Null means the link is free, and
        /// ToDeviceQueProc starts a new send only in that state.
        /// </summary>
        private VarMutex<xAstmQueueEntry> vmMsg = new VarMutex<xAstmQueueEntry>();
        /// <summary>
        /// Target of all device writes. Empty while no resource is open.
        /// </summary>
        private System.Guid m_ResourceUid = System.Guid.Empty;
        private ThreadProcImpl m_ThreadToDevice;

        /// <summary>
        /// ContainerXwmType marker for "no order" replies. These entries carry Guid.Empty as
        /// MessageUid, so sending them produces no status message and no disk-buffer removal.
        /// </summary>
        private const string m_DummyQuery = "internal-dummy-query-type";

        public Tpme411(xModule module_, xParamDictionary params_, IPluginActivator activator_) 
            : base(module_, params_, activator_)
        {

            // Only the file path is set up here; its contents are loaded in InitializeTranslator.
            m_RoutedMsgBuffer = new DiskBackedSyncList<xAstmQueueEntry>(m_log, System.IO.Path.Combine(ConfigDbBase<ConfigDb>.Instance.DatabaseDir, ModuleName + "-queue.db"));
        }

        protected override void InitializeTranslator()
        {
            // Persisted entries must be loaded before the queue rebuild below can find them.
            m_RoutedMsgBuffer.ReadFromDisk();

            m_AstmImpl.Initialize(this);


            // For every mode except QueryBased, including UploadOnly, all persisted orders are
            // queued for sending at startup. QueryBased entries wait for an instrument query
            // instead.
            if(m_params["download_type"] != "QueryBased")
            {
                // If it not query based put everything on the order uploads on the que.
                var entries = m_RoutedMsgBuffer.Find((itm) => itm.ContainerXwmType == typeof(xwmOrder).AssemblyQualifiedName);
                Log.Debug1("Preparing " + entries.Count + " que entries for auto download");
                foreach (xAstmQueueEntry x in entries)
                    m_DeviceMsgQue.Add(x);
            }
            // Starts with nothing in flight, so the sender thread may pick up the first queue
            // entry.
            vmMsg.Value = null;

            // The sender loop runs ToDeviceQueProc until Stop signals its exit event.
            m_ThreadToDevice = ThreadProcImpl.CreateThread("e411Out-" + ModuleName, ToDeviceQueProc);

             
        }

        protected override void DestroyTranslator()
        {
            try
            {
                // Leaving the Connected state first stops the sender loop from starting another
                // message while the thread is stopped.
                LinkState = eLinkState.Shutdown;
                if (m_ThreadToDevice != null)
                {
                    m_ThreadToDevice.Stop();
                    // The thread is joined before the engine is destroyed, so no message is handed
                    // to a destroyed engine.
                    m_ThreadToDevice.WaitForExit(-1);
                }

                m_AstmImpl.Destroy();
            }
            finally
            {
                // Runs even if stopping or destroying throws, so the translator always ends up
                // Disconnected.
                LinkState = eLinkState.Disconnected;
            }
        }

        #region Connect
        /// <summary>
        /// Opening completes asynchronously; success arrives as xmResourceOpen.
        /// </summary>
        private void ConnectToResource()
        {
            LinkState = eLinkState.Connecting;
            m_Connector.Post(new xmOpenResource(ModuleUid));
        }

        /// <summary>
        /// The stored resource uid is where SendToDevice writes. Setting Connected lets the sender
        /// thread start sending, and the ASTM state is reset to Idle.
        /// </summary>
        private void HandleMessage(xmResourceOpen xm_)
        {
            m_log.Debug4("Connected");
            m_ResourceUid = xm_.ResourceUid;
            LinkState = eLinkState.Connected;
            m_AstmImpl.AstmLinkState = eAstmLinkState.Idle;
        }

        /// <summary>
        /// Only the resource uid is cleared here; LinkState is left unchanged.
        /// </summary>
        private void HandleMessage(xmResourceClosed xm_)
        {
            m_log.Debug4("Disconnected");
            m_ResourceUid = System.Guid.Empty;
        }

        /// <summary>
        /// Raw bytes go to the ASTM engine, which assembles frames and raises the callbacks below.
        /// </summary>
        private void HandleMessage(xmDataAvailable xm_)
        {
            m_AstmImpl.HandleNewData(xm_.Data);
        }

        /// <summary>
        /// Transport errors are handled here; any other error is forwarded to the parent.
        /// </summary>
        private void HandleMessage(xmError xm_)
        {
            if (xm_ is xmTransportError err)
            {
                switch (err.TransportError)
                {
                    // A critical error reconnects at once, leaving vmMsg and the queue untouched.
                    case eTransportError.CriticalError:
                        LinkState = eLinkState.Disconnected;
                        m_AstmImpl.AstmLinkState = eAstmLinkState.Disconnected;
                        ConnectToResource();
                        break;

                    // The in-flight message is reported as Failed but stays in m_DeviceMsgQue.
                    // Clearing vmMsg makes it the next message sent once the link is Connected
                    // again.
                    case eTransportError.NonCriticalWarning:
                        LinkState = eLinkState.Disconnected;
                        m_AstmImpl.AstmLinkState = eAstmLinkState.Disconnected;
                        if (vmMsg.Value != null)
                        {
                            SendStatusMessage(vmMsg.Value.MessageUid, kvStatusCode.Failed, "Access II disconnected preventing an upload or order " + err.Message +
                                " prineTia will attempt to reconnect and send this message");
                        }
                        vmMsg.Value = null;
                        break;
                }
            }
            else
                PostToParent(xm_);
        }

        /// <summary>
        /// Successful transmission removes the entry from the device queue. Routed orders, which
        /// have a non-empty MessageUid, are also reported as Success and deleted from the disk
        /// buffer. Dummy replies are only dequeued.
        /// </summary>
        void IAstm1381Callback.OnAstmMessageSent(xAstmStorage storage_)
        {
            if (vmMsg.Value != null)
            {
                m_DeviceMsgQue.Remove(vmMsg.Value);
                if (vmMsg.Value.MessageUid != System.Guid.Empty)
                {
                    SendStatusMessage(vmMsg.Value.MessageUid, kvStatusCode.Success, "Download Complete");
                    m_RoutedMsgBuffer.Remove(xAstmUtil.findQueueEntry(vmMsg.Value.MessageUid, m_RoutedMsgBuffer));
                }

                vmMsg.Value = null;
            }
        }

        /// <summary>
        /// A NAK reports Failed and drops the entry from the device queue. A routed order stays in
        /// m_RoutedMsgBuffer.
        /// </summary>
        void IAstm1381Callback.OnAstmMessageFail(xAstmStorage storage_)
        {
            SendStatusMessage(vmMsg.Value.MessageUid, kvStatusCode.Failed, "Instrument Nak'ed message");
            m_DeviceMsgQue.Remove(vmMsg.Value);
            vmMsg.Value = null;
        }

        /// <summary>
        /// A message with a query record is answered with a stored order or with NoOrder. Any other
        /// message is treated as a result upload and forwarded.
        /// </summary>
        void IAstm1381Callback.OnAstmMessageReceived(xAstmStorage storage_)
        {
            // Only the first query record is considered.
            xAstmQuery query = storage_.Header.Queries.FirstOrDefault();

            PacketBuffer pb = new PacketBuffer();
            pb = storage_.Serialize(pb);
            m_log.Debug1("Astm Message Received: " + Environment.NewLine + pb.GetRangeCopyAsString(0, pb.Length));

            bool orderQueued = false;
            xAstmStorage _storage = new xAstmStorage();

            if (query != null)
            {
                // Component 0 is the sample id; components 1 to 6 are echoed back as instrument
                // specimen ids.
                IList<string> comps = query.f03_StartingRangeId.ExtraComps;
                string sampleId = QueryComp(comps, 0);

                // The sample id must parse as Int32. For example, "12345" passes, while "A123", an
                // empty value or "99999999999" (overflow) get the NoOrder reply.
                if (!System.Int32.TryParse(sampleId, out int result))
                {
                    m_log.Error("Illegal character in Sample ID from e411" + sampleId);
                    NoOrder(query);
                    return;
                    
                }

                m_log.Debug4("Checking Queue for Sample: " + sampleId);
                // A null result means no stored order exists for this sample id.
                xAstmQueueEntry entry = xAstmUtil.makeQueue(sampleId, m_RoutedMsgBuffer);
                if (entry != null)
                {
                    m_log.Debug4("Found Queue Entry");
                    xAstmStorage storage = new xAstmStorage();
                    xAstmHeader header = new xAstmHeader(storage);
                    header.f05_SenderId = new List<string>() { "host", "1" };
                    header.f10_ReceiverID = new xAstmReceiverIdInfo(storage) { c01_c1 = "cobas-e411"};
                    // The reply header uses fixed sender, receiver, comment, processing id and
                    // version values.
                    header.f11_Comment = "TSDWN^REPLY";
                    header.f12_ProcessingID = "P";
                    header.f13_Version = "1";
                    storage.Header = header;

                    xAstmPatient patient = new xAstmPatient(storage);
                    storage.Header.Patients.Add(patient);

                    xAstmOrder _order = new xAstmOrder(storage);
                    _order.f02_SequenceNr = 1;
                    _order.f03_SpecimenIds = new List<string> { sampleId };
                    // QueryComp turns missing components into empty strings, so this list always
                    // has six entries.
                    _order.f04_InstumentSpecimenIds = new List<string> { QueryComp(comps, 1),
                                                                          QueryComp(comps, 2),
                                                                          QueryComp(comps, 3),
                                                                          QueryComp(comps, 4),
                                                                          QueryComp(comps, 5),
                                                                          QueryComp(comps, 6)};
                    _order.f06_Priorities = new List<string>();
                    _order.f06_Priorities.Add("R");
                    _order.f12_ActionCode = "A";
                    _order.f16_SpecimenDescriptor = new xAstmSpecimenInfo(storage);
                    _order.f16_SpecimenDescriptor.c01_SpecimenType = "1";
                    _order.f26_RecordType = "O";

                    // Test codes are taken only from the first order of the stored entry's first
                    // patient. Each copied test gets the extra component "1".
                    foreach (xAstmTestInfo storedTest in entry.Storage.Header.Patients[0].Orders[0].f05_TestIds)
                    {
                        xAstmTestInfo _test = new xAstmTestInfo(storage);
                        _test.c04_TestCode = storedTest.c04_TestCode;
                        _test.ExtraComps = new List<string>();
                        _test.ExtraComps.Add("1");
                        _order.f05_TestIds.Add(_test);

                    }

                    // The terminator's termination code is set to "N".
                    storage.Terminator.f03_TerminationCode = "N";

                    storage.Header.Patients[0].Orders.Add(_order);

                    m_log.Debug4("Resonse to e411 query");

                    pb = new PacketBuffer();
                    pb = storage.Serialize(pb);
                    m_log.Debug1("Content:\n " + Environment.NewLine + pb.GetRangeCopyAsString(0, pb.Length));

                    // The stored order's MessageUid makes OnAstmMessageSent report it and drop it
                    // from the disk buffer.
                    xAstmQueueEntry que = new xAstmQueueEntry();
                    que.MessageUid = entry.MessageUid;
                    que.ContainerXwmType = typeof(xwmOrder).AssemblyQualifiedName;
                    que.Storage = storage;
                    m_DeviceMsgQue.Add(que);

                    // This flag marks that an order reply was queued. False
                    // means no stored order was found.
                    orderQueued = true;
                }

                if (orderQueued == false)
                {
                    // No stored order was found, so the instrument is answered with an order that
                    // has no tests.
                    NoOrder(query);
                    
                    return;
                }
            }
            else
            {
                // Result upload: each incoming result becomes its own order record in _storage,
                // which is then sent onward.
                foreach (xAstmPatient patient in storage_.Header.Patients)
                {
                    // The header is built for the first patient; the terminator and the result
                    // orders of every patient accumulate into the same _storage.
                    xAstmHeader header = new xAstmHeader(_storage) { f05_SenderId = storage_.Header.f05_SenderId,
                        f10_ReceiverID = storage_.Header.f10_ReceiverID,
                        f11_Comment = _storage.Header.f11_Comment,
                        f12_ProcessingID = _storage.Header.f12_ProcessingID,
                        f13_Version = _storage.Header.f13_Version};

                    // The header is assigned only for the first patient; later patients reuse it.
                    if (_storage.Header.Patients.Count == 0)
                        _storage.Header = header;

                    xAstmPatient _patient = new xAstmPatient(_storage);

                    _storage.Header.Patients.Add(_patient);


                    // The terminator is replaced on each patient, so the one built for the last
                    // patient is kept.
                    _storage.Terminator = new xAstmTerminator(_storage) { f02_SequenceNr = 1, f03_TerminationCode = storage_.Terminator.f03_TerminationCode };

                    xAstmOrder order = null;
                    xAstmResult result = null;


                    // Numbering restarts for each patient and counts results across all of that
                    // patient's orders. For example, orders with 2 and 1 results give sequence
                    // numbers 1, 2, 3.
                    int i = 1;
                    foreach (var myOrder in patient.Orders)
                    {

                        foreach (xAstmResult myResult in myOrder.Results)
                        {
                            // Only the first test id of a result is used, cut at the first slash.
                            // For example, "ABC/2" becomes "ABC", and a code without a slash is
                            // kept whole.
                            string testCode = myResult.f03_TestIds[0].c04_TestCode;
                            int slash = testCode.IndexOf('/');
                            if (slash != -1)
                                testCode = testCode.Substring(0, slash);

                            xAstmSerializableList<xAstmTestInfo> _testIds = new xAstmSerializableList<xAstmTestInfo>();
                            order = new xAstmOrder(_storage);
                            order.f02_SequenceNr = i++;
                            // Only the first specimen id (trimmed), first instrument specimen id,
                            // first result value and first abnormal flag are copied.
                            order.f03_SpecimenIds = new List<string> { myOrder.f03_SpecimenIds[0].Trim() };
                            order.f04_InstumentSpecimenIds = new List<string> { myOrder.f04_InstumentSpecimenIds[0] };
                            order.f05_TestIds.Add(new xAstmTestInfo(_storage) { c04_TestCode = testCode });

                            _testIds.Add(new xAstmTestInfo(_storage) { c04_TestCode = testCode });
                            result = new xAstmResult(_storage)
                            {
                                f02_SequenceNr = 1,
                                f03_TestIds = _testIds,
                                f04_ResulValues = new List<string>() { myResult.f04_ResulValues[0] },
                                f05_Units = myResult.f05_Units,
                                f07_ResultAbnormal = new List<string>() { myResult.f07_ResultAbnormal[0] },
                                f09_ResultStatus = myResult.f09_ResultStatus
                            };



                            order.Results.Add(result);
                            _patient.Orders.Add(order);
                        }
                    }
                }
                
                // The rebuilt storage is serialized; its bytes become the blob of the results wire
                // message.
                pb = new PacketBuffer();
                pb = _storage.Serialize(pb);

                m_log.Debug4("Sending to DataServer:");
                m_log.Debug4("\n" + pb.GetRangeCopyAsString(0, pb.Length));

                // Each upload gets a fresh MessageUid and is addressed to the configured data
                // server uid.
                xwmResults xwm = new xwmResults()
                {
                    MessageUid = System.Guid.NewGuid(),
                    SendingEntityUidType = kvKey.xDevice,
                    SendingEntityUid = ConfigDbBase<ConfigDb>.Instance.EngineUid,
                    RecipientEntityUidType = kvKey.prineTia,
                    RecipientEntityUid = System.Guid.Empty,
                    SourceDeviceUid = ModuleUid,
                    BlobType = kvKey.ASTM1381_DATA,
                    BinaryBlob = pb.GetRangeCopy(0, pb.Length)
                };

                PostToParent(new xmRoutedWireMessage(ModuleUid, ConfigDbBase<ConfigDb>.Instance.QuaritoDataServerUid, xwm));
            }
        }

        /// <summary>
        /// Returns an empty string when the list is null or the index is past its end. For example,
        /// with 3 components, index 5 gives "".
        /// </summary>
        private static string QueryComp(IList<string> comps_, int index_)
        {
            return comps_ != null && index_ < comps_.Count ? comps_[index_] : string.Empty;
        }

        /// <summary>
        /// Builds the same reply layout as a found order but with no tests, and without processing
        /// id or version in the header. It is queued with the dummy marker and an empty MessageUid.
        /// </summary>
        private void NoOrder(xAstmQuery query)
        {
            IList<string> comps = query.f03_StartingRangeId.ExtraComps;
            xAstmStorage storage = new xAstmStorage();
            xAstmHeader header = new xAstmHeader(storage);
            header.f05_SenderId = new List<string>() { "host", "1" };
            header.f10_ReceiverID = new xAstmReceiverIdInfo(storage) { c01_c1 = "cobas-e411" };
            header.f11_Comment = "TSDWN^REPLY";
            storage.Header = header;

            xAstmPatient patient = new xAstmPatient(storage);
            storage.Header.Patients.Add(patient);

            xAstmOrder _order = new xAstmOrder(storage);
            _order.f02_SequenceNr = 1;
            _order.f03_SpecimenIds = new List<string> { QueryComp(comps, 0) };
            _order.f04_InstumentSpecimenIds = new List<string> { QueryComp(comps, 1),
                                                                      QueryComp(comps, 2),
                                                                      QueryComp(comps, 3),
                                                                      QueryComp(comps, 4),
                                                                      QueryComp(comps, 5),
                                                                      QueryComp(comps, 6)};
            _order.f06_Priorities = new List<string>();
            _order.f06_Priorities.Add("R");
            _order.f12_ActionCode = "A";
            _order.f16_SpecimenDescriptor = new xAstmSpecimenInfo(storage);
            _order.f16_SpecimenDescriptor.c01_SpecimenType = "1";
            _order.f26_RecordType = "O";

            storage.Header.Patients[0].Orders.Add(_order);

            xAstmQueueEntry que = new xAstmQueueEntry();
            que.MessageUid = System.Guid.Empty;
            que.ContainerXwmType = m_DummyQuery;
            que.Storage = storage;
            m_DeviceMsgQue.Add(que);
        }
        
        ILogger IAstm1381Callback.ProvideLogger()
        {
            return m_log;
        }

        string IAstm1381Callback.ProvideModuleName()
        {
            return ModuleName;
        }

        /// <summary>
        /// Control characters and frames alike go to m_ResourceUid, which is Empty while no
        /// resource is open.
        /// </summary>
        void IAstm1381Callback.SendToDevice(eAstmControlChar val_)
        {
            WriteDataToConnector(m_ResourceUid, val_);
        }

        void IAstm1381Callback.SendToDevice(System.Guid frameUid_, PacketBuffer pb_)
        {
            WriteDataToConnector(m_ResourceUid, frameUid_, pb_);
        }


        /// <summary>
        /// The dynamic cast picks the HandleMessage overload matching the message's runtime type. A
        /// type with no matching overload makes the runtime binder throw.
        /// </summary>
        public override void ReceiveMessage(xmIMessage xm_)
        {
            HandleMessage((dynamic)xm_);
        }

        

        /// <summary>
        /// The run command is what starts the first connection.
        /// </summary>
        private void HandleMessage(xmRun xm_)
        {
            // Connect to the resource
            ConnectToResource();
        }

        private void HandleMessage(xmDeviceInfoReq xm_)
        {
            xmDeviceInfoAvailable m = new xmDeviceInfoAvailable(ModuleUid);
            m.DevInfo = new DeviceInfo() { DeviceUid = ModuleUid, DeviceType = kvDeviceType.Translator, DeviceName = ModuleName, DeviceDesc = this.m_module.description };
            PostToParent(m);
        }

        /// <summary>
        /// Routed messages that are not orders are ignored.
        /// </summary>
        private void HandleMessage(xmRoutedWireMessage xm_)
        {
            xwmOrder _ord = xm_.xwmMessage as xwmOrder;
            if (_ord != null)
            {
                PacketBuffer pb = new PacketBuffer(_ord.BinaryBlob, false);

                xAstmStorage storage = new xAstmStorage();
                // If deserialization fails, the order is logged and dropped, and nothing is
                // buffered or queued.
                if (!storage.Deserialize(pb, true))
                {
                    m_log.Error("Unable to deserilize ASTM from " + _ord.GetType() + ", " + _ord.MessageUid);
                    return;
                }

                
                // Version is forced to "1" on every routed order.
                storage.Header.f13_Version = "1";

                foreach (xAstmPatient patient in storage.Header.Patients)
                {
                    storage.Header.Patients[0].FormatDateTime_f08 = "yyyyMMdd";

                    
                    foreach (xAstmOrder myOrder in storage.Header.Patients[0].Orders)
                    {
                        // A blank priority is appended to each order of the first patient.
                        myOrder.f06_Priorities.Add(" ");
                    }
                }

                xAstmQueueEntry que = new xAstmQueueEntry()
                {
                    ContainerXwmType = _ord.GetType().AssemblyQualifiedName,
                    MessageUid = _ord.MessageUid,
                    Storage = storage
                };

                // QueryBased only stores the order until the instrument asks for it. Auto and
                // Manual both store it and queue it at once; they behave the same here. UploadOnly
                // discards it, and unknown values do nothing.
                switch (m_params["download_type"])
                {
                    case "QueryBased":
                        m_RoutedMsgBuffer.Add(que);
                        break;

                    case "Auto":
                        m_RoutedMsgBuffer.Add(que);
                        m_DeviceMsgQue.Add(que);
                        break;

                    case "Manual":
                        m_RoutedMsgBuffer.Add(que);
                        m_DeviceMsgQue.Add(que);
                        break;
                    case "UploadOnly":
                        m_log.Debug("Order received for an Upload Only Instrument");
                        break;
                }
            }
        }

        /// <summary>
        /// Peek leaves the entry at the head; only the callbacks remove it. vmMsg is set before the
        /// entry reaches the engine, so the sender loop will not start a second send.
        /// </summary>
        private void ProcessDeviceQue()
        {
            xAstmQueueEntry vm = m_DeviceMsgQue.Peek();
            if (vm == null)
                return;

            vmMsg.Value = vm;
            
            PacketBuffer pb = new PacketBuffer();
            // Order entries, including query replies built in OnAstmMessageReceived because they
            // carry the order type, get record type "Q" on every order. This overwrites the "O"
            // set there.
            if (vm.ContainerXwmType == typeof(xwmOrder).AssemblyQualifiedName)
            {
                foreach (xAstmPatient patient in vm.Storage.Header.Patients)
                {
                    patient.FormatDateTime_f08 = "yyyyMMdd";

                    foreach (xAstmOrder myOrder in patient.Orders)
                    {
                        myOrder.f26_RecordType = "Q";
                    }

                }
                pb = new PacketBuffer();
                pb = vm.Storage.Serialize(pb);
                m_log.Debug1("Queing ASTM Message: " + Environment.NewLine + pb.GetRangeCopyAsString(0, pb.Length));
                m_AstmImpl.QueMessageToDevice(vm.Storage);
            }
            else if (vm.ContainerXwmType == m_DummyQuery)
            {
                pb = new PacketBuffer();
                pb = vm.Storage.Serialize(pb);
                m_log.Debug1("Queing ASTM Message: " + Environment.NewLine + pb.GetRangeCopyAsString(0, pb.Length));
                m_AstmImpl.QueMessageToDevice(vm.Storage);
            }
        }

        /// <summary>
        /// WaitOne returns true once the exit event is set, which ends the loop. Otherwise it polls
        /// every 1000 ms, and at most one message is in flight at a time.
        /// </summary>
        private void ToDeviceQueProc(System.Threading.ManualResetEvent exitEvent_)
        {
            while (exitEvent_.WaitOne(1000) == false)
            {
                if (LinkState == eLinkState.Connected)
                {
                    if (!m_DeviceMsgQue.isEmpty)
                    {
                        if (vmMsg.Value == null)
                            ProcessDeviceQue();
                    }
                }
            }
        }

        #endregion
    }
}
