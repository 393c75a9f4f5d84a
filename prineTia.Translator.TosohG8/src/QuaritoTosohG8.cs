/*
 * Runs the instrument link for an analyzer on behalf of the host framework. Received bytes pass
 * through a line-state machine that gathers STX…ETX frames, answers each frame with ACK or NAK
 * after checking its checksum, and on EOT turns the gathered frames into an ASTM storage object.
 * Result frames are cut into fixed-width fields whose table is chosen by the mode digit in the
 * first character, and the storage is then serialized and posted to the data server. A query frame
 * instead looks up a host order by specimen id in the disk-backed routed-message buffer and, when
 * one is found, sends one answer frame and waits for ACK before sending EOT. Host orders arrive as
 * routed wire messages and are stored according to the download_type parameter, and
 * InitializeTranslator must run before data arrives because it wires the callbacks, loads the
 * stored queue, builds the field tables and sets the line to Idle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using System.IO;
using prineTia.Framework;

namespace prineTia.Translator.TosohG8
{
    /// <summary>
    /// Acts as both the translator and its own callback: InitializeTranslator calls
    /// initialize(this, this), so connector writes through m_trans and notifications through m_cb
    /// come back into this object, and HandleNewData's output reaches OnCompleteMessageReceived
    /// below.
    /// </summary>
    public class QuaritoTosohG8 : xTranslatorBase, ITosohG8CallBack
    {
        /// <summary>
        /// Receives completed messages, errors and the resource id; it is null until initialize
        /// runs, and HandleNewData, SendUpload and DoCheckSum all dereference it.
        /// </summary>
        private ITosohG8CallBack m_cb = null;
        private xTranslatorBase m_trans = null;
        /// <summary>
        /// Bytes of the frame being received, starting at its STX at index 0; DoCheckSum sums it
        /// and AddFrame reads it, so each state leaves it holding only the current frame.
        /// </summary>
        private PacketBuffer buffer = new PacketBuffer();
        /// <summary>
        /// Replaced at the start of each message in Idle and after an out-of-sequence packet;
        /// ProcessMsg builds into it, while ProcessFrames builds its own local storage.
        /// </summary>
        private xAstmStorage Storage = new xAstmStorage();
        /// <summary>
        /// Printable text of each accepted frame of the current message, in arrival order; created
        /// when Idle sees an STX and read by ProcessFrames on EOT.
        /// </summary>
        private List<string> m_Frames = null;
        /// <summary>
        /// Filled with order entries in Auto or Manual mode and, at start-up, with stored order
        /// entries unless download_type is QueryBased.
        /// </summary>
        private SyncList<xAstmQueueEntry> m_DeviceMsgQue = new SyncList<xAstmQueueEntry>();                                  // References in MsgBuffer
        private SyncList<xAstmQueueEntry> m_AllMsgQue = new SyncList<xAstmQueueEntry>();                                  // References in MsgBuffer
        private Queue<PacketBuffer> m_RecordQue = new Queue<PacketBuffer>();
        private int m_outCount = 0;
        /// <summary>
        /// Volatile so each HandleNewData call reads the latest state; every change in this class
        /// goes through the lineState property, which logs it.
        /// </summary>
        private volatile eTosohG8LineState m_lineState;
        /// <summary>
        /// Set when the connector reports the resource open and reset to Guid.Empty on close; every
        /// write to the connector passes it through ProvideResourceUid.
        /// </summary>
        private Guid m_ResourceUid = Guid.Empty;
        private int m_AckEtx = 0;
        /// <summary>
        /// Disk-backed store of orders accepted from the host in Auto, Manual or QueryBased mode;
        /// created in the constructor, loaded in InitializeTranslator and searched by specimen id
        /// when a query arrives.
        /// </summary>
        private DiskBackedSyncList<xAstmQueueEntry> m_RoutedMsgBuffer = null;
        /// <summary>
        /// Entry whose status is reported as an error when the server closes the link, then
        /// cleared.
        /// </summary>
        private VarMutex<xAstmQueueEntry> vmMsg = new VarMutex<xAstmQueueEntry>();
        private ThreadProcImpl m_ThreadToDevice = null;
        private ThreadProcImpl m_ThreadCxOrder = null;

        /// <summary>
        /// Field tables for the three modes, built in InitializeTranslator from the name arrays
        /// below; ProcessFrames picks one by the frame's first character.
        /// </summary>
        private List<G8ResultsDef> G8ResultsStd = new List<G8ResultsDef>();
        private List<G8ResultsDef> G8ResultsVar = new List<G8ResultsDef>();
        private List<G8ResultsDef> G8ResultsTha = new List<G8ResultsDef>();

        /// <summary>
        /// Test ids for the ten result fields of each mode, in the order the fields appear in a
        /// result frame; each array has ten entries to match the ten-step loops in
        /// InitializeTranslator.
        /// </summary>
        private string[] Std = new string[] { "FP%", "A1a%", "A1b%", "F%", "LA1c%", "SA1c", "A0%", "R1", "IFCC2", "IFCC3" };
        private string[] Var = new string[] { "A1a%", "A1b%", "F%", "LA1c%", "SA1c", "A0%", "H-V0&", "H-V1%", "H-V2%", "IFCC3" };
        private string[] Tha = new string[] { "HbF%", "A0%", "HbA2%", "HbD+%", "HbS+%", "HbC+%", "R1", "R2", "R3", "R4" };

        /// <summary>
        /// One fixed-width field of a result frame: offset and length index the frame text after
        /// control characters are removed, and itm becomes the result's test id.
        /// </summary>
        public class G8ResultsDef
        {
            public int offset { get; set; }
            public int length { get; set; }
            public string itm { get; set; }
        }

        /// <summary>
        /// The values 0, 1 and 2 match the digit in a result frame's first character once '0' is
        /// subtracted.
        /// </summary>
        public enum eG8OperationalMode
        {
            STD,
            VAR,
            Thalassemia
        }

        public enum eG8SamplePosition
        {
            STAT,
            TRANSPORT,
            LOADER
        }

        /// <summary>
        /// Every assignment is logged at Debug2, including setting the state it already has.
        /// </summary>
        public eTosohG8LineState lineState
        {
            get { return m_lineState; }
            set
            {
                m_lineState = value;

                m_log.Debug2("TosohG8 Line State Transition: eTosohG8LineState. " + m_lineState.ToString());
            }
        }

        //=====================================================================================
        // Called by FCL
        //
        public void initialize(xTranslatorBase translator_, ITosohG8CallBack cb_)
        {
            // Must run before any data arrives; both references are used on every received frame
            // and every write.
            m_trans = translator_;
            m_cb = cb_;
        }

        //=====================================================================================
        // All received data are sent to this message
        //
        public void HandleNewData(PacketBuffer pb_)
        {
            // The state is read once so the switch works on a single value for the whole packet.
            eTosohG8LineState state = lineState;

            switch (state)
            {
                // A packet without STX is ignored here, and bytes before the STX are dropped. An
                // STX starts a new message, so the frame list, storage and buffer are all reset
                // before the rest of the packet is copied into buffer.
                case eTosohG8LineState.Idle:
                    Int32 stx_pos_idle = pb_.GetPatternPosition((byte)eAstmControlChar.STX);
                    if (stx_pos_idle < 0)
                    {
                        return;
                    }
                    m_AckEtx = 0;
                    m_Frames = new List<string>();
                    Storage = new xAstmStorage();
                    Storage.Header = new xAstmHeader(Storage)
                    {
                        f05_SenderId = new List<string> { "TosohG8" },
                        f13_Version = "2.3",
                        f14_Timestamp = DateTime.Now
                    };
                    Storage.Header.Patients.Add(new xAstmPatient(Storage));

                    buffer = new PacketBuffer();
                    // Copies from STX to the end of the packet, so a checksum byte and any
                    // trailing bytes land in buffer too; DoCheckSum only sums up to the first ETX.
                    buffer.Write(pb_, stx_pos_idle, pb_.Length - stx_pos_idle);

                    // ETX is searched in pb_, not buffer, so the checksum index below also refers
                    // to pb_.
                    Int32 etx_pos_idle = pb_.GetPatternPosition((byte)eAstmControlChar.ETX);

                    if (etx_pos_idle < 0)
                    {
                        lineState = eTosohG8LineState.WaitETX;
                        return;
                    }
                    else
                    {
                        // The checksum byte follows ETX. If the packet ends at ETX, the byte comes
                        // in the next packet and WaitBCC reads it as that packet's first byte.
                        // Example: in a 12-byte packet with ETX at index 10 the checksum is at 11;
                        // with ETX at 11 the line goes to WaitBCC.
                        if (pb_.Length > etx_pos_idle + 1)
                        {
                            byte[] cksm_idle = pb_.GetRangeCopy(etx_pos_idle + 1, 1);
                            if (DoCheckSum(pb_, cksm_idle[0]))
                            {
                                AddFrame();

                                lineState = eTosohG8LineState.WaitEOT;
                                buffer.Clear();
                            }
                            else
                            {
                                // A bad checksum here returns the line to Idle; m_Frames was just
                                // reset, so nothing of this message is kept.
                                m_cb.OnMessageError("Checksum Incorrect");
                                lineState = eTosohG8LineState.Idle;
                            }
                        }
                        else
                        {
                            lineState = eTosohG8LineState.WaitBCC;
                        }
                    }
                    break;

                // Continues a frame whose STX came earlier. Without ETX the whole packet is
                // appended; with ETX only the bytes through ETX are appended and the checksum is
                // read from pb_ just after it. Bytes after the checksum in this packet are not
                // examined.
                case eTosohG8LineState.WaitETX:
                    Int32 etx_pos_wetx = pb_.GetPatternPosition((byte)eAstmControlChar.ETX);

                    if (etx_pos_wetx < 0)
                    {
                        buffer.Write(pb_, 0, pb_.Length);
                    }
                    else
                    {
                        buffer.Write(pb_, 0, etx_pos_wetx + 1);
                        if (pb_.Length > etx_pos_wetx+1)
                        {
                            byte[] cksm_wetx = pb_.GetRangeCopy(etx_pos_wetx + 1, 1);
                            if (DoCheckSum(pb_, cksm_wetx[0]))
                            {
                                AddFrame();
                                buffer.Clear();

                                lineState = eTosohG8LineState.WaitEOT;
                            }
                            else
                            {
                                // Unlike Idle, a bad checksum here keeps the earlier frames and
                                // moves to WaitEOT, where a resent frame starting with STX is
                                // accepted.
                                m_cb.OnMessageError("Checksum Incorrect");
                                buffer.Clear();
                                lineState = eTosohG8LineState.WaitEOT;
                            }
                        }
                        else
                        {
                            lineState = eTosohG8LineState.WaitBCC;
                        }
                    }
                    break;

                // The packet's first byte is the checksum for the frame already complete in
                // buffer; the rest of the packet is not examined.
                case eTosohG8LineState.WaitBCC:
                    byte[] cksm_wbcc = pb_.GetRangeCopy(0, 1);
                    if (DoCheckSum(pb_, cksm_wbcc[0]))
                    {
                        AddFrame();
                        buffer.Clear();

                        lineState = eTosohG8LineState.WaitEOT;
                    }
                    else
                    {
                        m_cb.OnMessageError("Checksum Incorrect");
                        buffer.Clear();
                        lineState = eTosohG8LineState.WaitEOT;
                    }
                    break;

                // Any packet containing EOT ends the message. Otherwise an STX starts another
                // frame of the same message, handled as in Idle but without resetting m_Frames; a
                // packet with neither is reported and the line keeps waiting for EOT.
                case eTosohG8LineState.WaitEOT:
                    if (pb_.GetPatternPosition((byte)eAstmControlChar.EOT) < 0)
                    {
                        Int32  stx_pos = pb_.GetPatternPosition((byte)eAstmControlChar.STX);
                        if (stx_pos < 0)
                        {
                            string Error = "G8 Data out of sequence, Expecting an EOT or EXT.\r\nData Received = " + pb_.GetRangeCopyAsString(0, pb_.Length);
                            m_cb.OnMessageError(Error);

                            // Resets the shared Storage field and buffer only; frames already in
                            // m_Frames remain and are still converted when EOT arrives.
                            Storage = new xAstmStorage();
                            Storage.Header = new xAstmHeader(Storage)
                            {
                                f05_SenderId = new List<string> { "TosohG8" },
                                f13_Version = "2.3",
                                f14_Timestamp = DateTime.Now
                            };
                            Storage.Header.Patients.Add(new xAstmPatient(Storage));

                            buffer = new PacketBuffer();
                            lineState = eTosohG8LineState.WaitEOT;
                        }
                        else
                        {
                            // buffer is not replaced here because every path into WaitEOT clears
                            // or replaces it, so the new frame's STX lands at index 0, where
                            // DoCheckSum starts summing.
                            buffer.Write(pb_, stx_pos, pb_.Length - stx_pos);

                            Int32 etx_pos = pb_.GetPatternPosition((byte)eAstmControlChar.ETX);
                            if (etx_pos < 0)
                            {
                                lineState = eTosohG8LineState.WaitETX;
                                return;
                            }
                            else
                            {
                                if (pb_.Length > etx_pos + 1)
                                {
                                    byte[] cksm = pb_.GetRangeCopy(etx_pos + 1, 1);
                                    if (DoCheckSum(pb_, cksm[0]))
                                    {
                                        AddFrame();
                                        buffer.Clear();

                                        lineState = eTosohG8LineState.WaitEOT;
                                    }
                                    else
                                    {
                                        // Returning without a state change leaves the line in
                                        // WaitEOT for the resent frame.
                                        m_cb.OnMessageError("Checksum Incorrect");
                                        buffer.Clear();
                                        return;
                                    }
                                }
                                else
                                {
                                    lineState = eTosohG8LineState.WaitBCC;
                                    return;
                                }
                            }
                        }

                        lineState = eTosohG8LineState.WaitEOT;
                    }
                    else
                    {
                        // EOT completes the message. All frames gathered since the last STX in
                        // Idle are converted together.
                        // The line is Idle before the message is handled, so an answer frame sent
                        // for a query leaves the line waiting for its ACK.
                        buffer.Clear();
                        lineState = eTosohG8LineState.Idle;
                        // ProcessFrames can throw on a malformed result frame; the exception
                        // leaves HandleNewData with the line already Idle.
                        xAstmStorage msg = ProcessFrames();
                        m_cb.OnCompleteMessageReceived(msg);
                    }
                    break;

                // Entered only after SendUpload. An ACK anywhere in the packet is answered with
                // EOT, ending the answer; a packet without ACK, including a NAK, sets Idle and
                // throws, and the frame is not resent here.
                case eTosohG8LineState.AckNak:
                    Int32 ack_pos = pb_.GetPatternPosition((byte)eAstmControlChar.ACK);
                    if (ack_pos < 0)
                    {
                        lineState = eTosohG8LineState.Idle;
                        throw new Exception("Nacked");
                    }
                    else
                    {
                        m_trans.WriteDataToConnector(m_cb.ProvideResourceUid(), eAstmControlChar.EOT);
                        lineState = eTosohG8LineState.Idle;
                    }
                    break;

                // Done, Naked, InStart and In take no action; data arriving in these states is
                // dropped.
                case eTosohG8LineState.Done:
                    break;

                case eTosohG8LineState.Naked:
                    break;

                case eTosohG8LineState.InStart:
                    break;

                case eTosohG8LineState.In:
                    break;

                default:
                    break;
            }
        }

        //=====================================================================================
        // Sends a frame consisting of STX,[frame],ETX,[checksum]
        //
        public void SendUpload(string frame)
        {
            // Builds STX, the UTF-8 bytes of frame, ETX, then a checksum over STX through ETX
            // inclusive, the same span DoCheckSum checks on received frames.
            PacketBuffer pb = new PacketBuffer();
            pb.Write(eAstmControlChar.STX);
            byte[] dbytes = System.Text.Encoding.UTF8.GetBytes(frame);
            pb.Write(dbytes);
            pb.Write(eAstmControlChar.ETX);
            byte cksm = CxChecksum(pb.GetRangeCopy(0,pb.Length),0,pb.Length);
            pb.Write(cksm);

            m_trans.WriteDataToConnector(m_cb.ProvideResourceUid(), pb);
            // The next received packet is then read as the ACK or NAK for this frame.
            lineState = eTosohG8LineState.AckNak;
        }

        //=====================================================================================
        // Part of data Processing on complete reception
        //
        private void AddFrame()
        {
            // Skips the STX at index 0 and stops short of the buffer's end, then removes every
            // control character such as ETX, CR and LF; the offsets in the field tables refer to
            // this stripped text.
            string frameText = PacketEncoding.GetString(buffer.GetRangeCopyUpto(1, this.buffer.Length - 2));
            frameText = new string(frameText.Where(c => !char.IsControl(c)).ToArray());
            m_Frames.Add(frameText);
        }

        //=====================================================================================
        // Data processing on complete reception
        //
        private xAstmStorage ProcessFrames()
        {
            // One timestamp is shared by every order and result of the message.
            DateTime timestamp = DateTime.Now;
            string SpecimenId = string.Empty;
            // A new local storage is built, so the shared Storage field is left as it was.
            xAstmStorage Storage = new xAstmStorage();

            Storage.Header = new xAstmHeader(Storage)
            {
                f05_SenderId = new List<string> { "TosohG8" },
                f13_Version = "2.3",
                f14_Timestamp = DateTime.Now
            };

            int sequence = 1;
            // Each frame gets its own patient numbered from 1, added before the frame is
            // inspected, so a query frame still leaves patients for itself and the frames before
            // it.
            foreach (string f in m_Frames)
            {
                xAstmPatient p = new xAstmPatient(Storage);
                p.f02_SequenceNr = sequence++;
                Storage.Header.Patients.Add(p);

                // A frame containing "G," anywhere is a query: the text between the first and
                // second comma, trimmed, is the specimen id. The method returns at once with one
                // query for all tests, so later frames are ignored. Example: "G,12345   ,…" gives
                // specimen id 12345.
                if (f.Contains("G,"))
                {
                    string[] fparts = f.Split(',');
                    SpecimenId = fparts[1].Trim();
                    xAstmSerializableList<xAstmTestInfo> tests = new xAstmSerializableList<xAstmTestInfo>();
                    tests.Add(new xAstmTestInfo(Storage) { c01_TestId = "All" });
                    Storage.Header.Queries = new List<xAstmQuery>();
                    xAstmQuery query = new xAstmQuery(Storage)
                    {
                        f03_StartingRangeId = new xAstmRangeInfo(Storage) { c02_SpecimenId = SpecimenId },
                        f05_TestIds = tests
                    };
                    Storage.Header.Queries.Add(query);
                    return Storage;
                }

                // In a result frame, character 0 is the mode digit and characters 2 to 9, trimmed,
                // are the specimen id.
                char OperationalMode = f[0];
                char AbnActFlags = f[1];
                SpecimenId = f.Substring(2,8).Trim();
                List<G8ResultsDef> defs = new List<G8ResultsDef>();

                // The cast binds before the subtraction, and enum minus char gives the enum offset
                // from '0'. Example: '1' is 49, and 49 - 48 = 1 = VAR. Any character other than
                // '0', '1' or '2' throws, aborting the whole message.
                switch ((eG8OperationalMode)OperationalMode - '0')
                {
                    case eG8OperationalMode.STD:
                        defs = G8ResultsStd;
                        break;
                    case eG8OperationalMode.VAR:
                        defs = G8ResultsVar;
                        break;
                    case eG8OperationalMode.Thalassemia:
                        defs = G8ResultsTha;
                        break;
                    default:
                        throw new Exception("Invalid Operation Mode");
                }

                // Each result frame becomes one order with test id G8 and specimen type BLD,
                // holding one result per field of the chosen table, numbered from 1.
                xAstmTestInfo tinfo = new xAstmTestInfo(Storage) { c01_TestId = "G8" };
                xAstmSerializableList<xAstmTestInfo> testInfos = new xAstmSerializableList<xAstmTestInfo> { tinfo };
                xAstmOrder o;
                p.Orders.Add(o = new xAstmOrder(Storage)
                {
                    f02_SequenceNr = 1,
                    f03_SpecimenIds = new List<string> { SpecimenId },
                    f23_ResultsReportTimestamp = timestamp,
                    f05_TestIds = testInfos,
                    f16_SpecimenDescriptor = new xAstmSpecimenInfo(Storage) { c01_SpecimenType = "BLD" }
                });

                Int32 seq = 1;
                // Values are taken untrimmed at each field's offset, and a frame shorter than the
                // last field's end makes Substring throw. Example with 5-wide fields: the first
                // field reads characters 15 to 19 and the tenth 60 to 64.
                foreach (G8ResultsDef def in defs)
                {
                    xAstmSerializableList<xAstmTestInfo> result_infos = new xAstmSerializableList<xAstmTestInfo>();
                    xAstmTestInfo r_info = new xAstmTestInfo(Storage) { c01_TestId = def.itm };
                    result_infos.Add(r_info);
                    xAstmResult r = new xAstmResult(Storage)
                    {
                        f02_SequenceNr = seq++,
                        f03_TestIds = result_infos,
                        f04_ResulValues = new List<string> { f.Substring(def.offset, def.length) },
                        f13_CompletedTimestamp = timestamp
                    };
                    o.Results.Add(r);
                }
            }
            return Storage;
        }
        
        /// <summary>
        /// Converts the single frame held in buffer, not pb_, into the shared Storage field rather
        /// than a new object; its results carry no sequence numbers, unlike those from
        /// ProcessFrames.
        /// </summary>
        private xAstmStorage ProcessMsg(PacketBuffer pb_)
        {
            DateTime timestamp = DateTime.Now;

            string f = PacketEncoding.GetString(buffer.GetRangeCopyUpto(1, this.buffer.Length - 2));
            f = new string(f.Where(c => !char.IsControl(c)).ToArray());

            if (f.Contains("G,"))
            {
                string[] fparts = f.Split(',');
                string SpecimenId = fparts[1].Trim();
                xAstmSerializableList<xAstmTestInfo> tests = new xAstmSerializableList<xAstmTestInfo>();
                tests.Add(new xAstmTestInfo(Storage) { c01_TestId = "All" });
                Storage.Header.Queries = new List<xAstmQuery>();
                xAstmQuery query = new xAstmQuery(Storage)
                {
                    f03_StartingRangeId = new xAstmRangeInfo(Storage) { c02_SpecimenId = SpecimenId },
                    f05_TestIds = tests
                };
                Storage.Header.Queries.Add(query);

            }
            else
            {
                Storage.Header.Patients.Add(new xAstmPatient(Storage));

                char OperationalMode = f[0];
                char AbnActFlags = f[1];
                string SpecimenId = f.Substring(2, 8).Trim();
                List<G8ResultsDef> defs = new List<G8ResultsDef>();

                switch ((eG8OperationalMode)OperationalMode - '0')
                {
                    case eG8OperationalMode.STD:
                        defs = G8ResultsStd;
                        break;
                    case eG8OperationalMode.VAR:
                        defs = G8ResultsVar;
                        break;
                    case eG8OperationalMode.Thalassemia:
                        defs = G8ResultsTha;
                        break;
                    default:
                        throw new Exception("Invalid Operation Mode");
                }

                xAstmTestInfo tinfo = new xAstmTestInfo(Storage) { c01_TestId = "G8" };
                xAstmSerializableList<xAstmTestInfo> testInfos = new xAstmSerializableList<xAstmTestInfo> { tinfo };
                xAstmOrder o;
                Storage.Header.Patients[0].Orders.Add(o = new xAstmOrder(Storage)
                {
                    f02_SequenceNr = 1,
                    f03_SpecimenIds = new List<string> { SpecimenId },
                    f23_ResultsReportTimestamp = timestamp,
                    f05_TestIds = testInfos,
                    f16_SpecimenDescriptor = new xAstmSpecimenInfo(Storage) { c01_SpecimenType = "BLD" }
                });

                foreach (G8ResultsDef def in defs)
                {
                    xAstmSerializableList<xAstmTestInfo> result_infos = new xAstmSerializableList<xAstmTestInfo>();
                    xAstmTestInfo r_info = new xAstmTestInfo(Storage) { c01_TestId = def.itm };
                    result_infos.Add(r_info);
                    xAstmResult r = new xAstmResult(Storage)
                    {
                        f03_TestIds = result_infos,
                        f04_ResulValues = new List<string> { f.Substring(def.offset, def.length) },
                        f13_CompletedTimestamp = timestamp
                    };
                    o.Results.Add(r);
                }
            }
            return Storage;
        }

        private bool DoCheckSum(PacketBuffer pb_, byte cksm)
        {
            int bufferLen = pb_.Length;
            
            // The checksum is computed over the accumulated frame buffer from STX through ETX, not
            // over the packet just received; a checksum byte after ETX in the buffer is not summed.
            int sumLen = buffer.GetPatternPosition((byte)eAstmControlChar.ETX) + 1;
            byte cksmCalc = CxChecksum(buffer.GetRangeCopy(0, sumLen), 0, sumLen);

            // OPTION
            string strValidateCheckSum = m_params.ParamString("validate_checksum", "Yes");
            // Any value other than exactly "Yes" skips the comparison, and the frame is
            // acknowledged whatever its checksum.
            if (strValidateCheckSum == "Yes" && cksmCalc != cksm)
            {
                m_log.Debug4("Sending NAK");
                // A NAK asks the analyzer to resend this frame. Callers keep the frames taken so
                // far and wait in WaitEOT for the resent frame.
                m_trans.WriteDataToConnector(m_cb.ProvideResourceUid(), eAstmControlChar.NAK);
                return false;
            }


            // Each call writes exactly one ACK or NAK, so each frame gets one answer.
            m_log.Debug4("Sending ACK");
            m_trans.WriteDataToConnector(m_cb.ProvideResourceUid(), eAstmControlChar.ACK);
            return true;
        }

        //=====================================================================================
        //
        Guid ITosohG8CallBack.ProvideResourceUid()
        {
            // Guid.Empty until the connector reports the resource open.
            return m_ResourceUid;
        }

        //=====================================================================================
        //
        void ITosohG8CallBack.OnCompleteMessageSent()
        {
        }

        //=====================================================================================
        //
        void ITosohG8CallBack.OnCompleteMessageReceived(xAstmStorage storage_)
        {
            // Only the first query in the header is looked at; a storage that holds any query is
            // handled as a query and its results are not forwarded.
            m_log.Debug4("Message Received" + Environment.NewLine );

             try
            {
                xAstmQuery query = storage_.Header.Queries.FirstOrDefault<xAstmQuery>();
                if (query != null)
                    m_log.Debug4("Query Received:\n"+AstmToString(storage_));
                else
                    m_log.Debug4("Results Received:\n" + AstmToString(storage_));

                if (query != null)
                {
                    // Find routedMsgs in the Queue (created when data was received from Host)
                    //
                    ProcessQuery(query);
                }
                else
                {
                    // Room for expansion if we need to handle Records other than Results

                    xAstmStorage results_= ProcessResult(storage_);
                    // ProcessResult returns its input unchanged.
                    if (results_ == null)
                    {
                        return;
                    }

                    // The storage is serialized to ASTM text and posted to the data server as a
                    // results message sent from this engine and module to the system.
                    PacketBuffer results_pb = new PacketBuffer();
                    results_.Serialize(results_pb);
                    xwmResults results = new xwmResults
                    {
                        MessageUid = Guid.NewGuid(),
                        SendingEntityUidType = kvKey.Device,
                        SendingEntityUid = ConfigDbBase<ConfigDb>.Instance.EngineUid,
                        RecipientEntityUidType = kvKey.System,
                        RecipientEntityUid = Guid.Empty,
                        SourceDeviceUid = ModuleUid,

                        BlobType = kvKey.BlobTypeASTMTxt,
                        BinaryBlob = results_pb.GetRangeCopy(0, results_pb.Length)
                    };

                    PostToParent(new xmRoutedWireMessage(ModuleUid, ConfigDbBase<ConfigDb>.Instance.QuaritoDataServerUid, results));
                }
            }
            catch (Exception e)
            {
                // Any exception from the lookup, the answer frame or serialization is logged with
                // its stack trace only; the message is dropped and the line state is not changed.
                m_log.Error("Exception: " + e.StackTrace);
           }
        }

        //=====================================================================================
        //
        void ITosohG8CallBack.OnMessageError(string Error_)
        {
            m_log.Error(Error_);
        }

        //=====================================================================================
        //
        public string AstmToString(object stor_)
        {
            PacketBuffer msgBuffer = new PacketBuffer();
            // The exact-type test sends a subclass of xAstmStorage, like any other type, down the
            // xAstmQuery cast, which throws for anything that is not a query.
            if (stor_.GetType() == typeof(xAstmStorage))
            {
                msgBuffer = ((xAstmStorage)stor_).Serialize(msgBuffer);
            }
            else
            {
                msgBuffer = ((xAstmQuery)stor_).Serialize(msgBuffer);
            }
            return msgBuffer.GetRangeCopyAsString(0, msgBuffer.Length);
        }


        //=====================================================================================
        //
        private void ProcessQuery(xAstmQuery query_)
        {
            // Find routedMsgs in the Queue (created when data was received from Host)
            //
            xAstmQueueEntry qe = xAstmUtil.makeQueue(query_.f03_StartingRangeId.c02_SpecimenId, m_RoutedMsgBuffer);
            // When makeQueue finds nothing, no answer frame is sent and the line stays Idle.
            if (qe != null)
            {
                string frame = createQueryResponse(qe);
                SendUpload(frame);
            }
        }

        //=====================================================================================
        //
        private xAstmStorage ProcessResult(xAstmStorage storage_)
        {
            return storage_;
        }

        //=====================================================================================
        //
        private string createQueryResponse(xAstmQueueEntry qe_)
        {
            // Uses the specimen id of the entry's first order, padded to 20 characters; an entry
            // without a patient, order or specimen id throws here, and OnCompleteMessageReceived
            // catches and logs it.
            string SpecimenId_ = qe_.Storage.Header.Patients[0].Orders[0].f03_SpecimenIds[0].PadRight(20);
           
            StringBuilder sb = new StringBuilder();

            // The answer is fixed-width: "A,", the 20-character id, a comma, two constant fields,
            // then eight spaces. Example: id 12345 gives "A,12345", 15 spaces, then ",0001  ,01
            // ,        ".
            sb.Append("A,");
            sb.Append(SpecimenId_);
            sb.Append(",");
            sb.Append("0001  ,");
            sb.Append("01      ,");
            sb.Append("        ");

            return sb.ToString();
        }

        //=====================================================================================
        //
        // Connects to the Connector.  This function Posts a message to the host
        // connector to request access to the Http Port.
        //
        private void ConnectToResource()
        {
            //If we are running, then we are already connected and we may be re-connecting after 
            //a transport error.  Therefore set the link state back to connecting so the rest of the
            //system knows what is going on and so we can validate the transition in FSM::LinkState.
            LinkState = eLinkState.Connecting;

            m_Connector.Post(new xmOpenResource(ModuleUid));  //Sends a message to the driver asking to be connected
        }


        //=====================================================================================
        //
        // Handles a Resource Open Message (xmOpen).  This message will be send from the 
        // connected if the connection is successful.
        //
        private void HandleMessage(xmResourceOpen xm_)
        {
            m_log.Debug4("Connected");
            // Every later write to the connector is addressed with this id.
            m_ResourceUid = xm_.ResourceUid;

            LinkState = eLinkState.Operational;
        }

        //=====================================================================================
        //
        // Handles a Resource Closed Message (xmOpen).  Nothing needs to happen because 
        // if an error is also generated the app will try to reconnect anyway
        //
        private void HandleMessage(xmResourceClosed xm_)
        {
            m_log.Debug4("Disconnected");
            // Writes after this go out with Guid.Empty as the resource id.
            m_ResourceUid = Guid.Empty;
        }

        //=====================================================================================
        //
        // Handles Serial Port Data.   This is data that is sent back from the 
        // connected to the app  
        //
        private void HandleMessage(xmDataAvailable xm_)
        {
            // Runs the line-state machine on the received bytes; its exceptions, such as the
            // Nacked one from AckNak, propagate to the caller of ReceiveMessage.
            HandleNewData(xm_.Data);
        }

        //=====================================================================================
        //
        // Handles an Error message.  Only right now handles a transport error, which is
        // sent from the connected when a TCP/IP error occurs (connect, send or recv)
        //
        private void HandleMessage(xmError xm_)
        {
            // Only ClosedByServer and EngineError change the link state; other transport errors
            // are ignored.
            if (xm_ is xmTransportError)
            {
                xmTransportError xme = xm_ as xmTransportError;
                switch (xme.TransportError)
                {
                    case eTransportError.ClosedByServer:
                        LinkState = eLinkState.Closed;
                        // A pending entry is reported as failed and then cleared, so it is
                        // reported once.
                        if (vmMsg.Value != null )
                        {
                            SendStatusMessage(vmMsg.Value.MessageUid, kvStatusCode.Error, "Instrument Disconnected", kvErrorCode.NoError, null);
                            vmMsg.Value = null;
                        }
                        break;

                    // Engine Error, goto shutdown and inform parent
                    //
                    case eTransportError.EngineError:
                        LinkState = eLinkState.Closed;
                        break;
                }

            }
            else
            {
                // Not a transport error.  Since there is not a subscription for
                // other errors, these errors are from other instances of Talker/Listener.    
                // So, these messages need to be passed to the parent
                PostToParent(xm_);
            }
        }

        public static Byte CxChecksum(Byte[] data_, int index_, int count_)
        {
            // Throws when the range leaves the array. The result is the two's complement of the
            // byte sum, so the range plus the checksum sums to 0 modulo 256. Example: 0x02, 0x41,
            // 0x03 sum to 70, and 256 - 70 = 186 = 0xBA; a sum of 0 gives 256, which the mask
            // turns into 0.
            if (index_ < 0 || index_+count_ > data_.Length)
            {
                throw new Exception("Invalid index/count");

            }

            int cksm = 0;
            for (int i = index_; i < index_+count_; i++)
            {
                cksm = (cksm + data_[i]) % 256;
            }
            cksm = 256 - cksm;
            return Convert.ToByte(cksm & 0xFF);
        }

        //=====================================================================================
        //
        // Message handler starts the connector
        //
        public override void ReceiveMessage(xmIMessage xm_) { HandleMessage((dynamic)xm_); }


        //=====================================================================================
        //
        // Receive a run message from the parent and signal the object to start running.  Starting 
        // the object includes reading configuration files and asking the driver to connect to
        // the external system.
        //
        private void HandleMessage(xmRun xm_)
        {
            //Call the "Connect Method".  Remember, this class doesn't create
            //a connection, but asks the driver to connect it.  The driver that
            //runs the connection is always hooked up to this object
            //via the Connector object.
            ConnectToResource();
        }

        //=====================================================================================
        //
        // HandleMessage
        //
        // This function reeives a request from the driver (connector) to get device information
        // Use this function to provide device specific information to the Quarito
        //
        private void HandleMessage(xmDeviceInfoReq xm_)
        {
            // Reports this module as a host interface, using the module's uid, name and
            // description.
            xmDeviceInfoAvailable msg = new xmDeviceInfoAvailable(ModuleUid);
            msg.DevInfo = new DeviceInfo
            {
                DeviceUid = ModuleUid,
                DeviceType = kvDeviceType.HostInterface,
                DeviceName = ModuleName,
                DeviceDesc = m_module.description
            };
            //add additional information 
            PostToParent(msg);
        }

        //=====================================================================================
        //
        // HandleMessage - xmRoutedWireMessage
        //
        // This function is the main route through which 'additional/unnsolicited' host inputs
        // flow.  It can hanle a number of different messages as specified in the config
        // Downloaded messages are prepareed and saved to an output queue to be handled as
        // proper protocol-defined transactions to the instrument at a later time.
        //
        private void HandleMessage(xmRoutedWireMessage xm_)
        {
            // Only xwmOrder messages are handled; any other routed message is ignored.
            if (xm_.xwmMessage is xwmOrder)
            {
                xwmOrder order = xm_.xwmMessage as xwmOrder;

                PacketBuffer binaryBlob = new PacketBuffer(order.BinaryBlob, false);
                xAstmStorage newOrder = new xAstmStorage();

                // Deserialize into STORAGE to get it into object form
                //
                if (newOrder.Deserialize(binaryBlob, true) == false)
                {
                    // An order that cannot be deserialized is logged and dropped without a status
                    // reply.
                    m_log.Error("Unable to deserilize ASTM from " + order.GetType() + ", " + order.MessageUid);
                    return;
                }

                // WRAP storage into Queue Entry object and save 
                //
                xAstmQueueEntry newEntry = new xAstmQueueEntry
                {
                    ContainerXwmType = order.GetType().AssemblyQualifiedName,
                    MessageUid = order.MessageUid,
                    Storage = newOrder
                };

                // Append entry onto Routed Msg Buffer - this may not be needed but keeping in case it is
                //
                switch (m_params["download_type"])
                {
                    // QueryBased keeps the order only in the disk buffer, where ProcessQuery finds
                    // it by specimen id; Auto and Manual also queue it for the device; UploadOnly
                    // rejects it with an error status; any other value drops it without a reply.
                    case "QueryBased":
                        {
                            // Just append it, Buffer doesn't actually put them onto the Queue
                            m_RoutedMsgBuffer.Add(newEntry);
                            break;
                        }
                    case "Auto":
                    case "Manual":
                        {
                            m_RoutedMsgBuffer.Add(newEntry);
                            m_DeviceMsgQue.Add(newEntry);
                            break;
                        }
                    case "UploadOnly":
                        {
                            SendStatusMessage(order.MessageUid, kvStatusCode.Error, "Instrument set to Upload Only", kvErrorCode.NoError, null);
                            break;
                        }
                    default:
                        // Do Nothing for custom types
                        break;
                }
             }
        }


        //=====================================================================================
        //
        // Constructor
        //
        public QuaritoTosohG8(xModule module_, xParamDictionary params_, IPluginActivator activator_)
            : base(module_, params_, activator_)
        {
            // Create the Disk Backed Tx queue
            m_RoutedMsgBuffer = new DiskBackedSyncList<xAstmQueueEntry>(m_log, Path.Combine(ConfigDbBase<ConfigDb>.Instance.DatabaseDir, ModuleName + "-queue.db"));
        }

        //=====================================================================================
        //
        // InitializeTranslator
        //
        protected override void InitializeTranslator()
        {
            // Points m_trans and m_cb at this object; this must happen before any data is
            // received.
            initialize(this, this);

            // percent_decimal defaults to 1; only 2 or 8 widen each result field.
            int value_places = m_params.ParamInt("percent_decimal", "1");

            // Loads orders saved before a restart so later queries can still find them.
            m_RoutedMsgBuffer.ReadFromDisk();

            // Locations of fields
            int start = 10;
            // Offsets come from start += fsize, so the first field begins at 15 with width 5, or
            // at 16 with width 6, and the ten fields run back to back: width 5 ends at 64 and
            // width 6 at 75.
            int fsize = 5;

            // values and length (including decimal places. Integer places-value = length) depend on the proposed G8
            if (value_places == 2 || value_places == 8)
            {
                fsize = 6;          // @decimals specifier
            }

            int n= 0;
            for (int i = 0; i < 10; i++)
            {
                // The three tables differ only in their test ids; they share the same offsets and
                // widths.
                G8ResultsStd.Add(new G8ResultsDef { offset = (start += fsize), length = fsize, itm = Std[n++] });
            }

            // start and n are reset before each table so every mode begins at the same offset and
            // at the first name of its array.
            start = 10;
            n = 0;
            for (int i = 0; i < 10; i++)
            {
                G8ResultsVar.Add(new G8ResultsDef { offset = (start += fsize), length = fsize, itm = Var[n++] }); ;
            }

            start = 10;
            n = 0;
            for (int i = 0; i < 10; i++)
            {
                G8ResultsTha.Add(new G8ResultsDef { offset = (start += fsize), length = fsize, itm = Tha[n++] }); ;
            }

            if (m_params["download_type"] != "QueryBased")
            {
                // Except in QueryBased mode, stored order entries are queued for the device again,
                // matching what Auto and Manual do for newly routed orders.
                List<xAstmQueueEntry> entries = m_RoutedMsgBuffer.Find(itm => itm.ContainerXwmType == typeof(xwmOrder).AssemblyQualifiedName);
                foreach (xAstmQueueEntry entry in entries)
                {
                    m_DeviceMsgQue.Add(entry);
                }
            }
            // Idle is set last; it is the only state in which HandleNewData looks for the STX that
            // starts a message.
            lineState = eTosohG8LineState.Idle;
        }

        //=====================================================================================
        //
        // DestroyTranslator
        //
        protected override void DestroyTranslator()
        {
            try
            {
                // ClosePending is set before the worker thread is stopped, and the finally block
                // sets Closed even if stopping throws.
                LinkState = eLinkState.ClosePending;

                if (m_ThreadToDevice != null)
                {
                    m_ThreadToDevice.Stop();
                    m_ThreadToDevice.WaitForExit(-1);
                }
            }
            finally
            {
                LinkState = eLinkState.Closed;
            }
        }
    }
}
