/*
 * Collects incoming data chunks in Buffer until the text "END_RESULT" followed by a carriage
 * return has arrived, then splits the buffered text into lines and reads fields from fixed line
 * positions held in m_Fields. From those fields it builds an xAstmStorage record, either for a
 * patient when the Mode value is NORMAL or for a QC run when it is QC, and serializes it. The
 * serialized bytes are wrapped in an xwmResults message and posted to the parent, addressed to the
 * data server. ReceiveMessage passes each incoming message to the HandleMessage overload that
 * matches its runtime type. MessageState decides whether a data chunk starts a new buffer (Idle)
 * or extends the current one (Recieving).
 */
using System;
using System.Globalization;
using System.IO;

using prineTia.Framework;


namespace prineTia.Translator.EdenHXX
{ 
    //--------------------------------------------------------------------------
    /// <summary>
    /// Translator for EdenHXX
    /// </summary>
    public class QuaritoEdenHXX : xTranslatorBase
    {

        /// <summary>
        /// Field line index map
        /// </summary>
        xParamDictionary m_Fields;

        /// <summary>
        /// Holds the raw bytes of the message being received; it is cleared only when a chunk
        /// arrives in the Idle state, so it may contain several chunks of one message.
        /// </summary>
        public PacketBuffer Buffer;

        /// <summary>
        /// Audit File Limit
        /// </summary>
        private int m_AuditLimit;

        /// <summary>
        /// The Current Resource's Unique Identifier
        /// </summary>
        private Guid m_ResourceUid;
        //--------------------------------------------------------------------------
        /// <summary>
        /// Handle completion of a valid message
        /// </summary>
        private bool HandleMessage()
        {
            // if complete message recieved
            if(IsCompleteMessage())
            {
                // Returning to Idle means the next xmDataAvailable clears Buffer, so anything
                // received after the terminating carriage return in the same chunk is discarded,
                // and a message that fails below does not hold up the next one.
                MessageState = eMessageState.Idle;

                // generate out data
                PacketBuffer outBuffer = Generate_xAstm(Buffer);

                // check for fail
                if(outBuffer == null || outBuffer.Length == 0)
                    return false;

                byte[] bytes = outBuffer.GetRangeCopy(0, outBuffer.Length);

                // Load message 
                xwmResults wm = new xwmResults
                {
                    SendingEntityUidType = kvKey.SendingEngineUid,
                    SendingEntityUid = ConfigDb.Instance.EngineUid,
                    RecipientEntityUidType = kvKey.RecipientEngineUid,
                    RecipientEntityUid = Guid.Empty,
                    SourceDeviceUid = this.ModuleUid,
                    BlobType = kvKey.xAstmStorage,
                    BinaryBlob = outBuffer.GetRangeCopy(0, outBuffer.Length)
                };

                // The routed message goes from this module to the data server, while the
                // RecipientEntityUid inside the payload stays empty.
                PostToParent(new xmRoutedWireMessage(ModuleUid, ConfigDb.Instance.QuaritoDataServerUid, wm));
                return true;
            }

            // Recieving makes the next xmDataAvailable append to Buffer instead of clearing it, so
            // a message split across chunks is rebuilt in order.
            MessageState = eMessageState.Recieving;
            return false;
        }

        /// <summary>
        /// Returns an empty buffer when the Mode line has the wrong shape or an unknown value, and
        /// returns null when any step throws, for example when the message has fewer lines than a
        /// mapped index; HandleMessage treats both as failure.
        /// </summary>
        private PacketBuffer Generate_xAstm(PacketBuffer pb_)
        {
            try
            {
                var xAstmBuffer = new PacketBuffer();

                // Get Receive buffer
                string message = pb_.GetRangeCopyAsString(0, pb_.Length);

                // Split message into lines
                string[] lines = message.Split(new char[] { '\r' });

                string[] components;

                // Check that the components count is as expected
                if(!GetFieldValues(lines[m_Fields.ParamInt("Mode")], 2, out components))
                    return new PacketBuffer();

                // ToUpper makes the mode match case-insensitive, so "qc" and "Qc" both take the QC
                // path.
                switch(components[1].ToUpper())
                {
                    case "NORMAL":

                        return ProcessPatientResults(lines);

                    case "QC":

                        return ProcessQcResults(lines);

                    default:
                        return new PacketBuffer();
                }
            }
            catch(Exception xc)
            {
                m_log.Error(xc.Message);
            }

            // Reached only after an exception has been logged.
            return null;
        }
        /// <summary>
        /// Builds a QC record: one patient whose type encodes the control level, and one order
        /// whose specimen id is built from the sample time and the lot number. If the date and time
        /// do not parse, the date-dependent block is skipped and the storage is serialized with a
        /// patient and no orders or results.
        /// </summary>
        private PacketBuffer ProcessQcResults(string[] lines)
        {
            var xAstmBuffer = new PacketBuffer();

            string lotNumber = string.Empty;
            string level = string.Empty;
            string[] components;

            DateTime pSampleDate = DateTime.MinValue;
            // Create xAstmStorage Buffer
            xAstmStorage xAstm = new xAstmStorage();

            // Get the first Header
            xAstmHeader header = xAstm.Header;

            // Create new patient
            xAstmPatient patient = new xAstmPatient(xAstm);

            // Add Patient
            header.Patients.Add(patient);

            // Set to Production
            header.f12_ProcessingID = @"P";

            // Default QC patient type
            patient.f36x_PatientType = "11";

            // Get date
            if(!GetFieldValues(lines[m_Fields.ParamInt("Date")], 2, out components))
                return new PacketBuffer();

            string testDate = components[1];

            // Get time
            if(!GetFieldValues(lines[m_Fields.ParamInt("Time")], 2, out components))
                return new PacketBuffer();

            string testTime = components[1];

            // Date and time come from separate lines and are joined with a space before parsing,
            // using the current culture's date rules.
            if(DateTime.TryParse(testDate + " " + testTime, out pSampleDate))
            {
                // Get lot number
                if(!GetFieldValues(lines[m_Fields.ParamInt("LotNo")], 2, out components))
                    return new PacketBuffer();

                lotNumber = components[1];

                // Get level
                if(!GetFieldValues(lines[m_Fields.ParamInt("Level")], 2, out components))
                    return new PacketBuffer();

                level = components[1];

                // The flag id is ten digits (month, day, hour on a 12-hour clock, minute, second)
                // followed by the lot number; because hh is a 12-hour hour, 14:05:09 and 02:05:09
                // on the same day both give "020509" in that part.
                string qcFlagId = pSampleDate.ToString("MMddhhmmss") + lotNumber;

                patient.f04_LabId = lotNumber;

                // ParseResults adds the results to the first order, identified by the QC flag id.
                patient.Orders.Add(new xAstmOrder(xAstm));
                patient.Orders[0].f03_SpecimenIds.Add(qcFlagId);

                // A level other than L, H or N leaves the default type "11" set earlier.
                switch(level)
                {
                    case "L":

                        patient.f36x_PatientType = "10";
                        break;

                    case "H":

                        patient.f36x_PatientType = "12";
                        break;

                    case "N":

                        patient.f36x_PatientType = "11";
                        break;
                }

                int startResults = m_Fields.ParamInt("QcResultStart");

                int endResults = startResults + m_Fields.ParamInt("NumberOfResults");

                xAstm = ParseResults(startResults, endResults, lines, xAstm);

                // A null from ParseResults means one result line had the wrong number of parts;
                // the whole QC message is then dropped.
                if(xAstm == null)
                    return null;
            }

            xAstm.Serialize(xAstmBuffer);

            return xAstmBuffer;
        }

        /// <summary>
        /// Builds a patient record with one CBC order whose specimen id, patient id, birth date and
        /// report time come from the mapped lines, followed by the result lines.
        /// </summary>
        private PacketBuffer ProcessPatientResults(string[] lines)
        {
            var xAstmBuffer = new PacketBuffer();
            string[] components;
            DateTime pSampleDate = DateTime.MinValue;

            // Create xAstmStorage Buffer
            xAstmStorage xAstm = new xAstmStorage();

            // Get the first Header
            xAstmHeader header = xAstm.Header;

            // Create new patient
            xAstmPatient patient = new xAstmPatient(xAstm);

            // Add Patient
            header.Patients.Add(patient);

            header.f12_ProcessingID = @"P";

            // Get Patient Id
            if(!GetFieldValues(lines[m_Fields.ParamInt("Pid")], 2, out components))
                return new PacketBuffer();

            // The instrument's patient id line fills the practice id field of the record.
            patient.f03_PracticeId = components[1];


            // Get Dob
            if(!GetFieldValues(lines[m_Fields.ParamInt("Dob")], 2, out components))
                return new PacketBuffer();

            patient.f08_DOB = DateTime.MinValue;

            // An unparseable birth date leaves f08_DOB at DateTime.MinValue, because TryParse
            // writes MinValue on failure.
            DateTime.TryParse(components[1], out patient.f08_DOB);

            // Set patient type
            patient.f36x_PatientType = "00";

            // Create new order
            xAstmOrder order = new xAstmOrder(xAstm);

            patient.Orders.Add(order);

            if(!GetFieldValues(lines[m_Fields.ParamInt("Sid")], 2, out components))
                return new PacketBuffer();

            order.f03_SpecimenIds.Add(components[1]);

            order.f05_TestIds.Add(new xAstmTestInfo(xAstm) { c04_TestCode = "CBC" });

            order.f06_Priorities.Add("R");

            order.f12_ActionCode = "N";

            order.f16_SpecimenDescriptor.c01_SpecimenType = "BLD";

            // The current time is kept as the report timestamp only when the instrument's date and
            // time do not parse below.
            order.f23_ResultsReportTimestamp = DateTime.Now;

            // Get date
            if(!GetFieldValues(lines[m_Fields.ParamInt("Date")], 2, out components))
                return new PacketBuffer();

            string testDate = components[1];

            // Get time
            if(!GetFieldValues(lines[m_Fields.ParamInt("Time")], 2, out components))
                return new PacketBuffer();

            string testTime = components[1];

            if(DateTime.TryParse(testDate + " " + testTime, out pSampleDate))
            {
                order.f23_ResultsReportTimestamp = pSampleDate;
            }

            order.f26_RecordType = "F";

            int startResults = m_Fields.ParamInt("ResultStart");

            int endResults = startResults + m_Fields.ParamInt("NumberOfResults");

            xAstm = ParseResults(startResults, endResults, lines, xAstm);

            if(xAstm == null)
                return null;


            PacketBuffer xAstmPacketBuffer = new PacketBuffer();

            xAstm.Serialize(xAstmPacketBuffer);

            return xAstmPacketBuffer;
        }

        /// <summary>
        /// Appends one result to the first order of the first patient for each line in the
        /// half-open range [startResults, endResults), and returns the same storage object on
        /// success. It returns null as soon as any line does not split into exactly eight ';'
        /// parts, so one malformed line discards the whole message.
        /// </summary>
        private xAstmStorage ParseResults(int startResults, int endResults, string[] lines, xAstmStorage storage)
        {
            string[] components;
            xAstmPatient patient = storage.Header.Patients[0];
            xAstmOrder order = patient.Orders[0];

            // Result sequence numbers start at 1 and follow the line order.
            int sequence = 1;

            for(int resultIndex = startResults; resultIndex < endResults; resultIndex++)
            {
                if(!GetFieldValues(lines[resultIndex], 8, out components))
                    return null;

                xAstmResult result = new xAstmResult(storage);

                order.Results.Add(result);

                result.f02_SequenceNr = sequence++;

                // Part 0 of a result line is the test code, part 1 the value and part 3 the flag.
                result.f03_TestIds.Add(new xAstmTestInfo(storage) { c04_TestCode = components[0] });

                string valueAsString = components[1];

                double valueAsNumeric = 0;

                // Values that parse as numbers are reformatted in the invariant culture, whatever
                // the host's; anything else is stored as received.
                if(double.TryParse(valueAsString, NumberStyles.Float, CultureInfo.InvariantCulture, out valueAsNumeric))
                {
                    result.f04_ResulValues.Add(valueAsNumeric.ToString(CultureInfo.InvariantCulture));
                }
                else
                {
                    result.f04_ResulValues.Add(valueAsString);

                }

                string abnormalFlag = string.Empty;

                // A lowercase h or l becomes H or L and an uppercase H or L becomes HH or LL; a
                // space or any other flag leaves an empty string, so each result gets exactly one
                // abnormal entry.
                switch(components[3])
                {
                    case " ":

                        break;

                    case "h":

                        abnormalFlag = "H";

                        break;

                    case "l":

                        abnormalFlag = "L";

                        break;

                    case "H":

                        abnormalFlag = "HH";

                        break;

                    case "L":

                        abnormalFlag = "LL";

                        break;
                }

                result.f07_ResultAbnormal.Add(abnormalFlag);
            }

            return storage;
        }

        /// <summary>
        /// Splits the line on ';' and succeeds only when the number of parts is exactly
        /// expectedCount_; a trailing ';' adds an empty part, so "Mode;QC;" gives three parts and
        /// fails a check for two. On failure the log names the field by its first part.
        /// </summary>
        private bool GetFieldValues(string line_, int expectedCount_, out string[] components_)
        {
            components_ = line_.Split(new char[] { ';' });

            if(components_.Length != expectedCount_)
            {
                m_log.Error(string.Format("Field: {0} Expected {1} Components but recieved {2} Components",
                            components_[0], expectedCount_, components_.Length));

                return false;
            }

            return true;
        }

        public override void ReceiveMessage(xmIMessage xm_)
        {
            // The dynamic cast makes overload resolution happen at run time on the message's
            // actual type, so each message type reaches its own HandleMessage overload.
            HandleMessage((dynamic)xm_);
        }


        private void HandleMessage(xmDeviceInfoReq xm_)
        {
            // Answers a device info request by describing this module as a Datastore device, using
            // the module's own id, name and description.
            xmDeviceInfoAvailable xm = new xmDeviceInfoAvailable(ModuleUid);

            xm.DevInfo = new DeviceInfo()
            {
                DeviceUid = ModuleUid,
                DeviceType = kvDeviceType.Datastore,
                DeviceName = ModuleName,
                DeviceDesc = m_module.description
            };

            PostToParent(xm);
        }


        private void HandleMessage(xmRun xm_)
        {
            // Asks the connector to open the resource; the xmResourceOpen handler then records the
            // resource id.
            m_Connector.Post(new xmOpenResource(ModuleUid));
        }



        /// <summary>
        /// Handles the resource open message
        /// </summary>
        /// <param name="xm_"></param>
        private void HandleMessage(xmResourceOpen xm_)
        {
            m_log.Debug2("HandleMessage(xmConnected)");

            // Store reference to the current connections' unique Identifier
            m_ResourceUid = xm_.ResourceUid;
        }


        private void HandleMessage(xmResourceClosed xm_)
        {
            m_log.Debug4("Disconnected");

            // Clear the current connection's unique identifier
            m_ResourceUid = Guid.Empty;
        }


        /// <summary>
        /// Handles incoming data
        /// </summary>
        /// <param name="xm_"></param>
        private void HandleMessage(xmDataAvailable xm_)
        {
            // Data arriving in the None or Complete state matches neither branch and is dropped;
            // the state is None until InitializeTranslator sets Idle.
            if(MessageState == eMessageState.Idle)
            {
                // Clear the receive buffer of any data
                Buffer.Clear();

                // Add data to buffer
                AppendData(xm_.Data);

                // Inspect the current working buffer
                HandleMessage();
            }
            else if(MessageState == eMessageState.Recieving)
            {
                // A continuation chunk is added after the bytes already buffered, and the
                // completeness check is run again over the whole buffer.
                AppendData(xm_.Data);

                HandleMessage();
            }
        }

        /// <summary>
        /// Handles a transport error.
        /// </summary>
        /// <param name="xm_"></param>
        private void HandleMessage(xmError xm_)
        {
            // Only transport errors get a category-specific log line and audit entry; every error,
            // transport or not, also has its message logged at the end.
            xmTransportError transportError = xm_ as xmTransportError;

            if(transportError != null)
            {
                switch(transportError.TransportError)
                {
                    case eTransportError.Timeout:

                        ErrorAudit("Timeout " + xm_.Message);

                        m_log.Error("Connection TimeOut: See Audit Log");

                        break;

                    case eTransportError.IoError:

                        m_log.Error("Connection IoError: See Audit Log");

                        ErrorAudit("IoError " + xm_.Message);

                        break;

                    case eTransportError.PathNotFound:

                        m_log.Error("Connection Path not found error: See Audit Log");

                        ErrorAudit("PathNotFound " + xm_.Message);

                        break;
                }
            }

            m_log.Error(xm_.Message);
        }


        /// <summary>
        /// Create audit of Error
        /// </summary>
        private void ErrorAudit(string message_)
        {
            m_log.Error("Creating Error Audit");
        }

        public void AppendData(PacketBuffer pb_)
        {
            // Copies pb_.Length bytes from the start of the incoming raw buffer onto the end of
            // Buffer.
            Buffer.Write(pb_.RawUnsafeBuffer, pb_.Length);
        }

        public bool IsCompleteMessage()
        {
            bool result = false;

            // The message counts as complete once "END_RESULT" is found and a carriage return
            // appears at or after that position; without that carriage return the buffer keeps
            // waiting for more data.
            int endPos = Buffer.GetPatternPosition("END_RESULT", PacketEncoding.StringEncoding);

            if(endPos > -1)
            {
                int crPos = Buffer.GetPatternPosition(endPos, (byte)'\r');

                if(crPos > -1)
                    result = true;
            }

            return result;
        }



        /// <summary>
        /// Defines the reception state of the current message.
        /// </summary>
        public enum eMessageState
        {
            /// <summary>
            /// The default value of the enum, so a freshly constructed translator starts in None.
            /// </summary>
            None = 0,

            Idle = 1,

            Recieving,

            Complete
        }

        private eMessageState _messageState;

        public eMessageState MessageState
        {
            get { return _messageState; }
            set { _messageState = value; }
        }

        //--------------------------------------------------------------------------
        /// <summary>
        /// Constructor
        /// </summary>
        public QuaritoEdenHXX(xModule module_, xParamDictionary params_, IPluginActivator activator_)
            : base(module_, params_, activator_)
        {
            m_Fields = new xParamDictionary
            {
                { "RecordType", "1" },
                { "Date", "2" },
                { "Time", "3" },
                { "Mode", "4" },
                { "Unit", "5" },
                // Patient Fields
                { "Seq", "6" },
                { "Sid", "7" },
                { "Pid", "8" },
                { "Id", "9" },
                { "Test", "10" },

                { "Type", "11" },
                { "Dob", "12" },
                { "Gender", "13" },
                { "Doctor", "14" },
                //Result Fields
                { "ResultStart", "20" },
                { "NumberOfResults", "20" },
                { "LotNo", "7" },
                { "Level", "10" },
                { "QcResultStart", "16" }
            };

            // Created here so that data handling never sees a null Buffer, even before
            // InitializeTranslator runs.
            Buffer = new PacketBuffer();

            m_ResourceUid = Guid.Empty;
        }


        protected override void InitializeTranslator()
        {
            // Reads audit_limit from the module parameters, with "500" used when it is absent.
            m_AuditLimit = m_params.ParamInt("audit_limit", "500");

            // Setting Idle here is what allows xmDataAvailable handling to start buffering; until
            // then the state is None and data is dropped.
            MessageState = eMessageState.Idle;
        }

        protected override void DestroyTranslator()
        {
        }
    }
}
