/*
 * Runs the host side of a dialogue with an Integra analyzer: it polls the instrument, sends queued
 * orders to it and forwards its patient results upstream. Three worker threads share the
 * blockstatus state. The service-request and result-request threads send a poll only while it is
 * Idle, and the upload thread sends order-entry frames only while it is Upload. HandleNewData
 * gathers bytes into a frame ending in EOT LF and passes it to OnCompleteMessage, which reads the
 * block code and sets the next status. A watchdog timer is started after each send and stopped on
 * each received frame; if it fires, the status goes back to Idle.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using prineTia.Framework;

namespace prineTia.Translator.Integra
{
    /// <summary>
    /// The class passes itself as its own IAuCallBack in InitializeTranslator, so frames completed
    /// in HandleNewData come back to OnCompleteMessage in this same instance.
    /// </summary>
    public class QuaritoIntegra : xTranslatorBase, IAuCallBack
    {
        /// <summary>
        /// Two-digit line codes held as strings, so values such as "03" and "00" keep their leading
        /// zero.
        /// </summary>
        public class eLineCodes
        {
            public const string error_code = "96";
            public const string block_header = "14";
            public const string tube_information = "42";
            public const string test_id = "55";
            public const string patient_id = "50";
            public const string order_id = "53";
            public const string order_information = "54";
            public const string result_typeselection = "10";
            public const string result_standard = "03";
            public const string result_data = "00";
            public const string result_time = "01";
            public const string control_id = "02";
            public const string general_error = "99";
        }
        /// <summary>
        /// Codes carried in the ErrorCode line of a Control_Message block; OnCompleteMessage maps
        /// each of these to the text it logs and reports for the current entry.
        /// </summary>
        public class eGeneralErrorCodes
        {
            public const string CheckSum_Error = "01";
            public const string Parity_Error = "02";
            public const string Line_Too_Long = "03";
            public const string Block_Too_Long = "04";
            public const string Invalid_Message = "05";
            public const string Invalid_Blockcode = "06";
            public const string Invalid_Linecode = "07";
            public const string Line_Format_Error = "08";
        }
        /// <summary>
        /// Two-digit codes read from and written to the BlockCode field of a block header; the
        /// trailing comments give the direction each code travels.
        /// </summary>
        public static class eBlockCodes
        {
            public const string Idle = "00";                                        // Instrument -> Host
            public const string Calibration_Result = "02";                          // Instrument -> Host
            public const string Control_Result = "03";                              // Instrument -> Host
            public const string Patient_Result = "04";                              // Instrument -> Host
            public const string Calibration_Result_Wlot = "05";                     // Instrument -> Host
            public const string Control_Result_Wlot = "06";                         // Instrument -> Host
            public const string Patient_Result_Wlot = "07";                         // Instrument -> Host
            public const string Result_Request_Response = "08";                     // Instrument -> Host
            public const string Result_Request = "09";                              // Host       -> Instrument
            public const string Order_Manipulation_Response = "19";                 // Instrument -> Host
            public const string Patient_Manipulation_Response = "49";               // Instrument -> Host
            public const string Request_For_Samples = "60";                         // Host       -> Instrument
            public const string Sample_Tube_Information = "62";                     // Instrument -> Host
            public const string Service_Request_Response = "69";                    // Instrument -> Host
            public const string Control_Message = "99";                             // Instrument -> Host
            public const string Order_Entry = "10";                                 // Host       -> Instrument
        }

        /// <summary>
        /// Parameter keys read from m_params. The flags are read with ParamBool and a default of
        /// "false", and the two timeouts with ParamInt in seconds, default "60". The key behind
        /// use_checksum is "validate_checksum".
        /// </summary>
        public static class eQuaritoParams
        {
            public const string use_checksum = "validate_checksum";
            public const string patientid_enabled = "patientid_enabled";
            public const string Leadertext_enabled = "Leadertext_enabled";
            public const string sampletype_enabled = "sampletype_enabled";
            public const string request_timeout = "request_timeout";
            public const string result_timeout = "result_timeout";
            public const string integra_model = "integra_model";
        }

        /// <summary>
        /// Callback that HandleNewData notifies with each complete frame; set by Initialize, which
        /// InitializeTranslator calls with this instance.
        /// </summary>
        private IAuCallBack m_cb;
        private xTranslatorBase m_trans;

        /// <summary>
        /// Backing value for m_SequenceNr, which flips it between 0 and 1 on every read.
        /// </summary>
        private int SequenceNr = 0;

        /// <summary>
        /// Uid of the open connector resource, set on xmResourceOpen and reset to Guid.Empty on
        /// xmResourceClosed; every outgoing frame is written to it.
        /// </summary>
        private Guid m_ResourceUid = Guid.Empty;
        /// <summary>
        /// Orders received from routing, kept on disk so they survive a restart; UpLoadTests looks
        /// them up by tube barcode, and MessageComplete removes an entry once its final status is
        /// sent.
        /// </summary>
        private DiskBackedSyncList<xAstmQueueEntry> m_RoutedMsgBuffer;

        /// <summary>
        /// Thread running tResultsRequest, which polls for results every m_ResultTime milliseconds.
        /// </summary>
        private ThreadProcImpl m_ThreadResults = null;
        /// <summary>
        /// Result poll interval in milliseconds, from result_timeout given in seconds.
        /// </summary>
        private int m_ResultTime;

        /// <summary>
        /// Thread running tServiceRequest, which polls for sample tubes every m_RequestTime
        /// milliseconds.
        /// </summary>
        private ThreadProcImpl m_ThreadRequest = null;
        /// <summary>
        /// Service request poll interval in milliseconds, from request_timeout given in seconds.
        /// </summary>
        private int m_RequestTime;

        /// <summary>
        /// Holds the watchdog timer; it is created in InitializeTranslator before the threads,
        /// which start it after every send.
        /// </summary>
        quaritoIntegra_TimerBox timerBox = null;

        /// <summary>
        /// Thread running tUpload, which checks every 100 ms for orders to send.
        /// </summary>
        private ThreadProcImpl m_ThreadUpload = null;

        /// <summary>
        /// Bytes of the frame being assembled by HandleNewData; replaced by a new buffer at the
        /// start of each frame.
        /// </summary>
        PacketBuffer m_pb = new PacketBuffer();

        /// <summary>
        /// Entries matched to tubes the instrument reported, waiting to go out as Order_Entry
        /// frames; the head is sent first and stays here until MessageComplete removes it.
        /// </summary>
        SyncList<xAstmQueueEntry> m_upload = new SyncList<xAstmQueueEntry>();

        void IAuCallBack.OnCompleteMessageSent()
        {
            
        }

        /// <summary>
        /// Gives Guid.Empty while no resource is open.
        /// </summary>
        Guid IAuCallBack.ProvideResourceUid()
        {
            return m_ResourceUid;
        }

        /// <summary>
        /// Handles one complete frame. Its text is split into lines, each line becomes a typed
        /// block, and the block header's code picks the action. Each path ends by setting
        /// blockstatus, which is what lets the polling and upload threads move on.
        /// </summary>
        void IAuCallBack.OnCompleteMessage(PacketBuffer pb_)
        {
            try
            {
                m_log.Debug4("Integra OnCompleteCallBack");

                timerBox.StopTimer(eIntegraTimer.WatchDog); // No Response is a watchdog timeout. Restart in case of comm drop.

                // The whole frame, framing bytes included, is split on CR and LF with empty pieces
                // removed, so a CR LF pair leaves no blank line.
                string strMsg = pb_.GetRangeCopyAsString(0, pb_.Length);
                // parse the message
                // split into lines.
                string[] lines = strMsg.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);


                List<BlockInfoBase> lTyped = new List<BlockInfoBase>();

                foreach (string blockLine in lines)
                {
                    byte[] data = PacketEncoding.GetBytes(blockLine); // must convert strings to utf-8
                    PacketBuffer pblock = new PacketBuffer(data, true);
                    lTyped.Add(BlockInfoBase.Deserialize(pblock));
                }
                // A line with an unknown line code gives null; it is left out.
                lTyped.RemoveAll(bib => bib == null);

                // Only the first Block_Header is used, and without one the frame is dropped and
                // the line left Idle, so polling goes on.
                BlockInfoBase bitem = lTyped.Find(bib => { return bib.GetType() == typeof(Block_Header); });

                if (bitem == null)
                {
                    m_log.Error("Integra missing Block Header");
                    this.blockstatus = eBlockStatus.Idle;
                    return;
                }

                switch (bitem.Get("BlockCode"))
                {
                    // An idle block or a service request response ends the current exchange, so
                    // the next poll can be sent.
                    case eBlockCodes.Idle:
                    case eBlockCodes.Service_Request_Response:
                        blockstatus = eBlockStatus.Idle;
                        break;
                    case eBlockCodes.Sample_Tube_Information: // Service Request Response. Results are queued.
                        if (this.blockstatus != eBlockStatus.ServiceRequest) // need to handle out of sequence messages.
                        {
                            m_log.Error("Received unexpected BlockCode(62) Sample Tube Inforamtion without a Service Request");
                            this.blockstatus = eBlockStatus.Idle;
                            return;
                        }
                        // The upload thread picks up the tubes queued here once blockstatus
                        // becomes Upload.
                        UpLoadTests(lTyped);

                        blockstatus = eBlockStatus.Upload;
                        break;
                    case eBlockCodes.Order_Manipulation_Response:
                        // This is the answer to an Order_Entry frame. Its ErrorCode decides
                        // whether the entry in vmMsg succeeded and whether the next queued entry
                        // is sent.
                        BlockInfoBase orderError = lTyped.Find(bib => { return bib.GetType() == typeof(Error_Code); });

                        if (orderError == null)
                        {
                            m_log.Error("Integra BlockCode(" + bitem.Get("BlockCode") + " Missing Error Code");
                            this.blockstatus = eBlockStatus.Idle;
                            return;
                        }
                        // Code "00" reports success; Upload makes tUpload send the next queued
                        // entry, or go Idle if none is left.
                        if (orderError.Get("ErrorCode") == "00")
                        {
                            MessageComplete(null, false);
                            this.blockstatus = eBlockStatus.Upload;
                        }
                        else
                        {
                            switch (orderError.Get("ErrorCode"))
                            {
                                case "24": // Test/Profile refused
                                    string strMsgTest = "Test(s) were refrused";
                                    // The refused test numbers are appended to the status text one
                                    // per line; for tests 101 and 102 the text gains two lines,
                                    // 101 and 102.
                                    var testlist = lTyped.FindAll(bib => { return bib.GetType() == typeof(Test_ID); });
                                    foreach (BlockInfoBase tstitem in testlist)
                                    {
                                        strMsgTest += "\n" + tstitem.Get("TestNo");
                                    }
                                    MessageComplete(strMsgTest, true);
                                    // The refused entry is already gone from m_upload, so Upload
                                    // moves on to the next one.
                                    this.blockstatus = eBlockStatus.Upload;
                                    break;
                                case "23":
                                    string straLock = "Integra DataBase Timeout or Order already locked";
                                    MessageComplete(straLock, true);
                                    // With the status Idle, entries left in m_upload wait until
                                    // the next tube information reply sets Upload again.
                                    this.blockstatus = eBlockStatus.Idle;
                                    break;
                                default:
                                    string strError = "Integra returned an Error Code: " + orderError.Get("ErrorCode");
                                    MessageComplete(strError, true);
                                    this.blockstatus = eBlockStatus.Idle;
                                    break;
                            }
                        }
                        break;

                    case eBlockCodes.Calibration_Result: // deal with results
                        // Calibration and control blocks are not stored. Asking again keeps
                        // results coming until the instrument answers with an idle block.
                        ResultRequest(); // request more results
                        break;
                    case eBlockCodes.Control_Result:
                        ResultRequest();
                        break;
                    case eBlockCodes.Patient_Result:
                        {
                            // Patient results
                            BlockInfoBase rtime = lTyped.Find(bib => { return bib.GetType() == typeof(Result_Time); });
                            // A Control_ID line marks a control sample, whose id becomes the
                            // specimen id; otherwise the order number from the Order_ID line is
                            // used.
                            BlockInfoBase btcid = lTyped.Find(bib => { return bib.GetType() == typeof(Control_ID); });
                            BlockInfoBase boid = lTyped.Find(bib => { return bib.GetType() == typeof(Order_ID); });
                            BlockInfoBase bt = lTyped.Find(bib => { return bib.GetType() == typeof(Test_ID); });
                            BlockInfoBase rslt = lTyped.Find(bib => { return bib.GetType() == typeof(Result_Data); });

                            // Builds a minimal ASTM record: one header, one patient, one order and
                            // one result for the single test in the block.
                            xAstmStorage st = new xAstmStorage();
                            st.Header = new xAstmHeader(st);
                            st.Header.Patients.Add(new xAstmPatient(st));
                            xAstmOrder op = new xAstmOrder(st);


                            if (btcid != null)
                            {
                                op.f03_SpecimenIds.Add(btcid.Get("Control_ID"));
                            }
                            else
                            {
                                op.f03_SpecimenIds.Add(boid.Get("OrderNumber"));
                            }
                            op.f05_TestIds.Add(new xAstmTestInfo(st) { c04_TestCode = bt.Get("TestNo") });
                            st.Header.Patients[0].Orders.Add(op);

                            xAstmResult res = new xAstmResult(st);
                            res.f03_TestIds.Add(new xAstmTestInfo(st) { c04_TestCode = bt.Get("TestNo") });
                            res.f05_Units = rslt.Get("Units");

                            float fVal;
                            // A result that parses as a float under the current culture is stored
                            // in its float form, so "1.50" becomes "1.5". Any other text is stored
                            // as "-------".
                            if (float.TryParse(rslt.Get("Result"), out fVal))
                            {
                                res.f04_ResulValues.Add(fVal.ToString());
                            }
                            else
                            {
                                res.f04_ResulValues.Add("-------");
                            }

                            // Every forwarded result is marked final ("F").
                            res.f09_ResultStatus = "F";
                            string tsRes = "";
                            // A control result takes today's date in MM/dd/yy plus the
                            // instrument's result time. A patient result takes the order date plus
                            // the current clock time, as in the sample in the trailing comment.
                            if (btcid != null)
                            {
                                tsRes = DateTime.Now.ToString("MM/dd/yy") + rtime.Get("Result_Time");
                            }
                            else
                            {
                                tsRes = boid.Get("OrderDate") + DateTime.Now.ToString("HH:mm:ss");// "11/24/20 11:26:16"
                            }
                            // If the joined text does not match st.DateTimeFormat, TryParseExact
                            // leaves f13_CompletedTimestamp at DateTime.MinValue, and the result
                            // is still forwarded.
                            DateTime.TryParseExact(tsRes, st.DateTimeFormat, null, System.Globalization.DateTimeStyles.None, out res.f13_CompletedTimestamp);
                            st.Header.Patients[0].Orders[0].Results.Add(res);

                            PacketBuffer pbuffer = new PacketBuffer();

                            // The storage is serialized into pbuffer, and the copied bytes become
                            // the blob of a results wire message sent from this engine, with this
                            // module as the source device.
                            xwmResults wm = new xwmResults()
                            {
                                MessageUid = Guid.NewGuid(),
                                SendingEntityUidType = kvKey.EntityTypeEngine,
                                SendingEntityUid = ConfigDbBase<ConfigDb>.Instance.EngineUid, 
                                RecipientEntityUidType = kvKey.EntityTypeNoEntity,
                                RecipientEntityUid = Guid.Empty,
                                SourceDeviceUid = this.ModuleUid,
                                BlobType = kvKey.AssemblyQTypeXmAstmStorage,
                                BinaryBlob = st.Serialize(pbuffer).GetRangeCopy(0, pbuffer.Length)
                            };

                            // Routed to the data server uid from the configuration; ResultRequest
                            // then asks the instrument for the next result and sets ResultRequest
                            // again.
                            this.PostToParent(new xmRoutedWireMessage(this.ModuleUid, ConfigDbBase<ConfigDb>.Instance.QuaritoDataServerUid, wm));
                            ResultRequest();

                            break;
                        }
                    case eBlockCodes.Control_Message:
                        {
                            // A control message reports a general error on the last frame sent.
                            // Its code is turned into text for the log and for the status of the
                            // current entry.
                            BlockInfoBase controlError = lTyped.Find(bib => { return bib.GetType() == typeof(Error_Code); });

                            if (controlError == null)
                            {
                                m_log.Error("Integra BlockCode(" + bitem.Get("BlockCode") + " Missing Error Code");
                                this.blockstatus = eBlockStatus.Idle;
                                return;
                            }
                            string strErrorItem = string.Empty;
                            // Codes other than the listed ones leave the text empty, so only
                            // "Integra Error: " is logged and reported.
                            switch (controlError.Get("ErrorCode"))
                            {
                                case eGeneralErrorCodes.CheckSum_Error:
                                    strErrorItem = "Check Sum Error";
                                    break;
                                case eGeneralErrorCodes.Block_Too_Long:
                                    strErrorItem = "Block Too Long";
                                    break;
                                case eGeneralErrorCodes.Invalid_Blockcode:
                                    strErrorItem = "Invalid Block Code";
                                    break;
                                case eGeneralErrorCodes.Invalid_Linecode:
                                    strErrorItem = "Invalid Line Code";
                                    break;
                                case eGeneralErrorCodes.Invalid_Message:
                                    strErrorItem = "Invalid Message";
                                    break;
                                case eGeneralErrorCodes.Line_Format_Error:
                                    strErrorItem = "Line Format Error";
                                    break;
                                case eGeneralErrorCodes.Line_Too_Long:
                                    strErrorItem = "Line Too Long";
                                    break;
                                case eGeneralErrorCodes.Parity_Error:
                                    strErrorItem = "Parity Error";
                                    break;
                            }
                            m_log.Error("Integra Error: " + strErrorItem);
                            MessageComplete("Integra Error: " + strErrorItem, true);
                            // Idle lets polling resume; entries still in m_upload wait for the
                            // next tube information reply.
                            this.blockstatus = eBlockStatus.Idle;
                            break;
                        }
                    // Any other block code is logged and ends the exchange; this includes the Wlot
                    // result codes and the host-to-instrument codes.
                    default:
                        m_log.Error("Unknown Blockcode Received: " + bitem.Get("BlockCode"));
                        this.blockstatus = eBlockStatus.Idle;
                        break;
                }
            }
            catch(Exception ex)
            {
                // Any exception while handling the frame drops it and returns to Idle, so the
                // threads can poll again.
                m_log.Error("Exception: " + ex.Message + " StactTrace " + ex.StackTrace);
                // possible bad command received from LIS cancel operation.
                this.blockstatus = eBlockStatus.Idle;
            }
        }

        /// <summary>
        /// For each Tube_Information line, the trimmed barcode is passed to xAstmUtil.makeQueue
        /// with the routed order buffer. Each entry it returns is queued for upload, and tubes with
        /// no entry are skipped.
        /// </summary>
        private void UpLoadTests(List<BlockInfoBase> lTyped)
        {
            var tubeList = lTyped.FindAll(bib => { return bib.GetType() == typeof(Tube_Information); });
            foreach (BlockInfoBase tube in tubeList)
            {
                string barcode = tube.Get("Barcode").Trim();
                var entry = xAstmUtil.makeQueue(barcode, m_RoutedMsgBuffer);

                if (entry != null)
                {
                    m_upload.Add(entry);
                }
            }
        }

        /// <summary>
        /// Adds every byte of the frame so far and returns the sum modulo 1000 as decimal text with
        /// no padding. For example, bytes 200, 150 and 700 sum to 1050 and give "50".
        /// </summary>
        private string CalculateChecksum(PacketBuffer pb_)
        {
            int sum = 0;
            for (int i = 0; i < pb_.Length; ++i)
            {
                sum += pb_[i];
            }
            return ((sum % 1000)).ToString();
        }

        /// <summary>
        /// Closes out the entry in vmMsg, the one tUpload last sent, by taking it out of the upload
        /// queue. A routed entry also gets its final status sent back, success or warning/error
        /// with message_, and is removed from the disk-backed buffer. Does nothing when no entry is
        /// in flight.
        /// </summary>
        private void MessageComplete(string message_, bool error_ = false)
        {
            if (vmMsg.Value != null)
            {
                m_upload.Remove(vmMsg.Value);
                if (error_)
                {
                    // Entries with an empty MessageUid get no status and stay in
                    // m_RoutedMsgBuffer.
                    if (vmMsg.Value.MessageUid != Guid.Empty)
                    {
                        SendStatusMessage(vmMsg.Value.MessageUid, kvStatusCode.IndFinalWarnError, message_);
                        m_RoutedMsgBuffer.Remove(vmMsg.Value);
                    }
                }
                else 
                {
                    if (vmMsg.Value.MessageUid != Guid.Empty)
                    {
                        SendStatusMessage(vmMsg.Value.MessageUid, kvStatusCode.IndFinalSuccess, "Download Complete");
                        m_RoutedMsgBuffer.Remove(vmMsg.Value);
                    }
                }
                // Clearing vmMsg means a second answer to the same frame finds nothing to
                // complete.
                vmMsg.Value = null;
            }
        }

        #region --- resource handling ---

        /// <summary>
        /// Sets Connecting and asks the connector to open the resource; the answer arrives later as
        /// xmResourceOpen.
        /// </summary>
        private void ConnectToResource()
        {
            LinkState = eLinkState.Connecting;
            m_Connector.Post(new xmOpenResource(ModuleUid));
        }

        #endregion

        #region --- HandleMessage ---

        /// <summary>
        /// Stores the resource uid that all writes go to and marks the link Idle.
        /// </summary>
        private void HandleMessage(xmResourceOpen xm_)
        {
            m_log.Debug4("Connected");
            m_ResourceUid = xm_.ResourceUid;

            LinkState = eLinkState.Idle;
        }

        /// <summary>
        /// Once the uid is Guid.Empty, ProvideResourceUid reports no resource.
        /// </summary>
        private void HandleMessage(xmResourceClosed xm_)
        {
            m_log.Debug4("Disconnected");
            m_ResourceUid = Guid.Empty;
            LinkState = eLinkState.Closed;
        }

        /// <summary>
        /// Raw bytes from the connector go straight to the frame assembler.
        /// </summary>
        private void HandleMessage(xmDataAvailable xm_)
        {
            HandleNewData(xm_.Data);
        }

        private void HandleMessage(xmError xm_)
        {
            // Typically xmError indicates an error on the transport.
            if (xm_ is xmTransportError)
            {
                xmTransportError tx = xm_ as xmTransportError;
                // A closed transport reconnects at once, a shutdown only marks the link closed,
                // and other transport errors are ignored.
                switch (tx.TransportError)
                {
                    case eTransportError.ShuttingDown:
                        LinkState = eLinkState.Closed;
                        break;
                    case eTransportError.Closed:
                        LinkState = eLinkState.Closed;
                        ConnectToResource();
                        break;
                }
            }
            else
            {
                // pass error back to parent module
                PostToParent(xm_);
            }
        }

        #endregion
        private void FromDeviceResults(ManualResetEvent exitEvent_)
        {
            do
            {
            } while (!exitEvent_.WaitOne(m_ResultTime));
        }

        private void MoreResults()
        {

        }

        /// <summary>
        /// Sends a Result_Request frame and starts the watchdog. blockstatus is set to
        /// ResultRequest first, so the polling threads stay quiet until the answer arrives.
        /// </summary>
        private void ResultRequest()
        {
            this.blockstatus = eBlockStatus.ResultRequest;
            List<BlockInfoBase> llBlocks = new List<BlockInfoBase>();

            llBlocks.Add(Block_Start.Create());
            llBlocks.Add(Block_Header.Create(eBlockCodes.Result_Request));
            llBlocks.Add(Lines_Start.Create());
            llBlocks.Add(Result_TypeSelection.Create());
            llBlocks.Add(Lines_End.Create());
            // Each read of m_SequenceNr flips the sequence, so consecutive frames alternate
            // between 1 and 0.
            llBlocks.Add(Sequence.Create(m_SequenceNr));

            PacketBuffer pb = new PacketBuffer();
            foreach (var item in llBlocks)
            {
                item.Serialize(pb);
            }
            // The checksum covers the serialized frame up to and including the sequence line and
            // is then appended. This frame carries one whatever validate_checksum says.
            llBlocks.Add(Checksum.Create(CalculateChecksum(pb)));

            llBlocks.Add(Block_End.Create());

            // The frame is serialized a second time from the full list, now with the checksum and
            // block end.
            PacketBuffer pb1 = new PacketBuffer();
            foreach (var item in llBlocks)
            {
                item.Serialize(pb1);
            }

            m_log.Debug2("Result Request: " + pb1.GetRangeCopyAsString(0, pb1.Length));

            WriteDataToConnector(m_ResourceUid, pb1);
            // If no complete frame arrives before the watchdog fires, blockstatus returns to Idle.
            timerBox.StartTimer(eIntegraTimer.WatchDog);
        }

        /// <summary>
        /// Waits m_ResultTime ms between checks and exits as soon as the exit event is set; a
        /// result request is sent only when no other exchange is in progress.
        /// </summary>
        private void tResultsRequest(ManualResetEvent exitEvent_)
        {
            do
            {
                if (exitEvent_.WaitOne(m_ResultTime))
                {
                    break;
                }
                if (blockstatus == eBlockStatus.Idle)
                {
                    blockstatus = eBlockStatus.ResultRequest;
                    ResultRequest();
                }
            } while (true);
        }

        /// <summary>
        /// Waits m_RequestTime ms between checks and exits as soon as the exit event is set. A
        /// Request_For_Samples frame is sent only when the status is Idle, and the status is set to
        /// ServiceRequest first, so a tube information reply is accepted.
        /// </summary>
        private void tServiceRequest(ManualResetEvent exitEvent_)
        {
            do
            {
                if (exitEvent_.WaitOne(m_RequestTime))
                {
                    break;
                }
                if (blockstatus == eBlockStatus.Idle)
                {
                    blockstatus = eBlockStatus.ServiceRequest;
                    try
                    {
                        List<BlockInfoBase> llBlocks = new List<BlockInfoBase>();

                        llBlocks.Add(Block_Start.Create());
                        llBlocks.Add(Block_Header.Create(eBlockCodes.Request_For_Samples));
                        llBlocks.Add(Lines_Start.Create());
                        llBlocks.Add(Service_Request.Create());
                        llBlocks.Add(Lines_End.Create());
                        llBlocks.Add(Sequence.Create(m_SequenceNr));

                        // With validate_checksum false, the frame goes out without a checksum
                        // line.
                        if (m_params.ParamBool(eQuaritoParams.use_checksum, "false"))
                        {
                            PacketBuffer pb = new PacketBuffer();
                            foreach (var item in llBlocks)
                            {
                                item.Serialize(pb);
                            }
                            llBlocks.Add(Checksum.Create(CalculateChecksum(pb)));
                        }

                        llBlocks.Add(Block_End.Create());

                        PacketBuffer pb1 = new PacketBuffer();
                        foreach (var item in llBlocks)
                        {
                            item.Serialize(pb1);
                        }

                        m_log.Debug2("Service Request: " + pb1.GetRangeCopyAsString(0, pb1.Length));

                        WriteDataToConnector(m_ResourceUid, pb1);
                        timerBox.StartTimer(eIntegraTimer.WatchDog);
                    }
                    catch (Exception ex)
                    {
                        m_log.Error("Exception: " + ex.Message + "\n" + ex.StackTrace);
                    }
                }
            } while (true);
        }

        /// <summary>
        /// Entry currently being sent: tUpload sets it, and MessageComplete on the receive side
        /// clears it; VarMutex guards the shared value.
        /// </summary>
        VarMutex<xAstmQueueEntry> vmMsg = new VarMutex<xAstmQueueEntry>();

        /// <summary>
        /// Every 100 ms while blockstatus is Upload, sends the head of m_upload as an Order_Entry
        /// frame, or returns to Idle once the queue is empty.
        /// </summary>
        private void tUpload(ManualResetEvent exitEvent_)
        {
            do
            {
                if (exitEvent_.WaitOne(100))
                {
                    break;
                }
                if (blockstatus == eBlockStatus.Upload)
                {
                    if (m_upload.isEmpty)
                    {
                        blockstatus = eBlockStatus.Idle;
                    }
                    else // has items to download
                    {
                        // Peek leaves the entry queued; it is removed only when the instrument
                        // answers, in MessageComplete.
                        vmMsg.Value = m_upload.Peek();
                        List<BlockInfoBase> llBlocks = new List<BlockInfoBase>();

                        llBlocks.Add(Block_Start.Create());
                        llBlocks.Add(Block_Header.Create(eBlockCodes.Order_Entry));
                        llBlocks.Add(Lines_Start.Create());
                        // Only the first patient of the stored message is used; its practice id is
                        // sent when patientid_enabled is true.
                        if (m_params.ParamBool(eQuaritoParams.patientid_enabled, "false"))
                        {
                            llBlocks.Add(Patient_ID.create(vmMsg.Value.Storage.Header.Patients[0].f03_PracticeId));
                        }
                        // The first specimen id of the first order identifies the tube; its
                        // specimen type is passed together with the sampletype_enabled flag.
                        llBlocks.Add(Order_ID.Create(m_params.ParamBool(eQuaritoParams.sampletype_enabled, "false"), vmMsg.Value.Storage.Header.Patients[0].Orders[0].f03_SpecimenIds[0], vmMsg.Value.Storage.Header.Patients[0].Orders[0].f16_SpecimenDescriptor.c01_SpecimenType));
                        // With Leadertext_enabled, the patient's last and first names are sent as
                        // the two leader texts.
                        var ord = Order_Information.Create(m_params.ParamBool(eQuaritoParams.Leadertext_enabled, "false"));
                        if (m_params.ParamBool(eQuaritoParams.Leadertext_enabled, "false"))
                        {
                            ord.Set("LeaderText1", vmMsg.Value.Storage.Header.Patients[0].f06_Patient.c01_LastName);
                            ord.Set("LeaderText2", vmMsg.Value.Storage.Header.Patients[0].f06_Patient.c02_FirstName);
                        }
                        llBlocks.Add(ord);

                        // Tests from every order of that patient go into the one frame, one
                        // Test_ID line each.
                        foreach(var order in vmMsg.Value.Storage.Header.Patients[0].Orders)
                        {
                            foreach (var test in order.f05_TestIds)
                            {
                                llBlocks.Add(Test_ID.Create().Set("TestNo", test.c04_TestCode));
                            }
                        }

                        llBlocks.Add(Lines_End.Create());
                        llBlocks.Add(Sequence.Create(m_SequenceNr));

                        if (m_params.ParamBool(eQuaritoParams.use_checksum, "false"))
                        {
                            PacketBuffer pb = new PacketBuffer();
                            foreach (var item in llBlocks)
                            {
                                item.Serialize(pb);
                            }
                            llBlocks.Add(Checksum.Create(CalculateChecksum(pb)));
                        }

                        llBlocks.Add(Block_End.Create());

                        PacketBuffer pb1 = new PacketBuffer();
                        foreach (var item in llBlocks)
                        {
                            item.Serialize(pb1);
                        }

                        // Set before writing, so the next 100 ms pass does not resend the same
                        // entry while the answer is pending.
                        blockstatus = eBlockStatus.UploadResponse;
                        m_log.Debug2("Upload Response: " + pb1.GetRangeCopyAsString(0, pb1.Length));

                        WriteDataToConnector(m_ResourceUid,pb1);
                        timerBox.StartTimer(eIntegraTimer.WatchDog);
                    }
                }
            } while (true);
        }


        /// <summary>
        /// Must run before any data arrives, because HandleNewData calls m_cb.
        /// </summary>
        public void Initialize(xTranslatorBase translator_, IAuCallBack cb_, xParamDictionary params_)
        {
            m_cb = cb_;
            m_trans = translator_;
        }

        /// <summary>
        /// Assembles frames from chunks. In Idle, a chunk with no byte of value 1 is dropped;
        /// otherwise a new buffer starts. Every chunk from then on is appended whole until EOT
        /// followed by LF appears. The line then goes back to Idle, and the whole buffer is passed
        /// to the callback.
        /// </summary>
        public void HandleNewData(PacketBuffer pb_)
        {
            int pos = -1;
            try
            {
                if (m_lineStatus == eLineStatus.Idle)  // “Idle” state
                {
                    pos = pb_.GetPatternPosition(0, (byte)1);
                    if (pos < 0) // maybe overkill !!!
                    {
                        return;
                    }
                    m_pb = new PacketBuffer();
                    // m_lineStatus is set directly, so this change is not logged, unlike writes
                    // through lineStatus.
                    m_lineStatus = eLineStatus.Wait4EOT; // “Wait for EOT” state
                }
                // “Wait for EOT” state
                m_pb.Write(pb_.GetRangeCopy(0, pb_.Length));
                // Check for completion <EOT><LF>
                pos = m_pb.GetPatternPosition(0, new byte[] { (byte)eAstmControlChar.EOT, (byte)eAstmControlChar.LF });
                if (pos < 0)
                {
                    return;
                }
                m_log.Debug3("Integra Message Received " + m_pb.GetRangeCopyAsString(0,m_pb.Length));
                m_lineStatus = eLineStatus.Idle;
                m_cb.OnCompleteMessage(m_pb);
            }
            catch(Exception ex)
            {
                // Only the stack trace is logged, and the line state is left as it was.
                m_log.Error(ex.StackTrace);
            }
        }

        /// <summary>
        /// Flips on each read and returns the new value: the first read gives "1", the next "0",
        /// then "1" again.
        /// </summary>
        string m_SequenceNr { get { SequenceNr = (SequenceNr == 0) ? 1 : 0; return SequenceNr.ToString(); } }

        /// <summary>
        /// Dispatches on the runtime type of xm_ to the matching HandleMessage overload; a type
        /// with no overload throws a runtime binder exception.
        /// </summary>
        public override void ReceiveMessage(xmIMessage xm_)
        {
            HandleMessage((dynamic)xm_);
        }

        /// <summary>
        /// xmRun starts the link by opening the resource.
        /// </summary>
        private void HandleMessage(xmRun xm_)
        {
            ConnectToResource();
        }

        /// <summary>
        /// Answers with this module's uid, name and description, typed as an analyzer.
        /// </summary>
        private void HandleMessage(xmDeviceInfoReq xm_)
        {
            xmDeviceInfoAvailable resp = new xmDeviceInfoAvailable(ModuleUid);
            resp.DevInfo = new DeviceInfo() { DeviceUid = ModuleUid, DeviceType = kvDeviceType.Analyzer, DeviceName = ModuleName, DeviceDesc = m_module.description };
            this.PostToParent(resp);
        }

        /// <summary>
        /// Only xwmOrder messages are handled; the ASTM blob is unpacked and kept with its message
        /// uid and wire type name.
        /// </summary>
        private void HandleMessage(xmRoutedWireMessage xm_)
        {
            if (xm_.xwmMessage is xwmOrder)
            {
                xwmOrder wm = xm_.xwmMessage as xwmOrder;
                PacketBuffer pb = new PacketBuffer(wm.BinaryBlob, false);
                xAstmStorage st = new xAstmStorage();

                if (!st.Deserialize(pb))
                {
                    m_log.Error("Unable to deserilize ASTM from " + wm.GetType() + ", " + wm.MessageUid);
                    return;
                }
                xAstmQueueEntry entry = new xAstmQueueEntry()
                {
                    ContainerXwmType = wm.GetType().AssemblyQualifiedName,
                    MessageUid = wm.MessageUid,
                    Storage = st
                };

                // QueryBased, Auto and Manual all buffer the entry for matching against tube
                // barcodes, and UploadOnly rejects it with a final warning status. Any other
                // setting neither buffers nor answers.
                switch (m_params["download_type"])
                {
                    case "QueryBased":
                        m_RoutedMsgBuffer.Add(entry);
                        break;

                    case "Auto":
                        m_RoutedMsgBuffer.Add(entry);
                        break;
                    case "Manual":
                        m_RoutedMsgBuffer.Add(entry);
                        break;

                    case "UploadOnly":
                        SendStatusMessage(wm.MessageUid, kvStatusCode.IndFinalWarnError, "Instrument set to Upload Only");
                        break;
                }
            }
        }

        private eLineStatus m_lineStatus;
        /// <summary>
        /// Logs each change made through the property.
        /// </summary>
        public eLineStatus lineStatus
        {
            get
            {
                return m_lineStatus;
            }
            set
            {
                m_lineStatus = value;
                m_log.Debug("Integra Line Status = " + m_lineStatus.ToString());
            }
        }

        private eBlockStatus m_blockstatus;
        /// <summary>
        /// Logs each change made through the property; the worker threads and the receive path both
        /// write it.
        /// </summary>
        public eBlockStatus blockstatus
        {
            get
            {
                return m_blockstatus;
            }
            set
            {
                m_blockstatus = value;
                m_log.Debug("Integra Block Status = " + blockstatus.ToString());
            }
        }

        #region --- init / destroy ---

        /// <summary>
        /// The order buffer file lives in the database directory and is named after the module; a
        /// module named Integra1 uses Integra1-queue.db.
        /// </summary>
        public QuaritoIntegra(xModule module_, xParamDictionary params_, IPluginActivator activator_)
            : base(module_, params_, activator_)
        {
            m_RoutedMsgBuffer = new DiskBackedSyncList<xAstmQueueEntry>(m_log, Path.Combine(ConfigDbBase<ConfigDb>.Instance.DatabaseDir, ModuleName + "-queue.db"));
        }

        /// <summary>
        /// The order matters: the callback and the restored order buffer come first, then the
        /// states and intervals, then the timer box, and the threads last, since they use all of
        /// these.
        /// </summary>
        protected override void InitializeTranslator()
        {
            Initialize(this, this, m_params);

            m_RoutedMsgBuffer.ReadFromDisk();

            m_lineStatus = eLineStatus.Idle;
            this.blockstatus = eBlockStatus.Idle;

            // Parameters are given in seconds; the default of 60 gives 60000 ms.
            m_RequestTime = m_params.ParamInt(eQuaritoParams.request_timeout, "60") * 1000;
            m_log.Info("Request Timeout: " + m_RequestTime.ToString());
            
            m_ResultTime = m_params.ParamInt(eQuaritoParams.result_timeout, "60") * 1000;
            m_log.Info("Result Timeout: " + m_ResultTime.ToString());
           
            timerBox = new quaritoIntegra_TimerBox();
            timerBox.WaitResultRequestTimeOut += TimerBox_WaitResultRequestTimeOut;
            timerBox.WaitSampleRequestTimeOut += TimerBox_WaitSampleRequestTimeOut;
            timerBox.WaitWatchDogTimeOut += TimerBox_WaitWatchDogTimeOut;
            timerBox.Init();

            m_ThreadResults = ThreadProcImpl.CreateThread(tResultsRequest);
            m_ThreadRequest = ThreadProcImpl.CreateThread(tServiceRequest);

            m_ThreadUpload = ThreadProcImpl.CreateThread(tUpload);
        }

        /// <summary>
        /// Fires when no frame came back in time after a send; resetting to Idle lets the polling
        /// threads try again.
        /// </summary>
        private void TimerBox_WaitWatchDogTimeOut(object sender, EventArgs e)
        {
            m_log.Debug("No response from Integra");
            this.blockstatus = eBlockStatus.Idle; // reset
        }

        private void TimerBox_WaitSampleRequestTimeOut(object sender, EventArgs e)
        {
        }

        private void TimerBox_WaitResultRequestTimeOut(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Each thread is stopped and awaited before the timer box is destroyed, since the threads
        /// start its watchdog. The link ends Closed even if a stop throws.
        /// </summary>
        protected override void DestroyTranslator()
        {
            try
            {
                LinkState = eLinkState.Closing;
                if (m_ThreadResults != null)
                {
                    m_ThreadResults.Stop();
                    m_ThreadResults.WaitForExit();
                }
                if (m_ThreadRequest != null)
                {
                    m_ThreadRequest.Stop();
                    m_ThreadRequest.WaitForExit();
                }
                if (m_ThreadUpload != null)
                {
                    m_ThreadUpload.Stop();
                    m_ThreadUpload.WaitForExit();
                }
                if (timerBox != null)
                {
                    timerBox.StopTimer(eIntegraTimer.WatchDog);
                    timerBox.Destroy();
                }
            }
            finally
            {
                LinkState = eLinkState.Closed;
            }
        }

        #endregion
    }
}
