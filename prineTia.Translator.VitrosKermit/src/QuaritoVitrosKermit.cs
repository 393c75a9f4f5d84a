/*
 * Runs a Kermit-style packet exchange with a Vitros analyzer inside the translator framework.
 * Connector data is assembled into packets by HandleNewData and acknowledged. Data packets are
 * concatenated in m_pb until an end packet makes MessageHandler parse the fixed-width sample
 * records into ASTM storage and post one results message per sample to the data server. Routed
 * orders are stored in a disk-backed list and, depending on download_type, queued for the device.
 * A background loop turns the head of that queue into S, F, D, Z and B packets, sending the next
 * one each time the analyzer acknowledges. The shared line state (Idle, Receive, Send) decides
 * whether a complete packet is read as device data or as a reply to a download.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using System.Linq;
using System.Text;
using prineTia.Framework;

namespace prineTia.Translator.VitrosKermit
{
	/// <summary>
	/// Serves as its own callback: InitializeTranslator passes this instance as both the translator
	/// and the callback, so m_trans and m_cb point back here and OnCompleteMessageSent is reached
	/// through the interface.
	/// </summary>
	public class QuaritoVitrosKermit : prineTia.Framework.xTranslatorBase, IVitrosKermitCallBack
    {
        private IVitrosKermitCallBack m_cb;
        private xTranslatorBase m_trans;
        /// <summary>
        /// Raises Wait4AckTimeOut when no reply follows a sent packet; it is started after each
        /// download packet and stopped as soon as any complete packet arrives.
        /// </summary>
        public VitrosTimerBox m_TimerBox;

        /// <summary>
        /// Holds the received transfer: the first data packet whole, later data packets without
        /// their four header bytes, each with its last two bytes stripped; cleared after every end
        /// or error packet.
        /// </summary>
        private PacketBuffer m_pb;
        /// <summary>
        /// Packet being assembled from connector chunks; a new one is started whenever a chunk
        /// begins with the start byte.
        /// </summary>
        private PacketBuffer m_currentPb;
        /// <summary>
        /// Type of the last stored data packet, which tells the first data packet of a transfer
        /// from its continuations; reset to a space on end or error packets.
        /// </summary>
        private char m_lastMessageType;
        /// <summary>
        /// True until the first packet of an incoming transfer has been answered, which selects the
        /// longer acknowledgement in SendResponse.
        /// </summary>
        private bool m_fFirst;
        /// <summary>
        /// Next sequence number used by SendData; set back to zero when a transfer starts, ends or
        /// fails.
        /// </summary>
        private int m_Sequence;
        private ThreadProcImpl m_ThreadToDevice;

        private SyncList<PacketBuffer> m_FramesFromDevice;
        private SyncList<PacketBuffer> m_FramesToDevice;

        private enum eMessageType
        {
            None,
            Start,
            Filename,
            Result,
            EndOfFile,
            End
        };

        //a lot of volatile variables use it thread wise
        private volatile eVitrosKermitLineStatus m_VitrosKermitLineState;

        /// <summary>
        /// Packets of the current download in send order; the counter below is the index of the
        /// next packet to send, so counter minus one is the packet awaiting a reply.
        /// </summary>
        private List<string> m_VitrosOutList;
        private int m_VitrosOutListCounter;

        /// <summary>
        /// Maps two-character instrument codes to text used in result comments built by GetComment.
        /// </summary>
        private xParamDictionary m_ErrorCodes;
        /// <summary>
        /// Maps the one-character result flag read in Deserialize to the ASTM abnormal flag stored
        /// on the result.
        /// </summary>
        private xParamDictionary m_errorFlags;
        /// <summary>
        /// Start and size of a fixed-width field; Deserialize reads fields in sequence and uses
        /// only the size.
        /// </summary>
        private class VitrosResults
        {
            public VitrosResults(int start_, int size_)
            {
                start = start_;
                size = size_;
            }
            public int start { get; set; }
            public int size { get; set; }
        }
        /// <summary>
        /// Field layouts for the sample header and for each test result inside a received record,
        /// filled in the constructor.
        /// </summary>
        private Dictionary<string, VitrosResults> m_header;
        private Dictionary<string, VitrosResults> m_results;

		public PacketBuffer Buffer;

        //This is the buffer from disk of the incomming orders sent to the vitros.
        private DiskBackedSyncList<xAstmQueueEntry> m_RoutedMsgBuffer;

        //This is a simple que for the vitros thread to read from for processing.
        private SyncList<xAstmQueueEntry> m_ToDeviceMsgQue;
        /// <summary>
        /// ToDeviceQueProc starts a download only while this holds Guid.Empty; the shown code only
        /// ever assigns Guid.Empty to it.
        /// </summary>
        private VarMutex<Guid> vmGuid;
        /// <summary>
        /// Queue entry currently being downloaded; OnCompleteMessageSent reports its status and
        /// then clears it.
        /// </summary>
        private VarMutex<xAstmQueueEntry> vmMsg;
        private Guid m_ResourceUid;

        /// <summary>
        /// Marks the link as connecting and asks the connector to open the resource; the reply
        /// arrives as xmResourceOpen or an xmError.
        /// </summary>
        private void ConnectToResource()
        {
            LinkState = eLinkState.Connecting;
            m_Connector.Post(new xmOpenResource(ModuleUid));
        }

        #region Vitros Kermit LineState Handling
        /// <summary>
        /// Logs every transition made through the setter; several paths assign the field directly,
        /// and those changes are not logged.
        /// </summary>
        public eVitrosKermitLineStatus VitrosKermitLineState
        {
            get { return m_VitrosKermitLineState; }
            set 
            { 
                m_VitrosKermitLineState = value;
                m_log.Debug2("VitrosKermitLineState transition: " + m_VitrosKermitLineState.ToString());
            }
        }
        #endregion

        #region Segment Processors
        /// <summary>
        /// Initializes the driver object.
        /// </summary>
        /// <param name="translator_">translator used for communication with the QUARITO and tcp connector</param>
        /// <param name="cb_">callback notified about sent messages</param>
        private void Initialize(xTranslatorBase translator_, IVitrosKermitCallBack cb_, xParamDictionary params_)
		{
            m_cb = cb_;
            m_trans = translator_;
            m_TimerBox.Wait4AckTimeOut += Handle_Wait4AckTimeOut;
            m_TimerBox.Init();
            m_ThreadToDevice = ThreadProcImpl
                .CreateThread("EnvoyOutFrameQue-" + translator_.ModuleName,
                              ToDeviceQueProc);
            VitrosKermitLineState = eVitrosKermitLineStatus.Idle;
		}

        /// <summary>
        /// Reports the outcome of the current download: any error becomes a Timeout status,
        /// otherwise Success. With fClear the entry is removed from both the disk buffer and the
        /// device queue. An entry with an empty MessageUid gets no status and is only released.
        /// </summary>
        void IVitrosKermitCallBack.OnCompleteMessageSent(bool fHasError, string err, bool fClear)
        {
            if (vmMsg.Value != null)
            {
                if (vmMsg.Value.MessageUid != Guid.Empty)
                {
                    if (fHasError == true)
                        SendStatusMessage(vmMsg.Value.MessageUid, kvStatusCode.Timeout, err);
                    else
                        SendStatusMessage(vmMsg.Value.MessageUid, kvStatusCode.Success, err);

                    if (fClear)
                    {
                        m_RoutedMsgBuffer.Remove(vmMsg.Value);
                        m_ToDeviceMsgQue.Remove(vmMsg.Value);
                        vmMsg.Value = null;
                        return;
                    }
                }
                vmMsg.Value = null;

            }
        }

        Guid IVitrosKermitCallBack.ProvideResourceUid()
        {
            return m_ResourceUid;
        }
        /// <summary>
        /// Intentionally does nothing; complete incoming messages are handled by MessageHandler
        /// instead.
        /// </summary>
        void IVitrosKermitCallBack.OnCompleteMessage(PacketBuffer pb_)
        {
            return;
        }

        /// <summary>
        /// Collects connector chunks into m_currentPb and, once a chunk contains the end byte,
        /// handles the packet according to the line state: in Idle or Receive it is device data, in
        /// Send it is the reply to the last download packet.
        /// </summary>
        public void HandleNewData(PacketBuffer pb_)
        {
            m_log.Debug4("Received From Vitros: " + pb_.GetRangeCopyAsString(0, pb_.Length));
            // A chunk that starts with the start byte begins a new packet; chunks that arrive
            // before any start byte are dropped by the null check below.
            if(pb_.PeekByte() == (byte)eAstmControlChar.Osc)
            {
                m_currentPb = new PacketBuffer();
            }

            if(m_currentPb == null)
            {
                //nothing new
                return;
            }

            m_currentPb.Write(pb_, 0, pb_.Length);

            // Only the incoming chunk is searched for the end byte, so a packet counts as complete
            // when the chunk that carries its end arrives.
            if (pb_.GetPatternPosition((Byte)eAstmControlChar.Eol) > -1)
            {
                m_log.Debug4("Complete Packet Received\n" + m_currentPb.GetRangeCopyAsString(0, m_currentPb.Length));
                switch (m_VitrosKermitLineState)
                {
                    case eVitrosKermitLineStatus.Idle:
                    case eVitrosKermitLineStatus.Receive:
                    {
                        //set up to receive only
                        m_TimerBox.StopTimer(eVetrosTimer.Wait4Ack);
                        // Checksum validation runs only when validate_checksum is "yes" in any
                        // letter case; a failed check sends a NAK and leaves the line Idle without
                        // storing anything.
                        if (this.m_params.ParamString("validate_checksum", "No").ToUpper() == "YES" && !IsCheckSumOK(m_currentPb))
                        {
                            SendNak();
                            m_VitrosKermitLineState = eVitrosKermitLineStatus.Idle;
                            return;
                        }
                        m_VitrosKermitLineState = eVitrosKermitLineStatus.Receive;
                        // Every accepted packet is acknowledged before its type is examined,
                        // including the end and error packets.
                        SendResponse(m_fFirst);
                        m_fFirst = false;
                        char cRecordType = GetMessageType(m_currentPb);
                        // An error packet discards the partial transfer and resets the sequence so
                        // the next transfer starts fresh.
                        if(cRecordType == 'E')
                        {
                            m_log.Debug1("Error Message Received from Vitros\n" + m_currentPb.GetRangeCopyAsString(0, m_currentPb.Length));
                            m_fFirst = true;
                            m_pb.Clear();
                            m_lastMessageType = ' ';
                            m_Sequence = 0;
                            m_VitrosKermitLineState = eVitrosKermitLineStatus.Idle;
                            return;
                        }
                        // An end packet hands the accumulated transfer to MessageHandler, then
                        // resets the receive state for the next transfer.
                        if(cRecordType == 'B')
                        {
                            MessageHandler(m_pb);
                            m_fFirst = true;
                            m_pb.Clear();
                            m_lastMessageType = ' ';
                            m_Sequence = 0;
                            m_VitrosKermitLineState = eVitrosKermitLineStatus.Idle;
                            return;
                        }
                        if(cRecordType == 'D')
                        {
                            //Since the check is already done remove the last two bytes from m_currentPb.
                            m_currentPb.RemoveRange(m_currentPb.Length - 2, 2);
                            // For a continuation data packet the first four bytes (start, length,
                            // sequence and type) are skipped, so m_pb keeps a single header
                            // followed by the data of every packet.
                            if(m_lastMessageType == 'D' && cRecordType == 'D')
                            {
                                m_pb.Write(m_currentPb, 4, m_currentPb.Length - 4);
                            }
                            else
                            {
                               m_pb.Write(m_currentPb, 0, m_currentPb.Length);
                            }
                            m_lastMessageType = cRecordType;
                        }
                        break;
                    }
                    // While downloading, a complete packet is the analyzer's reply to the packet
                    // sent last.
                    case eVitrosKermitLineStatus.Send:
                    {
                        m_TimerBox.StopTimer(eVetrosTimer.Wait4Ack);
                        char cMessageType = GetMessageType(m_currentPb);
                        // Any reply type other than Y is treated as a rejection; the download is
                        // abandoned and the queue entry removed through the callback.
                        if (cMessageType != 'Y')
                        {
                            m_log.Error("Vitros Nak'ed Message " + m_VitrosOutList[m_VitrosOutListCounter - 1]);
                            m_VitrosKermitLineState = eVitrosKermitLineStatus.Idle;
                            m_cb.OnCompleteMessageSent(true, "Vitros Nak'ed Message " + m_VitrosOutList[m_VitrosOutListCounter - 1], true);
                            m_VitrosOutList.Clear();
                            m_Sequence = 0;
                            break;
                        }

                        // When every packet in the list has been acknowledged the download
                        // succeeds; with the five packets built in ToDeviceQueProc this happens
                        // after the fifth Y.
                        if (m_VitrosOutListCounter == m_VitrosOutList.Count)
                        {
                            m_cb.OnCompleteMessageSent(false, "Download to Vitros complete", true);
                            m_VitrosKermitLineState = eVitrosKermitLineStatus.Idle;
                            m_Sequence = 0;
                            break;
                        }
                        // Sends the next packet, advancing the index, and restarts the reply
                        // timer.
                        SendData(m_VitrosOutList[m_VitrosOutListCounter++]);
                        m_TimerBox.StartTimer(eVetrosTimer.Wait4Ack);
                        break;
                    }
                }
            }
	    }

		#region timeout handlers
		/// <summary>
		/// Fires when the analyzer does not reply in time; the current entry is reported as failed
		/// and removed, and the line returns to Idle so the queue loop can continue.
		/// </summary>
		public void Handle_Wait4AckTimeOut(object sender, EventArgs e)
		{
			m_log.Debug("Vitros Failed to Respond.");
            m_cb.OnCompleteMessageSent(true, "Vitros Failed to Respond within 5 seconds\n", true);
            VitrosKermitLineState = eVitrosKermitLineStatus.Idle;
            return;
		}
		#endregion

        /// <summary>
        /// Parses the accumulated transfer held in m_pb and posts one results message per sample
        /// record to the data server, then clears m_pb.
        /// </summary>
        private void MessageHandler(PacketBuffer pb_)
        {
            m_log.Debug3("Message Received from Vitros Kermit");
            m_log.Debug3(m_pb.GetRangeCopyAsString(0, m_pb.Length));
            
            //Deserialize into astmstorage.
            List<xAstmStorage> storageLst = Deserialize();

            //serialize each astmstorage into a results message for the dataserver.
            foreach (var storage in storageLst)
            {
                PacketBuffer pb = new PacketBuffer();
                // Each sample becomes a separate ASTM blob addressed to the data server, with this
                // module as the source device.
                pb = storage.Serialize(pb);
                m_log.Debug4("Astm Data:\n " + pb.GetRangeCopyAsString(0, pb.Length) + "\n");
                xwmResults wm = new xwmResults
                {
                    SendingEntityUidType = kvKey.ElementImpl,
                    SendingEntityUid = ConfigDb.Instance.EngineUid,
                    RecipientEntityUidType = kvKey.DataServerUid,
                    RecipientEntityUid = Guid.Empty,
                    SourceDeviceUid = ModuleUid,
                    BlobType = kvKey.AstmObject,
                    BinaryBlob = pb.GetRangeCopy(0, pb.Length)
                };
                PostToParent(new xmRoutedWireMessage(ModuleUid, ConfigDb.Instance.QuaritoDataServerUid, wm));
            }
            m_pb.Clear();
            VitrosKermitLineState = eVitrosKermitLineStatus.Idle;
        }

        /// <summary>
        /// Validates the check byte against the pb calculation.
        /// </summary>
        /// <returns>true if equal.
        /// else false.</returns>
        public bool IsCheckSumOK(PacketBuffer pb_)
        {
            // Works on a copy so the caller's buffer position is not moved.
            PacketBuffer pb = new PacketBuffer(pb_);
            int total = 0;
            int nextchar = 0;

            pb.ReadByte(); //OSC
            // Sums every byte after the start mark except the last two; the check character sits
            // second from the end (before the end byte), so PeekByte after the loop lands on it.
            for (int i = 0, n = pb.Length - 2; i < n; i++)
            {
                total += pb.ReadByte();
            }
            // Kermit single-character check: the top two bits of the sum are folded into the low
            // six and the result is offset by 32 to be printable. For a sum of 200: 200 & 0xC0 =
            // 192, divided by 64 is 3, plus 200 is 203, masked to 11, giving character 43 ('+').
            nextchar = total & 0xC0;
            nextchar /= 0x40;
            nextchar += total;
            nextchar &= 0x3f;
            char kermitchecksum = (char)(nextchar + 32);
            return kermitchecksum == pb.PeekByte();
        }

        /// <summary>
        /// Calculates the checksum character.
        /// </summary>
        /// <param name="pb_">Pb_.</param>
        public char VitrosCheckSum(PacketBuffer pb_)
        {
            // Sums every byte from the copy's current position to its end; PreparePacket calls
            // this on the length, sequence and message bytes without the start or end byte.
            PacketBuffer pb = new PacketBuffer(pb_);
            int total = 0;
            int nextchar = 0;
            while (!pb.AtEndOfStream)
            {
                total += pb.ReadByte();
            }
            nextchar = total & 0xC0;
            nextchar /= 0x40;
            nextchar += total;
            nextchar &= 0x3f;
            return (char)(nextchar + 32);
        }
        /// <summary>
        /// Frames the text with the current sequence number, then advances it, so each packet sent
        /// consumes one number.
        /// </summary>
        private void SendData(string data_)
        {
            PacketBuffer pb = PreparePacket(data_, m_Sequence++);
            m_log.Debug3("Sending to VitrosKermit: " + pb.GetRangeCopyAsString(0, pb.Length));
            m_log.BinaryDump("Binary Data:", pb.RawUnsafeBuffer);
            m_trans.WriteDataToConnector(m_cb.ProvideResourceUid(), pb);
        }

        /// <summary>
        /// Deserialize the results into a list of AstmStorage
        /// </summary>
        /// <returns></returns>
        private List<xAstmStorage> Deserialize()
        {
            // Splits the data of the transfer on ']' into sample records and reads each one as
            // fixed-width fields, producing one storage with one patient per sample and one order
            // plus result per test.
            List<xAstmStorage> lst = new List<xAstmStorage>();
            PacketBuffer dataPb = new PacketBuffer();

            PacketBuffer pb = GetMessage();
            string[] sampleRecords = pb.GetRangeCopyAsString(0, pb.Length).Split(new char[] { ']' });
            foreach (string sampleRecord in sampleRecords)
            {
                // An empty piece ends parsing, which also covers the empty text after the final
                // ']'.
                if (string.IsNullOrEmpty(sampleRecord))
                {
                    //this is the last one 
                    break;
                }

                //create a new storage for each sample.
                xAstmStorage storage = new xAstmStorage();
                xAstmHeader header = new xAstmHeader(storage);
                storage.Header = header;
                xAstmPatient pt = new xAstmPatient(storage);
                header.Patients.Add(pt);

                // Field widths come from m_header, so a change there shifts every later field in
                // the record.
                dataPb = new PacketBuffer(PacketEncoding.GetBytes(sampleRecord), false);
                string sTime = dataPb.ReadStringWithLen(m_header["Time"].size);
                string sDate = dataPb.ReadStringWithLen(m_header["Date"].size);
                // The record carries only month and day, so the current year is appended; if the
                // text does not parse as a date and time, the current time is used.
                sDate = string.Format("{0}{1}", sDate, DateTime.Now.Year);
                DateTime dt;
                if (!DateTime.TryParseExact(sDate + " " + sTime, "MMddyyyy HHmmss", null, System.Globalization.DateTimeStyles.None, out dt))
                {
                    dt = DateTime.Now;
                }
                var sTray = dataPb.ReadStringWithLen(m_header["Tray"].size);
                string specId = dataPb.ReadStringWithLen(m_header["Sample"].size).Trim();

                //not used
                var sFluid = dataPb.ReadStringWithLen(m_header["Fluid"].size);
                dataPb.ReadBytes(m_header["StatFlag"].size); //STAT
                // One byte is always consumed here; only when it is '#' is a further byte skipped
                // as the cup number.
                if (dataPb.ReadByte() == '#')
                {
                    dataPb.ReadByte(); // CupNo
                }

                dataPb.ReadBytes(m_header["Mode"].size); //Rack
                dataPb.ReadBytes(m_header["Dilution"].size); //Sample Action (dilution);
                // Each pass reads one test result; a '|' marks the end of the test list.
                while (!dataPb.AtEndOfStream)
                {
                    byte[] nextBytes = dataPb.PeekBytes(2);
                    if (nextBytes[0] == '|')
                    {
                        break;
                    }
                    var sTestId = dataPb.ReadStringWithLen(m_results["TestId"].size);
                    if (sTestId == "|")
                    {
                        break;
                    }

                    // A '#' is a prefix: the test code is the character that follows it.
                    if (sTestId == "#")
                    {
                        //get the next testid.
                        sTestId = dataPb.ReadStringWithLen(m_results["TestId"].size);
                    }
                    xAstmOrder od = new xAstmOrder(storage);
                    pt.Orders.Add(od);

                    xAstmResult result = new xAstmResult(storage);
                    od.Results.Add(result);
                    od.f03_SpecimenIds.Add(specId);
                    od.f05_TestIds.Add(new xAstmTestInfo(storage) { c04_TestCode = sTestId });

                    // The result value occupies nine characters and is stored trimmed.
                    result.f04_ResulValues.Add(dataPb.ReadStringWithLen(m_results["Result"].size).Trim());
                    var units = dataPb.ReadStringWithLen(m_results["Units"].size);
                    // The units character selects the specimen type: 2 gives CSF, 3 gives URN, and
                    // 1 or anything else gives SRM.
                    switch (units)
                    {
                        case "1": //SRM
                            od.f16_SpecimenDescriptor = new xAstmSpecimenInfo(storage) { c01_SpecimenType = "SRM" };
                            break;
                        case "2": //CSF
                            od.f16_SpecimenDescriptor = new xAstmSpecimenInfo(storage) { c01_SpecimenType = "CSF" };
                            break;
                        case "3": //URINE
                            od.f16_SpecimenDescriptor = new xAstmSpecimenInfo(storage) { c01_SpecimenType = "URN" };
                            break;
                        default:
                            od.f16_SpecimenDescriptor = new xAstmSpecimenInfo(storage) { c01_SpecimenType = "SRM" };
                            break;
                    }


                    od.f23_ResultsReportTimestamp = dt;
                    od.f26_RecordType = "F";

                    result.f03_TestIds.Add(new xAstmTestInfo(storage) { c04_TestCode = sTestId });
                    dataPb.ReadByte(); //abnormal flag (displayed even if it's blank)
                    // The byte before the flag is skipped; the flag character is translated
                    // through m_errorFlags, so for example 4 and F both become '>'.
                    result.f07_ResultAbnormal.Add(m_errorFlags[dataPb.ReadStringWithLen(m_results["ErrorFlags"].size)]);
                    result.f13_CompletedTimestamp = dt;
                    // Results flagged A, > or < are marked W and get a comment built from the
                    // error codes that follow.
                    switch (result.f07_ResultAbnormal[0])
                    {
                        case "A":
                        case ">":
                        case "<":
                            {
                                result.f09_ResultStatus = "W";
                                var c = new xAstmComment(storage)
                                {
                                    f03_CommentSource = "I",
                                    f04c2_CommentText = GetComment(dataPb),
                                    f05_CommentType = "I"
                                };
                                result.Comments.Add(c);
                            }
                            break;
                    }
                    // Skips whatever remains of this result up to and including its closing '}'.
                    while (!dataPb.AtEndOfStream)
                    {
                        if (dataPb.PeekByte() != (byte)'}')
                        {
                            dataPb.ReadByte();
                            continue;
                        }
                        else
                        {
                            dataPb.ReadByte(); //move past the } token.
                            break;
                        }
                    }
                }
                lst.Add(storage);
            }
            return lst;
        }

        /// <summary>
        /// Gets the comment from the error codes.
        /// </summary>
        /// <param name="pb"></param>
        /// <returns></returns>
        private string GetComment(PacketBuffer pb)
        {
            // Reads two-character codes until '}' or the end of the buffer and translates each one
            // through m_ErrorCodes; an unmapped code yields "Unknown Error". For the codes NC then
            // ND the comment is "Not Calibrated" and "No Drop" on separate lines.
            string sComment = string.Empty;
            while (!pb.AtEndOfStream)
            {
                if (pb.PeekByte() == (Byte)'}')
                {
                    break;
                }
                string err = pb.ReadStringWithLen(2);
                if (string.IsNullOrEmpty(sComment))
                {
                    sComment += m_ErrorCodes.ParamString(err, "Unknown Error");
                }
                else
                {
                    // Each later code goes on a new line after the comment so far.
                    sComment = sComment + "\n" + m_ErrorCodes.ParamString(err, "Unknown Error");
                }
            }
            return sComment;
        }

        /// <summary>
        /// Gets the type of message from a PacketBuffer. 
        /// </summary>
        /// <param name="pb_">PB_.</param>
        private char GetMessageType(PacketBuffer pb_)
        {
            // Skips leading start bytes, then the length and sequence bytes, and returns the type
            // character; returns a space if nothing follows the start bytes.
            char cRecordType = ' ';
            PacketBuffer pb = new PacketBuffer();
            pb.Write(pb_, 0, pb_.Length);
            while (!pb.AtEndOfStream)
            {
                if (pb.PeekByte() == (Byte)eAstmControlChar.Osc)
                {
                    pb.ReadByte();
                }
                else
                {
                    //read off the messagetype and control char.
                    pb.ReadBytes(2);
                    cRecordType = pb.ReadChar();
                    break;
                }
            }
            return cRecordType;
        }

        /// <summary>
        /// Gets a complete message from the m_pb buffer.
        /// </summary>
        /// <returns>Packetbuffer containing data.
        /// Else empty packetbuffer.
        /// </returns>
        private PacketBuffer GetMessage()
        {
            // Scans m_pb for the first data packet and returns its bytes up to the end byte or the
            // end of the buffer, starting with the data that follows the type; returns an empty
            // buffer if no data packet is found.
            char cRecordType = ' ';
            PacketBuffer pb = new PacketBuffer();
            while(!m_pb.AtEndOfStream && pb.Length == 0)
            {
                if(m_pb.PeekByte() == (Byte)eAstmControlChar.Osc)
                {
                    m_pb.ReadByte();
                    m_pb.ReadBytes(2);
                    cRecordType = (char)m_pb.ReadByte();
                    switch(cRecordType)
                    {
                        // Control packets carry no sample data and are cut from the front of m_pb
                        // before scanning again.
                        case 'B': //end of file
                        case 'F': //header info and specimen ids.
                        case 'S': //start processing
                        case 'Z': //end of text
                        {
                            int nEolPos = m_pb.GetPatternPosition((Byte)eAstmControlChar.Eol);
                            m_pb.RemoveRange(0, nEolPos - 1);
                            continue;
                        }
                        case 'D':
                        {
                            break;
                        }
                        // The type byte has already been read, so scanning simply resumes after
                        // it.
                        default:
                        {
                            //status, error and unknown message types are ignored
                            continue;
                        }

                    }
                    while(!m_pb.AtEndOfStream)
                    {
                        if(m_pb.PeekByte() != (Byte)eAstmControlChar.Eol)
                        {
                            pb.Write(m_pb.ReadByte());
                        }
                        else
                        {
                            //don't process the eol char
                            break;
                        }
                    }
                }
            }
            return pb;
        }

        /// <summary>
        /// Sends the response Y to the vitros.
        /// </summary>
        /// <param name="fFirst"></param>
        private void SendResponse(bool fFirst)
        {
            // The first packet of an incoming transfer is answered with the parameter string used
            // to open a session; every later packet is answered with a plain Y.
            if (fFirst)
            {
                SendData("Y~% @-#");
            }
            else
            {
                SendData("Y");
            }
        }

        private void SendNak()
        {
            // The NAK carries the number of the packet expected and does not advance the sequence.
            m_trans.WriteDataToConnector(m_cb.ProvideResourceUid(), PreparePacket("N", m_Sequence));
        }

        #region out vitros handlers
        /// <summary>
        /// Corrects the length + 32 and sequence number + 32.
        /// keeping the original ascii value of the string.
        /// appends the OSC, EOL, and Checksum character.
        /// </summary>
        /// <param name="msg_"></param>
        /// <returns>The prepared packet buffer</returns>
        public PacketBuffer PreparePacket(string msg_, int sequence_)
        {
            // Builds start byte, length, sequence, message, check and end bytes, where msg_ starts
            // with the packet type. For "Y" at sequence 0: length 3 becomes '#', sequence becomes
            // ' ', and the sum 35+32+89 = 156 folds to 30, giving the check '>'.
            PacketBuffer pb = new PacketBuffer();
            int nLength = msg_.Length + 2; //add 2 to calculation to account for sequence+checksum characters
            char cLength = (char)(nLength + 32);
            // Kermit printable encoding: sequence 0 is sent as a space; numbers run modulo 64.
            char cSeq = (char)(sequence_ % 64 + 32);
            pb.Write(cLength);
            pb.Write(cSeq);
            pb.WriteString(msg_);
            // The check is computed over length, sequence and message only, so a separate buffer
            // is built first and the packet is then rebuilt with the start and end bytes around
            // it.
            char cCheckSum = VitrosCheckSum(pb);
            pb = new PacketBuffer();
            pb.Write(eAstmControlChar.Osc);
            pb.Write(cLength);
            pb.Write(cSeq);
            pb.WriteString(msg_);
            pb.Write(cCheckSum);
            pb.Write(eAstmControlChar.Eol);
            return pb;
        }

        /// <summary>
        /// Path.GetRandomFileName returns a random name with a dot; with the dot removed, the first
        /// four characters are used.
        /// </summary>
        private string Get4CharacterRandomString()
        {
            string path = Path.GetRandomFileName();
            path = path.Replace(".", ""); // Remove period.
            return path.Substring(0, 4);
        }

        /// <summary>
        /// Polls once a second until the exit event is set and starts a download only when the link
        /// is connected, the queue is not empty, vmGuid is empty and the line is Idle. The entry
        /// stays at the head of the queue until OnCompleteMessageSent removes it.
        /// </summary>
        private void ToDeviceQueProc(ManualResetEvent exitEvent_)
        {
            while (true)
            {
                if (exitEvent_.WaitOne(1000))
                {
                    break;
                }
                if (LinkState != eLinkState.Connected)
                    continue;
                if (m_ToDeviceMsgQue.isEmpty)
                    continue;
                if (vmGuid.Value != Guid.Empty)
                    continue;

                if (VitrosKermitLineState == eVitrosKermitLineStatus.Idle)
                {
                    //check the outgoing message que - send to the device.
                    xAstmQueueEntry qe = m_ToDeviceMsgQue.Peek();

                    if (qe != null)
                    {
                        xAstmStorage store = qe.Storage;
                        // The entry is recorded before the size check so the callback can report
                        // and remove it when it is rejected.
                        vmMsg.Value = qe;
                        //make sure the order is limited to 30 tests.
                        if (store.Header.Patients[0].Orders[0].f05_TestIds.Count > 30)
                        {
                            // An order with more than 30 tests is rejected and removed without
                            // sending anything to the analyzer.
                            m_log.Info("Number of tests to download exceeds maximum of 30");
                            m_cb.OnCompleteMessageSent(true, "Number of tests to download exceeds maximum of 30", true);
                        }
                        else
                        {
                            // The download always runs as the same sequence: session start, file
                            // header, one order record, end of text and end of transfer, each sent
                            // after the previous one is acknowledged.
                            m_Sequence = 0;
                            //Initialize the kermit link
                            m_VitrosOutList.Clear();
                            m_VitrosOutListCounter = 0;
                            m_VitrosOutList.Add("S~% @-#");
                            // The file packet carries four random characters, so each download
                            // uses a new name.
                            m_VitrosOutList.Add("FS" + Get4CharacterRandomString());
                            StringBuilder sb = new StringBuilder();
                            sb.Append("D");
                            // Only the first patient's first order is sent; the specimen id is
                            // trimmed and padded to 15 characters to fill its fixed-width field.
                            sb.Append(store.Header.Patients[0].Orders[0].f03_SpecimenIds[0].Trim().PadRight(15));
                            // Reverse of the mapping in Deserialize: SRM, CSF and URN become 1, 2
                            // and 3, and any other type becomes 1.
                            switch (store.Header.Patients[0].Orders[0].f16_SpecimenDescriptor.c01_SpecimenType)
                            {
                                case "SRM":
                                    sb.Append("1");
                                    break;
                                case "CSF":
                                    sb.Append("2");
                                    break;
                                case "URN":
                                    sb.Append("3");
                                    break;
                                default:
                                    sb.Append("1");
                                    break;
                            }
                            // Fixed fields follow the fluid code: a 0, a blank stat flag and a
                            // 1.000 dilution.
                            sb.Append("0");
                            sb.Append(" "); //Stat
                            sb.Append("1.000");
                            foreach (var tstInfo in store.Header.Patients[0].Orders[0].f05_TestIds)
                            {
                                // A "#" test code is written doubled, matching the '#' prefix
                                // Deserialize expects before a test code.
                                if (tstInfo.c04_TestCode == "#")
                                {
                                    sb.Append("#");
                                }
                                sb.Append(tstInfo.c04_TestCode);
                            }
                            sb.Append("|"); //End of Message Line

                            string sLastName = store.Header.Patients[0].f06_Patient.c01_LastName;
                            string sFirstName = store.Header.Patients[0].f06_Patient.c02_FirstName;
                            string sInitial = store.Header.Patients[0].f06_Patient.c03_Initial;
                            // The name is cut and padded to 15 characters of last name, 9 of first
                            // name and 1 of initial, and the whole is padded to 25.
                            if (sLastName.Length > 15)
                            {
                                sLastName = sLastName.Trunicate(15);
                            }
                            if (sFirstName.Length > 9)
                            {
                                sFirstName = sFirstName.Trunicate(9);
                            }
                            sLastName = sLastName.PadRight(15);
                            sFirstName = sFirstName.PadRight(9);
                            sInitial = sInitial.Trunicate(1);
                            string sOrderId = sLastName + sFirstName + sInitial;
                            sOrderId = sOrderId.PadRight(25);
                            sb.Append(sOrderId);
                            sb.Append("]"); //end of order ID
                            m_VitrosOutList.Add(sb.ToString());
                            m_VitrosOutList.Add("Z");
                            m_VitrosOutList.Add("B");
                            // The line enters Send before the first packet goes out, so the reply
                            // is handled as an acknowledgement in HandleNewData.
                            m_VitrosKermitLineState = eVitrosKermitLineStatus.Send;
                            SendData(m_VitrosOutList[m_VitrosOutListCounter++]);
                            m_TimerBox.StartTimer(eVetrosTimer.Wait4Ack);
                        }
                    }
                }
            }
        }
		#endregion

		#endregion

		#region Message Handlers
		/// <summary>
		/// The runtime type of the message selects the matching HandleMessage overload.
		/// </summary>
		public override void ReceiveMessage(xmIMessage xm_)
		{
            HandleMessage((dynamic)xm_);
		}

		private void HandleMessage(xmRun xm_)
		{
			ConnectToResource();
		}

		private void HandleMessage(xmResourceOpen xm_)
		{
			m_log.Debug4("Connected");
            // Keeps the resource id that SendData and SendNak use, through ProvideResourceUid,
            // when writing to the connector.
            m_ResourceUid = xm_.ResourceUid;
            LinkState = eLinkState.Connected;
		}

       private void HandleMessage(xmResourceClosed xm_)
        {
            m_log.Debug4("Disconnected");
            m_ResourceUid = Guid.Empty;
			LinkState = eLinkState.Disconnected;
        }

        private void HandleMessage(xmDataAvailable xm_)
        {
            HandleNewData(xm_.Data);
		}

		private void HandleMessage(xmError xm_)
		{
			// Transport errors are handled here; every other error is forwarded to the parent.
			switch(xm_ is xmTransportError)
			{
				case true:
				{
					xmTransportError xm = xm_ as xmTransportError;
					switch(xm.TransportError)
					{
						// An unavailable resource leaves the link down with no retry; a closed
						// resource is reopened at once. Other transport errors are ignored.
						case eTransportError.ResourceNotAvailable:
						{
							LinkState = eLinkState.Disconnected;
                            vmGuid.Value = Guid.Empty;
							break;
						}

						case eTransportError.ResourceClosed:
						{
							LinkState = eLinkState.Disconnected;
                            ConnectToResource();
							break;
						}
					}
					break;
				}
                default:
                {
                    PostToParent(xm_);
                    break;
                }
			}
		}

		private void HandleMessage(xmDeviceInfoReq xm_)
		{
			DeviceInfo devInfo = new DeviceInfo
			{
				DeviceUid = ModuleUid,
				DeviceType = kvDeviceType.GenericDevice,
				DeviceName = ModuleName,
                DeviceDesc = m_module.description
			};
			xmDeviceInfoAvailable xmRsp = new xmDeviceInfoAvailable(ModuleUid);
			xmRsp.DevInfo = devInfo;
			PostToParent(xmRsp);
		}

		private void HandleMessage(xmRoutedWireMessage xm_)
		{
			// Only orders are handled; other routed wire messages are ignored.
			switch(xm_.xwmMessage is xwmOrder)
			{
				case true:
				{
					//get the order and save a copy to the que.
					xwmOrder xJob = xm_.xwmMessage as xwmOrder;
                    PacketBuffer pb = new PacketBuffer(xJob.BinaryBlob, false);
                    xAstmStorage sto = new xAstmStorage();
                    // An order whose blob does not deserialize into ASTM is logged and dropped
                    // without being stored.
                    if (!sto.Deserialize(pb, true))
                    {
                        m_log.Error("Unable to deserilize ASTM from " +  xJob.GetType()?.ToString() + ", " + xJob.MessageUid.ToString());
                        return;
                    }
                    
					xAstmQueueEntry entry = new xAstmQueueEntry
					{
						MessageUid = xJob.MessageUid,
						Timestamp = DateTime.Now,
						ContainerXwmType = xJob.GetType().AssemblyQualifiedName,
						Storage = sto
					};
                    // Auto and Manual store the order and queue it for download; QueryBased only
                    // stores it; UploadOnly logs an error; any other value drops the order without
                    // a log entry.
                    switch(m_params.ParamString("download_type", "None"))
                    {
                        case "Auto":
                            {
                                //save the entry to the disk backed buffer and que it for the device
                                m_RoutedMsgBuffer.Add(entry);
                                m_ToDeviceMsgQue.Add(entry);
                                break;
                            }
                        case "QueryBased":
                            {
                                m_RoutedMsgBuffer.Add(entry);
                                break;
                            }
                        case "UploadOnly":
                            {
                                m_log.Error("Order received form Non-Download Instrument");
                                break;
                            }
                        case "Manual":
                            {
                                m_RoutedMsgBuffer.Add(entry);
                                m_ToDeviceMsgQue.Add(entry);
                                break;
                            }
                    }
                    break;
				}
			}
		}

		#endregion

        /// <summary>
        /// Sets up buffers, code tables and field layouts; the disk-backed order list is named
        /// after the module and kept in the configured database directory.
        /// </summary>
        public QuaritoVitrosKermit(xModule module_, xParamDictionary params_, IPluginActivator activator_)
			: base(module_, params_, activator_)
		{
			m_TimerBox = new VitrosTimerBox();
			m_pb = new PacketBuffer();
			m_lastMessageType = ' ';
			m_fFirst = true;
			m_FramesFromDevice = new SyncList<PacketBuffer>();
			m_FramesToDevice = new SyncList<PacketBuffer>();
            m_VitrosOutList = new List<string>();
            m_ErrorCodes = new xParamDictionary
            {
                { "AR", "Adjusted Results" },
                { "NC", "Not Calibrated" },
                { "DD", "Drop Detection Disabled" },
                { "ND", "No Drop" },
                { "DP", "Sub Depletion Error" },
                { "NF", "No Fluid" },
                { "ED", "Edited Result" },
                { "NQ", "Not in QC Data Base" },
                { "EM", "Expired Maintenance" },
                { "NS", "Slide Not Available" },
                { "EP", "Edit Patient Data" },
                { "NT", "No Tip"},
                { "ER", "Math Error" },
                { "OD", "Out-of-Range Dilution"},
                { "FC", "Derived test includes a component which is flagged" },
                { "OR", "Range Error (outside dynamic range, above analyzer range, below analyzer range, outside supplementary range)" },
                { "HB", "High Blank" },
                { "OS", "Outside Spline Range" },
                { "HN", "High Noise in Kinetic (multiple windows, SDR dot t (error)" },
                { "PD", "Pressure Detector Disabled" },
                { "IC", "Blank Prediction Failed" },
                { "PF", "Prediction Failure" },
                { "ID", "Invalid Dilution" },
                { "PI", "Potential Interferent" },
                { "IR", "Slide Read Error" },
                { "SD", "Standard Dilution" },
                { "IS", "Insufficient Sample" },
                { "SP", "Multiple Spike" },
                { "IT", "Incubator Temperature Warning" },
                { "ST", "Slide Time-Out"},
                { "KE", "Kinetic Error" },
                { "TR", "Trim Error" },
                { "LS", "Lot Switch" },
                { "UC", "User Calibrated" },
                { "ME", "Mechanical Error Failure" },
                { "UD", "Unconfigured Diluent" },
                { "M1", "Category 1 modified values" },
                { "WD", "Wetness Detector Disabled" },
                { "M2", "Category 2 modified values" },
                { "WE", "IR Wash Error" }
            };

			m_errorFlags = new xParamDictionary
			{
				{ "0", "N" },
				{ "1", "H" },
				{ "2", "L" },
				{ "3", "A" },
				{ "4", ">" },
				{ "5", "<" },
				{ "6", "A" },
				{ "7", "A" },
				{ "A", "A" },
				{ "B", "A" },
				{ "C", "A" },
				{ "D", "L" },
				{ "E", "H" },
				{ "F", ">" },
				{ "G", "<" },
				{ "H", ">" },
				{ "I", "<" }
			};

			// Sample header fields in record order; positions are 1-based and Tests has size 0
			// because the test list runs to the end of the record.
			m_header = new Dictionary<string, VitrosResults>()
            {
                {"Time", new VitrosResults(1, 6)}, //HHMMSS
                {"Date", new VitrosResults(7, 4) }, //MMDD
                {"Tray", new VitrosResults(11, 15)},
                {"Sample", new VitrosResults(26, 15)},
                {"Fluid", new VitrosResults(41, 1)},
                {"StatFlag", new VitrosResults(42, 1)},
                {"Cup", new VitrosResults(43, 1)},
                {"Mode", new VitrosResults(44, 1)},
                {"Dilution", new VitrosResults(45, 5)},
                {"Tests", new VitrosResults(50, 0) }
            };
            // Per-test result fields; Deserialize reads TestId, Result, Units and ErrorFlags by
            // size, and reads the error codes two characters at a time in GetComment.
            m_results = new Dictionary<string, VitrosResults>
            {
                {"TestId", new VitrosResults(1,1) }, //varies
                {"Result", new VitrosResults(2,9) },
                {"Units", new VitrosResults(11, 1) }, //1
                {"ErrorFlags", new VitrosResults(12, 1) }, //1
                {"Warnings", new VitrosResults(13,1) }, //1
                {"ErrorCodes", new VitrosResults(14,0) } //2
            };

			Buffer = new PacketBuffer();
			m_ToDeviceMsgQue = new SyncList<xAstmQueueEntry>();
            vmGuid = new VarMutex<Guid>();
            vmMsg = new VarMutex<xAstmQueueEntry>();
            m_ResourceUid = Guid.Empty;
            m_RoutedMsgBuffer = new DiskBackedSyncList<xAstmQueueEntry>(m_log, Path.Combine(ConfigDb.Instance.DatabaseDir, ModuleName + "-queue.db"));
        }

        #region Vitros Kermit xTranslatorBase Methods
        /// <summary>
        /// Reloads the orders saved on disk and, for Auto or Manual download, queues them again so
        /// downloads that did not finish are retried after a restart.
        /// </summary>
        protected override void InitializeTranslator()
		{
			Initialize(this, this, m_params);
            m_RoutedMsgBuffer.ReadFromDisk();
            List<xAstmQueueEntry> lst = m_RoutedMsgBuffer.Find(itm => itm.ContainerXwmType == typeof(xwmOrder).AssemblyQualifiedName);
            Log.Debug1("Preparing " +  lst.Count.ToString() + " que entries for Host Results");
            if (m_params.ParamString("download_type", "None") == "Auto" || m_params.ParamString("download_type", "None") == "Manual")
            {
                foreach (var qent in lst)
                {
                    m_ToDeviceMsgQue.Add(qent);
                }
            }

            // Make sure the vitros is in a stable state.
			vmGuid.Value = Guid.Empty;
		}

		/// <summary>
		/// Stops and joins the send thread before the timer is torn down, so no new download can
		/// start its timer; the link is always marked disconnected, even if the cleanup throws.
		/// </summary>
		protected override void DestroyTranslator()
		{
			try
			{
				LinkState = eLinkState.Destroying;
				if(m_ThreadToDevice != null)
				{
					m_ThreadToDevice.Stop();
					m_ThreadToDevice.WaitForExit();
				}
                m_TimerBox.Wait4AckTimeOut -= Handle_Wait4AckTimeOut;
                m_TimerBox.Destroy();
            }
			finally
			{
				LinkState = eLinkState.Disconnected;
            }
		}
		#endregion
	}
}
