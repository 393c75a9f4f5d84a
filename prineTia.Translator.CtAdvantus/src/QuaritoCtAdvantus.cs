/*
 * Receives ASTM E1381 transmissions over a connector resource and turns them into one serialized
 * ASTM message that is routed to the data server. Incoming chunks pass through GetFrame. It is a
 * state machine kept in parseState that answers with ACK or NAK. It assembles each frame in
 * m_FramePb and keeps the good ones in m_FrameQueue, writing every reply to m_ResourceUid. When
 * GetFrame reports Complete, the xmDataAvailable handler converts the queued H, P and R records
 * into an xAstmStorage, posts it as an xwmResults blob, and resets the state and queue for the
 * next transmission. A second path, Generate_xAstm with getField, getItem and GetDateTime, builds
 * ASTM records from a text printout held as lines, matching the labels in m_results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using prineTia.Framework;

namespace prineTia.Translator.CtAdvantus
{
    /// <summary>
    /// Bundles a packet buffer, a list of text lines and a list of frames; the translator keeps one
    /// instance in m_ps, separate from its own m_FrameQueue and m_FramePb.
    /// </summary>
    public class xCtAdvantusParseState
    {
        public PacketBuffer Buffer = new PacketBuffer();
        public List<string> lines = new List<string>();

        public List<PacketBuffer> m_FrameQueue = new List<PacketBuffer>();
    }

    /// <summary>
    /// Holds one receive session at a time: parseState, m_FramePb and m_FrameQueue together
    /// describe the transmission in progress and are reset together when it completes or the sender
    /// restarts with ENQ.
    /// </summary>
    public class QuaritoCtAdvantus : xTranslatorBase
    {
        /// <summary>
        /// Set to this instance in the constructor; every ACK and NAK write goes through it.
        /// </summary>
        xTranslatorBase m_trans;

        xCtAdvantusParseState m_ps = new xCtAdvantusParseState();

        /// <summary>
        /// Current E1381 receive state; set to None at initialization and after each finished
        /// transmission, and advanced by GetFrame.
        /// </summary>
        public xParseState parseState;

        /// <summary>
        /// Connector resource that replies are written to. Empty until xmResourceOpen arrives and
        /// again after xmResourceClosed.
        /// </summary>
        Guid m_ResourceUid = System.Guid.Empty;

        /// <summary>
        /// Copies of every frame ACKed in the current transmission, in arrival order, including the
        /// closing 'L' frame; replaced with an empty list after the message is built or when ENQ
        /// restarts the transmission.
        /// </summary>
        public List<PacketBuffer> m_FrameQueue = new List<PacketBuffer>();

        /// <summary>
        /// Frame being assembled from incoming chunks until its CR LF arrives; cleared after each
        /// frame is queued or refused.
        /// </summary>
        public prineTia.Framework.PacketBuffer m_FramePb = new PacketBuffer();

        public QuaritoCtAdvantus(xModule module_, xParamDictionary params_, IPluginActivator activator_) : base(module_, params_, activator_)
        {
            m_trans = this;
        }

        protected override void InitializeTranslator()
        {
            parseState = xParseState.None;
        }
        protected override void DestroyTranslator()
        {
        }
        public override void ReceiveMessage(xmIMessage xm_)
        {
            // Casting to dynamic picks the HandleMessage overload that matches the message's
            // runtime type; a message type with no overload here makes the runtime binder throw.
            HandleMessage((dynamic)xm_);
        }
        private void HandleMessage(xmDeviceInfoReq xm_)
        {
            // Answers a device-info request with this module's identity, posted to the parent.
            var msg = new xmDeviceInfoAvailable(ModuleUid);
            msg.DevInfo = new DeviceInfo
            {
                DeviceUid = ModuleUid,
                DeviceType = kvDeviceType.Http, //No Specifc Type for CtAdvantus.
                DeviceName = ModuleName,
                DeviceDesc = m_module.description,
            };
            
            PostToParent(msg);
        }
        private void HandleMessage(xmRun xm_)
        {
            // Asks the connector to open its resource; the xmResourceOpen reply supplies the UID
            // used for every later write.
            m_Connector.Post(new xmOpenResource(ModuleUid));
        }
        private void HandleMessage(xmResourceOpen xm_)
        {
            m_log.Debug2("HandleMessage(xmConnected)");
            // Stores the resource UID so GetFrame's ACK and NAK replies have a destination.
            m_ResourceUid = xm_.ResourceUid;
        }
        private void HandleMessage(xmResourceClosed xm_)
        {
            m_log.Debug4("Disconnected");
            // After this, later writes target Guid.Empty.
            m_ResourceUid = System.Guid.Empty;
        }
        private void HandleMessage(xmDataAvailable xm_)
        {
            // GetFrame does the handshaking and queues frames as a side effect; it reports
            // Complete only on the chunk after the 'L' frame, and only then is the queue
            // converted.
            var result = GetFrame(xm_.Data);
            if(!result.Has(eAstm1381ParseResult.Complete))
            {
                return;
            }
            m_log.Debug4("Complete Message Received from Advantus");
            var xastm = new xAstmStorage();
            xAstmHeader hdr = null;
            // Byte 2 is read as the record type, the byte after STX and the frame number. Types
            // other than H, P and R, including the closing L, fall through the switch unhandled.
            foreach(var pb in m_FrameQueue)
            {
                var b = pb.PeekBytes(3);
                m_log.Debug4(string.Format("Frame {0}: {1}", (char)b[2], pb.GetRangeCopyAsString(0, pb.Length)));
                var recType = (char)(b[2]);
                switch (recType)
                {
                    case 'H':
                        hdr = new xAstmHeader(xastm);
                        // GetFields skips STX and the frame number and returns the header's fields
                        // split on '|', so flds[n] is ASTM field n+1.
                        var flds = GetFields(pb, 2);
                        hdr.f05_SenderId = new List<string>();
                        if (flds.Length > 4)
                        {
                            // Field 5, the sender id, split into its '^' components: 'Sender^1'
                            // gives two entries.
                            var spflds = flds[4].Split('^');
                            foreach(var spfld in spflds)
                            {
                                hdr.f05_SenderId.Add(spfld);
                            }
                        }
                        if (flds.Length > 13)
                        {
                            // Field 14 is parsed with the storage's DateTime format; on failure
                            // TryParseExact leaves DateTime.MinValue, which R records later copy
                            // as their completion time.
                            DateTime.TryParseExact(flds[13], xastm.DateTimeFormat, null, System.Globalization.DateTimeStyles.None, out hdr.f14_Timestamp);
                        }
                        xastm.Header = hdr;
                        break;
                    case 'P':
                        // Eight bytes are the two leading and six trailing bytes cut off below; a
                        // shorter frame has no record text.
                        if (pb.Length < 8)
                        {
                            break;
                        }
                        // Keeps the text between the frame number and the last six bytes (the
                        // record's CR, ETX or ETB, two checksum digits, CR LF), then splits on CR
                        // so each record in the frame becomes one line.
                        var plines = pb.GetRangeCopyAsString(2, pb.Length - 2 - 6)
                            .Split('\r');
                        foreach(var line in plines)
                        {
                            var flds2 = line.Split('|');
                            // Lines with fewer than five fields lack field 5 and are skipped, as
                            // are lines whose third field is 'C'.
                            if (flds2.Length < 5) continue;
                            if (flds2[2] == "C") continue;
                            // Patient type is fixed at '00' and the lab id is field 5; the order
                            // below is for test UA on a URN specimen, priority R, record type F.
                            var patient = new xAstmPatient(xastm);
                            patient.f36x_PatientType = "00"; //External Patient
                            patient.f04_LabId = flds2[4]; //case id
                            // Each patient line gets its own order, with the case id as specimen id.
                            xastm.Header.Patients.Add(patient);
                            var order = new xAstmOrder(xastm);
                            order.f03_SpecimenIds = new List<string>() {
                                patient.f04_LabId
                            };
                            order.f05_TestIds = new xAstmSerializableList<xAstmTestInfo>()
                            {
                                new xAstmTestInfo(xastm)
                                {
                                    c04_TestCode = "UA",
                                }
                            };
                            order.f06_Priorities = new List<string>()
                            {
                                "R",
                            };
                            order.f16_SpecimenDescriptor = new xAstmSpecimenInfo(xastm)
                            {
                                c01_SpecimenType = "URN",
                            };
                            order.f26_RecordType = "F";
                            patient.Orders.Add(order);
                        }
                        break;
                    case 'R':
                        // Results go to the first order of the last patient. Without one the whole
                        // frame is skipped.
                        if (pb.Length < 8 || xastm.Header.Patients.Count == 0 || xastm.Header.Patients.Last().Orders.Count == 0)
                        {
                            break;
                        }
                        // Same text extraction as for P frames; each CR-separated line with at
                        // least six fields becomes one result.
                        var rlines = pb.GetRangeCopyAsString(2, pb.Length - 2 - 6)
                            .Split('\r');
                        foreach(var line in rlines)
                        {
                            var flds2 = line.Split('|');
                            if (flds2.Length < 6) continue;
                            var astmResult = new xAstmResult(xastm);
                            astmResult.f03_TestIds = new xAstmSerializableList<xAstmTestInfo>()
                            {
                                new xAstmTestInfo(xastm)
                                {
                                    // Field 4 becomes the test code.
                                    c04_TestCode = flds2[3],
                                }
                            };
                            // Field 6 holds the value and optional units separated by '^':
                            // '100^mg/dL' gives value '100' and units 'mg/dL', while '100' alone
                            // leaves units unset.
                            var vals = flds2[5].Split('^');
                            astmResult.f04_ResulValues = new List<string>();
                            astmResult.f04_ResulValues.Add(vals[0]);
                            if(vals.Length > 1)
                            {
                                astmResult.f05_Units = vals[1];
                            }
                            // Every result takes the header's field 14 timestamp as completion
                            // time and status F.
                            astmResult.f13_CompletedTimestamp = xastm.Header.f14_Timestamp;
                            astmResult.f09_ResultStatus = "F";
                            // Results follow the most recent P record, since they always go to the
                            // last patient.
                            xastm.Header.Patients.Last().Orders[0].Results.Add(astmResult);
                        }
                        break;

                }
            }
            // Serialize fills the buffer and returns the one used from then on.
            PacketBuffer outPb = new PacketBuffer();
            outPb = xastm.Serialize(outPb);
            m_log.Debug4("ASTM: " + outPb.GetRangeCopyAsString(0, outPb.Length));
            // The serialized ASTM bytes travel as BinaryBlob, tagged CtAdvantusResult, from this
            // engine to the data server.
            var wm = new xwmResults()
            {
                SendingEntityUidType = kvKey.UidQuarito,
                SendingEntityUid = ConfigDb.Instance.EngineUid,
                RecipientEntityUidType = kvKey.UidDataServer,
                RecipientEntityUid = System.Guid.Empty,
                SourceDeviceUid = ModuleUid,
                BlobType = kvKey.CtAdvantusResult,
                BinaryBlob = outPb.GetRangeCopy(0, outPb.Length),
            };
            
            PostToParent(new xmRoutedWireMessage(ModuleUid, ConfigDb.Instance.QuaritoDataServerUid, wm));
            // Resetting here ends the transmission; without it GetFrame would stay in Received and
            // report Complete for every later chunk.
            parseState = xParseState.None;
            m_FrameQueue = new List<PacketBuffer>();
        }

        /// <summary>
        /// Advances pb_ past start_ bytes, then reads one character at a time up to, not including,
        /// the first CR or the end of the buffer, and splits that text on '|'. The buffer's read
        /// position is left at the CR.
        /// </summary>
        string[] GetFields(PacketBuffer pb_, int start_)
        {
            pb_.ReadBytes(start_);
            var record = string.Empty;
            while(!pb_.AtEndOfStream)
            {
                if (pb_.PeekByte() == (byte)eAstmControlChar.CR)
                    break;
                record += pb_.ReadStringWithLen(1);
            }
            return record.Split('|');
        }
        private void HandleMessage(xmError xm_)
        {
            // Connector errors are only logged; the receive state is left as it was.
            m_log.Error(xm_.Message);
        }

        /// <summary>
        /// NAKs and drops the frame in m_FramePb, to be sent again, unless the two hex digits before
        /// its CR LF are its E1381 checksum: the byte sum from the frame number through ETX or ETB.
        /// </summary>
        bool RefuseBadFrame()
        {
            // end is the index just before the two checksum digits: with CR at index 20, end is 17
            // and the digits sit at 18 and 19. A missing CR LF gives -1, so end is -4 and the
            // frame is refused.
            int end = m_FramePb.GetPatternPosition(0, (byte)eAstmControlChar.CR, (byte)eAstmControlChar.LF) - 3;
            // end >= 2 requires at least the frame number and one more byte before the checksum is
            // compared.
            if (end >= 2 && m_FramePb.GetRangeCopyAsString(end + 1, 2) == xAstm1381Impl.Checksum(m_FramePb.RawUnsafeBuffer, 1, end))
                return false;
            // The NAK asks the sender to repeat the frame; the cleared buffer then receives the
            // repeat.
            m_trans.WriteDataToConnector(m_ResourceUid, eAstmControlChar.NAK);
            m_FramePb.Clear();
            return true;
        }

        /// <summary>
        /// ASTM E1381 receive side. ENQ (0x05) is acknowledged, STX (0x02) starts a frame, and CR
        /// LF ends one. Each complete frame whose checksum matches is ACKed and queued, any other
        /// NAKed to be sent again. An 'L' frame moves to Received.
        /// </summary>
        public eAstm1381ParseResult GetFrame(PacketBuffer pb_)
        {
            m_log.Debug4("Received: " + pb_.GetRangeCopyAsString(0, pb_.Length));

            switch (parseState)
            {
                case xParseState.None:
                    // ENQ opens a transmission and is answered with ACK; the state stays None
                    // until a chunk containing STX arrives.
                    if (pb_.PeekByte() == (byte)eAstmControlChar.ENQ)
                    {
                        m_trans.WriteDataToConnector(m_ResourceUid, eAstmControlChar.ACK);
                        break;
                    }
                    else
                    {
                        // While idle, chunks without STX are ignored.
                        int ndx = pb_.GetPatternPosition((byte)eAstmControlChar.STX);
                        if (ndx < 0)
                        {
                            break;
                        }
                        m_FramePb = new PacketBuffer();
                        // The whole chunk is copied, not just the bytes from STX on, so the
                        // offsets used later count from the chunk's first byte.
                        m_FramePb.Write(pb_.RawUnsafeBuffer);

                        parseState = xParseState.Receiving;
                    }
                    // A position greater than 0 means CR LF has arrived after at least one byte,
                    // so a frame that came in one chunk is handled at once.
                    if (m_FramePb.GetPatternPosition(0, (byte)eAstmControlChar.CR, (byte)eAstmControlChar.LF) > 0)
                    {
                        // A refused frame leaves state Receiving with an empty buffer, so the
                        // repeated frame is appended there.
                        if (RefuseBadFrame())
                            return eAstm1381ParseResult.Incomplete;
                        m_FrameQueue.Add(new PacketBuffer(m_FramePb));
                        m_trans.WriteDataToConnector(m_ResourceUid, eAstmControlChar.ACK);

                        // 'L' is the terminator record; after it only the final chunk (EOT) is
                        // awaited.
                        var b = m_FramePb.PeekBytes(3);
                        if (b[2] == 'L')
                        {
                            parseState = xParseState.Received;
                            return eAstm1381ParseResult.Incomplete;
                        }

                        m_FramePb.Clear();
                        return eAstm1381ParseResult.Incomplete;
                    }
                    break;
                case xParseState.Receiving:
                    // ENQ while receiving means the sender restarted: it is ACKed, and the partial
                    // frame and every queued frame are dropped.
                    if (pb_.PeekByte() == (byte)eAstmControlChar.ENQ)
                    {
                        m_trans.WriteDataToConnector(m_ResourceUid, eAstmControlChar.ACK);
                        parseState = xParseState.None;
                        m_FramePb.Clear();
                        m_FrameQueue = new List<PacketBuffer>();

                        return eAstm1381ParseResult.Incomplete;
                    }
                    
                    // Chunks are appended until the buffer holds CR LF.
                    m_FramePb.Write(pb_.RawUnsafeBuffer);
                    if (m_FramePb.GetPatternPosition(0, (byte)eAstmControlChar.CR, (byte)eAstmControlChar.LF) > 0)
                    {
                        if (RefuseBadFrame())
                            return eAstm1381ParseResult.Incomplete;
                        m_FrameQueue.Add(new PacketBuffer(m_FramePb));
                        m_trans.WriteDataToConnector(m_ResourceUid, eAstmControlChar.ACK);
                        m_log.Debug4("Segment Received:\n" + m_FramePb.GetRangeCopyAsString(0, m_FramePb.Length));
                        var b = m_FramePb.PeekBytes(3);
                        if (b[2] == 'L')
                        {
                            parseState = xParseState.Received;
                            return eAstm1381ParseResult.Incomplete;
                        }

                        m_FramePb.Clear();
                        return eAstm1381ParseResult.Incomplete;
                    }
                    break;
                case xParseState.Received:
                    // Any chunk in this state completes the message; a byte other than EOT is
                    // logged, but the queued frames are still used.
                    if (pb_.PeekByte() == (byte)eAstmControlChar.EOT)
                    {
                        return eAstm1381ParseResult.Complete;
                    }
                    else
                    {
                        m_log.Error("Expected EOT Not received!");
                        return eAstm1381ParseResult.Complete;
                    }
            }
            // Incomplete also covers an ACKed ENQ, an ignored chunk and a frame still awaiting its
            // CR LF.
            return eAstm1381ParseResult.Incomplete;
        }
        /// <summary>
        /// offset is where the value starts in a printout line. resultType selects how getField reads
        /// it.
        /// </summary>
        private class SUResult
        {
            public int offset;
            public eResType resultType;
            public SUResult(int offset_, eResType resultType_)
            {
                offset = offset_;
                resultType = resultType_;
            }
        }

        /// <summary>
        /// Selects the rule getField applies: the variants differ in whether a one-character flag
        /// column follows the label and whether a units token follows the value.
        /// </summary>
        private enum eResType { Quantitative, Qualatative, QuantitaveNF, QuantitativeUnits, QuantitativeUnitsNF, Mixed};
        /// <summary>
        /// One parsed printout item; empty strings mean the part was absent, and Generate_xAstm
        /// drops items whose name stays empty.
        /// </summary>
        private class SUField
        {
            public string name = string.Empty;
            public string flag = string.Empty;
            public string qual_value = string.Empty;
            public string quant_value = string.Empty;
            public string units = string.Empty;
        }

        /// <summary>
        /// Printout labels searched for by substring; each offset is the label's length, so parsing
        /// starts at the column right after the label.
        /// </summary>
        private Dictionary<string, SUResult> m_results = new Dictionary<string, SUResult>
        {
            {"Color:" ,       new SUResult("Color:".Length, eResType.Qualatative) },
            {"Clarity:" ,     new SUResult("Clarity:".Length, eResType.Qualatative) },
            {"GLU" ,          new SUResult("GLU".Length, eResType.Quantitative) },
            {"LEU" ,          new SUResult("LEU".Length, eResType.Quantitative) },
            {"NIT" ,          new SUResult("NIT".Length, eResType.Quantitative) },
            {"URO" ,          new SUResult("URO".Length, eResType.QuantitativeUnits) },
            {"UBG" ,          new SUResult("UBG".Length, eResType.QuantitativeUnits) },
            {"PRO" ,          new SUResult("PRO".Length, eResType.Quantitative) },
            {"pH" ,           new SUResult("pH".Length, eResType.QuantitaveNF) },
            {"BLO" ,          new SUResult("BLO".Length, eResType.Quantitative) },
            {"BLD" ,          new SUResult("BLD".Length, eResType.Quantitative) },
            {"SG" ,           new SUResult("SG".Length, eResType.QuantitaveNF) },
            {"KET" ,          new SUResult("KET".Length, eResType.Quantitative) },
            {"BIL" ,          new SUResult("BIL".Length, eResType.Quantitative) },
            {"CRE" ,          new SUResult("CRE".Length, eResType.QuantitativeUnitsNF) },
            {"P:C" ,          new SUResult("P:C".Length, eResType.Mixed) },
        };

        private SUField getField(List<string> lines, KeyValuePair<string, SUResult> res)
        {
            var f = new SUField();
            // Only the first line containing the label is used; with no such line every part stays
            // empty.
            var line = lines.Find((ln) => { return ln.Contains(res.Key); });
            try
            {
                if (!string.IsNullOrEmpty(line))
                {
                    switch (res.Value.resultType)
                    {
                        case eResType.Qualatative:
                            f.name = res.Key;
                            // Rest of the line after the label, trimmed: 'Color:  Yellow' gives
                            // 'Yellow'.
                            f.qual_value = line.Substring(res.Value.offset).Trim();
                            break;
                        case eResType.Quantitative:
                            f.name = res.Key;
                            // The character right after the label is a flag column: 'GLU*  100'
                            // gives flag 'A' and value '100'.
                            if (line.Substring(res.Value.offset, 1) == "*")
                            {
                                f.flag = "A";
                            }
                            f.quant_value = line.Substring(res.Value.offset + 1).Trim();
                            break;
                        case eResType.QuantitaveNF:
                            f.name = res.Key;
                            // No flag column here: the value starts right after the label.
                            f.quant_value = line.Substring(res.Value.offset).Trim();
                            break;
                        case eResType.QuantitativeUnits:
                            f.name = res.Key;
                            // Skips the flag column and splits on single spaces: 'URO  0.2 mg/dL'
                            // gives value '0.2' and units 'mg/dL'. With only one piece both stay
                            // empty, so no result is made.
                            var vals = line.Substring(res.Value.offset + 1).Trim().Split(' ');
                            if (vals.Length > 1)
                            {
                                f.quant_value = vals[0].Trim();
                                f.units = vals[1].Trim();
                            }
                            break;
                        case eResType.QuantitativeUnitsNF:
                            f.name = res.Key;
                            // As above, but without skipping a flag column.
                            var vals2 = line.Substring(res.Value.offset).Trim().Split(' ');
                            if (vals2.Length > 1)
                            {
                                f.quant_value = vals2[0].Trim();
                                f.units = vals2[1].Trim();
                            }
                            break;
                        case eResType.Mixed:
                            //Mixed fit into plus minus modifier
                            f.name = res.Key;
                            if (line.Substring(res.Value.offset, 1) == "*")
                            {
                                f.flag = "A";
                            }
                            var vals3 = line.Substring(res.Value.offset + 1).Trim().Split(' ');
                            // One or two pieces keep the whole untrimmed remainder as a
                            // qualitative value; three pieces give value and units from the first
                            // two and always set flag 'A'.
                            switch (vals3.Length)
                            {
                                case 1:
                                    f.qual_value = line.Substring(res.Value.offset + 1); //pm-5
                                    break;
                                case 2:
                                    f.qual_value = line.Substring(res.Value.offset + 1); //ratio
                                    break;
                                case 3:
                                    f.qual_value = vals3[0];
                                    f.units = vals3[1];
                                    f.flag = "A";
                                    break;
                            }
                            break;
                        default:
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // A line that ends right at the label makes Substring throw; the item is then
                // returned empty and dropped by Generate_xAstm.
                this.m_log.Error ( "Exception:\n" + ex.StackTrace);
                f = new SUField();
            }
            return f;
        }

        /// <summary>
        /// Starts from now; each line beginning with '#' replaces the date with the 8 characters
        /// from index 6 parsed as a date, keeping the current time of day. The last such line wins,
        /// and a failed parse gives DateTime.MinValue's date with the current time.
        /// </summary>
        private DateTime GetDateTime(List<string> lines)
        {
            DateTime dt = DateTime.Now;
            foreach(var line in lines)
            {
                if (line.Length == 0)
                {
                    continue;
                }
                if (line.Substring(0, 1) == "#")
                {
                    DateTime.TryParse(line.Substring(6, 8), out dt);
                    dt = dt.Date + DateTime.Now.TimeOfDay;
                }
            }
            return dt;
        }
        public string getItem (List<string> lines, string itemName)
        {
            var ret = string.Empty;
            // Takes the first line containing itemName, trims it, and returns what follows the
            // name's length, trimmed: 'ID= 12345' gives '12345'. The cut counts from the start of
            // the trimmed line, not from where the name was found.
            var itm = lines.Find((ln) => { return ln.Contains(itemName); });
            if (string.IsNullOrEmpty(itm)) return string.Empty;
            itm = itm.Trim();
            if (!string.IsNullOrEmpty(itm))
            {
                ret = itm.Substring(itemName.Length).Trim();
            }
            return ret;
        }
        /// <summary>
        /// Builds one ASTM message from a printout: one patient and one order keyed by the lab
        /// number, then result records for each item getField finds. Returns null when the lab
        /// number is missing or any step throws.
        /// </summary>
        private PacketBuffer Generate_xAstm(List<string> list)
        {
            try
            {
                var xastm = new xAstmStorage();
                var ah = xastm.Header;
                ah.f12_ProcessingID = "P";
                ah.f05_SenderId.Add("CtAdvantus");
                ah.f14_Timestamp = DateTime.Now;
                var patient = new xAstmPatient(xastm);   //create a new patient record for the instrument result
                ah.Patients.Add(patient);
                string labNo = string.Empty;
                // use_sequenceno, default false, picks the 'No.' line rather than the 'ID=' line
                // as the lab number source.
                if (m_params.ParamBool("use_sequenceno", "false"))
                {
                    labNo = getItem(list, "No.");
                    if (labNo == string.Empty)
                    {
                        m_log.Error("Received transmission without Sequence Number");
                        return null;
                    }
                }
                else
                {
                    labNo = getItem(list, "ID=");
                    if (labNo == string.Empty)
                    {
                        m_log.Error("Received transmission without Sample ID Number");
                        return null;
                    }
                }
                // The same number serves as practice id, lab id and specimen id.
                patient.f03_PracticeId = labNo; //Lab_ID
                patient.f04_LabId = labNo; //Lab_ID

                var xaO = new xAstmOrder(xastm);    //create a new order for the instrument record
                patient.Orders.Add(xaO);
                xaO.f03_SpecimenIds.Add(labNo);
                xaO.f05_TestIds.Add(new xAstmTestInfo(xastm) { c04_TestCode = "UA" });
                xaO.f06_Priorities.Add("R");         //Routine specimen request
                xaO.f12_ActionCode = "N";            //New order
                xaO.f16_SpecimenDescriptor.c01_SpecimenType = "URN"; //Urine specimen
                // Report time comes from the printout's '#' line, or now when there is none.
                xaO.f23_ResultsReportTimestamp = GetDateTime(list);
                xaO.f26_RecordType = "F";               //Final specimen results 

                // seqno counts across every result of the order, so an item with both a
                // quantitative and a qualitative value takes two consecutive numbers.
                int seqno = 1;

                foreach (var res in m_results)
                {
                    var itm = getField(list, res);
                    if (!string.IsNullOrEmpty(itm.name))
                    {
                        // Quantitative and qualitative parts become separate records with the same
                        // test code and abnormal flag.
                        if (itm.quant_value != string.Empty)
                        {
                            var xaRq = new xAstmResult(xastm);     //create a result record
                            xaO.Results.Add(xaRq);
                            xaRq.f02_SequenceNr = seqno++;
                            xaRq.f03_TestIds.Add(new xAstmTestInfo(xastm) { c04_TestCode = itm.name });
                            xaRq.f04_ResulValues.Add(itm.quant_value);
                            // Any non-empty flag is reported as abnormal 'A', otherwise 'N'.
                            if (itm.flag == string.Empty)
                            {
                                xaRq.f07_ResultAbnormal.Add("N");
                            }
                            else
                            {
                                xaRq.f07_ResultAbnormal.Add("A");
                            }
                            xaRq.f09_ResultStatus = "F";
                            xaRq.f12_StartedTimestamp = xaO.f23_ResultsReportTimestamp;
                        }
                        if (itm.qual_value != string.Empty)
                        {
                            var xaRq = new xAstmResult(xastm);     //create a result record
                            xaO.Results.Add(xaRq);
                            xaRq.f02_SequenceNr = seqno++;
                            xaRq.f03_TestIds.Add(new xAstmTestInfo(xastm) { c04_TestCode = itm.name });
                            xaRq.f04_ResulValues.Add(itm.qual_value);
                            if (itm.flag == string.Empty)
                            {
                                xaRq.f07_ResultAbnormal.Add("N");
                            }
                            else
                            {
                                xaRq.f07_ResultAbnormal.Add("A");
                            }
                            xaRq.f09_ResultStatus = "F";
                            xaRq.f12_StartedTimestamp = xaO.f23_ResultsReportTimestamp;
                        }
                    }
                }

                var pb = new PacketBuffer();
                pb = xastm.Serialize(pb);
                return pb;
            }
            catch (Exception ex)
            {
                m_log.Error(ex.StackTrace);
            }
            return null;
        }

    }
}
