/*
 * Moves laboratory orders and results between a parent engine and an instrument that speaks ASTM
 * through a connector resource. Orders routed in from the parent are deserialized into ASTM
 * storage and kept in a disk-backed buffer. Depending on the download_type parameter, they are
 * also queued for a background thread that hands one message at a time to the ASTM layer, and the
 * sent or failed callbacks clear that single in-flight slot. Queries from the instrument are
 * answered with a buffered order found by barcode, or with a reply ending in termination code "I"
 * when no order matches. Result messages from the instrument have their specimen codes, abnormal
 * flags and alarm comments rewritten, then go to the parent as a results wire message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Dynamic;
using System.Threading;
using System.Runtime.InteropServices;
using prineTia;
using prineTia.Framework;

/// <summary>
/// Translator plugin for the QUARITO.
/// 
/// This plugin implementation contains all the necessary methods
/// required for the QUARITO plugin.
/// 
/// </summary>
namespace prineTia.Translator.Cobas6000
{
    public class QuaritoCobas6000 : xTranslatorBase, IAstm1381Callback
    {
        /// <summary>
        /// ASTM framing layer. InitializeTranslator passes this object to it, and it reports back
        /// through the IAstm1381Callback members at the end of the class.
        /// </summary>
        xAstm1381Impl m_AstmImpl = new xAstm1381Impl();

        /// <summary>
        /// Persistent store of accepted orders, created in the constructor and loaded in
        /// InitializeTranslator. An entry leaves it only when OnAstmMessageSent reports a download
        /// with a non-empty MessageUid. Query lookups and the restart reload both read from it.
        /// </summary>
        DiskBackedSyncList<xAstmQueueEntry> m_RoutedMsgBuffer = null;
        /// <summary>
        /// Outgoing queue for the device. ProcessDeviceQue only peeks at its head, and the entry is
        /// removed later by the sent or failed callback.
        /// </summary>
        SyncList<xAstmQueueEntry> m_DeviceMsgQue = new SyncList<xAstmQueueEntry>();
        /// <summary>
        /// The entry currently being sent, or null when nothing is in flight. ToDeviceQueProc
        /// starts a send only while this is null, so at most one message is outstanding at a time.
        /// </summary>
        VarMutex<xAstmQueueEntry> vmMsg = new VarMutex<xAstmQueueEntry>();
        ThreadProcImpl m_ThreadToDevice = null;
        /// <summary>
        /// Set when the resource opens and cleared to Guid.Empty when it closes. Both SendToDevice
        /// callbacks write to whatever value it holds at that moment.
        /// </summary>
        Guid m_ResourceUid = Guid.Empty;

        /// <summary>
        /// Marker stored in ContainerXwmType for generated "no order" replies. ProcessDeviceQue
        /// sends such entries without rewriting their orders, and because their MessageUid is
        /// Guid.Empty no status is reported for them.
        /// </summary>
        private const string m_DummyQuery = "internal-dummy-query-type";

        /// <summary>
        /// Maps the numeric alarm code in a result's first comment to text in
        /// OnAstmMessageReceived. For example, code "3" becomes "Sample short" and the result
        /// status becomes "W". A code missing from the table, such as 47, leaves the comment
        /// unchanged.
        /// </summary>
        Dictionary<int, string> ErrorCode = new Dictionary<int, string>() {
            {1,"ADC abnormal"},
            {2,"Cell blank abnormal"},
            {3,"Sample short"},
            {4,"Reagent short"},
            {5,"ABS over"},
            {6,"Prozone error"},
            {7,"Reaction limit over (all photometry points) "},
            {8,"Reaction limit over (second and subsequent photometry points) "},
            {9,"Reaction limit over (third and fourth and subsequent photometry points) "},
            {10,"Linearity abnormal (nine or more) "},
            {11,"Linearity abnormal (eight or less) "},
            {12,"Standard Solution 1 Absorbance Abnormal"},
            {13,"Duplicate Error"},
            {14,"STD Error"},
            {15,"Sensitivity Error"},
            {16,"Calibration Error"},
            {17,"Convergence Error"},
            {18,"Noise error"},
            {19,"Level error"},
            {20,"Slope error"},
            {21,"ISE Slope Marginal"},
            {22,"Internal Concentration Abnormal"},
            {23,"Sample range over"},
            {24,"Data error in Compensate test"},
            {25,"Unable to calculate compensate test"},
            {26,"PANIC value over (upper) "},
            {27,"PANIC value over (lower) "},
            {28,"Random Error [R-4s]"},
            {29,"System Error 1 [2-2sA] "},
            {30,"System Error 2 [2-2sW] "},
            {31,"System Error 3 [4-1sA] "},
            {32,"System Error 4 [4-1sW] "},
            {33,"System Error 5 [10xA] "},
            {34,"System Error 6 [10xW] "},
            {35,"QC Error 1"},
            {36,"QC Error 2"},
            {37,"Calculated test error"},
            {38,"Overflow"},
            {39,"Calculation not possible"},
            {40,"Outside of expected value (upper) "},
            {41,"Outside of expected value (lower) "},
            {42,"Edited test"},
            {43,"Calibration result abnormal"},
            {44,"Repeat limit over (upper) "},
            {45,"Repeat limit over (lower) "},
            {46,"ABS maximum over"},
            {51,"Response Error 1"},
            {52,"Res[pmse Errpr 2"},
            {53,"Cpmdotopmomg Errpr"},
            {56,"Kinetic unstable / Prozone error 2"},
            {57,"Serum index 1 interference"},
            {58,"Serum index multiple interference"},
            {59,"Ultrasonic mixing error"},
            {60,"Mixing power low level"},
            {62,"System Reagent short"},
            {63,"AB level range over"},
            {64,"AB lever check error"},
            {65,"Current range over"},
            {66,"Current range check error"},
            {67,"Sample hovering"},
            {68,"Sample air bubble"},
            {69,"Reagent hovering"},
            {70,"Reagent film detection"},
            {71,"Potential carry over"},
            {72,"Sample clot"},
            {73,"Carry over detergent short"},
            {74,"Reagent disk temperature"},
            {75,"Incubator temperature"},
            {76,"System reagent temperature"},
            {77,"Cell temperature"},
            {83,"Sample probe carry over between modules"},
            {86,"Sample LLD abnormal"},
            {87,"Sample LLD noise"},
            {93,"Washing buffer temperature"},
            {94,"Washing buffer short"},
            {95,"Clot pressure sensor ADC underflow"},
            {96,"Clot pressure sensor ADC overflow"},
            {97,"Clot pressure abnormal"},
            {98,"Sample pipetter air bubble"},
            {99,"Current range over (during Operation) "},
            {100,"Lower signal level"},
            {101,"Expired reagent"},
            {103,"Serum index interference"},
            {104,"Serum index interference hemolysis"},
            {105,"Serum index interference icteric"},
            {106,"Serum index interference lipemia / hemolysis"},
            {107,"Serum index interference lipemia / icteric"},
            {108,"Serum index interference hemolysis / icteric"},
            {109,"Serum index interference lipemia / hemolysis / icteric"}


        };
        /// <summary>
        /// Default constructor taking runtime-defined paramaters.
        /// </summary>
        public QuaritoCobas6000(xModule module_, xParamDictionary params_, IPluginActivator activator_) :
            base(module_, params_, activator_)
        {
            // The buffer file takes its name from the module, so module "X" uses "X-queue.db" in
            // the database directory. It must exist before InitializeTranslator calls
            // ReadFromDisk.
            m_RoutedMsgBuffer = new DiskBackedSyncList<xAstmQueueEntry>(m_log, Path.Combine(ConfigDb.Instance.DatabaseDir, ModuleName + "-queue.db"));
        }

        private void ConnectToResource()
        {
            // The link stays in CONNECTING until HandleMessage(xmResourceOpen) sets it to OPEN.
            // The queue thread does not send anything before then.
            LinkState = eLinkState.CONNECTING;

            m_Connector.Post(new xmOpenResource(ModuleUid));
        }

        #region Message Handling

        /// <summary>
        /// Setting OPEN lets ToDeviceQueProc resume sending, and the ASTM layer is reset to IDLE
        /// for a fresh exchange.
        /// </summary>
        void HandleMessage(xmResourceOpen xm_) //resource is open
        {
            m_log.Debug4("Connected");
            m_ResourceUid = xm_.ResourceUid;
            LinkState = eLinkState.OPEN;
            m_AstmImpl.AstmLinkState = eAstmLinkState.IDLE;
        }

        /// <summary>
        /// Only the resource id is cleared here; LinkState is left as it was.
        /// </summary>
        void HandleMessage(xmResourceClosed xm_) //resource is closed
        {
            m_log.Debug4("Disconnected");
            m_ResourceUid = Guid.Empty;
        }

        /// <summary>
        /// Raw bytes go straight to the ASTM layer. Complete messages and send outcomes come back
        /// through the callback members.
        /// </summary>
        void HandleMessage(xmDataAvailable xm_)
        {
            m_AstmImpl.HandleNewData(xm_.Data);
        }

        void HandleMessage(xmError xm_)
        {
            // Transport errors are handled here, and all other errors are forwarded to the parent.
            // A transport error other than the two cases below reaches the default branch and is
            // dropped without further action.
            if(xm_ is xmTransportError)//just set the link state to disconnected
            {
                xmTransportError xte = xm_ as xmTransportError;

                switch (xte.TransportError)
                {
                    case eTransportError.COM_DISCONNECTED:
                        LinkState = eLinkState.DISCONNECTED;
                        m_AstmImpl.AstmLinkState = eAstmLinkState.DISCONNECTED;
                        // If a message was in flight when the port dropped, it is released and
                        // reported. A reconnect is started in both branches.
                        if (vmMsg.Value != null)
                        {
                            // The entry is not removed from m_DeviceMsgQue. Once the link reopens,
                            // the thread peeks the same entry again and resends it.
                            SendStatusMessage(vmMsg.Value.MessageUid, kvStatusCode.INFORMATION, "Cobas 600 disconnected preventing an upload or order " + xte.Message + " prineTia will attempt to reconnect and send this message");
                            vmMsg.Value = null;
                            ConnectToResource();
                        }
                        else
                        {
                            m_log.Error("Com port disconnected: " + xm_.Message + "\nAttempting to reconnect");
                            LinkState = eLinkState.DISCONNECTED;
                            m_AstmImpl.AstmLinkState = eAstmLinkState.DISCONNECTED;
                            ConnectToResource();
                        }
                            return;
                    // A failed connect immediately posts another open request, with no delay or
                    // retry limit in this method.
                    case eTransportError.CONNECT_FAILED:
                        LinkState = eLinkState.DISCONNECTED;
                        m_AstmImpl.AstmLinkState = eAstmLinkState.DISCONNECTED;
                        ConnectToResource();
                        return;
                    default:
                        break;
                }
            }
            else
            {
                PostToParent(xm_);
            }
        }

        /// <summary>
        /// Rewrites a buffered order into the reply for an instrument query. The sender comes from
        /// the "sender_name" parameter (default "host") and the receiver from the query's sender
        /// components. With two components, "A" and "B" fill c01 and c02; with one, only c01 is
        /// filled; with three or more, the new receiver stays empty. The storage needs at least one
        /// patient, whose first order has at least one specimen id.
        /// </summary>
        private xAstmQueueEntry Translate(xAstmQueueEntry qe, xAstmQuery query, List<string> rec_)
        {
            qe.Storage.Header.f05_SenderId = new List<string>() { m_params.ParamString("sender_name", "host") };
            qe.Storage.Header.f10_ReceiverID = new xAstmReceiverIdInfo(qe.Storage);
            if (rec_.Count == 2)
            {
                qe.Storage.Header.f10_ReceiverID.c01_c1 = rec_[0];
                qe.Storage.Header.f10_ReceiverID.c02_c2 = rec_[1];
            } else if(rec_.Count == 1)
            {
                qe.Storage.Header.f10_ReceiverID.c01_c1 = rec_[0];
            }
            qe.Storage.Header.f11_Comment = string.Format("TSDWN{0}REPLY", qe.Storage.ComponentDelimiter);
            qe.Storage.Header.f12_ProcessingID = "P";
            qe.Storage.Header.f13_Version = "1";
            qe.Storage.Header.f14_Timestamp = DateTime.MinValue;
            //Patient
            qe.Storage.Header.Patients[0].f03_PracticeId = string.Empty;
            // The lab id becomes the first specimen id of the first order.
            qe.Storage.Header.Patients[0].f04_LabId = qe.Storage.Header.Patients[0].Orders[0].f03_SpecimenIds[0];
            qe.Storage.Header.Patients[0].f05_SSN = string.Empty;
            // The names are saved because the patient info is replaced by a new object, which
            // drops every other name component. Only last and first name are restored afterwards.
            string lname = qe.Storage.Header.Patients[0].f06_Patient.c01_LastName;
            string fname = qe.Storage.Header.Patients[0].f06_Patient.c02_FirstName;
            qe.Storage.Header.Patients[0].f06_Patient = new xAstmPatientInfo(qe.Storage);
            qe.Storage.Header.Patients[0].f06_Patient.c01_LastName = lname;
            qe.Storage.Header.Patients[0].f06_Patient.c02_FirstName = fname;
            qe.Storage.Header.Patients[0].f07_MothersMaidenName = string.Empty;
            qe.Storage.Header.Patients[0].f08_DOB = DateTime.MinValue;
            qe.Storage.Header.Patients[0].f14_Physicians = new xAstmSerializableList<xAstmPhysicianInfo>();
            qe.Storage.Header.Patients[0].f15_VisitId = string.Empty;
            qe.Storage.Header.Patients[0].f26_Location = string.Empty;
            qe.Storage.Header.Patients[0].f36x_PatientType = string.Empty;
            //Order
            qe.Storage.Header.Patients[0].Orders[0].f04_InstumentSpecimenIds = new List<string>();
            // Instrument specimen ids are the query's extra components, minus the first one, with
            // the new first entry blanked. For example, [barcode, a, b] becomes ["", b]. With
            // fewer than two components, RemoveAt or the index throws ArgumentOutOfRangeException.
            foreach(string reccomps in query.f03_StartingRangeId.ExtraComps)
            {
                qe.Storage.Header.Patients[0].Orders[0].f04_InstumentSpecimenIds.Add(reccomps);
            }
            qe.Storage.Header.Patients[0].Orders[0].f04_InstumentSpecimenIds.RemoveAt(0);
            qe.Storage.Header.Patients[0].Orders[0].f04_InstumentSpecimenIds[0] = string.Empty;

            qe.Storage.Header.Patients[0].Orders[0].f06_Priorities = new List<string>() { "R" };
            qe.Storage.Header.Patients[0].Orders[0].f08_SpecimenCollectionTimestamp = DateTime.MinValue;
            qe.Storage.Header.Patients[0].Orders[0].f07_RequestedOrderedTimestamp = DateTime.MinValue;
            qe.Storage.Header.Patients[0].Orders[0].f09_CollectionEndTimestamp = DateTime.MinValue;
            qe.Storage.Header.Patients[0].Orders[0].f12_ActionCode = "A";

            string st = string.Empty;
            // Host specimen codes become instrument digits: SRM and PLA become 1, URN 2, CSF 3,
            // SUP and BLD 4, and OTH 5. Any other code gives an empty type, and the new descriptor
            // object drops the other components.
            switch (qe.Storage.Header.Patients[0].Orders[0].f16_SpecimenDescriptor.c01_SpecimenType)
            {
                case "SRM":
                    st = "1";
                    break;
                case "PLA":
                    st = "1";
                    break;
                case "URN":
                    st = "2";
                    break;
                case "CSF":
                    st = "3";
                    break;
                case "SUP":
                    st = "4";
                    break;
                case "OTH":
                    st = "5";
                    break;
                case "BLD":
                    st = "4";
                    break;
            }
            qe.Storage.Header.Patients[0].Orders[0].f16_SpecimenDescriptor = new xAstmSpecimenInfo(qe.Storage);
            qe.Storage.Header.Patients[0].Orders[0].f16_SpecimenDescriptor.c01_SpecimenType = st;
            qe.Storage.Header.Patients[0].Orders[0].f26_RecordType = "O";

            return qe;
        }
        public override void ReceiveMessage(xmIMessage xm_)
        {
            // The dynamic cast makes overload resolution happen at runtime on the message's actual
            // type. A message type with no matching HandleMessage overload throws a
            // RuntimeBinderException.
            HandleMessage((dynamic)xm_);
        }

        void HandleMessage(xmRun xm_)
        {
            // A run request only starts the connection; sending begins once the resource reports
            // it is open.
            ConnectToResource();
        }

        void HandleMessage(xmDeviceInfoReq xm_)
        {
            xmDeviceInfoAvailable resp = new xmDeviceInfoAvailable(ModuleUid);

            resp.DevInfo = new DeviceInfo()
            {
                DeviceUid = ModuleUid,
                DeviceType = kvDeviceType.Translator,
                DeviceName = ModuleName,
                DeviceDesc = m_module.description
            };

            PostToParent(resp);
        }

        /// <summary>
        /// Only xwmOrder payloads are handled, and other wire messages are ignored. A blob that
        /// fails to deserialize is logged and dropped, so it is never buffered.
        /// </summary>
        void HandleMessage(xmRoutedWireMessage xm_)
        {
            if (xm_.xwmMessage is xwmOrder)
            {
                xwmOrder order = xm_.xwmMessage as xwmOrder;
                PacketBuffer temppb = new PacketBuffer(order.BinaryBlob, false);
                xAstmStorage newstorage = new xAstmStorage();

                if (!newstorage.Deserialize(temppb, true))
                {
                    m_log.Error("Unable to deserilize ASTM from " + order.GetType().ToString() + ", " + order.MessageUid);
                    return;
                }
                // Every accepted order gets version "1", date of birth formatted as yyyyMMdd, and
                // an extra " " priority appended to each order.
                newstorage.Header.f13_Version = "1";
                foreach (xAstmPatient patient in newstorage.Header.Patients)
                {
                    patient.FormatDateTime_f08 = "yyyyMMdd";
                    foreach (xAstmOrder ord in patient.Orders)
                    {
                        ord.f06_Priorities.Add(" ");
                    }
                }
                xAstmQueueEntry qe = new xAstmQueueEntry()
                {
                    ContainerXwmType = order.GetType().AssemblyQualifiedName,
                    MessageUid = order.MessageUid,
                    Storage = newstorage
                };
                // QueryBased orders are only buffered and wait for an instrument query. Auto and
                // Manual orders are buffered and queued for immediate sending. UploadOnly orders
                // are discarded. Any other value matches no case, so the order is neither buffered
                // nor queued.
                switch (m_params["download_type"])
                {
                    case "QueryBased":
                        m_RoutedMsgBuffer.Add(qe);
                        break;
                    case "Auto":
                        m_RoutedMsgBuffer.Add(qe);
                        m_DeviceMsgQue.Add(qe);
                        break;
                    case "Manual":
                        m_RoutedMsgBuffer.Add(qe);
                        m_DeviceMsgQue.Add(qe);
                        break;
                    case "UploadOnly":
                        m_log.Debug("Order received for an Upload Only Instrument");
                        break;
                }
            }
        }

        /// <summary>
        /// Sends the head of the device queue without removing it. vmMsg is set before queuing so
        /// the thread cannot start a second send while this one is unresolved.
        /// </summary>
        private void ProcessDeviceQue()
        {
            xAstmQueueEntry qe = m_DeviceMsgQue.Peek();

            if (qe == null)
                return;

            vmMsg.Value = qe;

            PacketBuffer pb = new PacketBuffer();
            // Real orders get record type "O" and termination code "N" before sending. Dummy
            // replies are sent exactly as built, keeping their "I" termination.
            if (qe.ContainerXwmType == typeof(xwmOrder).AssemblyQualifiedName)
            {
                foreach (xAstmPatient patient in qe.Storage.Header.Patients)
                {
                    patient.FormatDateTime_f08 = "yyyyMMdd";
                    foreach (xAstmOrder ord in patient.Orders)
                    {
                        ord.f26_RecordType = "O";
                    }
                }
                qe.Storage.Terminator.f03_TerminationCode = "N";
                pb = new PacketBuffer();
                pb = qe.Storage.Serialize(pb);
                // Serializing here only produces the log text; the ASTM layer receives the storage
                // object itself.
                m_log.Debug1("Queing ASTM Message: " + Environment.NewLine + pb.GetRangeCopyAsString(0, pb.Length));
                m_AstmImpl.QueMessageToDevice(qe.Storage);
            }
            else if (qe.ContainerXwmType == m_DummyQuery)
            {
                pb = new PacketBuffer();
                pb = qe.Storage.Serialize(pb);
                m_log.Debug1("Queing ASTM Message: " + Environment.NewLine + pb.GetRangeCopyAsString(0, pb.Length));
                m_AstmImpl.QueMessageToDevice(qe.Storage);
            }
        }
        #endregion

        /// <summary>
        /// Thread that services the external to device queue.
        /// Roughly 1 second of latency factor;
        /// </summary>
        private void ToDeviceQueProc(ManualResetEvent exitEvent_)
        {
            // The loop wakes about once a second and exits as soon as the exit event is signalled.
            // It sends only when the link is OPEN, the queue is not empty and nothing is in
            // flight.
            while (true)
            {
                if (exitEvent_.WaitOne(1000))
                    break;

                if (LinkState == eLinkState.OPEN)
                {
                    if (!m_DeviceMsgQue.isEmpty)
                    {
                        if (vmMsg.Value == null)
                            ProcessDeviceQue();
                    }
                }
            }
        }

        #region Abstracts to Implement
        /// <summary>
        /// The steps run in this order: the disk buffer is loaded, the ASTM layer is initialized,
        /// buffered orders are requeued unless download_type is QueryBased, the in-flight slot is
        /// cleared, and only then is the sending thread started, so it sees a complete queue.
        /// </summary>
        protected override void InitializeTranslator()
        {
            m_RoutedMsgBuffer.ReadFromDisk();
            m_AstmImpl.Initialize(this);
            if (m_params["download_type"] != "QueryBased")
            {
                List<xAstmQueueEntry> loadedqueentries = m_RoutedMsgBuffer.Find(itm => itm.ContainerXwmType == typeof(xwmOrder).AssemblyQualifiedName);
                Log.Debug1("Preparing " + loadedqueentries.Count.ToString() + " que entries for auto download");
                foreach (xAstmQueueEntry qe in loadedqueentries)
                {
                    m_DeviceMsgQue.Add(qe);
                }
            }
            vmMsg.Value = null;
            m_ThreadToDevice = ThreadProcImpl.CreateThread("Cobas6000Out-" + ModuleName, ToDeviceQueProc);
        }

        /// <summary>
        /// The thread is stopped and waited for before the ASTM layer is destroyed. The finally
        /// block leaves the link DISCONNECTED even if either step throws.
        /// </summary>
        protected override void DestroyTranslator()
        {
            try
            {
                LinkState = eLinkState.STOPPING;

                if (m_ThreadToDevice != null)
                {
                    m_ThreadToDevice.Stop();
                    m_ThreadToDevice.WaitForExit();
                }

                m_AstmImpl.Destroy();
            }
            finally
            {
                LinkState = eLinkState.DISCONNECTED;
            }
        }
        #endregion

        #region IAstm1381Callback members
        /// <summary>
        /// On success, the entry leaves the outgoing queue. Entries with a real MessageUid also
        /// report COMPLETE and are deleted from the disk buffer, while dummy replies skip both
        /// steps. Clearing vmMsg lets the thread send the next entry.
        /// </summary>
        void IAstm1381Callback.OnAstmMessageSent(xAstmStorage storage_)
        {
            if (vmMsg.Value != null)
            {
                m_DeviceMsgQue.Remove(vmMsg.Value);
                if (vmMsg.Value.MessageUid != Guid.Empty)
                {
                    SendStatusMessage(vmMsg.Value.MessageUid, kvStatusCode.COMPLETE, "Download Complete");
                    m_RoutedMsgBuffer.Remove(xAstmUtil.findQueueEntry(vmMsg.Value.MessageUid, m_RoutedMsgBuffer));
                }
                vmMsg.Value = null;
            }
        }
        /// <summary>
        /// On a NAK, the entry is dropped from the outgoing queue but stays in m_RoutedMsgBuffer. A
        /// later query can still find it, and it is requeued at the next InitializeTranslator
        /// unless download_type is QueryBased.
        /// </summary>
        void IAstm1381Callback.OnAstmMessageFail(xAstmStorage storage_)
        {
            SendStatusMessage(vmMsg.Value.MessageUid, kvStatusCode.INFORMATION, "Instrument Nak'ed message");
            m_DeviceMsgQue.Remove(vmMsg.Value);
            vmMsg.Value = null;
        }

        void IAstm1381Callback.OnAstmMessageReceived(xAstmStorage storage_)
        {
            // The presence of a query record decides the branch below: answer a query, or forward
            // results.
            xAstmQuery query = storage_.Header.Queries.FirstOrDefault();
            PacketBuffer temp = new PacketBuffer();
            temp = storage_.Serialize(temp);
            m_log.Debug1("Astm Message Received: " + Environment.NewLine + temp.GetRangeCopyAsString(0, temp.Length));
            bool foundOrder = false;
            //If message received is a "QUERY" i.e. queryBase case
            if (query != null)
            {
                // The barcode is the first extra component of the query's starting range id,
                // trimmed. Translate works on the Clone() of the entry that xAstmUtil.makeQueue
                // returns.
                string bcode = query.f03_StartingRangeId.ExtraComps[0].Trim();
                xAstmQueueEntry qe = xAstmUtil.makeQueue(bcode, m_RoutedMsgBuffer)?.Clone();
                if (qe != null)
                {
                    // The sender id list is joined and split again on the component delimiter,
                    // which yields the component list that Translate's count check expects.
                    string sender = string.Join(storage_.ComponentDelimiter.ToString(), storage_.Header.f05_SenderId);
                    List<string> senderComps = sender.Split(storage_.ComponentDelimiter).ToList();
                    m_DeviceMsgQue.Add(Translate(qe, query, senderComps));
                    foundOrder = true;
                }
                // With no buffered match, a minimal reply is queued. It has sender "Host", the
                // TSDWN/REPLY comment, one patient with one order whose instrument specimen ids
                // are the query components minus the first, and termination code "I".
                if (foundOrder == false)
                {
                    xAstmStorage storage = new xAstmStorage();
                    storage.Header = new xAstmHeader(storage);
                    storage.Header.f05_SenderId = new List<string> { "Host" };
                    storage.Header.f11_Comment = string.Format("TSDWN{0}REPLY", storage.ComponentDelimiter);
                    storage.Header.Patients = new List<xAstmPatient>();
                    storage.Header.Patients.Add(new xAstmPatient(storage));
                    storage.Header.Patients[0].Orders = new List<xAstmOrder>();
                    xAstmOrder tempOrd = new xAstmOrder(storage);
                    tempOrd.f04_InstumentSpecimenIds = new List<string>();
                    foreach (string reccomps in query.f03_StartingRangeId.ExtraComps)
                    {
                        tempOrd.f04_InstumentSpecimenIds.Add(reccomps);
                    }
                    tempOrd.f04_InstumentSpecimenIds.RemoveAt(0);
                    xAstmSerializableList<xAstmTestInfo> universaltests = new xAstmSerializableList<xAstmTestInfo>();
                    universaltests.Add(new xAstmTestInfo(storage) { c01_TestId = string.Empty, ExtraComps = new List<string> { "1" } });
                    storage.Header.Patients[0].Orders.Add(tempOrd);
                    storage.Terminator.f03_TerminationCode = "I";

                    // An empty MessageUid together with the dummy marker means no status message
                    // is sent and no buffer entry is removed when this reply goes out.
                    xAstmQueueEntry replyQe = new xAstmQueueEntry();
                    replyQe.MessageUid = Guid.Empty;
                    replyQe.ContainerXwmType = m_DummyQuery; // sent as built, with its "I"
                    replyQe.Storage = storage;

                    m_DeviceMsgQue.Add(replyQe);
                }
            }
            else
            {
                foreach (xAstmPatient patient in storage_.Header.Patients)
                {
                    foreach (xAstmOrder order in patient.Orders)
                    {
                        // Only the first specimen id is trimmed; this assumes every order carries
                        // at least one.
                        order.f03_SpecimenIds[0] = order.f03_SpecimenIds[0].Trim();
                        if (order.f12_ActionCode == "Q") //If it is a patient test the patient type has to be "12" for cobas to display it
                        {
                            patient.f36x_PatientType = "12";
                        }
                        else //if it's a Control1,control2,etc. it wont be on the queuebasecase so i need to set it to n
                        {
                            order.f12_ActionCode = "N";
                        }
                        string specimen = string.Empty;
                        // Instrument digits map back as 1 to SRM, 2 to URN, 3 to CSF and 4 to ORL,
                        // and any other value becomes empty. An order sent as SUP or BLD (digit 4)
                        // therefore returns as ORL.
                        switch (order.f16_SpecimenDescriptor.c01_SpecimenType)
                        {
                            case "1": specimen = "SRM"; break; //Serum
                            case "2": specimen = "URN"; break; //Urine
                            case "3": specimen = "CSF"; break; //Cerebral spinal fluid
                            case "4": specimen = "ORL"; break; //Throat
                            default: break;
                        } //this fixes the return case for spec types crash
                        order.f16_SpecimenDescriptor.c01_SpecimenType = specimen;
                        string abnormal = string.Empty;

                        foreach (xAstmResult result in order.Results)
                        {
                            // A result carrying values is marked final, "F". The alarm lookup
                            // below can change this to "W".
                            if (result.f04_ResulValues.Count > 0)
                            {
                                result.f09_ResultStatus = "F";
                            }
                            // The test code is cut at its first slash, so "ALB/2" becomes "ALB"; a
                            // code without a slash is kept whole.
                            int slash = result.f03_TestIds[0].c04_TestCode.IndexOf('/');
                            if (slash != -1)
                                result.f03_TestIds[0].c04_TestCode = result.f03_TestIds[0].c04_TestCode.Substring(0, slash);

                            // For patient type "12", the lab id is taken from the sixth extra
                            // component of the first test id, which must therefore exist.
                            if (patient.f36x_PatientType == "12")
                            {
                                patient.f04_LabId = result.f03_TestIds[0].ExtraComps[5];
                            }
                            abnormal = string.Empty;
                            // Only H, HH, L, LL, A and N survive as abnormal flags; any other
                            // first flag becomes empty.
                            switch (result.f07_ResultAbnormal[0])
                            {
                                case "H": { abnormal = "H"; } break;
                                case "HH": { abnormal = "HH"; } break;
                                case "L": { abnormal = "L"; } break;
                                case "LL": { abnormal = "LL"; } break;
                                case "A": { abnormal = "A"; } break;
                                case "N": { abnormal = "N"; } break;
                                default: break;
                            }
                            result.f07_ResultAbnormal[0] = abnormal;

                            //alarm code from cobas to text lookup return from the dictionary.
                            if (result.Comments.Count > 0)
                            {

                                string alarmcode = result.Comments[0].f04c1_CommentCode; // like 12
                                int alarmNumber;
                                // A code that fails to parse leaves alarmNumber at 0, which the check below
                                // treats as "no alarm", so non-numeric or empty codes never change
                                // the comment text or the status.
                                Int32.TryParse(alarmcode, out alarmNumber);

                                string alarmText;
                                if (alarmNumber != 0 && ErrorCode.TryGetValue(alarmNumber, out alarmText))
                                {
                                    result.Comments[0].f04c2_CommentText = alarmText;
                                    result.f09_ResultStatus = "W";
                                }
                            }
                        }
                    }
                }
                //send data packet.
                PacketBuffer pb = new PacketBuffer();
                // The blob is the whole received storage after all the rewrites above. It gets a
                // new MessageUid and is routed to the data server with an empty recipient uid.
                xwmResults resultsw = new xwmResults()
                {
                    MessageUid = Guid.NewGuid(),
                    SendingEntityUidType = kvKey.ENGINE_UID,
                    SendingEntityUid = ConfigDb.Instance.EngineUid,
                    RecipientEntityUidType = kvKey.QUARITO_UID,
                    RecipientEntityUid = Guid.Empty,
                    SourceDeviceUid = ModuleUid,
                    BlobType = kvKey.ASTM_MESSAGE,
                    BinaryBlob = storage_.Serialize(pb).GetRangeCopy(0, pb.Length)
                };
                PostToParent(new xmRoutedWireMessage(ModuleUid, ConfigDb.Instance.QuaritoDataServerUid, resultsw));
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
        /// Control characters and data frames both go to the resource id recorded at open; after a
        /// close this is Guid.Empty.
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
    }
}
