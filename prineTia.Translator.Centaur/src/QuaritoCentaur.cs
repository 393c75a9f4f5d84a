/*
 * Links an instrument that speaks ASTM 1381 to the routing framework: orders routed in from other
 * modules are stored, queued and sent to the instrument, and queries or results coming up from it
 * are answered or forwarded. Incoming orders go into a disk-backed buffer and, depending on the
 * download_type parameter, also into an in-memory device queue. A background thread polls once a
 * second. While the link is up and nothing is in flight, it peeks the head of the device queue,
 * records it in vmMsg and hands it to the ASTM layer. That layer reports back through the callback
 * interface, and success or failure clears vmMsg so the next entry can go.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using prineTia.Framework;
using System.Threading;
using System.IO;

namespace prineTia.Translator.Centaur
{
    public class QuaritoCentaur : xTranslatorBase, IAstm1381Callback
    {
        /// <summary>
        /// Protocol engine for the ASTM link; it calls back into this class through
        /// IAstm1381Callback once Initialize(this) has run.
        /// </summary>
        xAstm1381Impl m_AstmImpl = new xAstm1381Impl();

        /// <summary>
        /// Orders kept across restarts in a file named after the module under the configuration
        /// database directory; within this class an entry is removed only when its download
        /// succeeds.
        /// </summary>
        DiskBackedSyncList<xAstmQueueEntry> m_RoutedMsgBuffer;
        /// <summary>
        /// Entries waiting for the instrument, in order; the head stays in the list while it is
        /// being sent and leaves only through the sent or fail callback.
        /// </summary>
        SyncList<xAstmQueueEntry> m_DeviceMsgQue = new SyncList<xAstmQueueEntry>();
        /// <summary>
        /// Entry currently in flight, or null when nothing is being sent; the sender thread starts
        /// a send only while it is null, so at most one message is outstanding.
        /// </summary>
        VarMutex<xAstmQueueEntry> vmMsg = new VarMutex<xAstmQueueEntry>();

        /// <summary>
        /// Handle of the open connector resource; it is Guid.Empty while disconnected, and every
        /// write to the instrument goes through it.
        /// </summary>
        Guid m_ResourceUid = Guid.Empty;

        ThreadProcImpl m_ThreadToDevice;
        /// <summary>
        /// Only the disk-backed buffer is created here; it is loaded and the link is started later,
        /// in InitializeTranslator.
        /// </summary>
        public QuaritoCentaur(xModule module_, xParamDictionary params_, IPluginActivator activator_) : base(module_, params_, activator_)
        {
            m_RoutedMsgBuffer = new DiskBackedSyncList<xAstmQueueEntry>(m_log, Path.Combine(ConfigDb.Instance.DatabaseDir, this.ModuleName + "-queue.db"));
        }

        protected override void InitializeTranslator()
        {
            // Restores orders saved before a restart. Outside query mode they are queued again at
            // once; in query mode they wait until the instrument asks for their specimen.
            m_RoutedMsgBuffer.ReadFromDisk();
            m_AstmImpl.Initialize(this);

            if (m_params["download_type"] != "QueryBased")
            {
                List<xAstmQueueEntry> lstQueueEntries = m_RoutedMsgBuffer.Find(itm => itm.ContainerXwmType == typeof(xwmOrder).AssemblyQualifiedName);

                foreach (xAstmQueueEntry orderEntry in lstQueueEntries)
                {
                    m_DeviceMsgQue.Add(orderEntry);
                }
            }

            // The in-flight slot is cleared and the queues are loaded before the sender thread is
            // created, so its first poll sees a consistent state.
            vmMsg.Value = null;
            m_ThreadToDevice = ThreadProcImpl.CreateThread("AccessOut-" + ModuleName, ToDeviceQueProc);
        }

        protected override void DestroyTranslator()
        {
            try
            {
                // Destroying is set first so the sender thread, which only sends while Linked,
                // takes no new entry. The thread is stopped and joined before the ASTM layer is
                // torn down, and the state ends Offline even if teardown throws.
                LinkState = eLinkState.Destroying;
                if (m_ThreadToDevice != null)
                {
                    m_ThreadToDevice.Stop();
                    m_ThreadToDevice.WaitForExit();
                }
                m_AstmImpl.Destroy();
            }
            finally
            {
                LinkState = eLinkState.Offline;
            }
        }



        #region Callback Methods

        /// <summary>
        /// The delivered entry leaves the device queue. A routed order (non-empty MessageUid) is
        /// also reported successful and dropped from the disk buffer. A locally built reply has an
        /// empty MessageUid and only leaves the queue. Clearing vmMsg lets the thread send the next
        /// entry.
        /// </summary>
        void IAstm1381Callback.OnAstmMessageSent(xAstmStorage storage_)
        {
            if (vmMsg.Value != null)
            {
                m_DeviceMsgQue.Remove(vmMsg.Value);
                if (vmMsg.Value.MessageUid != Guid.Empty)
                {
                    SendStatusMessage(vmMsg.Value.MessageUid, kvStatusCode.Success, "Download Successful");
                    m_RoutedMsgBuffer.Remove(vmMsg.Value);
                }
                vmMsg.Value = null;
            }
        }

        /// <summary>
        /// A rejected entry leaves the device queue but stays in the disk buffer, so a restart
        /// outside query mode queues it again.
        /// </summary>
        void IAstm1381Callback.OnAstmMessageFail(xAstmStorage storage_)
        {
            if (vmMsg.Value != null)
            {
                if (vmMsg.Value.MessageUid != Guid.Empty)
                {
                    SendStatusMessage(vmMsg.Value.MessageUid, kvStatusCode.Failure, "Instrument Nak'ed message");
                }
                m_DeviceMsgQue.Remove(vmMsg.Value);
                vmMsg.Value = null;
            }
        }

        void IAstm1381Callback.OnAstmMessageReceived(xAstmStorage storage_)
        {
            // The message is serialized here only to write it to the debug log.
            PacketBuffer pb_ = new PacketBuffer();
            pb_ = storage_.Serialize(pb_);

            m_log.Debug4("Astm Message Received: " + Environment.NewLine + pb_.GetRangeCopyAsString(0, pb_.Length));
            // Only the first query in the header is used, and a message that carries a query takes
            // the query path, so its results are not forwarded.
            xAstmQuery query = storage_.Header.Queries.FirstOrDefault();

            bool bSentResults = false;

            if (query != null)
            {
                m_log.Debug4("Processing Instrument Query: " + query.f03_StartingRangeId.c02_SpecimenId);

                //take it out from the routedmessage buffer, put in devicemsg, and then send it.
                xAstmQueueEntry q = xAstmUtil.makeQueue(query.f03_StartingRangeId.c02_SpecimenId, m_RoutedMsgBuffer);
                // makeQueue looks up a stored entry for the queried specimen id; a match joins the
                // device queue.
                if (q != null)
                {
                    m_DeviceMsgQue.Add(q);
                    bSentResults = true;
                }

                if (!bSentResults)
                {
                    xAstmStorage s = new xAstmStorage();
                    s.Terminator.f03_TerminationCode = "I";
                    xAstmQueueEntry z = new xAstmQueueEntry();
                    z.MessageUid = Guid.Empty;
                    z.ContainerXwmType = typeof(xwmOrder).AssemblyQualifiedName;
                    z.Storage = s;
                    m_DeviceMsgQue.Add(z);
                }
            }
            else
            {
                //send back the results
                xAstmStorage astm_out = storage_.Clone();
                // The clone keeps the header and the patients, and their orders are rebuilt
                // below. Every result is then placed under the patient it came from.
                astm_out.Header.Patients.ForEach(p_ => p_.Orders.Clear());
                // A fresh terminator with sequence number 1 replaces the cloned one.
                astm_out.Terminator = new xAstmTerminator(astm_out);
                astm_out.Terminator.f02_SequenceNr = 1;

                // Each test of each incoming order becomes its own order with one test id and the
                // first specimen id, numbered per patient. The number advances even when no result
                // is found, so for tests A, B and C where B has no result, orders 1 and 3 are
                // sent.
                foreach (xAstmPatient p in storage_.Header.Patients)
                {
                    int norder = 1;
                    foreach (xAstmOrder o in p.Orders)
                    {
                        foreach (xAstmTestInfo tinfo in o.f05_TestIds)
                        {
                            // Reset for every test, so each emitted result gets sequence number 1.
                            int nResult = 1;
                            xAstmOrder o_ = new xAstmOrder(astm_out);
                            o_.f02_SequenceNr = norder++;
                            o_.f03_SpecimenIds = new List<string>() { o.f03_SpecimenIds[0] };
                            o_.f12_ActionCode = "N";

                            xAstmSerializableList<xAstmTestInfo> tfs = new xAstmSerializableList<xAstmTestInfo>();
                            xAstmTestInfo t = new xAstmTestInfo(astm_out);
                            t.c01_TestId = tinfo.c01_TestId;
                            t.c02_TestName = tinfo.c02_TestName;
                            t.c03_TestIdType = tinfo.c03_TestIdType;
                            t.c04_TestCode = tinfo.c04_TestCode;

                            tfs.Add(t);
                            o_.f05_TestIds = tfs;

                            // The matched result is the object from the incoming message and is
                            // edited in place before it is attached to the new order.
                            xAstmResult r = getResult(t.c04_TestCode, o);
                            if (r != null)
                            {
                                r.f02_SequenceNr = nResult++;
                                r.f09_ResultStatus = "F";
                                // Only the first value is read, so a matched result must carry at
                                // least one value. The values N/A, Cancelled and No Value are
                                // cleared, and the result goes out with no value.
                                string s = r.f04_ResulValues[0];
                                if (s == "N/A" || s == "Cancelled" || s == "No Value")
                                {
                                    r.f04_ResulValues.Clear();
                                }
                                o_.Results.Add(r);
                                // IndexOf gives the source patient's position, and the cloned
                                // patient at that position receives the order.
                                astm_out.Header.Patients[storage_.Header.Patients.IndexOf(p)].Orders.Add(o_);
                            }
                        }
                    }
                }

                var pb = new PacketBuffer();

                // The rebuilt results are wrapped as an ASTM blob sent by the engine, with a
                // broadcast recipient and this module as source device. The blob is then routed to
                // the data server.
                xwmResults r_ = new xwmResults()
                {
                    MessageUid = Guid.NewGuid(),
                    SendingEntityUidType = kvKey.KvKeyEngineUid,
                    SendingEntityUid = ConfigDb.Instance.EngineUid,
                    RecipientEntityUidType = kvKey.KvKeyBroadcast,
                    RecipientEntityUid = Guid.Empty,
                    SourceDeviceUid = ModuleUid,
                    BlobType = kvKey.KvKeyAstmObj,
                    BinaryBlob = astm_out.Serialize(pb).GetRangeCopy(0, pb.Length)
                };

                PostToParent(new xmRoutedWireMessage(ModuleUid, ConfigDb.Instance.QuaritoDataServerUid, r_));
            }
        }


        /// <summary>
        /// Returns the first result whose first test id has the given test code. It is taken if
        /// that test id has fewer than five extra components, or if the fifth is DOSE. A result
        /// with any other fifth component is skipped, and null means no match.
        /// </summary>
        xAstmResult getResult(string test_, xAstmOrder order)
        {
            xAstmResult result = null;
            foreach (var item in order.Results)
            {
                if (item.f03_TestIds[0].c04_TestCode == test_)
                {
                    if (item.f03_TestIds[0].ExtraComps.Count < 5)
                        return item;
                    else if (item.f03_TestIds[0].ExtraComps[4] == "DOSE")
                        return item;
                }
            }
            return result;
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
        /// Both overloads write to m_ResourceUid, which is Guid.Empty while the resource is closed.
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





        #region Resource Callbacks

        /// <summary>
        /// The connector answers with xmResourceOpen, which sets the link to Linked.
        /// </summary>
        void ConnectToResource()
        {
            LinkState = eLinkState.Opening;
            m_Connector.Post(new xmOpenResource(ModuleUid));
        }

        void HandleMessage(xmResourceOpen xm_)
        {
            m_log.Debug4("Connected");

            m_ResourceUid = xm_.ResourceUid;
            LinkState = eLinkState.Linked;
            // Putting the ASTM layer in Idle lets it start exchanges on the newly opened resource.
            m_AstmImpl.AstmLinkState = eAstmLinkState.Idle;
        }

        void HandleMessage(xmResourceClosed xm_)
        {
            m_log.Debug4("Disconnected");

            m_ResourceUid = Guid.Empty;
            LinkState = eLinkState.Offline;
        }

        void HandleMessage(xmDataAvailable xm_)
        {
            m_AstmImpl.HandleNewData(xm_.Data);
        }

        /// <summary>
        /// Transport errors are handled here, and any other error goes to the parent.
        /// </summary>
        void HandleMessage(xmError xm_)
        {
            if (xm_ is xmTransportError)
            {
                xmTransportError err = xm_ as xmTransportError;

                switch (err.TransportError)
                {
                    // A closed resource takes both link states offline and asks to reopen at once.
                    case eTransportError.ResourceClosed:
                        {
                            LinkState = eLinkState.Offline;
                            m_AstmImpl.AstmLinkState = eAstmLinkState.Offline;
                            ConnectToResource();
                            break;
                        }
                    // A module error takes the link offline without reconnecting from here. The
                    // in-flight entry is reported failed and released but stays in the device
                    // queue, so the thread sends it again once the link is Linked.
                    case eTransportError.ModuleError:
                        {
                            LinkState = eLinkState.Offline;
                            m_AstmImpl.AstmLinkState = eAstmLinkState.Offline;
                            if (vmMsg.Value != null)
                            {
                                SendStatusMessage(vmMsg.Value.MessageUid, kvStatusCode.Failure, "Access II disconnected preventing an upload or order " + err.Message + " prineTia will attempt to reconnect and send this message");
                            }
                            vmMsg.Value = null;
                            break;
                        }
                    default:
                        break;
                }
            }
            else //pass the error to the parent for evaluation if it is not a transport error
            {
                PostToParent(xm_);
            }
        }

        /// <summary>
        /// The dynamic cast picks the HandleMessage overload by the message's runtime type.
        /// </summary>
        public override void ReceiveMessage(xmIMessage xm_)
        {
            HandleMessage((dynamic)xm_);
        }

        /// <summary>
        /// The run message starts the connection.
        /// </summary>
        void HandleMessage(xmRun xm_)
        {
            ConnectToResource();
        }

        void HandleMessage(xmDeviceInfoReq xm_)
        {
            var new_ = new xmDeviceInfoAvailable(ModuleUid);

            new_.DevInfo = new DeviceInfo()
            {
                DeviceUid = ModuleUid,
                DeviceType = kvDeviceType.Instrument,
                DeviceName = ModuleName,
                DeviceDesc = m_module.description,
            };

            PostToParent(new_);
        }

        /// <summary>
        /// Only routed orders are handled; other routed messages are ignored, and an order whose
        /// blob fails to deserialize is logged and dropped.
        /// </summary>
        void HandleMessage(xmRoutedWireMessage xm_)
        {
            if (xm_.xwmMessage is xwmOrder)
            {
                xwmOrder o = xm_.xwmMessage as xwmOrder;

                PacketBuffer pb_ = new PacketBuffer(o.BinaryBlob, false);
                xAstmStorage storage = new xAstmStorage();
                if (!storage.Deserialize(pb_, true))
                {
                    m_log.Error("Unable to deserilize ASTM from " + o.GetType() + ", " + o.MessageUid);
                    return;
                }

                xAstmQueueEntry e = new xAstmQueueEntry()
                {
                    ContainerXwmType = o.GetType().AssemblyQualifiedName,
                    MessageUid = o.MessageUid,
                    Storage = storage
                };

                // Every listed mode but UploadOnly stores the order on disk. Auto and Manual also
                // queue it to send at once, QueryBased waits for a query, UploadOnly drops it, and
                // any other value does nothing.
                switch (m_params["download_type"])
                {
                    case "QueryBased":
                        {
                            m_RoutedMsgBuffer.Add(e);
                            break;
                        }
                    case "Auto":
                        {
                            m_RoutedMsgBuffer.Add(e);
                            m_DeviceMsgQue.Add(e);
                            break;
                        }
                    case "Manual":
                        {
                            m_RoutedMsgBuffer.Add(e);
                            m_DeviceMsgQue.Add(e);
                            break;
                        }
                    case "UploadOnly":
                        {
                            m_log.Debug("Order received for an Upload Only Instrument");
                            break;
                        }
                }
            }
        }

        void ProcessDeviceQue()
        {
            // Peek leaves the entry at the head; the sent or fail callback removes it.
            xAstmQueueEntry m = m_DeviceMsgQue.Peek();
            if (m == null)
                return;

            vmMsg.Value = m;

            // Orders are reshaped in place before sending. Physicians, patient type, lab id,
            // specimen type and record type are blanked, the birth date format is yyyyMMdd, the
            // action code is A and the terminator code is F. Other entries, such as the query
            // reply, go unchanged.
            if (m.ContainerXwmType == typeof(xwmOrder).AssemblyQualifiedName)
            {
                foreach (var p in m.Storage.Header.Patients)
                {
                    p.f14_Physicians.Clear();
                    p.FormatDateTime_f08 = "yyyyMMdd";
                    p.f36x_PatientType = string.Empty;
                    p.f04_LabId = string.Empty;

                    foreach (var o in p.Orders)
                    {
                        o.f16_SpecimenDescriptor.c01_SpecimenType = string.Empty;
                        o.f12_ActionCode = "A";
                        o.f26_RecordType = string.Empty;
                    }

                    m.Storage.Terminator.f03_TerminationCode = "F";
                }
            }

            m_log.Debug4("Send to Centaur:");
            // Serialized only for the debug log; the ASTM layer receives the storage object
            // itself.
            PacketBuffer s = new PacketBuffer();
            s = m.Storage.Serialize(s);
            m_log.Debug4(s.GetRangeCopyAsString(0, s.Length));
            m_AstmImpl.QueMessageToDevice(m.Storage);
        }

        /// <summary>
        /// Each turn waits up to one second for the exit event, so at most one new send starts per
        /// second. It sends only while Linked, with entries pending and nothing in flight.
        /// </summary>
        void ToDeviceQueProc(ManualResetEvent exitEvent_)
        {
            while (true)
            {
                if (exitEvent_.WaitOne(1000))
                {
                    break;
                }

                if (LinkState == eLinkState.Linked)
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

        #endregion
    }
}
