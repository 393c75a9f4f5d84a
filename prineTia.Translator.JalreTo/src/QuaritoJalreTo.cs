/*
 * Queues routed result messages and sends them one at a time to a connector resource, auditing
 * each send, file upload and transport error in disk-backed lists. Incoming xwmResults blobs are
 * parsed as ASTM and added both to a persisted buffer and to an in-memory send queue, and
 * InitializeTranslator restores the queue from disk before starting the threads. A send thread
 * polls every 100 ms and writes the head entry only while nothing is in flight (vmMsg is null) and
 * the link is CONNECTED. A successful packet callback removes that entry and clears vmMsg. A
 * transport error clears vmMsg and sets a flag that a second thread checks every reconnect_timeout
 * milliseconds to reopen the resource.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using prineTia.Framework;


namespace prineTia.Translator.JalreTo
{
    /// <summary>
    /// Translator Plugin for JalreTo interface
    /// </summary>
    public 
        class QuaritoJalreTo : xTranslatorBase
    {
        /// <summary>
        /// Persisted copy of every parsed result not yet confirmed as sent, so unsent results
        /// survive a restart.
        /// </summary>
        private DiskBackedSyncList<xAstmQueueEntry> m_RoutedMsgBuffer;
        /// <summary>
        /// Runs ToDeviceQueProc; created in InitializeTranslator and stopped in DestroyTranslator.
        /// </summary>
        private ThreadProcImpl m_ThreadToDevice;
        private ThreadProcImpl m_ThreadReConnect;
        /// <summary>
        /// Delay between reconnect checks in milliseconds; replaced by the reconnect_timeout
        /// parameter during initialization.
        /// </summary>
        private int m_ReconTime = 60000;

        private DiskBackedSyncList<AuditQueEntry> m_WeltevikSent;
        private DiskBackedSyncList<AuditQueEntry> m_AuditError;
        private DiskBackedSyncList<AuditQueEntry> m_AuditFile;
        /// <summary>
        /// Set by transport errors and read by ReconProc; cleared once a reconnect is attempted or
        /// a resource opens.
        /// </summary>
        private bool m_Reconnect = false;
        /// <summary>
        /// Passed to each audit entry created for sent packets and files; replaced by the
        /// audit_limit parameter, default 500.
        /// </summary>
        private int m_AuditLimit = 500;

        /// <summary>
        /// CTOR for translator
        /// </summary>
        /// <param name="module_">The prineTia Module object</param>
        /// <param name="params_">The parameters associated with the module</param>
        /// <param name="activator_">The plugin activator that created this translator</param>
        public QuaritoJalreTo(xModule module_, xParamDictionary params_, IPluginActivator activator_) :
            base(module_, params_, activator_)
        {

            // Each list gets its own file under the configured database directory, named after the
            // module, e.g. module "Lab1" gives "Lab1-queue.db".
            m_RoutedMsgBuffer = new DiskBackedSyncList<xAstmQueueEntry>(m_log,
                Path.Combine(ConfigDb.Instance.DatabaseDir, ModuleName + "-queue.db"));
            m_WeltevikSent = new DiskBackedSyncList<AuditQueEntry>(m_log, Path.Combine(ConfigDb.Instance.DatabaseDir,  ModuleName + "-audit.db"));
            m_AuditError = new DiskBackedSyncList<AuditQueEntry>(m_log, Path.Combine(ConfigDb.Instance.DatabaseDir, ModuleName + "-auditerrors.db"));
            m_AuditFile = new DiskBackedSyncList<AuditQueEntry>(m_log, Path.Combine(ConfigDb.Instance.DatabaseDir, ModuleName + "-auditfile.db"));
        }

        /// <summary>
        /// Unique instance of this translator
        /// </summary>
        private Guid m_ResourceUid = Guid.Empty;
        /// <summary>
        /// In-memory send queue; its head is the next entry to send and stays there until
        /// OnPacketSent removes it.
        /// </summary>
        private SyncList<xAstmQueueEntry> m_DeviceMsgQue = new SyncList<xAstmQueueEntry>();
        /// <summary>
        /// Holds the entry currently being sent; null means the send thread may start another
        /// write.
        /// </summary>
        private VarMutex<xAstmQueueEntry> vmMsg = new VarMutex<xAstmQueueEntry>();

        /// <summary>
        /// Initilize the translator at startup
        /// </summary>
        protected override void InitializeTranslator()
        {
            // The lists are loaded before the queue is rebuilt and before the threads start, so
            // restored entries are sent first.
            m_RoutedMsgBuffer.ReadFromDisk();
            m_WeltevikSent.ReadFromDisk();
            m_AuditError.ReadFromDisk();
            m_AuditFile.ReadFromDisk();
            m_AuditLimit = m_params.ParamInt("audit_limit", "500");

            // Only entries whose stored container type matches xwmResults, the type HandleMessage
            // stores, are re-queued for sending.
            var messages = m_RoutedMsgBuffer.Find(itm => itm.ContainerXwmType == typeof(Framework.xwmResults).AssemblyQualifiedName);
            foreach (var msg in messages)
            {
                m_DeviceMsgQue.Add(msg);
            }

            // These callbacks finish each send, so they are attached before the send thread is
            // created.
            OnPacketSent += QuaritoJalreTo_OnPacketSent;
            OnFileSent += QuaritoJalreTo_OnFileSent;

            vmMsg.Value = null;

            m_ReconTime = m_params.ParamInt("reconnect_timeout", "60000");
            m_Reconnect = false;

            // Each thread is given the module name so several instances can run side by side.
            m_ThreadToDevice = ThreadProcImpl.CreateThread("OutFrameQue-" + ModuleName, ToDeviceQueProc);
            m_ThreadReConnect = ThreadProcImpl.CreateThread("ReCon-" + ModuleName, ReconProc);

        }

        /// <summary>
        /// Marks the link DISCONNECTING; DISCONNECTED is only set once xmResourceClosed arrives,
        /// after which the send thread reconnects on demand.
        /// </summary>
        protected void DisconnectFromResource()
        {
            LinkState = Framework.eLinkState.DISCONNECTING;
            m_Connector.Post(new xmCloseResource(ModuleUid, m_ResourceUid));
        }

        /// <summary>
        /// After file is sent
        /// </summary>
        /// <param name="packetUid"></param>
        /// <param name="params_"></param>
        private void QuaritoJalreTo_OnFileSent(System.Guid packetUid, xParamDictionary params_)
        {
            try
            {
                // Missing parameters appear as "Missing" in the note rather than failing the
                // audit.
                string NoteMessage = "Upload File To URL: " + params_.ParamString("URL", "Missing") + " On Port: " + params_.ParamString("Port", "Missing") + " File Path: " +
                            params_.ParamString("uploaded_file", "Missing");

                CreateAudit.CreateAuditEntry(m_AuditFile, NoteMessage, "File Audit", m_AuditLimit , kvStatusCode.STATUS_OK);

                // With connection_persistent false (default true) the resource is closed after
                // each file upload and reopened by the send thread when more data is queued.
                if (m_params.ParamBool("connection_persistent", "true") == false)
                {
                    DisconnectFromResource();
                }

            }

            catch (Exception ex)
            {
                m_log.Error("Exception: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// After packet is sent
        /// </summary>
        /// <param name="packetUid"></param>
        private void QuaritoJalreTo_OnPacketSent(System.Guid packetUid)
        {
            try
            {
                // A null value means no send is pending, for example when a transport error has
                // already cleared it, so the callback does nothing.
                if (vmMsg.Value != null)
                {
                    // Reads the first patient, first order and first specimen id; one the message
                    // lacks is audited empty.
                    var patient = vmMsg.Value.Storage.Header.Patients.FirstOrDefault() ?? new xAstmPatient(vmMsg.Value.Storage);
                    // The audited name is built as "Last,First I" from the patient record.
                    CreateAudit.CreateAuditEntry(m_WeltevikSent, vmMsg.Value.Storage, vmMsg.Value.ContainerXwmType,
                       patient.f03_PracticeId, patient.Orders.FirstOrDefault()?.f03_SpecimenIds.FirstOrDefault(), patient.f06_Patient.c01_LastName + "," + patient.f06_Patient.c02_FirstName + " " + patient.f06_Patient.c03_Initial, m_AuditLimit , kvStatusCode.STATUS_OK);

                    // Removing from both lists keeps the entry from being sent again now or
                    // restored after a restart.
                    m_DeviceMsgQue.Remove(vmMsg.Value);
                    m_RoutedMsgBuffer.Remove(vmMsg.Value);

                    // Clearing the slot lets the send thread take the next queued entry on its
                    // next poll.
                    vmMsg.Value = null;
                }
            }

            catch (Exception ex)
            {
                m_log.Error("Exception: " + ex.StackTrace);

            }
        }
        /// <summary>
        /// Destroy thsi translator at shut down
        /// </summary>
        protected override void DestroyTranslator()
        {
            // Stop ends each thread's loop through its exit event; waiting afterwards keeps
            // threads from running past shutdown.
            if (m_ThreadToDevice != null)
            {
                m_ThreadToDevice.Stop();
                m_ThreadToDevice.WaitForExit(-1);
            }

            if (m_ThreadReConnect != null)
            {
                m_ThreadReConnect.Stop();
                m_ThreadReConnect.WaitForExit(-1);
            }
        }


        /// <summary>
        /// Process xMessage back to parent
        /// </summary>
        /// <param name="xm_"></param>
        public override void ReceiveMessage(xmIMessage xm_)
        {
            // The dynamic cast picks the HandleMessage overload for the message's runtime type; a
            // type with no matching overload raises a RuntimeBinderException.
            HandleMessage((dynamic)xm_);
        }

        private void HandleMessage(xmRun xm_)
        {
            // Persistent links open at run time; otherwise the send thread opens the link when
            // data is queued.
            if (m_params.ParamBool("connection_persistent", "true"))
            {
                ConnectToResource();
            }
        }


        /// <summary>
        /// Answers a device information request with a generic device record built from the
        /// module's id, name and description.
        /// </summary>
        private void HandleMessage(xmDeviceInfoReq xm_)
        {
            xmDeviceInfoAvailable ack = new xmDeviceInfoAvailable(ModuleUid);
            ack.DevInfo = new DeviceInfo()
            {
                DeviceUid = ModuleUid
                ,
                DeviceType = kvDeviceType.DEV_GENERIC
                ,
                DeviceName = ModuleName
                ,
                DeviceDesc = m_module.description
            };

            PostToParent(ack);
        }

        private void HandleMessage(xmRoutedWireMessage xm_)
        {
            try
            {
                if (xm_.xwmMessage is xwmResults)
                {
                    var resultMsg = xm_.xwmMessage as xwmResults;

                    // The result's binary blob is parsed as ASTM; a parse failure is logged and
                    // the message is dropped without being queued.
                    PacketBuffer frame = new PacketBuffer(resultMsg.BinaryBlob, false);
                    xAstmStorage astm = new xAstmStorage();
                    xAstmQueueEntry qEntry;


                    if (!astm.Deserialize(frame, true))
                    {
                        m_log.Error(@"Unable to deserilize ASTM from " + resultMsg?.GetType().ToString() + ", " +
                            resultMsg.MessageUid.ToString());
                    }
                    else
                    {
                        qEntry = new xAstmQueueEntry()
                        {
                            ContainerXwmType = resultMsg.GetType().AssemblyQualifiedName,
                            MessageUid = resultMsg.MessageUid,
                            Storage = astm
                        };

                        // The entry is persisted before it enters the send queue, so a queued
                        // entry always has a disk copy.
                        m_RoutedMsgBuffer.Add(qEntry);
                        m_DeviceMsgQue.Add(qEntry);
                    }
                }

                else
                {
                    // Any other wire message type is logged and ignored.
                    m_log.Error("Wire Message not = xwmResults received");
                }

            }

            catch (Exception ex)
            {
                m_log.Error("Exception: " + ex.StackTrace);

            }
        }

        /// <summary>
        /// Only posts the open request; the link counts as connected once xmResourceOpen arrives.
        /// </summary>
        private void ConnectToResource()
        {
                LinkState = eLinkState.CONNECTING;
                m_Connector.Post(new xmOpenResource(ModuleUid));
        }

        private void HandleMessage(xmResourceOpen xm_)
        {
            m_log.Info("Connected");
            m_Reconnect = false;

            // This resource id is the target of every WriteDataToConnector call in the send
            // thread.
            m_ResourceUid = xm_.ResourceUid;
            LinkState = eLinkState.CONNECTED;
        }

        private void HandleMessage(xmResourceClosed xm_)
        {
            m_log.Info("Disconnected");

            // With the link DISCONNECTED, the send thread reconnects on its next poll if entries
            // are waiting.
            m_ResourceUid = Guid.Empty;
            LinkState = eLinkState.DISCONNECTED;
        }

        /// <summary>
        /// Incoming data from the resource is ignored.
        /// </summary>
        private void HandleMessage(xmDataAvailable xm_)
        {

        }

        private void HandleMessage(xmError xm_)
        {
            try
            { 
                // Transport errors are handled here; every other error is forwarded to the parent.
                if (xm_ is xmTransportError)
                {
                var transportError = xm_ as xmTransportError;

                //Record the Audit (Error) 
                switch (transportError.TransportError)
                {
                    // IO and timeout errors notify the sender that the result is delayed, then set
                    // WAITCONNECTED, a state in which the send thread does not connect by itself,
                    // leaving the reconnect to ReconProc.
                    case eTransportError.ERROR_EXCEPTION_IO:
                        m_log.Error("Connection IoError: See Audit Log");
                        ErrorAudit("IoError " + xm_.Message);
                        if (vmMsg.Value != null)
                        {
                            base.SendStatusMessage(vmMsg.Value.MessageUid, kvStatusCode.STATUS_ERROR, "Host disconnected preventing the sending of results " + transportError.Message + " prineTia will attempt to reconnect and send this message", kvErrorCode.ERROR_OK);
                        }
                        vmMsg.Value = null;
                        // The failed entry was only peeked, so it stays at the head of the queue
                        // and is resent after reconnecting.
                        LinkState = eLinkState.WAITCONNECTED;
                        m_Reconnect = true;
                        break;

                    case eTransportError.ERROR_TIMEOUT:
                        m_log.Error("Connection TimeOut: See Audit Log");
                        ErrorAudit("Timeout " + xm_.Message);
                        if (vmMsg.Value != null)
                        {
                            base.SendStatusMessage(vmMsg.Value.MessageUid, kvStatusCode.STATUS_ERROR, "Host disconnected preventing the sending of results " + transportError.Message + " prineTia will attempt to reconnect and send this message", kvErrorCode.ERROR_OK);
                        }
                        vmMsg.Value = null;
                        LinkState = eLinkState.WAITCONNECTED;
                        m_Reconnect = true;
                        break;

                    // A missing path puts the link in ERROR but still requests a reconnect.
                    case eTransportError.ERROR_PATH_NOT_FOUND:
                        m_log.Error("Connection PathNotFound: See Audit Log");
                        ErrorAudit("PathNotFound " + xm_.Message);
                        if (vmMsg.Value != null)
                        {
                            base.SendStatusMessage(vmMsg.Value.MessageUid, kvStatusCode.STATUS_ERROR, "Host disconnected preventing the sending of results " + transportError.Message + " prineTia will attempt to reconnect and send this message", kvErrorCode.ERROR_OK);
                        }
                        LinkState = eLinkState.ERROR;
                        m_Reconnect = true;
                        break;
                }

                // Clears the pending send for every transport error code, including codes the
                // switch does not list.
                vmMsg.Value = null;


                }
            else
            {
                PostToParent(xm_);
            }
            }

            catch (Exception ex)
            {
                m_log.Error("Exception: " + ex.StackTrace);
            }

        }

        private void ErrorAudit(string message_)
        {
            // Error audits are written to the error list with a fixed limit of 500.
            CreateAudit.CreateAuditEntry(m_AuditError, message_ , "AuditError", 500, kvStatusCode.STATUS_ERROR);
        }

        //Reconnect Thread
        private void ReconProc(ManualResetEvent exitEvent_)
        {
            while (true)
            {
                // WaitOne returns true when the exit event is set, which ends the thread; after a
                // timeout the reconnect flag is checked.
                if (exitEvent_.WaitOne(m_ReconTime))
                    return;

                //then we need to connect
                if (m_Reconnect== true)
                {
                    m_log.Info("Attempting to re-connect");
                    // The flag is cleared before connecting, so one error causes at most one
                    // attempt per interval.
                    m_Reconnect = false;
                    ConnectToResource();
                }
            }
        }
        //To Device thread
        private void ToDeviceQueProc(ManualResetEvent exitEvent_)
        {
            while (true)
            {
                // Polls every 100 ms and exits once shutdown is signalled.
                if (exitEvent_.WaitOne(100))
                    break;
                if (!m_DeviceMsgQue.isEmpty)
                {
                    if (vmMsg.Value == null)
                    {
                        // Only a DISCONNECTED link is reopened here; CONNECTING, WAITCONNECTED and
                        // ERROR are left to finish or to ReconProc.
                        if (LinkState != eLinkState.CONNECTED)
                        {
                            if (LinkState == eLinkState.DISCONNECTED)
                            {
                                ConnectToResource();
                            }
                        }
                        else
                        {

                            // Peek leaves the entry in the queue, so an entry whose write fails is
                            // retried.
                            var entry = m_DeviceMsgQue.Peek();
                            vmMsg.Value = entry;

                            PacketBuffer frame = new PacketBuffer();
                            frame = entry.Storage.Serialize(frame);
                            m_log.Debug4("Sending ASTM Results to Weltevik\n" + frame.GetRangeCopyAsString(0, frame.Length));

                            // Each write gets a fresh packet id; completion arrives through
                            // OnPacketSent.
                            WriteDataToConnector(m_ResourceUid, Guid.NewGuid(), frame);
                            
                        }
                    }
                }
            }
        }
    }
}
