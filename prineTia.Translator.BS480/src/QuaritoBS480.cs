/*
 * Bridges an instrument that speaks HL7 over a byte stream to the framework's ASTM-based message
 * routing. Received bytes are appended to a buffer and cut into frames that run from a start-block
 * byte to an end-block and carriage-return pair. Each frame is parsed and dispatched by its
 * message type. Orders that arrive as routed wire messages are kept in a disk-backed queue. When
 * the instrument sends a QRY, the matching entry is answered with a QCK and a DSR, then held in
 * vmMutex while a timer waits for the instrument's ACK; either outcome is reported as a status
 * message. ORU results are acknowledged, converted to one ASTM packet per patient and posted to
 * the data server.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;

using prineTia.Framework;


namespace prineTia.Translator.BS480
{
    /// <summary>
    /// All inbound framework messages reach a HandleMessage overload through ReceiveMessage.
    /// Outgoing data is addressed to m_ResourceUid, which is set only after the listener reports
    /// the resource open.
    /// </summary>
    public class QuaritoBS480 : xTranslatorBase
	{
        /// <summary>
        /// Progress of frame extraction, kept between calls so that a frame split across several
        /// data messages is assembled over time.
        /// </summary>
        public enum eDataState
        {
            None,
            /// <summary>
            /// Searching the buffer for a start-block byte.
            /// </summary>
            Idle,
            /// <summary>
            /// A start-block byte sits at position 0 of the buffer and the terminator has not yet
            /// been seen.
            /// </summary>
            Receiving,
            /// <summary>
            /// getFrame has just returned a whole frame; HandleMessage(xmDataAvailable) uses this
            /// state as its loop condition.
            /// </summary>
            Complete
        }

        /// <summary>
        /// Received bytes not yet cut into frames. Every read and write happens under its SyncRoot
        /// lock, both in HandleMessage(xmDataAvailable) and in getFrame.
        /// </summary>
        private PacketBuffer Buffer = new PacketBuffer();
        private List<string> lines = new List<string>();
        /// <summary>
        /// Starts in Idle so that the first getFrame call searches for a start-block byte.
        /// </summary>
        private eDataState dataState = eDataState.Idle;

        /// <summary>
        /// Orders waiting for the instrument to query them, persisted in a per-module file so they
        /// survive a restart.
        /// </summary>
        private DiskBackedSyncList<xAstmQueueEntry> m_RoutedMsgBuffer;

        /// <summary>
        /// Every assignment goes through this setter, so each state change is logged at debug
        /// level; the field's initial value is not logged.
        /// </summary>
        private eDataState m_DataState
        {
            set
            {
                dataState = value;
                m_log.Debug("DataState transition: " + dataState.ToString());
            }
            get
            {
                return dataState;
            }
        }

        private PacketBuffer m_pb = new PacketBuffer();
        /// <summary>
        /// Connector resource that replies are written to. It is Guid.Empty until the listener
        /// reports the resource open and again after it reports it closed.
        /// </summary>
        private Guid m_ResourceUid = Guid.Empty;

        /// <summary>
        /// Queue entry whose DSR has been sent and is awaiting the instrument's ACK. Null means
        /// nothing is pending.
        /// </summary>
        private VarMutex<xAstmQueueEntry> vmMutex = new VarMutex<xAstmQueueEntry>();
        
        /// <summary>
        /// Timer box to manage non-response timeout
        /// </summary>
        quaritoBS480_TimerBox m_TimerBox = new quaritoBS480_TimerBox();

        //---------------------------------------------------------------------
        // Construction/Initialization
        //---------------------------------------------------------------------
        public QuaritoBS480(xModule module_, xParamDictionary params_, IPluginActivator activator_)
            : base(module_, params_, activator_)
        {
            // The queue file is "<ModuleName>-queue.db" in the configured database directory.
            m_RoutedMsgBuffer = new DiskBackedSyncList<xAstmQueueEntry>(
                m_log, Path.Combine(ConfigDb.Instance.DatabaseDir, ModuleName + "-queue.db"));
        }

        /// <summary>
        /// The timeout handler is subscribed before m_TimerBox.Init because Init passes the event's
        /// current delegate to CreateTimer. Delegates are immutable, so a handler added after Init
        /// would not be part of what the timer received.
        /// </summary>
        protected override void InitializeTranslator()
        {
            // Reloads entries persisted by an earlier run so that queries can be matched against
            // them.
            m_RoutedMsgBuffer.ReadFromDisk();
            // add the event to the timer box
            m_TimerBox.Wait4QueryResponse += new EventHandler<EventArgs>(m_TimerBox_Wait4QueryResponse);

            // Set the timeout.
            m_TimerBox.timeout_Period = 10;

            // start the timer
            m_TimerBox.Init();

            // No query is pending at start.
            vmMutex.Value = null;
        }

        /// <summary>
        /// The finally block assigns Idle even if the assignment of CloseRequested throws.
        /// </summary>
        protected override void DestroyTranslator()
        {
            try
            {
                LinkState = eLinkState.CloseRequested;
            }
            finally
            {
                LinkState = eLinkState.Idle;
            }
        }

        /// <summary>
        /// Fires when no ACK arrives within the timer period after a DSR is sent. It reports
        /// failure for the pending entry, if that entry has a message uid, and clears it.
        /// </summary>
        private void m_TimerBox_Wait4QueryResponse(object sender, EventArgs e)
        {
            if (vmMutex.Value != null)
            {
                if (vmMutex.Value.MessageUid != Guid.Empty) // not every message may have a uuid, if its not on the bus/network
                    SendStatusMessage(vmMutex.Value.MessageUid, kvStatusCode.Failure, "Instrument failed to Ack Download");
                // Unlike ConnectorError and the ACK path, this leaves the entry in
                // m_RoutedMsgBuffer.
                vmMutex.Value = null;
            }
        }

        /// <summary>
        /// Returns the next whole frame, or null if none is complete yet. The frame keeps its
        /// leading start-block byte and drops its two-byte terminator. Example: the buffer holds 2
        /// noise bytes, then the start byte, 9 data bytes, then the terminator. The noise is
        /// removed, the terminator is found at 10, and the 10 bytes from 0 to 9 are returned. Any
        /// bytes after the terminator are left in the buffer.
        /// </summary>
        private prineTia.Framework.PacketBuffer getFrame()
        {
            lock (Buffer.SyncRoot)
            {
                if (m_DataState == eDataState.Idle)
                {
                    // start of block (VT)
                    int start = Buffer.GetPatternPosition(xHL7Impl.StartBlock);
                    // Without a start byte the buffer is left untouched and the state stays Idle.
                    // Leading bytes are discarded only once a start byte arrives.
                    if (start < 0)
                    {
                        return null;
                    }

                    if (start > 0)
                    {
                        // Drops everything before the start byte, so the frame begins at index 0.
                        Buffer.RemoveRange(0, start);
                    }

                    // Set before the terminator search, so a partial frame is resumed in the
                    // Receiving branch without searching again for the start byte.
                    m_DataState = eDataState.Receiving;

                        byte[] terminator = { xHL7Impl.EndBlock, xHL7Impl.CarriageReturn };

                       // The search begins at 0, where the start byte now sits, and end is an
                       // index from the buffer's beginning.
                       int end = Buffer.GetPatternPosition(0, terminator);

                    // Partial frame: the state stays Receiving, and the bytes wait for the next
                    // data message.
                    if (end < 0)
                    {
                        return null;
                    }

                    // This logs the whole buffer, which can include bytes beyond the current
                    // frame.
                    m_log.Debug4("Raw Data Received:\n" + Buffer.GetRangeCopyAsString(0, Buffer.Length));

                    // remove the terminator
                    Buffer.RemoveRange(end, 2);

                    PacketBuffer pb = new PacketBuffer();
                    // Copies bytes 0 to end-1, which are the start byte and the message body; the
                    // terminator has already been removed.
                    pb.Write(Buffer,0, end);

                    m_log.Debug4("Clearing Buffer");
                    // Only the frame leaves the buffer; bytes after its terminator are kept as the
                    // start of the next frame.
                    Buffer.RemoveRange(0, end);

                    m_DataState = eDataState.Complete;
                    return pb;
                }

                // Resumes a frame whose start byte was found by an earlier call. The extraction
                // steps are the same as in the Idle branch.
                if (m_DataState == eDataState.Receiving)
                {
                   byte[] terminator = { xHL7Impl.EndBlock, xHL7Impl.CarriageReturn };
                   int end = Buffer.GetPatternPosition(0, terminator);


                    if (end < 0)
                    {
                        return null;
                    }

                    m_log.Debug4("Raw Data Received:\n" + Buffer.GetRangeCopyAsString(0, Buffer.Length));

                    // remove the terminator
                    Buffer.RemoveRange(end, 2);

                    PacketBuffer pb = new PacketBuffer();
                    pb.Write(Buffer, 0, end);

                    m_log.Debug4("Clearing Buffer");
                    Buffer.RemoveRange(0, end);

                    m_DataState = eDataState.Complete;
                    return pb;
                }

                // Reached only in the Complete or None state, which the caller clears before
                // calling again.
                return null;
            }
        }

        /// <summary>
        /// Asks the connector to open the resource. The listener answers with xmResourceOpen, or
        /// with an error that arrives at HandleMessage(xmError).
        /// </summary>
        private void ConnectToResource()
        {
            LinkState = eLinkState.OpenRequested;
            m_Connector.Post(new xmOpenResource(ModuleUid));
        }

        // Handle listener open/close notifications
        private void HandleMessage(xmResourceOpen xm_) // inbound callback from Listener.
        {
            m_log.Debug4("Resource open: {0}", xm_.ResourceUid);
            m_ResourceUid = xm_.ResourceUid;
            // Replies written from here on go to this resource.
            LinkState = eLinkState.Linked;
        }

        private void HandleMessage(xmResourceClosed xm_) // inbound callback from Listener.
        {
            m_log.Debug4("Resource closed: {0}", xm_.ResourceUid);
            // LinkState is not changed here; reconnection is driven by a transport error of type
            // Closed.
            m_ResourceUid = Guid.Empty;
        }

        /// <summary>
        /// Assumes single thread will ever call this
        /// The lock exists to ensure we receive all the data and serialize the streaming data packets,
        /// It doesn't protect against multiple threads overwriting each other
        /// </summary>
        private void HandleMessage(xmDataAvailable xm_)
        {
            // The same lock is taken again inside getFrame, which works because C# monitors are
            // re-entrant for the thread that holds them.
            lock (Buffer.SyncRoot)
            {
                Buffer.Write(xm_.Data, 0, xm_.Data.Length);

                // Each whole frame in the buffer is handled in turn. getFrame returns a packet only
                // when it has also set the state to Complete. Resetting to Idle first means the
                // next call starts by searching for a new start-of-block byte.
                for (PacketBuffer pb = getFrame(); m_DataState == eDataState.Complete; pb = getFrame())
                {
                    m_DataState = eDataState.Idle;

                    string ascii = pb.GetRangeCopyAsString(0, pb.Length);
                    
                    Log.Debug4("Complete Packet Received from BS480\n" + ascii);

                    // A quick filter that looks for these texts anywhere in the frame, not only in
                    // the type field. A frame that fails it is logged and skipped before parsing.
                    if (!ascii.Contains("ACK") && !ascii.Contains("ORU") && !ascii.Contains("QRY"))
                    {
                        m_log.Error("Invalid Message Type");
                        continue;
                    }

                    xHL7Storage storage = new xHL7Storage();
                    storage.Deserialize(pb, true);

                    // Dispatches on the first three characters of MSH-9, for example "ORU^R01"
                    // gives "ORU". A message type shorter than three characters makes Substring
                    // throw.
                    switch (storage.Header.f09_MessageType.Substring(0, 3).ToUpper())
                    {
                        case "ACK":
                            {
                                Log.Debug3("Mindray Acked Upload of requests");
                                // Every ACK stops the query timer, whether or not an entry is
                                // pending.
                                m_TimerBox.StopTimer(eBS480Timer.Query);
                                // Ack our message was processed.
                                    if (vmMutex.Value != null)
                                    {
                                        if (vmMutex.Value.MessageUid != Guid.Empty) // not every message may have a uuid, if its not on the bus/network
                                        {
                                            SendStatusMessage(vmMutex.Value.MessageUid, kvStatusCode.Success, "Download Successful, Instrument Acked");
                                            // The entry leaves the persistent queue only when it
                                            // has a message uid. An entry without one is cleared
                                            // from vmMutex but stays queued.
                                            m_RoutedMsgBuffer.Remove(vmMutex.Value);
                                        }
                                        vmMutex.Value = null;
                                    }

                                break;
                            }
                        case "ORU":
                            {
                                // send ack:
                                sendAck(storage);
                                // adjust storage for random negative results concatenated as digits
                                foreach (xHL7Patient patient in storage.Header.Patients)
                                {
                                    foreach (xHL7ObservationRequest orderRecord in patient.OBR)
                                    {
                                        foreach (xHL7Result resultRecord in orderRecord.OBX)
                                        {
                                            // Any value containing this text is replaced as a
                                            // whole by "----". This is done for the results of
                                            // every order before conversion.
                                            if (resultRecord.f05_ResultValues.Contains("-268435455"))
                                                resultRecord.f05_ResultValues = "----";
                                               
                                        }
                                    }
                                }
                                // HL7toAstmResults yields one serialized ASTM packet per HL7
                                // patient. Each packet is wrapped as an xwmResults blob.
                                foreach (PacketBuffer item in HL7toAstmResults(storage))
                                {
                                    xwmResults w = new xwmResults()
                                    {
                                        SendingEntityUidType = kvKey.system,
                                        SendingEntityUid = ConfigDb.Instance.EngineUid,

                                        RecipientEntityUidType = kvKey.any,
                                        RecipientEntityUid = Guid.Empty,
                                        SourceDeviceUid = ModuleUid,

                                        BlobType = kvKey.xAstmStorage,
                                        BinaryBlob = item.GetRangeCopy(0, item.Length),
                                    };

                                    m_log.Debug4("Posting ASTM Packet to DataServer");
                                    // Sent to the data server through the parent, which routes the
                                    // message.
                                    PostToParent(new xmRoutedWireMessage(ModuleUid, ConfigDb.Instance.QuaritoDataServerUid, w));
                                }
                            }
                            break;
                        case "QRY":
                            {
                                string search_val = storage.Header.QRD_Segment.f08_WhoSubjectFiller;
                                // The query is matched against queued orders using the QRD "who
                                // subject filter" field. makeQueue returns null when nothing
                                // matches.
                                xAstmQueueEntry qe = xAstmUtil.makeQueue(search_val, m_RoutedMsgBuffer);
                                if (qe != null)
                                {
                                    // Only the found path waits before replying. The not-found
                                    // path answers "NF" at once and sends no DSR.
                                    ackNakDelay();
                                    sendAckNak(storage, "OK");
                                    ProcessQuery(storage, qe);
                                }
                                else
                                    sendAckNak(storage, "NF");
                            }
                            break;
                        default:
                            break;
                    }
                }

                
            }
        }

        /// <summary>
        /// A transport error means the link to the instrument is in doubt. Any other error is
        /// passed up unchanged.
        /// </summary>
        private void HandleMessage(xmError xm_)
        {
            // If the plugin connector is closed, then we need to be reopened the conection the listener.
            // push the error up to engine modulemanager.
            if (xm_ is xmTransportError)
            {
                // Runs for every transport error, ConnectTimeout included, so a pending query
                // always fails at this point.
                ConnectorError();

                xmTransportError tem = xm_ as xmTransportError;
                switch (tem.TransportError)
                {
                    case eTransportError.ConnectTimeout:
                        break;
                    case eTransportError.Closed:
                        LinkState = eLinkState.Idle;
                        // After the connector closes, the link is reset and reopened straight
                        // away.
                        ConnectToResource();
                        break;
                }
            }
            else
                PostToParent(xm_);
        }

        /// <summary>
        /// Stops the ACK timer and fails the pending entry. Unlike a timeout, this also removes the
        /// entry from the persistent queue when the entry has a uid.
        /// </summary>
        private void ConnectorError()
        {
            m_TimerBox.StopTimer(eBS480Timer.Query);

            if (vmMutex.Value != null)
            {
                if (vmMutex.Value.MessageUid != Guid.Empty) // not every message may have a uuid, if its not on the bus/network
                {
                    SendStatusMessage(vmMutex.Value.MessageUid, kvStatusCode.Failure, "Instrument disconnected before sending an Ack");
                    m_RoutedMsgBuffer.Remove(vmMutex.Value);
                }
                vmMutex.Value = null;
            }
        }

        /// <summary>
        /// Waits for the "ack_delay" parameter in milliseconds, 500 by default, before a reply is
        /// sent. It runs on the receiving thread while Buffer's lock is held, so no further frames
        /// are handled until the wait ends.
        /// </summary>
        private void ackNakDelay()
        {
            int delay = 500;
            if (m_params.ContainsKey("ack_delay"))
            {
                // TryParse sets delay to 0 when it fails, so the default has to be assigned again;
                // "abc" gives 500, while "0" gives no wait.
                if (int.TryParse(m_params["ack_delay"], out delay) == false)
                    delay = 500;
            }
            // Thread.Sleep treats -1 as an infinite wait and throws for any other negative value.
            Thread.Sleep(delay);
        }

        /// <summary>
        /// Answers a QRY with a QCK^Q02 that echoes the query's control id. The QAK status carries
        /// ack_, which is "OK" when an order was found and "NF" otherwise.
        /// </summary>
        private void sendAckNak(xHL7Storage inStorage, string ack_)
        {
            // answer the query with the given status:
            xHL7Storage outStorage = new xHL7Storage();
            outStorage.Header = new xHL7Header(outStorage)
            {
                f07_Timestamp = DateTime.Now,
                f09_MessageType = $"QCK{outStorage.ComponentDelimiter}Q02",
                f10_MessageControlId = inStorage.Header.f10_MessageControlId ?? "", //must return
                f12_VersionId = "2.3.1",
                f15_AcceptAckType = string.Empty,
                f16_ApplicationAckType = string.Empty,
                f18_CharacterSet = "ASCII"
            };
            // MSA always reports AA, accepted, even when the QAK status is "NF".
            outStorage.Header.MSA_Segment = new xHL7MSA(outStorage)
            {
                f01_AcknowledgementCode = "AA",
                f02_MessageControlId = inStorage.Header.f10_MessageControlId,
                f03_Message = "Message accepted",
                f06_ErrorCondition = "0"
            };


            outStorage.Header.ERR_Segment = new xHL7ERR(outStorage)
            {
                f01_ErrorCode = "0"
            };
            outStorage.Header.QAK_Segment = new xHL7QAK(outStorage)
            {
                f02_ResponseStatus = ack_
            };
            outStorage.Header.TrimBlankFields = false;

            PacketBuffer outPb = new PacketBuffer();
            outPb = outStorage.SerializeToWireFormat(outPb);

            m_log.Debug4("Sending Ack\n" + outPb.GetRangeCopyAsString(0, outPb.Length));
            WriteDataToConnector(m_ResourceUid, outPb);
        }

        /// <summary>
        /// Acknowledges an ORU with ACK^R01 that echoes its control id. The ACK is sent before the
        /// results are converted and posted.
        /// </summary>
        private void sendAck(xHL7Storage inStorage)
        {
            // ack the message:
            xHL7Storage outStorage = new xHL7Storage();
            outStorage.Header = new xHL7Header(outStorage)
            {
                f07_Timestamp = DateTime.Now,
                f09_MessageType = $"ACK{inStorage.ComponentDelimiter}R01",
                f10_MessageControlId = inStorage.Header.f10_MessageControlId ?? "", //must return
                f12_VersionId = "2.3.1",
                f15_AcceptAckType = string.Empty,
                f16_ApplicationAckType = "0",
                f18_CharacterSet = "ASCII"
            };
            outStorage.Header.MSA_Segment = new xHL7MSA(outStorage)
            {
                f01_AcknowledgementCode = "AA",
                f02_MessageControlId = inStorage.Header.f10_MessageControlId,
                f03_Message = "Message accepted",
                f06_ErrorCondition = "0"
            };
            outStorage.Header.TrimBlankFields = false;

            PacketBuffer outPb = new PacketBuffer();
            outPb = outStorage.SerializeToWireFormat(outPb);

            m_log.Debug4("Sending Ack\n" + outPb.GetRangeCopyAsString(0, outPb.Length));
            WriteDataToConnector(m_ResourceUid, outPb);
        }

        public override void ReceiveMessage(xmIMessage xm_)
        {
            // The cast to dynamic makes the runtime choose the HandleMessage overload that matches
            // the message's actual type. A type with no overload throws a RuntimeBinderException.
            HandleMessage((dynamic)xm_);
        }

        /// <summary>
        /// The run message starts the connection; replies can go out only after xmResourceOpen
        /// arrives.
        /// </summary>
        private void HandleMessage(xmRun xm_)
        {
            ConnectToResource();
        }

        /// <summary>
        /// Reports this module as a device that both sends and receives, under its module uid and
        /// name.
        /// </summary>
        private void HandleMessage(xmDeviceInfoReq xm_)
        {
            xmDeviceInfoAvailable iq = new xmDeviceInfoAvailable(
                ModuleUid);

            iq.DevInfo = new DeviceInfo()
            {
                DeviceUid = ModuleUid,
                DeviceType = kvDeviceType.Both,
                DeviceName = ModuleName,
                DeviceDesc = m_module.description,
            };

            PostToParent(iq);
        }
        private void HandleMessage(xmRoutedWireMessage xm_)
        {
            // Only orders are queued; every other routed message type is ignored.
            if (xm_.xwmMessage is xwmOrder)
            {
                xwmOrder order = xm_.xwmMessage as xwmOrder;
                PacketBuffer pb = new PacketBuffer(order.BinaryBlob, false);
                xAstmStorage incommingStorage = new xAstmStorage();
                // A blob that cannot be parsed as ASTM is logged and dropped, so it is never
                // queued.
                if (!incommingStorage.Deserialize(pb, true))
                {
                    m_log.Error("Unable to deserilize ASTM from " + order.GetType() + ", " + order.MessageUid);
                    return;
                }
                // The assembly-qualified type name and uid are kept with the parsed storage, so
                // the entry can be matched and reported after a reload from disk.
                xAstmQueueEntry entry = new xAstmQueueEntry()
                {
                    ContainerXwmType = order.GetType().AssemblyQualifiedName,
                    MessageUid = order.MessageUid,
                    Storage = incommingStorage
                };
                m_RoutedMsgBuffer.Add(entry);
            }
        }

        /// <summary>
        /// Builds and sends the DSR^Q03 reply for a matched queue entry. Only the entry's first
        /// patient, first order and first specimen id are used, and missing items make the indexing
        /// throw. After sending, the entry becomes the pending query and the ACK timer starts.
        /// </summary>
        private void ProcessQuery(xHL7Storage inStorage, xAstmQueueEntry qe)
        {
            xHL7Storage outStorage = new xHL7Storage();
            outStorage.Header = new xHL7Header(outStorage)
            {
                f07_Timestamp = DateTime.Now,
                f09_MessageType = $"DSR{outStorage.ComponentDelimiter}Q03",
                f10_MessageControlId = inStorage.Header.f10_MessageControlId ?? "", //must return
                f12_VersionId = "2.3.1",
                f18_CharacterSet = "ASCII",
                f15_AcceptAckType = string.Empty,
                f16_ApplicationAckType = string.Empty
            };
            outStorage.Header.MSA_Segment = new xHL7MSA(outStorage)
            {
                f01_AcknowledgementCode = "AA",
                f02_MessageControlId = inStorage.Header.f10_MessageControlId,
                f03_Message = "Message accepted",
                f06_ErrorCondition = "0"
            };

            outStorage.Header.ERR_Segment = new xHL7ERR(outStorage)
            {
                f01_ErrorCode = "0"
            };
            outStorage.Header.QAK_Segment = new xHL7QAK(outStorage)
            {
                f02_ResponseStatus = "OK"
            };
            // The query id is copied from the instrument's QRD so that the reply can be matched to
            // its query.
            outStorage.Header.QRD_Segment = new xHL7QRD(outStorage)
            {
                f01_Timestamp = DateTime.Now,
                f04_QueryId = inStorage.Header.QRD_Segment.f04_QueryId,
                f07_LimitedRequest = "RD",
                f09_WhatSubjectFiller = "OTH",
                f12_QueryResultsLevel = "T"
            };
            outStorage.Header.QRF_Segment = new xHL7QRF(outStorage)
            {
                f06_WhichDtQualifier = "RCT",
                f07_WhichDtStatus = "COR",
                f08_SelectionQualifier = "ALL"
            };

            // Writes the fixed DSP lines numbered 1 to 28. Only 3, 4, 5, 21 to 24 and 26 are
            // filled; the others, 25 included, are sent with an empty data line.
            for (int i = 1; i < 29; i++)
            {
                xHL7DSP thisDSPRecord = new xHL7DSP(outStorage) { f01_SequenceNr = i };
                switch (i)
                {
                    case 3:
                        // Name as "LastName FirstName", separated by a single space.
                        thisDSPRecord.f03_DataLine = $"{qe.Storage.Header.Patients[0].f06_Patient.c01_LastName} {qe.Storage.Header.Patients[0].f06_Patient.c02_FirstName}";
                        break;
                    case 4:
                        thisDSPRecord.f03_DataLine = qe.Storage.Header.Patients[0].f08_DOB.ToString("yyyyMMddHHmmss");
                        break;
                    case 5:
                        thisDSPRecord.f03_DataLine = qe.Storage.Header.Patients[0].f09_Sex;
                        break;
                    case 21:
                    case 22:
                        thisDSPRecord.f03_DataLine = qe.Storage.Header.Patients[0].Orders[0].f03_SpecimenIds[0];
                        break;
                    case 23:
                        thisDSPRecord.f03_DataLine = DateTime.Now.ToString("yyyyMMddHHmmss");
                        break;
                    case 24:
                        thisDSPRecord.f03_DataLine = "N"; //N = Normal, A = AutoDiluted, and R = Rerun.
                        break;
                    case 26:
                        {
                            string pt = "other";
                            // SRM maps to "serum" and URN maps to "urine"; any other specimen type
                            // is sent as "other".
                            switch (qe.Storage.Header.Patients[0].Orders[0].f16_SpecimenDescriptor.c01_SpecimenType)
                            {
                                case "SRM":
                                    pt = "serum";
                                    break;
                                case "URN":
                                    pt = "urine";
                                    break;
                            }
                            thisDSPRecord.f03_DataLine = pt;
                            break;
                        }
                    case 25:
                        break;
                }
                outStorage.Header.Dsp.Add(thisDSPRecord);
            }
            // Test lines follow the fixed block, so three tests become DSP 29, 30 and 31.
            int testNumber = 29;
            foreach (xAstmTestInfo test in qe.Storage.Header.Patients[0].Orders[0].f05_TestIds)
            {
                xHL7DSP thisDSPRecord = new xHL7DSP(outStorage) { f01_SequenceNr = testNumber };
                string analyte = string.Empty;
                string channel = string.Empty;
                // The "dsp_format" parameter, "none" by default, controls how each test code is
                // written into its line.
                switch (m_params.ParamString("dsp_format","none"))
                {
                    case "none":
                        thisDSPRecord.f03_DataLine = test.c04_TestCode;
                     break;
                    case "2part":
                    if (test.c04_TestCode.Contains(":"))
                    {
                            // "GLU:12" gives analyte GLU and channel 12. Parts after the second
                            // colon are ignored, and "GLU:" gives an empty channel.
                            string[]parts = test.c04_TestCode.Split(':');
                            analyte = parts[0];
                            channel = parts[1];
                        thisDSPRecord.f03_DataLine = $"{analyte}{outStorage.ComponentDelimiter}{channel}{outStorage.ComponentDelimiter}{outStorage.ComponentDelimiter}";
                    }
                    else
                    {
                        m_log.Warning("zalnoRel Testcode missing ':',  using code for Channel and Code");
                        thisDSPRecord.f03_DataLine = $"{test.c04_TestCode}{outStorage.ComponentDelimiter}{test.c04_TestCode}{outStorage.ComponentDelimiter}{outStorage.ComponentDelimiter}";
                    }
                    break;
                    case "1part":
                        thisDSPRecord.f03_DataLine = $"{test.c04_TestCode}{outStorage.ComponentDelimiter}{test.c04_TestCode}{outStorage.ComponentDelimiter}{outStorage.ComponentDelimiter}";
                        break;
                    // An unrecognised format still adds the numbered line, but with an empty data
                    // line.
                    default:
                        break;

                }
                outStorage.Header.Dsp.Add(thisDSPRecord);
                testNumber++;
            }
            outStorage.Header.Dsc = new xHL7DSC(outStorage);

            outStorage.Header.TrimBlankFields = false;

            PacketBuffer outPb = new PacketBuffer();
            outPb = outStorage.SerializeToWireFormat(outPb);
            // This repeats the ack_delay wait, so on the found path the instrument waits twice
            // before the DSR arrives: once before the QCK and once here.
            int delay = 500;
            if (m_params.ContainsKey("ack_delay"))
            {
                if (int.TryParse(m_params["ack_delay"], out delay) == false)
                    delay = 500;
            }
            Thread.Sleep(delay);

            m_log.Debug4("Sending Order Response to Mindray Query request\n" + outPb.GetRangeCopyAsString(0, outPb.Length));
            // Set before the write, so the entry is already pending when an ACK or a timeout is
            // handled.
            vmMutex.Value = qe;
            WriteDataToConnector(m_ResourceUid, outPb);
            // Started only after the write; the period is timeout_Period as set in
            // InitializeTranslator.
            m_TimerBox.StartTimer(eBS480Timer.Query);
        }

        /// <summary>
        /// Turns each HL7 patient into a separate serialized ASTM message holding one patient, one
        /// order and its results. Only each patient's first OBR is used, and a patient without one
        /// makes OBR[0] throw.
        /// </summary>
        private List<PacketBuffer> HL7toAstmResults(xHL7Storage storage_)
        {
            List<PacketBuffer> rtn = new List<PacketBuffer>();
            string controlId = storage_.Header.f10_MessageControlId;
            foreach (xHL7Patient patient in storage_.Header.Patients)
            {
                xAstmStorage storage = new xAstmStorage();
                // The delimiters are copied from the HL7 message so that values carrying
                // components serialize the same way.
                storage.ComponentDelimiter = storage_.ComponentDelimiter;
                storage.EscapeDelimiter = storage_.EscapeDelimiter;
                storage.FieldDelimiter = storage_.FieldDelimiter;
                storage.RepeatDelimiter = storage_.RepeatDelimiter;

                xAstmHeader header = new xAstmHeader(storage)
                {
                    f05_SenderId = new List<string>() { storage_.Header.f03_SendingApplication.NameSpaceID },
                    f12_ProcessingID = storage_.Header.f11_ProcessingId,
                    f14_Timestamp = storage_.Header.f07_Timestamp.LocalDateTime
                };
                storage.Header = header;
                xAstmPatient astmPatient = new xAstmPatient(storage)
                {
                    f02_SequenceNr = 1,
                    f03_PracticeId = patient.f03_PatientIdInternal,
                    f06_Patient = new xAstmPatientInfo(storage)
                    {
                        c01_LastName = patient.f05_Patient.c01_LastName,
                        c02_FirstName = patient.f05_Patient.c02_FirstName,
                        c03_Initial = patient.f05_Patient.c03_Initial
                    },
                    f08_DOB = patient.f07_DOB.LocalDateTime,
                    f09_Sex = patient.f08_sex,
                    f36x_PatientType = "00",
                };
                storage.Header.Patients.Add(astmPatient);

                xAstmOrder order = new xAstmOrder(storage)
                {
                    f02_SequenceNr = 1,
                };

                order.f06_Priorities.Add(patient.OBR[0].f05_Priority);

                // Specimen id:
                if(m_params.ParamBool("use_barcode","false"))
                {
                    // When "use_barcode" is true the placer order number becomes the specimen id;
                    // otherwise the filler order number is used.
                    order.f03_SpecimenIds.Add(patient.OBR[0].f02_PlacerOrderNumber); // Put Barcode in here
                }
                else
                {
                    order.f03_SpecimenIds.Add(patient.OBR[0].f03_FillerOrderNumber);
                }
                order.f07_RequestedOrderedTimestamp = patient.OBR[0].f06_RequestedTimeStamp.LocalDateTime;
                order.f08_SpecimenCollectionTimestamp = patient.OBR[0].f07_CollectedTimeStamp.LocalDateTime;
                order.f26_RecordType = "F";
                // This single timestamp is also used as the completion time of every result in the
                // order.
                order.f23_ResultsReportTimestamp = DateTime.Now;
                
                astmPatient.Orders.Add(order);

                // Results that are added get sequence numbers 1, 2, 3 and so on.
                int cnt = 1;
                // Results are numbered from 1 in OBX order; the post-increment below gives 1 to
                // the first result and 2 to the next.
                foreach (xHL7Result hl7r in patient.OBR[0].OBX)
                {
                    xAstmResult result = new xAstmResult(storage)
                    {
                        f02_SequenceNr = cnt,
                    };
                    xAstmTestInfo testInfo = new xAstmTestInfo(storage)
                    {
                        c04_TestCode = hl7r.f03_TestIds.c01_TestId,
                        c02_TestName = hl7r.f04_ObservationSubIn
                    };
                    List<string> resulValues = new List<string>();
                    resulValues.Add(hl7r.f05_ResultValues);
                    
                    // Each result carries one test (code and name from the OBX) and its single
                    // value, as possibly replaced by the ORU handler.
                    xAstmResult astmResult = new xAstmResult(storage)
                    {
                        f02_SequenceNr = cnt++,
                        f03_TestIds = new xAstmSerializableList<xAstmTestInfo>()
                        {
                            new xAstmTestInfo(storage)
                            {
                                c04_TestCode = hl7r.f03_TestIds.c01_TestId, 
                                c02_TestName = hl7r.f04_ObservationSubIn
                            }
                        },
                        f04_ResulValues = resulValues,
                        f05_Units = hl7r.f06_Units.c02_Text,
                        f11_PerformingTech = hl7r.f16_ObserverId.c03_FirstName,
                        f13_CompletedTimestamp = order.f23_ResultsReportTimestamp
                    };
                    order.Results.Add(astmResult);
                }

                // Each patient gets its own packet, so the ORU handler posts one routed message
                // per patient.
                PacketBuffer outgoingPb = new PacketBuffer();
                storage.Serialize(outgoingPb);
                rtn.Add(outgoingPb);
            }
            return rtn;
        }
    }

    //---------------------------------------------------------------------
    // Class quaritoBS480_TimerBox. This timer box only has one timer; it waits for the instrument to answer a query response.
    //---------------------------------------------------------------------
    public class quaritoBS480_TimerBox : xTimerBox<eBS480Timer>
    {
        /// <summary>
        /// Non-response period in seconds
        /// </summary>
        public int timeout_Period;

        /// <summary>
        /// Raised, through the timer created in Init, when the query timer expires before it is
        /// stopped.
        /// </summary>
        public event EventHandler<EventArgs> Wait4QueryResponse;

        /// <summary>
        /// Passes the event's delegate as it stands now, so it must be called after subscribers are
        /// added and after timeout_Period is set.
        /// </summary>
        public void Init()
        {
            CreateTimer(eBS480Timer.Query, timeout_Period, Wait4QueryResponse);
        }
    }

    /// <summary>
    /// Timer ids for the timer box; Query is the only one created.
    /// </summary>
    public enum eBS480Timer
    {
        None,
        Query
    }
}
