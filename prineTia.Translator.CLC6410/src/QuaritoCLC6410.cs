/*
 * Connects an instrument that speaks ASTM 1381 to the routing engine, in both directions. Routed
 * orders are decoded and kept in a disk-backed buffer, and depending on the download_type
 * parameter they are also placed on a device queue. A background thread takes the head of that
 * queue about once a second, rebuilds it in the instrument's layout and hands it to the ASTM link.
 * The entry stays in vmMsg as the in-flight message until the link reports success or failure.
 * Messages from the instrument are either host queries, answered from the buffer or with an empty
 * reply, or results, which are forwarded to the data server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using prineTia.Framework;
using System.IO;

namespace prineTia.Translator.CLC6410
{
#region Translator

    public class QuaritoCLC6410 : xTranslatorBase, IAstm1381Callback
    {
        /// <summary>
        /// The ASTM link layer; it calls back through IAstm1381Callback to send bytes, log and
        /// report delivery.
        /// </summary>
        xAstm1381Impl m_AstmImpl = new xAstm1381Impl();
        /// <summary>
        /// Entries waiting to go to the instrument; ProcessDeviceQue reads the head with Peek, and
        /// the sent and fail callbacks remove it.
        /// </summary>
        SyncList<xAstmQueueEntry> m_DeviceMsgQue = new SyncList<xAstmQueueEntry>();
        /// <summary>
        /// The entry currently being delivered; null means the link is free, and the sending thread
        /// starts nothing new until a callback or a config error clears it.
        /// </summary>
        VarMutex<xAstmQueueEntry> vmMsg = new VarMutex<xAstmQueueEntry>();
        /// <summary>
        /// Connector handle taken from xmResourceOpen; it is Guid.Empty while the resource is
        /// closed, and every write to the device uses it.
        /// </summary>
        Guid m_ResourceUid = Guid.Empty;

        /// <summary>
        /// Orders kept on disk so they survive a restart and can be found again when the instrument
        /// queries; a successful send of an entry that has a MessageUid removes it.
        /// </summary>
        DiskBackedSyncList<xAstmQueueEntry> m_RoutedMsgBuffer;
        ThreadProcImpl m_ThreadToDevice;

        public QuaritoCLC6410(xModule module_, xParamDictionary params_, IPluginActivator activator_)
            : base(module_, params_, activator_)
        {
            // The queue file is named after the module, so module "Lab1" gives "Lab1-queue.db" in
            // the configured database directory, one file per translator instance.
            m_RoutedMsgBuffer = new DiskBackedSyncList<xAstmQueueEntry>(m_log, Path.Combine(ConfigDb.Instance.DatabaseDir, ModuleName + "-queue.db"));
        }


        protected override void InitializeTranslator()
        {
            // The buffer must be loaded before it is filtered below and before the ASTM link and
            // the sending thread start.
            m_RoutedMsgBuffer.ReadFromDisk();
            m_AstmImpl.Initialize(this);

            // Outside query-based mode, orders still in the buffer are queued again so they are
            // resent after a restart; in query-based mode they wait for the instrument to ask.
            if (m_params["download_type"] != "QueryBased")
            {
                // The match is on the stored assembly-qualified type name, so only entries that
                // came from an xwmOrder are requeued.
                List<xAstmQueueEntry> orderLst = m_RoutedMsgBuffer.Find((itm) =>
                {
                    return itm.ContainerXwmType == typeof(xwmOrder).AssemblyQualifiedName;
                });

                foreach (xAstmQueueEntry entry in orderLst)
                {
                    m_DeviceMsgQue.Add(entry);
                }
            }

            // Nothing is in flight at start, and the thread is created last so its first pass sees
            // the restored queue.
            vmMsg.Value = null;
            m_ThreadToDevice = ThreadProcImpl.CreateThread("AccessOut-" + ModuleName, ToDeviceQueProc);
        }

        protected override void DestroyTranslator()
        {
            try
            {
                // The sending thread is stopped and awaited without a timeout before the ASTM link
                // is destroyed, and the finally block sets NotConnected even if shutdown throws.
                LinkState = eLinkState.Disconnecting;
                if (m_ThreadToDevice != null)
                {
                    m_ThreadToDevice.Stop();
                    m_ThreadToDevice.WaitForExit(-1);
                }

                m_AstmImpl.Destroy();
            }
            finally
            {
                LinkState = eLinkState.NotConnected;
            }
        }

        #region IAstm1381Callback Members

        void IAstm1381Callback.OnAstmMessageSent(xAstmStorage storage_)
        {
            // A null value means no tracked entry is in flight, as with the zero-patient messages
            // that ProcessDeviceQue sends after clearing vmMsg.
            if (vmMsg.Value == null) return;
            m_DeviceMsgQue.Remove(vmMsg.Value);
            // Entries with an empty MessageUid, like the blank query reply, have no sender to
            // notify and were never put in the routed buffer, so only the device queue entry is
            // dropped.
            if (vmMsg.Value.MessageUid != Guid.Empty)
            {
                SendStatusMessage(vmMsg.Value.MessageUid, kvStatusCode.Ok, "Download Successful");
                m_RoutedMsgBuffer.Remove(vmMsg.Value);
            }
            // Clearing the in-flight entry lets the sending thread start the next one on its next
            // pass.
            vmMsg.Value = null;
        }

        void IAstm1381Callback.OnAstmMessageFail(xAstmStorage storage_)
        {
            if (vmMsg.Value == null) return;
            // A failed entry is reported and dropped from the device queue but stays in the routed
            // buffer, so a later query can still find it; when MessageUid is empty nothing changes
            // here and vmMsg keeps its value.
            if (vmMsg.Value.MessageUid != Guid.Empty)
            {
                SendStatusMessage(vmMsg.Value.MessageUid, kvStatusCode.Fail, "Instrument Nak'ed message");
                m_DeviceMsgQue.Remove(vmMsg.Value);
                vmMsg.Value = null;
            }
        }

        void IAstm1381Callback.OnAstmMessageReceived(xAstmStorage storage_)
        {
            PacketBuffer pb = new PacketBuffer();
            pb = storage_.Serialize(pb);
            m_log.Debug1("Astm Message Received: " + Environment.NewLine + pb.GetRangeCopyAsString(0, pb.Length));
            
            // Only the first query record of the header is answered.
            xAstmQuery query = storage_.Header.Queries.FirstOrDefault();
            bool foundOrder = false;
            if (query != null)
            {
                m_log.Debug("Processing Instrument Query: " + query.f03_StartingRangeId.c01_PatientId);
                // makeQueue is given the query's patient id and the routed buffer; a non-null
                // entry it returns is queued for the instrument.
                xAstmQueueEntry order = xAstmUtil.makeQueue(query.f03_StartingRangeId.c01_PatientId, m_RoutedMsgBuffer);
                if (order != null)
                {
                    m_DeviceMsgQue.Add(order);
                    foundOrder = true;
                }

                if (!foundOrder)
                {
                    // With no matching order the instrument still gets a reply: a message with no
                    // patients and termination code "I", which ProcessDeviceQue sends unchanged
                    // and for which no status is reported.
                    xAstmStorage blankstorage = new xAstmStorage();
                    blankstorage.Terminator.f03_TerminationCode = "I";

                    xAstmQueueEntry blank = new xAstmQueueEntry();
                    blank.MessageUid = Guid.Empty;
                    blank.ContainerXwmType = typeof(xwmOrder).AssemblyQualifiedName;
                    blank.Storage = blankstorage;

                    m_DeviceMsgQue.Add(blank);
                }
            }
            else
            {
                xAstmStorage astmStorage = new xAstmStorage();

                foreach (xAstmPatient inPatient in storage_.Header.Patients)
                {
                    astmStorage.Header = storage_.Header.Clone(astmStorage);
                    xAstmPatient patient = inPatient.Clone(astmStorage);
                    astmStorage.Header.Patients.Add(patient);

                    foreach (xAstmOrder inOrder in inPatient.Orders)
                    {
                        foreach (xAstmResult result in inOrder.Results)
                        {
                            xAstmOrder order = inOrder.Clone(astmStorage);
                            order.f05_TestIds = new xAstmSerializableList<xAstmTestInfo>();
                            order.f05_TestIds.Add(new xAstmTestInfo(astmStorage) { c04_TestCode = result.f03_TestIds[0].c04_TestCode });
                            order.Results.Add(result.Clone(astmStorage));
                            patient.Orders.Add(order);
                        }
                    }
                }

                PacketBuffer pub = new PacketBuffer();
                // The result message carries the received ASTM message, serialized again into a
                // new buffer, as its blob, with an empty recipient.
                xwmResults res = new xwmResults()
                {
                    MessageUid = Guid.NewGuid(),
                    SendingEntityUidType = kvKey.ModuleUid,
                    SendingEntityUid = ConfigDb.Instance.EngineUid, // We are posting the result to the engine we want the engine to try and resolve the route.
                    RecipientEntityUidType = kvKey.ModuleUidArray,
                    RecipientEntityUid = Guid.Empty,
                    SourceDeviceUid = ModuleUid,
                    BlobType = kvKey.E1394Asdu,
                    BinaryBlob = storage_.Serialize(pub).GetRangeCopy(0, pub.Length),
                };

                // The wire message is addressed to the data server configured in ConfigDb.
                PostToParent(new xmRoutedWireMessage(ModuleUid, ConfigDb.Instance.QuaritoDataServerUid, res));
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

        /// <summary>
        /// Both SendToDevice overloads write to the current resource handle, which is Guid.Empty
        /// while disconnected.
        /// </summary>
        void IAstm1381Callback.SendToDevice(eAstmControlChar val_)
        {
            WriteDataToConnector(m_ResourceUid, val_);
        }

        void IAstm1381Callback.SendToDevice(Guid frameUid_, PacketBuffer pb_)
        {
            WriteDataToConnector(m_ResourceUid, frameUid_, pb_);
        }

        #endregion

        #region Resource I/O

        void ConnectToResource()
        {
            // Connecting is set at once; the connector's answer arrives later as xmResourceOpen or
            // as an error.
            LinkState = eLinkState.Connecting;
            m_Connector.Post(new xmOpenResource(ModuleUid));
        }

        private void HandleMessage(xmResourceOpen xm_)
        {
            m_log.Debug4("Connected");
            // The handle is stored before the ASTM link is woken, so any bytes the link sends go
            // to this resource.
            m_ResourceUid = xm_.ResourceUid;
            LinkState = eLinkState.Connected;

            m_AstmImpl.AstmLinkState = eAstmLinkState.WakingUp;
        }

        private void HandleMessage(xmResourceClosed xm_)
        {
            m_log.Debug4("Disconnected");
            m_ResourceUid = Guid.Empty;
            LinkState = eLinkState.NotConnected;
        }

        private void HandleMessage(xmDataAvailable xm_)
        {
            // Incoming bytes are passed unparsed to the ASTM link.
            m_AstmImpl.HandleNewData(xm_.Data);
        }

        private void HandleMessage(xmError xm_)
        {
            if (xm_ is xmTransportError)
            {
                xmTransportError errMsg = xm_ as xmTransportError;

                switch (errMsg.TransportError)
                {
                    // A lost connection resets both link states and asks the connector to open the
                    // resource again right away.
                    case eTransportError.ConnectionLost:
                        {
                            LinkState = eLinkState.NotConnected;
                            m_AstmImpl.AstmLinkState = eAstmLinkState.NotConnected;
                            ConnectToResource();
                            break;
                        }
                    // A config error fails the in-flight message back to its sender and frees the
                    // link, but the entry stays in the device queue and the buffer, so it is sent
                    // again once the state is Connected; other transport errors change nothing.
                    case eTransportError.ConfigError:
                        {
                            LinkState = eLinkState.NotConnected;
                            m_AstmImpl.AstmLinkState = eAstmLinkState.NotConnected;
                            if (vmMsg.Value != null)
                            {
                                SendStatusMessage(vmMsg.Value.MessageUid, kvStatusCode.Fail, "Access II disconnected preventing an upload or order " + errMsg.Message + " prineTia will attempt to reconnect and send this message");
                            }
                            vmMsg.Value = null;
                            break;
                        }

                }
            }
            else
            {
                // Errors that are not transport errors go up to the parent.
                PostToParent(xm_);
            }
        }

        #endregion

        public override void ReceiveMessage(xmIMessage xm_)
        {
            // Casting to dynamic makes overload resolution use the message's run-time type, so
            // each message kind reaches its matching HandleMessage overload, and xmError also
            // catches subclasses such as xmTransportError.
            HandleMessage((dynamic)xm_);
        }

        void HandleMessage(xmRun xm_)
        {
            // A run request starts the connection.
            ConnectToResource();
        }

        void HandleMessage(xmDeviceInfoReq xm_)
        {
            xmDeviceInfoAvailable msg = new xmDeviceInfoAvailable(ModuleUid);
            msg.DevInfo = new DeviceInfo()
            {
                DeviceUid = ModuleUid,
                DeviceType = kvDeviceType.Messaging,
                DeviceName = ModuleName,
                DeviceDesc = m_module.description
            };

            PostToParent(msg);
        }

        void HandleMessage(xmRoutedWireMessage xm_)
        {
            // Routed messages that are not xwmOrder are ignored.
            if (xm_.xwmMessage is xwmOrder)
            {
                xwmOrder ord = (xm_.xwmMessage as xwmOrder);
                PacketBuffer pb = new PacketBuffer(ord.BinaryBlob);
                xAstmStorage storage = new xAstmStorage();

                // An order whose blob does not decode is logged with its MessageUid and dropped,
                // with no status message sent.
                if (!storage.Deserialize(pb))
                {
                    m_log.Error("Unable to deserilize ASTM from " + ord.GetType()?.ToString() + ", " + ord.MessageUid);
                    return;
                }
 
                xAstmQueueEntry entry = new xAstmQueueEntry()
                {
                    ContainerXwmType = ord.GetType().AssemblyQualifiedName,
                    MessageUid = ord.MessageUid,
                    Storage = storage,
                };
                
                
                // The order is always kept in the buffer so that if the device asks for it, we can send it.
                // In the Auto and Manual cases the order is also queued for sending to the instrument right away.
                switch (m_params["download_type"])
                {
                    case "QueryBased":
                        {
                            m_RoutedMsgBuffer.Add(entry);
                            break;
                        }
                    case "Auto":
                        {
                            m_RoutedMsgBuffer.Add(entry);
                            m_DeviceMsgQue.Add(entry);
                            break;
                        }
                    case "Manual":
                        {
                            m_RoutedMsgBuffer.Add(entry);
                            m_DeviceMsgQue.Add(entry);
                            break;
                        }
                    // Upload-only instruments neither store nor queue orders, and a download_type
                    // value not listed here does the same without logging.
                    case "UploadOnly":
                        {                    
                            m_log.Debug("Order received for an Upload Only Instrument");
                            break;
                        }
                }
            }
        }

        void logMsg(xAstmStorage storage_)
        {
            PacketBuffer pb = new PacketBuffer();
            pb = storage_.Serialize(pb);
            String s = pb.GetRangeCopyAsString(0, pb.Length);
            m_log.Debug4("Sent to CLC6410:");
            m_log.Debug4(s);
        }

        void ProcessDeviceQue()
        {
            // Peek leaves the entry at the head; the sent or fail callback removes it.
            xAstmQueueEntry entry = m_DeviceMsgQue.Peek();
            if (entry == null)
            {
                return;
            }

            // Marking the entry in flight before building keeps the thread from starting another
            // send meanwhile.
            vmMsg.Value = entry;
            xAstmStorage storage = new xAstmStorage();

            storage.Header = new xAstmHeader(storage);
            // The outgoing message gets a fresh short header rather than a copy of the stored one.
            storage.Header.shortHeader = true;

            if (entry.Storage.Header.Patients.Count == 0)
            {
                // No patients (e.g. a reply to a query without orders): send the stored message as it is.
                m_DeviceMsgQue.Next();
                // This branch advances the queue with Next and clears vmMsg itself, so the sent
                // and fail callbacks return early for this message.
                vmMsg.Value = null;
                logMsg(entry.Storage);
                m_AstmImpl.QueMessageToDevice(entry.Storage);
                return;
            }
 
            // Bugzilla Bug #16717
            // Sends orders for all of the tests not just the first test of the First Order of the First patient.
            // Only the first patient of the message is sent.
            xAstmPatient patient = new xAstmPatient(storage)
            {
                // Bugzilla Bug #16717
                // setting the componentVisit to true add a '^' on the visit field of all orders.
                 componentVisit = true,

                // Patient Practice Assigned Id
                f03_PracticeId = string.Empty, 

                // Patient Laboratory Assigned Id
                f04_LabId = string.Empty,

                // Patient Name - last and first name are sent together in the last name field.
                f06_Patient = new xAstmPatientInfo(storage)
                {
                    c01_LastName = (entry.Storage.Header.Patients[0].f06_Patient.c01_LastName + " " + 
                                        entry.Storage.Header.Patients[0].f06_Patient.c02_FirstName).PadRight(30).Trim() 
                },

                // Sex
                f09_Sex = entry.Storage.Header.Patients[0].f09_Sex,

                // Mother's maiden name (unused)
                f07_MothersMaidenName = string.Empty,

                // Patient birthday (unused)
                f08_DOB = DateTime.MinValue,

                f15_VisitId = "^",

                f26_Location = string.Empty,

                f35_DoseCat = string.Empty,

                f36x_PatientType = string.Empty
            };

            // The name is last name, a space, then first name; PadRight(30) never shortens and
            // Trim removes the padding again, so "A" and "B" give "A B" and an empty first name
            // gives "A".
            storage.Header.Patients.Add(patient);

            // Sequence numbers run from 1 across all generated orders: source orders with two
            // tests and one test produce orders 1, 2 and 3.
            int i = 1;

            // Each test of each order of the first patient becomes its own order record.
            foreach (xAstmOrder inOrder in entry.Storage.Header.Patients[0].Orders)
            {
                foreach (xAstmTestInfo test in inOrder.f05_TestIds)
                {
                    xAstmOrder order = new xAstmOrder(storage)
                    {
                        f02_SequenceNr = i++,

                        // 6: Priorities - "R" lets Access II know that these are routine orders
                        // Bugzilla Bug #16717
                        // 7: f07_RequestedOrderedTimestamp
                        f06_Priorities = new List<string>(){"R"},
                        f07_RequestedOrderedTimestamp = DateTime.Now
                    };

                    // (5) Test Info - one test from the loop per order
                    order.f05_TestIds.Add(test);
                    // The source order must have at least one specimen id; its first one is
                    // followed by the fixed components "", "", "0" and "N".
                    order.f03_SpecimenIds.Add(inOrder.f03_SpecimenIds[0]);
                    order.f03_SpecimenIds.Add("");
                    order.f03_SpecimenIds.Add("");
                    order.f03_SpecimenIds.Add("0");
                    order.f03_SpecimenIds.Add("N");

                    // Bugzilla Bug #16717
                    string specType = string.Empty;
                    // Source specimen codes map to the instrument's numeric types; any code not
                    // listed, including an empty one, becomes "7".
                    switch (inOrder.f16_SpecimenDescriptor.c01_SpecimenType)
                    {
                        case "SRM":
                            specType = "1";
                            break;
                        case "URN":
                            specType = "2";
                            break;
                        case "PLA":
                            specType = "3";
                            break;
                        case "CSF":
                            specType = "4";
                            break;
                        default:
                            specType = "7";
                            break;
                    }

                    order.f16_SpecimenDescriptor.c01_SpecimenType = specType;
                    order.f26_RecordType = "O";
                    storage.Header.Patients[0].Orders.Add(order);
                }
            }

            // Termination code "N" closes the order message, unlike the "I" of the blank query
            // reply.
            storage.Terminator.f03_TerminationCode = "N";

            logMsg(storage);
            // vmMsg stays set to the entry until the ASTM link calls back.
            m_AstmImpl.QueMessageToDevice(storage);
        }

        void ToDeviceQueProc(ManualResetEvent exitEvent_)
        {
            while (true)
            {
                // Waits up to one second for the exit signal; a signal ends the loop and a timeout
                // runs one pass, so a queued message may wait about a second.
                if (exitEvent_.WaitOne(1000)) break;

                // A message is started only when connected, queued and nothing is in flight, so
                // messages with patients go to the link one at a time.
                if (LinkState == eLinkState.Connected)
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

    }

#endregion
}
