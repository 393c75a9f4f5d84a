/*
 * Connects an analyzer that speaks the ASTM 1381 link protocol over a connector resource to the
 * rest of the engine, converting messages in both directions. ReceiveMessage dispatches incoming
 * framework messages by runtime type to the HandleMessage overloads. Run, open, close and error
 * messages drive LinkState and the ASTM link state, and raw device bytes go to m_AstmImpl, which
 * calls back through IAstm1381Callback. Orders from the data server become queue entries that,
 * depending on download_type, wait in a disk-backed buffer for an instrument query or go to the
 * device queue. Instrument results are normalized and posted upward as xwmResults, and a
 * background thread started on the first resource open moves buffered entries to the device queue
 * while the link is Active.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

using prineTia;
using prineTia.Framework;


namespace prineTia.Translator
{
    namespace AWAce
    {
        //========================================================================
        public class QuaritoAWAce : xTranslatorBase, IAstm1381Callback
        {
            //------------------------------------------------------------------------
            xAstm1381Impl               m_AstmImpl = new xAstm1381Impl();
            /// <summary>
            /// Entries ready for transmission. ProcessDeviceQue takes one entry per call and hands
            /// it to m_AstmImpl, and each completed send calls ProcessDeviceQue again, so the queue
            /// drains one message at a time.
            /// </summary>
            SyncList<xAstmQueueEntry>   m_DeviceMsgQue = new SyncList<xAstmQueueEntry>();
            /// <summary>
            /// Orders not yet sent to the instrument, kept in a file so they are reloaded by
            /// InitializeTranslator. In QueryBased mode only instrument queries take entries out;
            /// in the other modes ToDeviceQueProc moves them to m_DeviceMsgQue.
            /// </summary>
            DiskBackedSyncList<xAstmQueueEntry>   m_RoutedMsgBuffer = null;
            /// <summary>
            /// Stays null until the first xmResourceOpen, so DestroyTranslator checks it before
            /// stopping.
            /// </summary>
            ThreadProcImpl              m_ThreadToDevice = null;
            /// <summary>
            /// Connector resource id; Guid.Empty while no resource is open. Both SendToDevice
            /// callbacks write to whatever id is stored here.
            /// </summary>
            Guid                        m_ResourceUid = Guid.Empty;

            //------------------------------------------------------------------------
            public QuaritoAWAce(xModule module_, xParamDictionary params_, IPluginActivator activator_)
                : base(module_, params_, activator_)
            {
                // The file name is built from ModuleName, so each module instance gets its own
                // queue file; a module named "X" uses "X-queue.db" in the database directory.
                m_RoutedMsgBuffer = new DiskBackedSyncList<xAstmQueueEntry>(m_log, Path.Combine(ConfigDb.Instance.DatabaseDir, ModuleName + "-queue.db"));
            }

            //------------------------------------------------------------------------
            //------------------------------------------------------------------------
            //------------------------------------------------------------------------
            protected override void InitializeTranslator()
            {
                // The buffer is loaded before the ASTM layer is initialized, so entries written to
                // the file earlier are already present when queries or the sender thread look at
                // it.
                m_RoutedMsgBuffer.ReadFromDisk();
                m_AstmImpl.Initialize(this);
            }

            //------------------------------------------------------------------------
            protected override void DestroyTranslator()
            {
                try
                {
                    // Leaving Active first makes the sender thread's LinkState check fail, so it
                    // stops moving buffered entries while shutdown proceeds.
                    LinkState = eLinkState.Stopping;

                    if (m_ThreadToDevice != null)
                    {
                        // The thread is stopped and joined before m_AstmImpl is destroyed, so no
                        // entry is handed to the ASTM layer after it is torn down.
                        m_ThreadToDevice.Stop();
                        m_ThreadToDevice.WaitForExit();
                    }

                    m_AstmImpl.Destroy();
                }
                finally
                {
                    // In finally, so the link is reported Down even if stopping the thread or
                    // destroying the ASTM layer throws.
                    LinkState = eLinkState.Down;
                }
            }

            //------------------------------------------------------------------------
            //------------------------------------------------------------------------
            //------------------------------------------------------------------------
            //========================================================================
            //------------------------------------------------------------------------
            public Guid ProvideResourceUid()
            {
                throw new Exception("The method or operation is not implemented.");
            }

            //------------------------------------------------------------------------
            public void OnAstmMessageSent(xAstmStorage storage)
            {
                throw new Exception("The method or operation is not implemented.");
            }

            //------------------------------------------------------------------------
            public void OnAstmMessageReceived(xAstmStorage storage)
            {
                throw new Exception("The method or operation is not implemented.");
            }

            //------------------------------------------------------------------------
            public void OnAstmMessageFail(xAstmStorage storage)
            {
                throw new Exception("The method or operation is not implemented.");
            }

            //------------------------------------------------------------------------
            void IAstm1381Callback.OnAstmMessageSent(xAstmStorage storage_)
            {
                // Each completed send pulls the next waiting entry, so transmission is chained
                // through this callback rather than looped.
                ProcessDeviceQue();
            }

            //------------------------------------------------------------------------
            void IAstm1381Callback.OnAstmMessageReceived(xAstmStorage storage_)
            {
                // The message is serialized here only to log its full text.
                PacketBuffer pb = new PacketBuffer();
                pb = storage_.Serialize(pb);
                m_log.Debug1("Astm Message Received: " + Environment.NewLine + pb.GetRangeCopyAsString(0, pb.Length));

                // A message carrying a query record is treated as a host query for orders; a
                // message without one is treated as a results upload.
                xAstmQuery qry = storage_.Header.Queries.FirstOrDefault();
                bool queuedMessage = false;

                if (qry != null)
                {
                    m_log.Debug("Processing Instrument Query: " + qry.f03_StartingRangeId.c02_SpecimenId);
                    // Only entries tagged as orders are candidates; the query is matched on the
                    // specimen id of its starting range.
                    var involvedMsgs = m_RoutedMsgBuffer.Find(itm => { return itm.ContainerXwmType == typeof(xwmOrder).AssemblyQualifiedName; });

                    foreach (xAstmQueueEntry qe in involvedMsgs)
                    {
                        xAstmHeader hdr = qe.Storage.Header;

                        foreach (xAstmPatient p in hdr.Patients)
                        {
                            foreach (xAstmOrder ord in p.Orders)
                            {
                                // An "all" range in the query releases every buffered order,
                                // whatever its specimen ids; a message is queued once.
                                if ((qry.f03_StartingRangeId.fAll
                                    || ord.ContainsSpecimen(qry.f03_StartingRangeId.c02_SpecimenId)) && m_RoutedMsgBuffer.Remove(qe))
                                {
                                    // Logs the first specimen id of the matched order, even when
                                    // the match came from a later id or from an "all" range.
                                    m_log.Debug("Queing: " + ord.f03_SpecimenIds[0]);
                                    m_DeviceMsgQue.Add(qe);
                                    queuedMessage = true;
                                }
                            }
                        }
                    }

                    if (queuedMessage == true)
                    {
                        ProcessDeviceQue();
                    }
                    else
                    {
                        // No buffered order matched, so the instrument is answered with a freshly
                        // constructed storage that has only termination code "F" set. It is tagged
                        // as an order so ProcessDeviceQue forwards it to the ASTM layer.
                        xAstmStorage astm = new xAstmStorage();
                        astm.Terminator.f03_TerminationCode = "F";
                        xAstmQueueEntry qe = new xAstmQueueEntry();
                        // A new uid is used because this reply does not come from any routed
                        // message.
                        qe.MessageUid = Guid.NewGuid();
                        qe.ContainerXwmType = typeof(xwmOrder).AssemblyQualifiedName;
                        qe.Storage = astm;
                        m_DeviceMsgQue.Add(qe);
                        ProcessDeviceQue();
                    }
                }
                else
                {
                    // Results are normalized in place before the storage is re-serialized and
                    // forwarded.
                    foreach (xAstmPatient p in storage_.Header.Patients)
                    {
                        foreach (xAstmOrder ord in p.Orders)
                        {
                            // Action codes other than "A", "C" and "N" become "N"; for example
                            // "Q", an empty string or null all end up as "N".
                            switch (ord.f12_ActionCode)
                            {
                                case "A":
                                case "C":
                                case "N":
                                    break;
                                default:
                                    {
                                        ord.f12_ActionCode = "N";
                                    }
                                    break;
                            }

                            ord.f16_SpecimenDescriptor.c01_SpecimenType = String.Empty;

                            foreach (xAstmResult res in ord.Results)
                            {
                                // Only the first value is checked, and a placeholder there clears
                                // the whole list: ["N/A"] becomes empty, while ["5.1", "N/A"] is
                                // kept unchanged.
                                if (res.f04_ResulValues.Count > 0)
                                {
                                    var value = res.f04_ResulValues[0];

                                    if (value == "N/A"
                                        || value == "Cancelled"
                                        || value == "No Value")
                                    {
                                        res.f04_ResulValues.Clear();
                                    }
                                }
                            }
                        }
                    }

                    // The blob sent upward is the normalized storage, not the bytes originally
                    // received.
                    PacketBuffer pbAstm = new PacketBuffer();
                    xwmResults xwmRes = new xwmResults();
                    xwmRes.MessageUid = Guid.NewGuid();
                    xwmRes.SendingEntityUidType = kvKey.Translator_tuple;
                    xwmRes.SendingEntityUid = ConfigDb.Instance.EngineUid;
                    xwmRes.RecipientEntityUidType = kvKey.DataServer_tuple;
                    // No specific recipient is set here; delivery goes through the routed message
                    // addressed to QuaritoDataServerUid below.
                    xwmRes.RecipientEntityUid = Guid.Empty;
                    xwmRes.SourceDeviceUid = ModuleUid;
                    xwmRes.BlobType = kvKey.Astm1381;
                    // Copies exactly pbAstm.Length bytes starting at offset 0 as the binary blob.
                    xwmRes.BinaryBlob = storage_.Serialize(pbAstm).GetRangeCopy(0, pbAstm.Length);

                    // Routed from this module to the configured data server uid.
                    PostToParent(new xmRoutedWireMessage(ModuleUid, ConfigDb.Instance.QuaritoDataServerUid, xwmRes));
                }
            }

            //------------------------------------------------------------------------
            ILogger IAstm1381Callback.ProvideLogger()
            {
                return m_log;
            }

            //------------------------------------------------------------------------
            string IAstm1381Callback.ProvideModuleName()
            {
                return ModuleName;
            }

            //------------------------------------------------------------------------
            void IAstm1381Callback.SendToDevice(eAstmControlChar val_)
            {
                // Single control characters of the link protocol, written to the currently open
                // resource.
                WriteDataToConnector(m_ResourceUid, val_);
            }

            //------------------------------------------------------------------------
            void IAstm1381Callback.SendToDevice(Guid frameUid_, PacketBuffer pb_)
            {
                // Whole frames, identified by frameUid_, written to the currently open resource.
                WriteDataToConnector(m_ResourceUid, frameUid_, pb_);
            }

            //========================================================================
            private void ConnectToResource()
            {
                // LinkState stays Starting until the connector answers with xmResourceOpen or an
                // error.
                LinkState = eLinkState.Starting;
                m_Connector.Post(new xmOpenResource(ModuleUid));
            }

            //------------------------------------------------------------------------
            private void HandleMessage(xmResourceOpen xm_)
            {
                m_log.Debug4("Connected");
                // The resource id is stored before LinkState becomes Active, so the sender thread
                // and the send callbacks never see Active with an empty id.
                m_ResourceUid = xm_.ResourceUid;
                LinkState = eLinkState.Active;
                // The ASTM link state is reset on every open, including reopens after a timeout.
                m_AstmImpl.AstmLinkState = eAstmLinkState.Initialize;

                // The sender thread is started when the resource first opens; it waits while the
                // link is not Active, so it serves every later open as well.
                if (m_ThreadToDevice == null)
                    m_ThreadToDevice = ThreadProcImpl.CreateThread("AccessOut-" + ModuleName, ToDeviceQueProc);
            }

            //------------------------------------------------------------------------
            private void HandleMessage(xmResourceClosed xm_)
            {
                m_log.Debug4("Disconnected");
                // With the id cleared and the link Down, the sender thread leaves buffered entries
                // where they are until the next open.
                m_ResourceUid = Guid.Empty;
                LinkState = eLinkState.Down;
            }

            //------------------------------------------------------------------------
            private void HandleMessage(xmDataAvailable xm_)
            {
                // Framing and parsing are done by m_AstmImpl, which reports back through the
                // callback interface registered in InitializeTranslator.
                m_AstmImpl.HandleNewData(xm_.Data);
            }

            //------------------------------------------------------------------------
            private void HandleMessage(xmError xm_)
            {
                // Transport errors are handled here: ResourceClosed only marks the link down,
                // Timeout marks it down and reopens at once, and other transport error kinds are
                // ignored. Non-transport errors are passed to the parent.
                if (xm_ is xmTransportError)
                {
                    xmTransportError error = xm_ as xmTransportError;

                    switch (error.TransportError)
                    {
                        case eTransportError.ResourceClosed:
                            {
                                LinkState = eLinkState.Down;
                                m_AstmImpl.AstmLinkState = eAstmLinkState.None;
                            }
                            break;

                        case eTransportError.Timeout:
                            {
                                LinkState = eLinkState.Down;
                                m_AstmImpl.AstmLinkState = eAstmLinkState.None;
                                ConnectToResource();
                            }
                            break;
                    }
                }
                else
                {
                    PostToParent(xm_);
                }
            }

            //------------------------------------------------------------------------
            public override void ReceiveMessage(xmIMessage xm_)
            {
                // The dynamic cast makes the call bind at run time to the HandleMessage overload
                // matching the message's actual type; a type with no matching overload makes the
                // runtime binder throw.
                HandleMessage((dynamic)xm_);
            }

            //------------------------------------------------------------------------
            private void HandleMessage(xmRun xm_)
            {
                // Starting the module starts the connection attempt.
                ConnectToResource();
            }

            //------------------------------------------------------------------------
            private void HandleMessage(xmDeviceInfoReq xm_)
            {
                xmDeviceInfoAvailable xmAvail = new xmDeviceInfoAvailable(ModuleUid);
                // Describes this module to the parent as an analyzer, using the module's uid, name
                // and description.
                xmAvail.DevInfo = new DeviceInfo() { DeviceUid = ModuleUid, 
                                                        DeviceType = kvDeviceType.Analyzer,
                                                        DeviceName = ModuleName, 
                                                        DeviceDesc = m_module.description,
                                                    };

                PostToParent(xmAvail);
            }

            //--------------------------------------------------------------------
            private void HandleMessage(xmRoutedWireMessage xm_)
            {
                // Only one type of message is gonna go to the DEVICE...
                // And that is messge from the data server that have been savedm,
                // whether it is from data server own database or one pushed from the clinical info
                if (xm_.xwmMessage is xwmOrder)
                {
                    xwmOrder xwmOrd = xm_.xwmMessage as xwmOrder;
                    // The order's blob holds serialized ASTM; if deserializing it fails, the error
                    // is logged and the order is dropped.
                    PacketBuffer pb = new PacketBuffer(xwmOrd.BinaryBlob);

                    xAstmStorage storage = new xAstmStorage();
                    if (!storage.Deserialize(pb))
                    {
                        m_log.Error("Unable to deserilize ASTM from " + xwmOrd.GetType() + ", " + xwmOrd.MessageUid);
                        return;
                    }

                    xAstmQueueEntry qe = new xAstmQueueEntry();
                    // The runtime type name is stored as the tag; ProcessDeviceQue and query
                    // matching compare it with the name of typeof(xwmOrder).
                    qe.ContainerXwmType = xwmOrd.GetType().AssemblyQualifiedName;
                    qe.MessageUid = xwmOrd.MessageUid;
                    qe.Storage = storage;

                    // QueryBased holds the order until the instrument asks for it, Auto and Manual
                    // send it at once with identical handling, UploadOnly only logs, and any other
                    // value discards the order silently.
                    switch(m_params["download_type"])
                    {
                        case "QueryBased":
                            {
                                // Added to the disk-backed buffer so the order is kept until a
                                // matching query arrives.
                                m_RoutedMsgBuffer.Add(qe);
                            }
                            break;

                        case "Auto":
                            {
                                m_DeviceMsgQue.Add(qe);
                                ProcessDeviceQue();
                            }
                            break;

                        case "Manual":
                            {
                                m_DeviceMsgQue.Add(qe);
                                ProcessDeviceQue();
                            }
                            break;

                        case "UploadOnly":
                            {
                                m_log.Debug("Order received for an Upload Only Instrument");
                            }
                            break;

                        default:
                            break;
                    }
                }
            }

            //------------------------------------------------------------------------
            private void ProcessDeviceQue()
            {
                // Takes one entry per call; an empty queue yields null and nothing is sent.
                xAstmQueueEntry qe = m_DeviceMsgQue.Next();

                if (qe == null)
                    return;

                // Only entries tagged as orders are rewritten and handed to the ASTM layer.
                if (qe.ContainerXwmType == typeof(xwmOrder).AssemblyQualifiedName)
                {
                    // Certain config fields are missing in the orders, so we need to provide legal values
                    // for each of the fields
                    foreach (xAstmPatient p in qe.Storage.Header.Patients)
                    {
                        // These fields are overwritten on every patient and order so the message
                        // carries values the instrument accepts, whatever the data server
                        // supplied.
                        p.f14_Physicians.Clear();
                        p.FormatDateTime_f08 = "yyyyMMdd";
                        p.f36x_PatientType = String.Empty;
                        p.f04_LabId = String.Empty;

                        foreach (xAstmOrder ord in p.Orders)
                        {
                            ord.f16_SpecimenDescriptor.c01_SpecimenType = String.Empty;
                            ord.f12_ActionCode = "A";
                            ord.f26_RecordType = String.Empty;
                        }

                        // Set inside the patient loop, so a storage with no patients keeps
                        // whatever termination code it had, such as the "F" set on a query reply.
                        qe.Storage.Terminator.f03_TerminationCode = "F";
                    }

                    // The ASTM layer transmits it; completion comes back through
                    // OnAstmMessageSent, which calls this method for the next entry.
                    m_AstmImpl.QueMessageToDevice(qe.Storage);
                }
            }

            //------------------------------------------------------------------------
            private void ToDeviceQueProc(ManualResetEvent exitEvent_)
            {
                // Polls every 100 ms and ends as soon as the exit event is signalled.
                while (true)
                {
                    if (exitEvent_.WaitOne(100) == true)
                        break;

                    // Buffered entries are moved only while the link is Active and orders are not
                    // query based; otherwise they stay in the disk-backed buffer.
                    if (LinkState == eLinkState.Active && m_params.ParamString("download_type") != "QueryBased")
                    {
                        if (!m_RoutedMsgBuffer.isEmpty)
                        {
                            // Transmit the next waiting message
                            var qe = m_RoutedMsgBuffer.Next();
                            // One entry moves per 100 ms pass, so at most about ten buffered
                            // entries reach the device queue each second.
                            m_DeviceMsgQue.Add(qe);
                            ProcessDeviceQue();
                        }
                    }
                }
            }
        }
    }
}
