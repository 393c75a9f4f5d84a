/*
 * Receives a byte stream from an instrument link and splits it into frames. Each frame starts with
 * ':' and has a 17-character header, a body whose length the header gives in hex, and a
 * two-character checksum; every frame gets an ack or a nak. Accepted frames are gathered into
 * groups whose size the first frame declares, and each full group becomes ASTM order and result
 * records posted as results messages to the data server. QuaritoACL100 is both the translator and
 * its own ACLCallBack: ReceiveMessage dispatches link events and data, HandleNewData keeps its
 * parse state in m_pb and LineStatus across calls, and OnCompleteMessage builds the output. Host
 * orders are only validated and answered with a status, while the mc classes build or read
 * fixed-width and fixed-byte frames.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using prineTia.Framework;
namespace prineTia.Translator.ACL100
{
    /// <summary>
    /// Initialize is given this instance for both the translator and the callback, so ack writes,
    /// ProvideResourceUid and OnCompleteMessage all land back here.
    /// </summary>
    public class QuaritoACL100 : xTranslatorBase, ACLCallBack
    {
        /// <summary>
        /// Holds completed groups between HandleNewData and the callback; each group is enqueued
        /// just before OnCompleteMessage, which dequeues it again.
        /// </summary>
        Queue<List<aclMsg>> m_aclMsgQueue = new Queue<List<aclMsg>>();
        /// <summary>
        /// Frames of the group being gathered; an empty list means the next accepted frame starts a
        /// new group.
        /// </summary>
        List<aclMsg> m_completeMessage = new List<aclMsg>();
        /// <summary>
        /// Bytes of the current frame, carried across HandleNewData calls until the header and then
        /// the body and checksum are complete.
        /// </summary>
        PacketBuffer m_pb  = new PacketBuffer();
        VarMutex<xAstmQueueEntry> vmMsg = new VarMutex<xAstmQueueEntry>();
        /// <summary>
        /// Frames still expected in the current group, counted down from the first frame's
        /// MsgCount; -1 after Initialize.
        /// </summary>
        int m_MsgCount;
        /// <summary>
        /// Set by xmResourceOpen and cleared on close; every ack or nak write is addressed to it
        /// through ProvideResourceUid.
        /// </summary>
        Guid m_ResourceUid = Guid.Empty;
        aclMsg m_currentMsg;
        /// <summary>
        /// Body length decoded from the current header; setMsg waits for this many bytes plus two
        /// checksum characters.
        /// </summary>
        int m_messageLength;
        ACLCallBack m_cb;
        xTranslatorBase m_trans;
        /// <summary>
        /// Volatile, so every read of the parser state sees the most recent write.
        /// </summary>
        volatile eLineStatus m_lineStatus;

        void ACLCallBack.OnCompleteMessageSent()
        {}

        Guid ACLCallBack.ProvideResourceUid()
        {
            return m_ResourceUid;
        }

        /// <summary>
        /// Each frame in the group whose type is 21 to 38 becomes one order, and the frames whose
        /// type is that value minus 20 become its result records. Every order and result uses one
        /// test code: the first two characters of the group's first frame.
        /// </summary>
        void ACLCallBack.OnCompleteMessage(Queue<List<aclMsg>> msgQue)
        {   // condensed message[s] into class format
            // Takes the group that HandleNewData enqueued immediately before this call.
            List<aclMsg> msgs = msgQue.Dequeue();
            int count = msgs[0].MsgCount();
            string testId = msgs[0].getTestID();
            List<aclMsg> newMsg = msgs.FindAll(m =>
            {
                int messageType = -1;
                if (int.TryParse(m.MessageType, out messageType) && messageType > 20 && messageType < 39)
                {
                    return true;
                }
                return false;
            });
            foreach (aclMsg msg in newMsg)
            {
                xAstmStorage cmplMsg = new xAstmStorage();
                xAstmHeader h = new xAstmHeader(cmplMsg);
                h.f05_SenderId.Add("ACL100");
                h.f12_ProcessingID = "P";
                h.f14_Timestamp = DateTime.Now;
                cmplMsg.Header = h;
                xAstmPatient patient = new xAstmPatient(cmplMsg);
                patient.f02_SequenceNr = 1;
                h.Patients.Add(patient);
                xAstmOrder order = new xAstmOrder(cmplMsg);
                order.f02_SequenceNr = 1;
                // The specimen id is at most the first 12 characters of this frame's body,
                // trimmed.
                order.f04_InstumentSpecimenIds.Add(msg.getSampleID());
                order.f05_TestIds.Add(new xAstmTestInfo(cmplMsg)
                {
                    c04_TestCode = testId
                });
                order.f23_ResultsReportTimestamp = DateTime.Now;
                patient.Orders.Add(order);
                // Type 23 gives 23 - 20 = 3, padded to "03", so the frames of type 03 become this
                // order's results.
                string resultid = ((Convert.ToInt32(msg.MessageType) - 20).ToString().PadLeft(2, '0'));
                List<aclMsg> results = msgs.FindAll(m =>
                {
                    return m.MessageType == resultid;
                });
                int resultCounter = 1;
                foreach (aclMsg result in results)
                {
                    xAstmResult ares = new xAstmResult(cmplMsg);
                    // Sequence numbers run 1, 2, 3 and so on within each order.
                    ares.f02_SequenceNr = resultCounter++;
                    ares.f03_TestIds.Add(new xAstmTestInfo(cmplMsg) { c04_TestCode = testId });
                    order.Results.Add(ares);
                }
                PacketBuffer pb = cmplMsg.Serialize(new PacketBuffer());
                // Posts one results message per order to the data server uid, with the serialized
                // storage as its blob.
                PostToParent(new xmRoutedWireMessage(ModuleUid, ConfigDb.Instance.QuaritoDataServerUid, new xwmResults { SendingEntityUidType = kvKey.ModuleUid, SendingEntityUid = ModuleUid, SourceDeviceUid = ModuleUid, BlobType = kvKey.xAstmStorage, BinaryBlob = pb.RawUnsafeBuffer }));
            }
        }

        public QuaritoACL100(xModule module_, xParamDictionary params_, IPluginActivator activator_) : base(module_, params_, activator_)
        {
        }

        protected override void InitializeTranslator()
        {
            Initialize(this, this, m_params);
        }

        /// <summary>
        /// The link stays Opening until xmResourceOpen arrives with the resource uid.
        /// </summary>
        private void ConnectToResource()
        {
            LinkState = eLinkState.Opening;
            m_Connector.Post(new xmOpenResource(ModuleUid));
        }

        protected override void DestroyTranslator()
        {
            LinkState = eLinkState.Closed;
        }

        private void HandleMessage(xmResourceOpen xm_)
        {
            m_log.Debug4("Connected");
            m_ResourceUid = xm_.ResourceUid;
            LinkState = eLinkState.Opened;
        }

        private void HandleMessage(xmResourceClosed xm_)
        {
            m_log.Debug4("Disconnected");
            m_ResourceUid = Guid.Empty;
            LinkState = eLinkState.Closed;
        }

        private void HandleMessage(xmDataAvailable xm_)
        {
            HandleNewData(xm_.Data);
        }

        private void HandleMessage(xmError xm_)
        {
            if (xm_ is xmTransportError)
            {
                xmTransportError txmError = xm_ as xmTransportError;
                // ConnectFailed only closes the link, while NotConnected closes it and starts a
                // new open at once. Other transport errors match no case and are dropped without
                // being forwarded.
                switch (txmError.TransportError)
                {
                    case eTransportError.ConnectFailed:
                        {
                            LinkState = eLinkState.Closed;
                            return;
                        }

                    case eTransportError.NotConnected:
                        {
                            LinkState = eLinkState.Closed;
                            ConnectToResource();
                            return;
                        }
                }
            }
            else
            {
                // Non-transport errors go to the parent unchanged.
                PostToParent(xm_);
            }
        }

        private eLineStatus LineStatus
        {
            get { return m_lineStatus; }
            set { m_lineStatus = value; }
        }

        /// <summary>
        /// Idle scans for ':', Protocol waits for the 17-byte header, and Message has parsed the
        /// header and waits for the body and checksum.
        /// </summary>
        enum eLineStatus
        {
            Idle,
            Protocol,
            Message
        }

        /// <summary>
        /// Resets the parser and the group counter. It must run before HandleNewData, which replies
        /// through m_trans and m_cb.
        /// </summary>
        public void Initialize(xTranslatorBase translator_, ACLCallBack cb_,xParamDictionary params_)
        {
            m_cb = cb_;
            m_trans = translator_;
            LineStatus = eLineStatus.Idle;
            m_pb.Clear();
            m_messageLength = -1;
            m_MsgCount = -1;
        }

        /// <summary>
        /// Each call appends one chunk and advances the state. It returns early while data is short
        /// and falls through only once a whole frame is buffered; the frame is then checked,
        /// answered and added to the current group.
        /// </summary>
        public void HandleNewData(PacketBuffer pb_)
        {
            int start;
            switch (LineStatus)
            {
                case eLineStatus.Idle:
                    // Bytes before the first ':' are discarded, and a chunk with no ':' is ignored
                    // entirely.
                    start = pb_.GetPatternPosition((byte)':');
                    if (start < 0)
                        return;
                    LineStatus = eLineStatus.Protocol;
                    m_pb.Write(pb_, start, pb_.Length - start);
                    // setProtocol sets LineStatus itself: Message on success, or Idle if the
                    // declared length is under 4. With fewer than 17 bytes buffered it returns
                    // null and the state stays Protocol, so the next chunk is appended.
                    m_currentMsg = setProtocol(m_pb);
                    if(m_currentMsg != null)
                    {
                        LineStatus = eLineStatus.Message;
                        if (setMsg(m_currentMsg, m_pb))
                            break;
                    } 
                    return; //wait for more data
                case eLineStatus.Protocol:
                    m_pb.Write(pb_, 0, pb_.Length);
                    m_currentMsg = setProtocol(m_pb);
                    if (m_currentMsg != null)
                    {
                        LineStatus = eLineStatus.Message;
                        if (setMsg(m_currentMsg, m_pb))
                            break;
                    }
                    return; //wait for more data
                case eLineStatus.Message:
                    m_pb.Write(pb_, 0, pb_.Length);
                    if (!setMsg(m_currentMsg, m_pb))
                    {
                        return;
                    }
                    break;
            }
            // Clearing also drops anything buffered past the two checksum characters, so the next
            // ':' is sought in later chunks.
            m_pb.Clear();
            LineStatus = eLineStatus.Idle;
            //check checksum
            string result = m_currentMsg.checkCheckSum();
            // validate_checksum is read on every frame, and only the exact value Yes turns
            // checking on. Otherwise every frame is acked.
            string doCheck = m_params.ParamString("validate_checksum", "No");
            if (doCheck == "Yes")
            {
                // checkCheckSum returns the ack string on a match, so comparing it with getAck
                // separates match from mismatch. A rejected frame is nakked and never joins a
                // group.
                if (result != m_currentMsg.getAck())
                {
                    m_trans.WriteDataToConnector(m_cb.ProvideResourceUid(), m_currentMsg.serializeNak());
                    return;
                }
                else
                {
                    m_trans.WriteDataToConnector(m_cb.ProvideResourceUid(), m_currentMsg.serializeAck());
                }
            }
            else
            {
                m_trans.WriteDataToConnector(m_cb.ProvideResourceUid(), m_currentMsg.serializeAck());
            }
            //check message queue for empty
            if (m_completeMessage.Count == 0)
            { // starts queue
                m_completeMessage.Add(m_currentMsg);
                m_MsgCount = m_currentMsg.MsgCount();
            }
            else
            { //adds only when N+1 received in queue
                m_completeMessage.Add(m_currentMsg);

                if(--m_MsgCount == 0)
                {
                    m_aclMsgQueue.Enqueue(m_completeMessage);
                    m_completeMessage = new List<aclMsg>();
                    // m_completeMessage is already a new list here, so the frame after dispatch
                    // starts the next group.
                    m_cb.OnCompleteMessage(m_aclMsgQueue);
                }
            }
        }

        private bool setMsg(aclMsg msg, PacketBuffer pb_)
        { //reads the message body, its type and checksum once enough data is buffered
            // The body plus two checksum characters must be buffered. A header length of 26 needs
            // 28 bytes, giving the body at 0-25, the type at 22-23 and the checksum at 26-27.
            if (pb_.Length < (m_messageLength + 2))
                return false;
            msg.Message = pb_.GetRangeCopyAsString(0, m_messageLength);
            // The type is the two characters starting four from the end of the body; the length
            // check in setProtocol keeps this offset non-negative.
            msg.MessageType = pb_.GetRangeCopyAsString(m_messageLength - 4, 2);
            msg.CheckSum = pb_.GetRangeCopyAsString(m_messageLength, 2);
            return true;
        }
        private aclMsg setProtocol(PacketBuffer pb_)
        { //reads 17 bytes and sets the message protocol header
            if (pb_.Length < 17)
                return null;
            m_currentMsg = new aclMsg();
            m_currentMsg.ProtocolHeader = pb_.GetRangeCopyAsString(0, 17);
            // Length returns -1 for a short header; the check below rejects that value along with
            // any length under 4.
            m_messageLength = m_currentMsg.Length();
            if (m_messageLength < 4)
            { // body too short to hold a message type: drop the frame and resync
                pb_.Clear();
                LineStatus = eLineStatus.Idle;
                m_currentMsg = null;
                return null;
            }
            LineStatus = eLineStatus.Message;
            // Removing the header makes the body offsets in setMsg start at zero.
            pb_.RemoveRange(0, 17);
            return m_currentMsg;
        }

        public override void ReceiveMessage(xmIMessage xm_)
        {
            // The dynamic cast selects the HandleMessage overload that matches the message's
            // runtime type.
            HandleMessage((dynamic)xm_);
        }

        private void HandleMessage(xmRun xm_)
        {
            ConnectToResource();
        }

        private void HandleMessage(xmDeviceInfoReq xm_)
        {
            // Reports this module as a Validator device, using its own uid, name and description.
            xmDeviceInfoAvailable msg = new xmDeviceInfoAvailable(ModuleUid);
            msg.DevInfo = new DeviceInfo()
            {
                DeviceUid = ModuleUid,
                DeviceType = kvDeviceType.Validator,
                DeviceName = ModuleName,
                DeviceDesc = m_module.description
            };
            PostToParent(msg);
        }

        private void HandleMessage(xmRoutedWireMessage xm_)
        {
            // Orders are only deserialized as a check. A valid order is answered with a Success
            // status saying the instrument is upload only, and nothing is written to the
            // instrument.
            if (xm_.xwmMessage is xwmOrder)
            {
                xwmOrder order = xm_.xwmMessage as xwmOrder;
                PacketBuffer pb = new PacketBuffer(order.BinaryBlob, false);
                xAstmStorage newOrder = new xAstmStorage();
                if (!newOrder.Deserialize(pb, true))
                {
                    m_log.Error("Unable to deserilize ASTM from " + order.GetType() + ", " + order.MessageUid);
                    return;
                }
                SendStatusMessage(order.MessageUid, kvStatusCode.Success, "Instrument set to Upload Only");
            }
        }
    }
    public class aclTestCodes
    {
        public string itc;
        public string testname;
    }

    /// <summary>
    /// One instrument frame: a 17-character header, the body, and a two-character checksum; the
    /// type comes from inside the body.
    /// </summary>
    public class aclMsg
    {
        public string ProtocolHeader;
        public string Message;
        public string MessageType;
        public string CheckSum;
        /// <summary>
        /// Reads header characters 13 and 14 as hex: '1' and 'A' give 1*16 + 10 = 26. A header
        /// under 17 characters returns -1.
        /// </summary>
        public int Length()
        {
            if (ProtocolHeader.Equals(string.Empty) ||ProtocolHeader.Length < 17)
                return -1;
            return ((xAstmUtil.HexCharToInt(ProtocolHeader[13])) * 16) + xAstmUtil.HexCharToInt(ProtocolHeader[14]);
        }
        /// <summary>
        /// Reads body characters 2 and 3 as hex, so "05" gives 5; the body needs at least four
        /// characters.
        /// </summary>
        public int MsgCount()
        {
            return ((xAstmUtil.HexCharToInt(Message[2]) * 16) + xAstmUtil.HexCharToInt(Message[3]));
        }
        public string getTestID()
        {
            return Message.Substring(0, 2);
        }
        public string getSampleID()
        {
            return Message.Substring(0, Math.Min(12, Message.Length)).Trim();
        }
        public PacketBuffer serializeAck()
        {
            PacketBuffer pb = new PacketBuffer();
            pb.WriteString(getAck());
            return pb;
        }
        /// <summary>
        /// The ack is '!' followed by header characters 1 to 4, so a header starting ":AB12" gives
        /// "!AB12".
        /// </summary>
        public string getAck()
        {
            return "!" + ProtocolHeader.Substring(1, 4);
        }
        public PacketBuffer serializeNak()
        {
            PacketBuffer pb = new PacketBuffer();
            pb.WriteString(getNak());
            return pb;

        }
        /// <summary>
        /// The nak is a fixed string that does not depend on the frame.
        /// </summary>
        public string getNak()
        {
            return "!????";
        }
        /// <summary>
        /// Writes the header and body without the checksum characters; the checksum is computed
        /// over exactly this data.
        /// </summary>
        public PacketBuffer serialize()
        {
            PacketBuffer pb = new PacketBuffer();
            pb.WriteString(ProtocolHeader);
            pb.WriteString(Message);
            return pb;
        }

        /// <summary>
        /// Compares the mod-256 checksum string of header plus body with the received CheckSum. It
        /// returns the ack string on a match and the nak string otherwise.
        /// </summary>
        public string checkCheckSum()
        { //calculate packet checksum and chek agaist self
            PacketBuffer pb = serialize();
            string check = xAstmUtil.ChecksumMod256String(pb.RawUnsafeBuffer, 0, pb.Length);
            if (check == CheckSum)
                return getAck();
            return getNak();
        }
    }

    public class mcMsg2
    {
        /// <summary>
        /// Returns a buffer over the fixed three bytes in Msg2 on each call.
        /// </summary>
        public PacketBuffer serialize()
        {
            PacketBuffer pb = new PacketBuffer(Msg2, false);
            return pb;
        }
        public byte[] Msg2 = new byte[] { 0x02, 0x06, 0x03 };
    }

    public class mcMsg3
    {
        /// <summary>
        /// Builds a fixed-width frame from the first patient and first order: one test-code
        /// character, "0000", the specimen id padded to 15, "Last,First" padded to 30, the birth
        /// date as ddMMyyyy, one sex character, and 186 spaces. That totals 245 characters between
        /// the control bytes when every value fits its width. A patient, order, test id and
        /// specimen id must exist.
        /// </summary>
        public PacketBuffer serialize(xAstmQueueEntry msg_)
        {
            PacketBuffer pb = new PacketBuffer();
            pb.Write(eAstmControlChar.STX);
            xAstmPatient p = msg_.Storage.Header.Patients[0];
            xAstmOrder o = msg_.Storage.Header.Patients[0].Orders[0];
            pb.WriteString(o.f05_TestIds[0].c04_TestCode.Substring(0, 1));
            pb.WriteString("0000");
            string sid = o.f03_SpecimenIds[0].PadRight(15, ' ');
            pb.WriteString(sid);
            string name = (p.f06_Patient.c01_LastName + "," + p.f06_Patient.c02_FirstName).PadRight(30, ' ');
            pb.WriteString(name);
            pb.WriteString(p.f08_DOB.ToString("ddMMyyyy"));
            pb.WriteString(p.f09_Sex.Substring(0, 1));
            string filler = " ".PadRight(186, ' ');
            pb.WriteString(filler);
            pb.Write(eAstmControlChar.ETX);
            return pb;
        }
    }

    public class mcMsg4
    {
        /// <summary>
        /// Returns a buffer over the fixed three bytes in this class's Msg2 on each call.
        /// </summary>
        public PacketBuffer serialize()
        {
            PacketBuffer pb = new PacketBuffer(Msg2, false);
            return pb;
        }
        public byte[] Msg2 = new byte[] { 0x02, 0x15, 0x03 };
    }

    public class mcMsg6
    {
        public string code;
        public string sampleID;
        /// <summary>
        /// Ignores the instance it is called on and returns a new one. The code comes from offset 1
        /// and the sample id from the 15 untrimmed characters at offset 2.
        /// </summary>
        public mcMsg6 deSerailize(PacketBuffer pb_)
        {
            mcMsg6 msg = new mcMsg6();
            msg.code = pb_.GetRangeCopyAsString(1, 1);
            msg.sampleID = pb_.GetRangeCopyAsString(2, 15);
            return msg;
        }
    }

    public class mcMsg7
    {
        /// <summary>
        /// Returns a buffer over the fixed three bytes in Msg7 on each call.
        /// </summary>
        public PacketBuffer serialize()
        {
            PacketBuffer pb = new PacketBuffer(Msg7, false);
            return pb;
        }
        public byte[] Msg7 = new byte[] { 0x02, 0x04, 0x03 };
    }

    public class mcResults
    {
        /// <summary>
        /// Maps a field name to its offset and length in a fixed-width result record; Sex, for
        /// example, is the one character at offset 59.
        /// </summary>
        Dictionary<string, Tuple<int, int>> fields = new Dictionary<string, Tuple<int, int>>()
            { {"ProgramCode", Tuple.Create<int,int>(1 , 1) },
            {"SampleID", Tuple.Create<int,int>( 6, 15 ) },
            {"PatientName",Tuple.Create<int,int>(21, 30 ) },
            {"DOB",Tuple.Create<int,int>(51, 8) },
            {"Sex", Tuple.Create<int,int>(59, 1 ) },
            {"Concentration",Tuple.Create<int,int>(91, 5) },
            {"Units",Tuple.Create<int,int>(96, 8) },
            {"AnalysisDate",Tuple.Create<int,int>(257, 8 ) }
            };
        /// <summary>
        /// Builds one patient, one order and one final result from the sample id, program code and
        /// concentration fields. The serialized storage is wrapped in a results message sent from
        /// the engine uid to a system-type recipient with an empty uid.
        /// </summary>
        public xwmResults deSerialize(PacketBuffer pb_, QuaritoACL100 au_)
        {
            xAstmStorage cmplMsg = new xAstmStorage();
            xAstmHeader h = new xAstmHeader(cmplMsg);
            h.f05_SenderId.Add("ACL100");
            h.f12_ProcessingID = "P";
            h.f14_Timestamp = DateTime.Now;
            xAstmPatient patient = new xAstmPatient(cmplMsg);
            patient.f02_SequenceNr = 1;
            h.Patients.Add(patient);
            int counterO = 1;
            int counterR = 1;
            string sampleID = returnFieldValue("SampleID", pb_);
            xAstmOrder order = new xAstmOrder(cmplMsg);
            string programCode = returnFieldValue("ProgramCode", pb_);
            string concentration = returnFieldValue("Concentration", pb_);
            order.f02_SequenceNr = counterO++;
            order.f03_SpecimenIds.Add(sampleID);
            order.f05_TestIds.Add(new xAstmTestInfo(cmplMsg)
            {
                c04_TestCode = programCode
            });
            order.f23_ResultsReportTimestamp = DateTime.Now;
            order.f26_RecordType = "O";
            patient.Orders.Add(order);
            xAstmResult result = new xAstmResult(cmplMsg);
            result.f02_SequenceNr = counterR;
            result.f03_TestIds.Add(new xAstmTestInfo(cmplMsg) { c04_TestCode = programCode });
            result.f04_ResulValues.Add(concentration);
            result.f13_CompletedTimestamp = DateTime.Now;
            result.f09_ResultStatus = "F";
            order.Results.Add(result);

            // The blob copies serializeBuffer's length from offset 0, and that length is read
            // after Serialize has run.
            PacketBuffer serializeBuffer = new PacketBuffer();
            return new xwmResults()
            {
                MessageUid = Guid.NewGuid(),
                SendingEntityUidType = kvKey.ModuleUid,
                SendingEntityUid = ConfigDb.Instance.EngineUid,
                RecipientEntityUidType = kvKey.SystemUid,
                RecipientEntityUid = Guid.Empty,
                SourceDeviceUid = au_.ModuleUid,
                BlobType = kvKey.xAstmStorage,
                BinaryBlob = cmplMsg.Serialize(serializeBuffer).GetRangeCopy(0, serializeBuffer.Length)
            };
        }
        private string returnFieldValue(string key, PacketBuffer pb_)
        {
            // A key missing from the table throws KeyNotFoundException from the dictionary
            // indexer.
            var item = fields[key];
            return pb_.GetRangeCopyAsString(item.Item1, item.Item2);
        }
    }
    /// <summary>
    /// Lets the parser get the resource uid for ack and nak writes, and hands each completed frame
    /// group to an implementer that must dequeue it.
    /// </summary>
    public interface ACLCallBack
    {
        Guid ProvideResourceUid();
        void OnCompleteMessage(Queue<List<aclMsg>> msgQue);
        void OnCompleteMessageSent();
    }
}
