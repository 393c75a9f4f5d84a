using System;
using System.Collections.Generic;
using prineTia.Framework;
using System.IO;
using System.Collections.Concurrent;
using System.Threading;


namespace prineTia.Translator.QIAstatDx
{
    public class QuaritoQIAstatDx : xTranslatorBase
    {
        // generic object buffer to hold queued messages
        DiskBackedSyncList<xAstmQueueEntry> m_RoutedMsgBuffer;

        PacketBuffer Buffer = new PacketBuffer();

        List<string> lines = new List<string>();

        public enum eDataState
        {
            None,
            Idle,
            Receiving,  // have the first character
            Complete
        }

        eDataState dataState = eDataState.Idle;

        PacketBuffer m_pb = new PacketBuffer();

        Guid m_ResourceUid = Guid.Empty;

        VarMutex<xAstmQueueEntry> vmMutex = new VarMutex<xAstmQueueEntry>();

        quaritoQIAstatDx_TimerBox m_TimerBox = new quaritoQIAstatDx_TimerBox();

        eDataState m_DataState
        {
            get { return dataState; }
            set 
            { 
                dataState = value;
                m_log.Debug("DataState transition: " + dataState.ToString());
            }
        }

        public QuaritoQIAstatDx(xModule module_, xParamDictionary params_, IPluginActivator activator_)
            : base(module_, params_, activator_)
        {
            m_RoutedMsgBuffer = new DiskBackedSyncList<xAstmQueueEntry>(m_log,
                Path.Combine(ConfigDb.Instance.DatabaseDir, ModuleName + "-queue.db"));
        }

        protected override void InitializeTranslator()
        {
            m_RoutedMsgBuffer.ReadFromDisk();
            m_TimerBox.Wait4QueryResponse += m_TimerBox_Wait4QueryResponse;
            m_TimerBox.timeout_Period = 10;
            m_TimerBox.Init();
            vmMutex.Value = null;
        }

        protected override void DestroyTranslator()
        {
            try
            {
                LinkState = eLinkState.Disconnecting;
            }
            finally
            {
                LinkState = eLinkState.Disconnected;
            }
        }

        private void m_TimerBox_Wait4QueryResponse(object sender, EventArgs e)
        {
            if (vmMutex.Value != null)
            {
                if (vmMutex.Value.MessageUid != Guid.Empty)
                {
                    SendStatusMessage(vmMutex.Value.MessageUid,
                        kvStatusCode.Error,
                        "Instrument failed to Ack Download",
                        kvErrorCode.AssertionFailed);
                }
                vmMutex.Value = null;
            }
        }

        /// <summary>
        /// Read raw data from connector. Use a state machine to manage the state of
        /// this request as the frame arrives in chunks from the connector module.
        /// </summary>
        /// <returns></returns>
        private PacketBuffer getFrame()
        {
            // ... then lock on shared list
            lock (Buffer.SyncRoot)
            {
                if (m_DataState == eDataState.Idle)
                {
                    // 0x0B marks the start of a frame; bytes ahead of it are dropped so a frame
                    // always begins at index 0 of the buffer.
                    int idxSTX = Buffer.GetPatternPosition(xHL7Impl.StartBlock);
                    if (idxSTX < 0)
                    {
                        // Nothing is kept when no start byte has arrived; the state stays Idle and
                        // the next write is checked again.
                        return null;        //wait for more, STX is not in the buffer
                    }
                    else if (idxSTX > 0)
                    {
                        Buffer.RemoveRange(0, idxSTX);
                    }

                    // Moves to Receiving before the end marker is checked, so a frame split over
                    // several writes is finished in the Receiving branch without searching for the
                    // start byte again.
                    m_DataState = eDataState.Receiving;

                    byte[] seq = new byte[2];
                    seq[0] = xHL7Impl.EndBlock;
                    seq[1] = xHL7Impl.CarriageReturn;
                    // The frame ends at the two-byte pair 0x1C 0x0D; the search starts at 0, so
                    // the first such pair in the buffer ends the frame.
                    int end = Buffer.GetPatternPosition(0, seq);

                    // If End is not found just return and accumulate data until it is found.
                    if (end < 0)
                    {
                        return null;     //could be incomplete, wait for updates
                    }

                    m_log.Debug4("Raw Data Received:\n" + Buffer.GetRangeCopyAsString(0, Buffer.Length));

                    // throw the <fs> and 0x0d chars away
                    Buffer.RemoveRange(end, 2);

                    PacketBuffer frame = new PacketBuffer();
                    frame.Write(Buffer, 0, end);

                    m_log.Debug4("Clearing Buffer");
                    // Only the frame leaves the buffer; bytes that arrived after the end marker in
                    // the same write are kept as the start of the next frame.
                    Buffer.RemoveRange(0, end);
                    // Complete is the signal HandleMessage checks; getFrame itself never sets the
                    // state back to Idle, the caller must.
                    m_DataState = eDataState.Complete;
                    return frame;
                }
                else if (m_DataState == eDataState.Receiving)
                {
                    byte[] seq = new byte[2];
                    seq[0] = xHL7Impl.EndBlock;
                    seq[1] = xHL7Impl.CarriageReturn;
                    int end = Buffer.GetPatternPosition(0, seq);

                    // If End is not found just return and accumulate data until it is found.
                    if (end < 0)
                    {
                        return null;     //could be incomplete, wait for updates
                    }

                    m_log.Debug4("Raw Data Received:\n" + Buffer.GetRangeCopyAsString(0, Buffer.Length));

                    // throw the <fs> and 0x0d chars away
                    Buffer.RemoveRange(end, 2);

                    PacketBuffer frame = new PacketBuffer();
                    frame.Write(Buffer, 0, end);

                    m_log.Debug4("Clearing Buffer");
                    Buffer.RemoveRange(0, end);
                    m_DataState = eDataState.Complete;
                    return frame;
                }
                else
                    return null;
            }
        }

        void ConnectToResource()
        {
            LinkState = eLinkState.Initializing;
            m_Connector.Post(new xmOpenResource(ModuleUid));
        }

        private void HandleMessage(xmResourceOpen xm_)
        {
            m_log.Debug4("Resource open: {0}",xm_.ResourceUid);
            m_ResourceUid = xm_.ResourceUid;
            LinkState = eLinkState.Connected;
        }

        private void HandleMessage(xmResourceClosed xm_)
        {
            m_log.Debug4("Resource closed: {0}", xm_.ResourceUid);
            m_ResourceUid = Guid.Empty;
        }

        /// <summary>
        /// connector raises XM when new data arrives
        /// </summary>
        /// <param name="xm_"></param>
        private void HandleMessage(xmDataAvailable xm_) 
        {
            // The same lock is taken again inside getFrame; Monitor locks are reentrant, so the
            // nested lock on one thread does not block.
            lock (Buffer.SyncRoot)
            {
                Buffer.Write(xm_.Data, 0, xm_.Data.Length);
                // Each whole frame in the buffer is handled in turn. The state, not a null check on
                // the packet, decides whether a frame is ready; with no complete frame getFrame
                // returns null and the loop ends.
                for (PacketBuffer packet = getFrame(); m_DataState == eDataState.Complete; packet = getFrame())
                {
                    // Reset to Idle straight away so the next frame starts a new search for the
                    // start byte.
                    m_DataState = eDataState.Idle;

                    string sPacket = packet.GetRangeCopyAsString(0, packet.Length);
                    this.Log.Debug4("Complete Packet Received from QIAstatDx\n" + sPacket);

                    xHL7Storage hl7 = new xHL7Storage();
                    hl7.Deserialize(packet, true);

                    string messageType = hl7.Header.f09_MessageType;
                    // Only the first three characters of MSH-9 are compared, so "OUL^R22" selects
                    // OUL; a missing or shorter type gives an empty string that no case matches,
                    // and the message is ignored.
                    string msgType = (messageType != null && messageType.Length >= 3)
                        ? messageType.Substring(0, 3)
                        : string.Empty;
                    // Respond to the analyzer query by checking the sample id against the outgoing request
                    // queue, if a match exists create an order response, else send OrderNF response
                    switch (msgType.ToUpper())
                    {
                        case "OUL":
                        {
                            // instrument posted a results message
                            SendAck(hl7);

                            // HL7toAstmResults reads Patients[0] unguarded, so this check must
                            // stay ahead of the conversion.
                            if (hl7.Header.Patients == null || hl7.Header.Patients.Count == 0)
                            {
                                m_log.Error("Results message from QIAstatDx contains no patient segment");
                                break;
                            }

                            PacketBuffer packetAstm = HL7toAstmResults(hl7);

                            xwmResults xwm = new xwmResults();
                            xwm.SendingEntityUidType = kvKey.DataServer;
                            xwm.SendingEntityUid = ConfigDb.Instance.EngineUid;
                            xwm.RecipientEntityUidType = kvKey.Engine;
                            xwm.RecipientEntityUid = Guid.Empty;
                            xwm.SourceDeviceUid = ModuleUid;
                            xwm.BlobType = kvKey.Astm;	                    // we will add results in ASTM format
                            xwm.BinaryBlob = packetAstm.GetRangeCopy(0, packetAstm.Length);

                            m_log.Debug4("Posting ASTM Packet to DataServer");
                            PostToParent(new xmRoutedWireMessage(ModuleUid, ConfigDb.Instance.QuaritoDataServerUid, xwm));
                            break;
                        }

                        case "QBP":
                        {
                            // look in the expected results queue for this pending request. It the cassette/barcode
                            // is present return an OrderResponse
                            m_log.Debug1("Query received from the QAIstatDX");
                            string sampleId = hl7.Header.QPD_Segment.f03_SpecimenId;

                            // A null entry means no queued order for this specimen id and leads to
                            // a "not found" reply.
                            xAstmQueueEntry qe = xAstmUtil.makeQueue(sampleId, m_RoutedMsgBuffer);

                            if (qe != null)
                            {
                                // an order exists, reply with order-found
                                ProcessQuery(hl7, qe);
                            }
                            else
                            {
                                // generate Order not Found 
                                xHL7Storage nf = SendOrderNF(hl7);

                                // Convert xHL7Storage to PacketBuffer 
                                PacketBuffer packetOrderNF = new PacketBuffer();    // packets are dynamic
                                packetOrderNF = nf.SerializeToWireFormat(packetOrderNF);
                                m_log.Debug4("Sending Order Not Found\n" + packetOrderNF.GetRangeCopyAsString(0, packetOrderNF.Length));

                                WriteDataToConnector(m_ResourceUid, packetOrderNF);
                            }
                            break;
                        }

                        case "ACK":
                        {
                            // the analyser acknowledged the order response: the wait ends, the
                            // order is reported and leaves the queue
                            m_TimerBox.StopTimer(eQIAstatDxTimer.Query);
                            if (vmMutex.Value != null)
                            {
                                if (vmMutex.Value.MessageUid != Guid.Empty)
                                {
                                    SendStatusMessage(vmMutex.Value.MessageUid, kvStatusCode.Success, "Download Successful, Instrument Acked");
                                    m_RoutedMsgBuffer.Remove(vmMutex.Value);
                                }
                                vmMutex.Value = null;
                            }
                            break;
                        }
                    }
                }
            }
        }
        private void HandleMessage(xmError xm_)
        {
            // if it is a transport error, evaluate and respond. If it is not handled, pass it to the application
            if (xm_ is xmTransportError)
            {
                // Any transport error first fails the pending download and drops the timer,
                // whatever the error kind.
                ConnectorError();
                switch ((xm_ as xmTransportError).TransportError)
                {
                    case eTransportError.Disconnected:
                        break;
                    case eTransportError.NotOpen:	// attempting to write on a connection that is not open, posted by writedataToConnection
                        // NotOpen comes from writing on a closed connection; the link is marked
                        // down and a reopen is requested.
                        LinkState = eLinkState.Disconnected;
                        ConnectToResource();
                        break;
                    case eTransportError.Failed:
                        break;
                }
                return;
            }

            // pass any other error messages to the app
            PostToParent(xm_);
        }
        private void ConnectorError()
        {
            // Stops the query-response timer so the timeout handler cannot report the same entry a
            // second time.
            m_TimerBox.StopTimer(eQIAstatDxTimer.Query);
            if (vmMutex.Value != null)
            {
                if (vmMutex.Value.MessageUid != Guid.Empty)
                {
                    SendStatusMessage(vmMutex.Value.MessageUid,
                        kvStatusCode.Error,
                        "Instrument disconnected before sending an Ack",
                        kvErrorCode.AssertionFailed);
                    // The entry leaves the disk-backed queue here and on the analyser's ACK; after a
                    // timeout it stays queued.
                    m_RoutedMsgBuffer.Remove(vmMutex.Value);
                }
                vmMutex.Value = null;
            }
        }

        void ackNakDelay()
        {
            // Default wait of 500 ms before replying; a non-numeric "ack_delay" parameter also
            // falls back to 500.
            int delay = 500;
            if (m_params.ContainsKey("ack_delay"))
            {
                if (!int.TryParse(m_params["ack_delay"], out delay))
                    delay = 500;
            }
            // Blocks the calling thread, which holds the buffer lock when reached from
            // HandleMessage, so data arriving meanwhile waits.
            Thread.Sleep(delay);
        }

        /// <summary>
        /// inbound HL7 has no match, send a Not Found
        /// </summary>
        /// <param name="storage_"></param>
        xHL7Storage SendOrderNF(xHL7Storage storage_)
        {
            xHL7Storage response = new xHL7Storage();
            xHL7Header header = new xHL7Header(response);

            response.ComponentDelimiter = storage_.ComponentDelimiter;
            response.EscapeDelimiter = storage_.EscapeDelimiter;
            response.FieldDelimiter = storage_.FieldDelimiter;
            response.RepeatDelimiter = storage_.RepeatDelimiter;
            response.Header = header;

            header.f03_SendingApplication = new xHL7DH(response) { NameSpaceID = "xLab" };
            // The receiving application copies the sender's namespace from the query, so the reply
            // goes back to whoever asked.
            header.f05_ReceivingApplication = new xHL7DH(storage_) { NameSpaceID = storage_.Header.f03_SendingApplication.NameSpaceID };
            header.f06_ReceivingFacility = storage_.Header.f04_SendingFacility;
            header.f07_Timestamp = DateTime.Now;
            // Type built with the component delimiter of the incoming message, e.g.
            // "RSP^K11^RSP_K11" when the delimiter is '^'.
            header.f09_MessageType = $"RSP{response.ComponentDelimiter}K11{response.ComponentDelimiter}RSP_K11";
            // Control id is "R" plus the time to the second, e.g. R20240101120000; two replies in
            // the same second share an id.
            header.f10_MessageControlId = "R" + DateTime.Now.ToString("yyyyMMddHHmmss");
            header.f11_ProcessingId = "P";
            header.f18_CharacterSet = "UNICODE UTF-8";

            xHL7MSA msa = new xHL7MSA(response)
            {
                f01_AcknowledgementCode = "AA",
                f02_MessageControlId = storage_.Header.f10_MessageControlId
            };
            header.MSA_Segment = msa;

            xHL7QAK qak = new xHL7QAK(response)
            {
                f01_QueryTag = "Q" + DateTime.Now.ToString("yyyyMMddHHmmss"),
                f02_ResponseStatus = "NF"
            };
            header.QAK_Segment = qak;

            xHL7QPD qpd = new xHL7QPD(storage_)
            {
                f01_Query = new xHL7CWE(response) { c01_ID = "WOS", c02_Name = "Work Order Step" },
                f02_Tag = storage_.Header.QPD_Segment.f02_Tag,
                f03_SpecimenId = storage_.Header.QPD_Segment.f03_SpecimenId
            };
            header.QPD_Segment = qpd;

            return response;
        }
        /// <summary>
        /// respond to incoming HL7 messages
        /// instrument sends R22 (OUL) in response to a K11 (RSP)
        /// </summary>
        /// <param name="inStorage"></param>
        void SendAck(xHL7Storage inStorage)
        {
            // build an HL7 storage object for our response
            xHL7Storage response = new xHL7Storage();
            xHL7Header header = new xHL7Header(response);

            response.ComponentDelimiter = inStorage.ComponentDelimiter;
            response.EscapeDelimiter = inStorage.EscapeDelimiter;
            response.FieldDelimiter = inStorage.FieldDelimiter;
            response.RepeatDelimiter = inStorage.RepeatDelimiter;
            response.Header = header;

            header.f03_SendingApplication = new xHL7DH(response) { NameSpaceID = "xLab" };
            header.f05_ReceivingApplication = inStorage.Header.f03_SendingApplication;
            header.f06_ReceivingFacility = inStorage.Header.f04_SendingFacility;
            header.f07_Timestamp = DateTime.Now;
            // ACK^R22^ACK answers the OUL^R22 results message.
            header.f09_MessageType = $"ACK{response.ComponentDelimiter}R22{response.ComponentDelimiter}ACK";
            header.f10_MessageControlId = "R" + DateTime.Now.ToString("yyyyMMddHHmmss");
            header.f11_ProcessingId = "P";
            header.f12_VersionId = "2.5";
            header.f18_CharacterSet = "UNICODE UTF-8";
            response.Header.MSA_Segment = new xHL7MSA(response)
            {
                f01_AcknowledgementCode = "AA",
                f02_MessageControlId = inStorage.Header.f10_MessageControlId
            };

            // Convert xHL7Storage to PacketBuffer 
            PacketBuffer packet = new PacketBuffer();    // packets are dynamic
            packet = response.SerializeToWireFormat(packet);
            m_log.Debug4("Sending Ack\n" + packet.GetRangeCopyAsString(0, packet.Length));

            // send it off!
            WriteDataToConnector(m_ResourceUid, packet);
        }

        public override void ReceiveMessage(xmIMessage xm_)
        {
            // The dynamic cast picks the HandleMessage overload by the runtime type of the
            // message; a type with no matching overload throws at run time.
            HandleMessage((dynamic)xm_);
        }
        private void HandleMessage(xmRun xm_)
        {
            ConnectToResource();
        }

        private void HandleMessage(xmDeviceInfoReq xm_)
        {
            xmDeviceInfoAvailable info = new xmDeviceInfoAvailable(ModuleUid);
            info.DevInfo = new DeviceInfo()
                {
                    DeviceUid = ModuleUid,
                    DeviceType = kvDeviceType.prineTiaTranslator,
                    DeviceName = ModuleName,
                    DeviceDesc = m_module.description
                };
            PostToParent(info);
        }

        private void HandleMessage(xmRoutedWireMessage xm_)
        // accept routed results request and add to queue
        {
            // Serialize - Results or Queue request
            if (xm_.xwmMessage is xwmOrder)
            {
                // This is an outgoing test order - queue it
                xwmOrder xwm = xm_.xwmMessage as xwmOrder;

                // De-serialize
                PacketBuffer packet = new PacketBuffer(xwm.BinaryBlob, false);
                xAstmStorage storage = new xAstmStorage();

                // Parse into in-memory class
                if (!storage.Deserialize(packet, true))
                {
                    m_log.Error("Unable to deserilize ASTM from "
                        + xwm.GetType() + ", " + xwm.MessageUid.ToString());
                    return;
                }

                // The assembly-qualified type name is stored so the entry can be restored from
                // disk after a restart.
                xAstmQueueEntry qe = new xAstmQueueEntry
                {
                    ContainerXwmType = xwm.GetType().AssemblyQualifiedName,
                    MessageUid = xwm.MessageUid,                    // required by 'OR, must be HL7 o.Uid.ToString(),
                    Storage = storage
                };

                // add entry to queue
                m_RoutedMsgBuffer.Add(qe);

                return;
            }
        }

        // - respond to query
        // - i've got this order, send it back

        private void ProcessQuery(xHL7Storage inStorage, xAstmQueueEntry qe)
        {
            // build an HL7 storage object for our response
            xHL7Storage response = new xHL7Storage();
            xHL7Header header = new xHL7Header(response);

            response.ComponentDelimiter = inStorage.ComponentDelimiter;
            response.EscapeDelimiter = inStorage.EscapeDelimiter;
            response.FieldDelimiter = inStorage.FieldDelimiter;
            response.RepeatDelimiter = inStorage.RepeatDelimiter;
            response.Header = header;

            // hl7 name spaces are odd, they are on the sub-fields on a field, not on the field (since a field
            // has sub-levels, each subfield can carry a name-space section 
            header.f03_SendingApplication = new xHL7DH(response){NameSpaceID = "xLab"};
            header.f05_ReceivingApplication = new xHL7DH(response) { NameSpaceID = inStorage.Header.f03_SendingApplication.NameSpaceID };
            header.f06_ReceivingFacility = new xHL7DH(response) { NameSpaceID = inStorage.Header.f04_SendingFacility.NameSpaceID };
            header.f07_Timestamp = DateTime.Now;
            header.f09_MessageType = $"RSP{response.ComponentDelimiter}K11{response.ComponentDelimiter}RSP_K11";
            header.f10_MessageControlId = "R" + DateTime.Now.ToString("yyyyMMddHHmmss");
            header.f11_ProcessingId = "P";
            header.f18_CharacterSet = "UNICODE UTF-8";

            response.Header = header;
            response.Header.MSA_Segment = new xHL7MSA(response)
            {
                f01_AcknowledgementCode = "AA",
                f02_MessageControlId = inStorage.Header.f10_MessageControlId
            };
            response.Header.QAK_Segment = new xHL7QAK(response)
            {
                f01_QueryTag = "Q" + DateTime.Now.ToString("yyyyMMddHHmmss"),
                f02_ResponseStatus = "OK"
            };
            response.Header.QPD_Segment = new xHL7QPD(response)
            {
                f01_Query = new xHL7CWE(response) { c01_ID = "WOS", c02_Name = "Work Order Step" },
                f02_Tag = inStorage.Header.QPD_Segment.f02_Tag,
                f03_SpecimenId = inStorage.Header.QPD_Segment.f03_SpecimenId
            };
            response.Header.SPM_Segment = new xHL7SPM(response)
            {
                f01_SequenceNr = 1,
                f02_SpecimenId = inStorage.Header.QPD_Segment.f03_SpecimenId,
                f04_SpecimenType = new xHL7CWE(response) { c01_ID = qe.Storage.Header.Patients[0].Orders[0].f16_SpecimenDescriptor.c01_SpecimenType},
                f11_SpecimenRole = "P",
                f17_SpecimenCollectionTimeStamp = new xHL7DR(response)
                {
                    c01_StartTimeStamp = qe.Storage.Header.Patients[0].Orders[0].f08_SpecimenCollectionTimestamp,
                    c02_EndTimeStamp = qe.Storage.Header.Patients[0].Orders[0].f08_SpecimenCollectionTimestamp,
                }
            };

            // Patient Id segment
            xHL7Patient patientId = new xHL7Patient(response)
            {
                f01_SequenceNr = "1",
                f03_PatientIdInternal = qe.Storage.Header.Patients[0].f03_PracticeId,
                f05_Patient = new xHL7PatientInfo(response)
                {
                    c01_LastName = qe.Storage.Header.Patients[0].f06_Patient.c01_LastName,
                    c02_FirstName = qe.Storage.Header.Patients[0].f06_Patient.c02_FirstName,
                    c03_Initial = qe.Storage.Header.Patients[0].f06_Patient.c03_Initial,
                    c04_Suffix = qe.Storage.Header.Patients[0].f06_Patient.c04_Suffix
                }               
            };
            header.Patients.Add(patientId);

            // OBR segment - if there is > 1 analyte in the order, add OBR segs
            foreach (xAstmOrder order in qe.Storage.Header.Patients[0].Orders)
                foreach (xAstmTestInfo testId in order.f05_TestIds)
                {
                    xHL7CommonOrderSegment ORC = new xHL7CommonOrderSegment(response)
                    {
                        f09_TransactionDateTime = DateTime.Now
                    };

                    ORC.TQ1_Segment = new xHL7TQ1(response)
                    {
                        f01_SequenceNr = 1,
                        f09_Priority = new xHL7CWE(response) { c01_ID = "R" }
                    };

                    ORC.OBR.Add(new xHL7ObservationRequest(response)
                    {
                        f01_SequenceNr = "1",
                        f02_PlacerOrderNumber = inStorage.Header.QPD_Segment.f03_SpecimenId,
                        f04_TestId = new xHL7TestInfo(response) { c01_TestId = testId.c04_TestCode },
                        f11_SpecimenActionCode = "A"
                    });

                    patientId.ORC.Add(ORC);
                }

            // convert to a packet buffer in a serial format
            // Convert xHL7Storage to PacketBuffer 
            response.Header.TrimBlankFields = true;
            PacketBuffer packet = new PacketBuffer();    // packets are dynamic
            packet = response.SerializeToWireFormat(packet);

            // The delay comes after building the message and before sending, giving the instrument
            // time between query and reply.
            ackNakDelay();

            m_log.Debug4("Sending Order Response to QIAstatDX Query request\n" + packet.GetRangeCopyAsString(0, packet.Length));
            // The entry is recorded before the write and the timer starts after it, so the ACK,
            // the timeout or the disconnect handler can report it.
            vmMutex.Value = qe;      //save Uid for use by timeout timer
            // send it off!
            WriteDataToConnector(m_ResourceUid, packet);
            m_TimerBox.StartTimer(eQIAstatDxTimer.Query);
        }


        private PacketBuffer HL7toAstmResults(xHL7Storage storage_)
        {
            xAstmStorage astm = new xAstmStorage();
            string specimenId = storage_.Header.SPM_Segment.f02_SpecimenId;

            xAstmHeader header = new xAstmHeader(astm)
            {
                f05_SenderId = new List<string> { storage_.Header.f03_SendingApplication.NameSpaceID },
                f12_ProcessingID = storage_.Header.f11_ProcessingId,
                f14_Timestamp = storage_.Header.f07_Timestamp.LocalDateTime,
            };
            astm.Header = header;

            xAstmPatient patient = new xAstmPatient(astm)
            {
                f02_SequenceNr = 1,
                f03_PracticeId = storage_.Header.Patients[0].f03_PatientIdInternal,
                f36x_PatientType = "00"
            };
            astm.Header.Patients.Add(patient);

            xAstmOrder order;
            // Each OBR becomes its own ASTM order with sequence number 1; results are numbered
            // from 1 within each order.
            foreach (xHL7ObservationRequest obr in storage_.Header.Patients[0].OBR)
            {
                order = new xAstmOrder(astm)
                {
                    f02_SequenceNr = 1
                };
                order.f03_SpecimenIds.Add(specimenId);
                order.f05_TestIds.Add(new xAstmTestInfo(astm) { c04_TestCode = obr.f04_TestId.c01_TestId });
                if (storage_.Header.Patients[0].ORC != null && storage_.Header.Patients[0].ORC.Count > 0)
                {
                    // Every order gets the transaction time of the first ORC as its collection
                    // time.
                    order.f08_SpecimenCollectionTimestamp = storage_.Header.Patients[0].ORC[0].f09_TransactionDateTime.LocalDateTime;
                }

                order.f12_ActionCode = "F";
                patient.Orders.Add(order);

                // add results to order
                int resultSequence = 1;
                foreach (xHL7Result obx in obr.OBX)
                {
                    xAstmResult result = new xAstmResult(astm)
                    {
                        f02_SequenceNr = resultSequence++,
                        f09_ResultStatus = obx.f11_ResultStatus,
                        f13_CompletedTimestamp = DateTime.Now
                    };
                    // For coded (CE) values the second component is kept, e.g. "POS^12.5^L" gives
                    // 12.5; a value with no component delimiter adds no result value.
                    if (obx.f02_ValueType == "CE")
                    {
                        // these results have numeric values in idx1
                        string[] tok = obx.f05_ResultValues.Split(storage_.ComponentDelimiter);
                        if (tok.Length > 1)
                        {
                            result.f04_ResulValues.Add(tok[1]);
                        }
                    }
                    else
                    {
                        result.f04_ResulValues.Add(obx.f05_ResultValues);
                    }
                    // The ASTM test code is taken from the alternate id of the OBX observation
                    // identifier, not its main id.
                    result.f03_TestIds.Add(new xAstmTestInfo(astm) { c04_TestCode = obx.f03_TestIds.c04_AltId });
                    order.Results.Add(result);
                }
            }

            PacketBuffer p = new PacketBuffer();
            astm.Serialize(p);
            return p;
        }
    }
    public enum eQIAstatDxTimer
    {
        None,
        Query,
    }
    public class quaritoQIAstatDx_TimerBox : xTimerBox<eQIAstatDxTimer>
    {
        public event EventHandler<EventArgs> Wait4QueryResponse;
        public int timeout_Period = 0;


        public void Init()
        {
            // The handler and period are read here, so both must be set before Init;
            // InitializeTranslator sets a period of 10.
            CreateTimer(eQIAstatDxTimer.Query, timeout_Period, Wait4QueryResponse);
        }
    }
}
