/*
 * Translator module linking the H60 analyser to the prineTia framework. Orders routed from the
 * parent arrive as ASTM and are queued according to download_type; the analyser's SOAP sample
 * queries pull the matching order, reshape it as a CBC order and return it as ASTM text. HL7 ORU
 * results are converted to one ASTM message per patient and posted to the data server.
 * InitializeTranslator opens the SOAP host, restores the queue from disk and may start the polling
 * thread; DestroyTranslator stops the thread before disposing the host. vmMsg holds the order in
 * progress and is shared by that thread, the error handler and the query path.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;

// Service/hosting using:
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Net;

using prineTia.Framework;

namespace prineTia.Translator.H60
{
    public class QuaritoH60: xTranslatorBase
    {
        /// <summary>
        /// Guid.Empty until xmResourceOpen supplies the resource id; reset to Empty on
        /// xmResourceClosed.
        /// </summary>
        private System.Guid m_ResourceUid = System.Guid.Empty;
        private ServiceHost m_host = null;

        /// <summary>
        /// Persisted to "&lt;ModuleName&gt;-queue.db" in the configuration database directory, so
        /// queued orders survive a restart; ProcessQuery searches this list.
        /// </summary>
        private DiskBackedSyncList<xAstmQueueEntry> m_RoutedMsgBuffer = null;
        /// <summary>
        /// In-memory queue of orders waiting for the device, polled by ToDeviceQueProc; filled only
        /// for Auto and Manual download types.
        /// </summary>
        private SyncList<xAstmQueueEntry> m_DeviceMsgQue = new SyncList<xAstmQueueEntry>();
        private ThreadProcImpl m_ThreadToDevice = null;
        /// <summary>
        /// Non-null while an order is being handled; the polling loop starts another order only
        /// when this is null.
        /// </summary>
        private VarMutex<xAstmQueueEntry> vmMsg = new VarMutex<xAstmQueueEntry>();

        ///<summary> Translator QUARITO Constructor </summary>
        public QuaritoH60(xModule module_, xParamDictionary params_, IPluginActivator activator_) : base(module_, params_, activator_)
        {
            m_RoutedMsgBuffer = new DiskBackedSyncList<xAstmQueueEntry>(m_log, Path.Combine(ConfigDb.Instance.DatabaseDir, ModuleName + "-queue.db"));
        }

        /// <summary>
        /// Sets Connecting and asks the framework to open the resource; the xmResourceOpen reply
        /// sets Idle, which is the state the polling loop waits for.
        /// </summary>
        private void ConnectToResource()
        {
            LinkState = eLinkState.Connecting;
            m_Connector.Post(new xmOpenResource(ModuleUid));
        }

        private void HandleMessage(xmResourceOpen xm_)
        {
            m_log.Debug4("Connected");
            m_ResourceUid = xm_.ResourceUid;
            LinkState = eLinkState.Idle;
        }

        private void HandleMessage(xmResourceClosed xm_)
        {
            m_log.Debug4("Disconnected");
            m_ResourceUid = Guid.Empty;
        }

        private void HandleMessage(xmDataAvailable xm_)
        {
        }

        private void HandleMessage(xmError xm_)
        {
            if (xm_ is xmTransportError)
            {
                xmTransportError err = xm_ as xmTransportError;

                switch (err.TransportError)
                {
                    // Stops the link and reports the pending order as an error, then clears vmMsg
                    // so an order can be picked again. Only an unexpected close triggers a
                    // reconnect; other transport error codes leave the state unchanged.
                    case eTransportError.PortNotFound:
                        LinkState = eLinkState.Stopped;
                        if (vmMsg.Value != null)
                        {
                            SendStatusMessage(vmMsg.Value.MessageUid, kvStatusCode.Error, "Access II disconnected preventing an upload or order " + err.Message + " prineTia will attempt to reconnect and send this message", kvErrorCode.None);
                            vmMsg.Value = null;
                        }
                        break;
                    case eTransportError.PortUnexpectedClose:
                        LinkState = eLinkState.Stopped;
                        ConnectToResource();
                        break;
                }
            }
            else
            {
                PostToParent(xm_);
            }
        }

        ///<summary>Handle recieved messages</summary>
        public override void ReceiveMessage(xmIMessage xm_)
        {
            // The dynamic cast makes the runtime pick the HandleMessage overload that matches the
            // message's actual type; a type with no matching overload throws a
            // RuntimeBinderException.
            HandleMessage((dynamic)xm_);
        }

        private void HandleMessage(xmRun xm_)
        {
            ConnectToResource();
        }

        private void HandleMessage(xmDeviceInfoReq xm_)
        {
            var result = new xmDeviceInfoAvailable(ModuleUid);
            result.DevInfo = new DeviceInfo()
            {
                DeviceUid = ModuleUid,
                DeviceType = kvDeviceType.Device,
                DeviceName = ModuleName,
                DeviceDesc = m_module.description
            };

            PostToParent(result);
        }

        private void HandleMessage(xmRoutedWireMessage xm_)
        {
            // Only xwmOrder wire messages are handled; any other routed message is ignored.
            if (xm_.xwmMessage is xwmOrder)
            {
                xwmOrder xwmMessage = xm_.xwmMessage as xwmOrder;

                PacketBuffer buffer = new PacketBuffer(xwmMessage.BinaryBlob, false);
                var storage = new xAstmStorage();
                // A blob that fails ASTM deserialization is logged and dropped without any status
                // being sent.
                if (!storage.Deserialize(buffer, true))
                {
                    m_log.Error("Unable to deserilize ASTM from " + xwmMessage.GetType() + ", " + xwmMessage.MessageUid);
                    return;
                }

                var message = new xAstmQueueEntry()
                {
                    ContainerXwmType = xwmMessage.GetType().AssemblyQualifiedName,
                    MessageUid = xwmMessage.MessageUid,
                    Storage = storage
                };

                // Auto and Manual both persist the order and queue it for the device. QueryBased
                // only persists it, so it can be reached only by a query, and UploadOnly rejects
                // it with an error status. Any other value does nothing with the order.
                switch (m_params["download_type"])
                {
                    case "Auto":
                        // store in que and try to start it up
                        m_RoutedMsgBuffer.Add(message);
                        m_DeviceMsgQue.Add(message);
                        break;
                    case "Manual":
                        // store in que
                        m_RoutedMsgBuffer.Add(message);
                        m_DeviceMsgQue.Add(message);
                        break;
                    case "QueryBased":
                        // store in que
                        m_RoutedMsgBuffer.Add(message);
                        break;
                    case "UploadOnly":
                        SendStatusMessage(message.MessageUid, kvStatusCode.Error, "Excell does not accept Downloaded Orders", kvErrorCode.None);
                        break;
                }
            }
        }

        /// <summary>
        /// Takes the given item, or peeks at the head of the device queue without removing it, and
        /// marks it as in progress in vmMsg. For orders, it blanks physician IDs and reduces each
        /// order to a single "CBC" test. Items stay queued; ProcessQuery does the removal.
        /// </summary>
        private void ProcessDeviceQue(xAstmQueueEntry nextItem_ = null)
        {
            var nextItem = nextItem_ ?? m_DeviceMsgQue.Peek();

            if (nextItem == null)
            {
                return;
            }

            vmMsg.Value = nextItem;

            // Entries are recognised as orders by comparing the stored assembly-qualified type
            // name.
            if (nextItem.ContainerXwmType == typeof(xwmOrder).AssemblyQualifiedName)
            {
                foreach (var patient in nextItem.Storage.Header.Patients)
                {
                    foreach (var physician in patient.f14_Physicians)
                    {
                        physician.c01_ID = string.Empty;
                    }

                    // slightly clunky logic to arbitrarily convert whatever order into a CBC order for H60
                    foreach (var patientOrder in patient.Orders)
                    {
                        // Requires each order to carry at least one test id; only the first is
                        // kept, recoded to "CBC", and priorities, action code, specimen type and
                        // record type are blanked.
                        var testInfo = patientOrder.f05_TestIds[0];
                        testInfo.c04_TestCode = "CBC";
                        patientOrder.f05_TestIds.Clear();
                        patientOrder.f05_TestIds.Add(testInfo);
                        patientOrder.f06_Priorities.Clear();
                        patientOrder.f12_ActionCode = String.Empty;
                        patientOrder.f16_SpecimenDescriptor.c01_SpecimenType = String.Empty;
                        patientOrder.f26_RecordType = String.Empty;
                    }
                }
            }
        }

        /// <summary>
        /// A sample query: the queued order for the sample, taken from the queue and shaped by
        /// ProcessDeviceQue, is reported sent and answered as its ASTM text; null when none is queued.
        /// </summary>
        public string ProcessQuery(string sampleId_)
        {
            // A null from makeQueue yields a null reply, which the SOAP service replaces with its
            // placeholder text.
            var msg = xAstmUtil.makeQueue(sampleId_, m_RoutedMsgBuffer);
            if (msg == null)
            {
                return null;
            }

            ProcessDeviceQue(msg);
            // Removing the entry from both the device queue and the disk-backed buffer means a
            // second query for the same sample finds nothing.
            m_DeviceMsgQue.Remove(msg);
            m_RoutedMsgBuffer.Remove(msg);
            vmMsg.Value = null;
            SendStatusMessage(msg.MessageUid, kvStatusCode.COMPLETE, "Download Complete");
            return msg.Storage.ToString();
        }

        /// <summary>
        /// Wakes once a second and exits as soon as exitEvent_ is signalled. It starts the next
        /// order only when the link is Idle, the device queue is non-empty and no order is in
        /// progress.
        /// </summary>
        private void ToDeviceQueProc(ManualResetEvent exitEvent_)
        {
            while (true)
            {
                if (exitEvent_.WaitOne(1000))
                {
                    break;
                }

                if (LinkState == eLinkState.Idle)
                {
                    if (!m_DeviceMsgQue.isEmpty)
                    {
                        if (vmMsg.Value == null)
                        {
                            ProcessDeviceQue();
                        }
                    }
                }
            }
        }

        /// <summary> Implementor overrideable </summary>
        protected override void InitializeTranslator()
        {
            // NOTE: All configurable items should be read
            // by the initializer here and store in instance variables.
            // Don't read them out of parms at runtime.

            ushort port = m_params.ParamUShort("service_port", "8100");
            string host = m_params.ParamString("service_host", Dns.GetHostName());

            Uri baseAddress = new Uri(string.Format("http://{0}:{1}/h60/service/", host, port));
            m_host = new H60SoapServiceHost(new DsLisServiceSoap(this), m_log, baseAddress);

            foreach (var uri in m_host.BaseAddresses)
            {
                m_log.Info(string.Format("Listing on URI: {0} PORT: {1}", uri.AbsoluteUri, uri.Port));
            }

            m_host.Open();

            bool startThread = false;
            // initialize que and resend pending messages
            m_RoutedMsgBuffer.ReadFromDisk();

            switch (m_params["download_type"])
            {
                case "Auto":                
                    foreach (var msg in m_RoutedMsgBuffer.Find(itm => itm.ContainerXwmType == typeof(xwmOrder).AssemblyQualifiedName))
                    {
                        m_DeviceMsgQue.Add(msg);
                    }
                    startThread = true;
                    break;
                case "Manual":
                    startThread = true;
                    break;
                case "QueryBased":
                    startThread = true;
                    break;
                case "UploadOnly":                    
                    break;
            }

            // Any in-progress marker is cleared before the polling thread starts, so its first
            // pass can pick an order.
            vmMsg.Value = null;

            if (startThread == true)
            {
                m_ThreadToDevice = ThreadProcImpl.CreateThread("AccessOut-" + ModuleName, ToDeviceQueProc);
            }
        }

        /// <summary> Implementor overrideable </summary>
        protected override void DestroyTranslator()
        {
            try
            {
                // The thread is stopped and waited on without a time limit before the host is
                // disposed; the finally block sets Stopped even if disposal throws.
                LinkState = eLinkState.Stopping;

                if (m_ThreadToDevice != null)
                {
                    m_ThreadToDevice.Stop();
                    m_ThreadToDevice.WaitForExit(Timeout.Infinite);
                }
                
                if (m_host != null)
                {
                    ((IDisposable)m_host).Dispose();
                }
            }
            finally
            {
                LinkState = eLinkState.Stopped;
            }
        }

        /// <summary>
        /// For each patient with at least one OBR, builds a standalone ASTM message using the HL7
        /// delimiters. It fills the header from MSH and the patient from PID, adds one CBC order
        /// from the first OBR, and adds one result per OBX of that OBR. Any exception logs the
        /// stack trace and returns an empty list, discarding buffers already built.
        /// </summary>
        private List<PacketBuffer> HL7toAstmResults(xHL7Storage storage_)
        {
            m_log.Debug2("Converting HL7 to ASTM");

            var astmBuffers = new List<PacketBuffer>();
            try
            {
                // Two patients, one of them without an OBR, give a list with a single buffer.
                foreach (var patient in storage_.Header.Patients)
                {
                    // A patient without an order has no results to forward.
                    if (patient.OBR.Count == 0)
                    {
                        continue;
                    }

                    // default logic for converting HL7 PID.3 into ASTM PID.2. This should be done in Script/EMR configuration file instead.
                    var storageAstm = new xAstmStorage()
                    {
                        ComponentDelimiter = storage_.ComponentDelimiter,
                        EscapeDelimiter = storage_.EscapeDelimiter,
                        FieldDelimiter = storage_.FieldDelimiter,
                        RepeatDelimiter = storage_.RepeatDelimiter
                    };

                    var astmHeader = new xAstmHeader(storageAstm)
                    {
                        f05_SenderId = new List<string>() { storage_.Header.f03_SendingApplication.NameSpaceID },
                        f12_ProcessingID = storage_.Header.f11_ProcessingId,
                        f14_Timestamp = storage_.Header.f07_Timestamp.LocalDateTime
                    };

                    storageAstm.Header = astmHeader;

                    var astmPatient = new xAstmPatient(storageAstm)
                    {
                        f02_SequenceNr = 1,
                        f03_PracticeId = patient.f03_PatientIdInternal,
                        f06_Patient = new xAstmPatientInfo(storageAstm)
                        {
                            c01_LastName = patient.f05_Patient.c01_LastName,
                            c02_FirstName = patient.f05_Patient.c02_FirstName,
                            c03_Initial = patient.f05_Patient.c03_Initial
                        },
                        f08_DOB = patient.f07_DOB.LocalDateTime,
                        f09_Sex = patient.f08_sex,
                        f36x_PatientType = "00"
                    };

                    storageAstm.Header.Patients.Add(astmPatient);

                    var orderInfo = new xAstmOrder(storageAstm);
                    orderInfo.f05_TestIds = new xAstmSerializableList<xAstmTestInfo>();
                    orderInfo.f02_SequenceNr = 1;
                    orderInfo.f05_TestIds.Add(new xAstmTestInfo(storageAstm) { c04_TestCode = "CBC", c02_TestName = "Complete Blood Count" });
                    // Priority, specimen id and timestamps come from the first OBR only; further
                    // OBRs of the patient are not converted.
                    orderInfo.f06_Priorities.Add(patient.OBR[0].f05_Priority);
                    orderInfo.f03_SpecimenIds.Add(patient.OBR[0].f20_Filler1);
                    orderInfo.f07_RequestedOrderedTimestamp = patient.OBR[0].f06_RequestedTimeStamp.LocalDateTime;
                    orderInfo.f08_SpecimenCollectionTimestamp = patient.OBR[0].f07_CollectedTimeStamp.LocalDateTime;
                    orderInfo.f26_RecordType = "F";
                    orderInfo.f23_ResultsReportTimestamp = DateTime.Now;

                    astmPatient.Orders.Add(orderInfo);

                    // Results are numbered from 1 in OBX order, so three OBX segments give
                    // sequence numbers 1, 2 and 3.
                    var resultIndex = 1;

                    foreach (var hl7Result in patient.OBR[0].OBX)
                    {
                        var testValues = new List<string>();
                        testValues.Add(hl7Result.f05_ResultValues);
                        
                        // Units are the identifier and text joined with no separator. Each
                        // result's completed time is the order's report time, and its test id and
                        // name are both the OBX sub-id.
                        var result = new xAstmResult(storageAstm)
                        {
                            f02_SequenceNr = resultIndex++,
                            f04_ResulValues = testValues,
                            f05_Units = hl7Result.f06_Units.c01_Identifier + hl7Result.f06_Units.c02_Text,
                            f11_PerformingTech = hl7Result.f16_ObserverId.c03_FirstName,
                            f13_CompletedTimestamp = orderInfo.f23_ResultsReportTimestamp,
                            f03_TestIds = new xAstmSerializableList<xAstmTestInfo>() {new xAstmTestInfo(storageAstm) { c04_TestCode = hl7Result.f04_ObservationSubIn, c02_TestName = hl7Result.f04_ObservationSubIn} }
                        };
                        
                        orderInfo.Results.Add(result);
                    }

                    PacketBuffer buffer = new PacketBuffer();
                    storageAstm.Serialize(buffer);

                    astmBuffers.Add(buffer);
                }

                return astmBuffers;
            }
            catch (Exception ex)
            {
                m_log.Error("Exception: " + ex.StackTrace);
                return new List<PacketBuffer>();
            }
        }

        /// <summary>
        /// Called by the SOAP service with parsed results. Only message types containing "ORU" are
        /// converted, and each resulting ASTM buffer is posted to the data server as its own
        /// xwmResults carrying a copy of the buffer's bytes.
        /// </summary>
        public void HandleMessage(xHL7Storage storage)
        {
            if (storage.Header.f09_MessageType.Contains("ORU"))
            {
                var astmBuffers = HL7toAstmResults(storage);

                foreach (var astmBuffer in astmBuffers)
                {
                    var replyResults = new xwmResults()
                    {
                        SendingEntityUidType = kvKey.SenderTypeDriver,
                        SendingEntityUid = ConfigDb.Instance.EngineUid,
                        RecipientEntityUidType = kvKey.RecipientTypeDriver,
                        RecipientEntityUid = Guid.Empty,
                        SourceDeviceUid = ModuleUid,
                        BlobType = kvKey.BinaryBlobTypeAstmStorage,
                        BinaryBlob = astmBuffer.GetRangeCopy(0, astmBuffer.Length),
                    };

                    // Post results to the Data Server   
                    m_log.Debug4("Posting ASTM Packet to DataServer");
                    PostToParent(new xmRoutedWireMessage(this.ModuleUid, ConfigDb.Instance.QuaritoDataServerUid, replyResults));
                }
            }
        }
    }
}
