/*
 * Turns one analyzer result frame into an xAstm message wrapped in xwmResults. auMakeResult builds
 * a header with a single patient, picks a parser from the two-character command at offset 1, and
 * that parser adds one order holding one result for each fixed-width test block. "DQ" frames go to
 * processQCResults, which reads from offset 45 and also sets the patient type and a time-stamped
 * specimen ID. "D ", "DH", "d " and "dH" go to processResults, which reads from after the sample
 * ID and its fixed fields. TestDigits is set on each call and fixes the block stride for both
 * parsers.
 */
using System;
using System.Globalization;
using System.Linq;
using prineTia.Framework;

namespace prineTia.Translator.AU400e
{
    public class auResults
    {
        public auResults()
        {
        }
        /// <summary>
        /// Width of each test code field. auMakeResult sets it before either parser runs, and both
        /// parsers use it for the 27 + TestDigits stride.
        /// </summary>
        public int TestDigits;
        private xParamDictionary parms;

        /// <summary>
        /// Returns null for an unhandled command or a parsing exception. The caller then posts
        /// nothing.
        /// </summary>
        public xwmResults auMakeResult(PacketBuffer pb_, QuaritoAU400e au_, int testDigits, xParamDictionary params_, ILogger m_log)
        {
            // Created before the try block so that it is still in scope for serialization after a
            // successful parse.
            xAstmStorage storage = new xAstmStorage();
            parms = params_;
            TestDigits = testDigits;
            try
            {
                xAstmHeader header = new xAstmHeader(storage);
                header.f05_SenderId.Add("AU 400/480");
                header.f12_ProcessingID = "P";
                // Local time of translation, not a time read from the frame.
                header.f14_Timestamp = DateTime.Now;
                storage.Header = header;
                xAstmPatient patient = new xAstmPatient(storage);
                patient.f02_SequenceNr = 1;
                header.Patients.Add(patient);
                // Offset 0 holds STX, so the command is the two characters after it, such as "DQ"
                // or "D ".
                string instSendingResult = pb_.GetRangeCopyAsString(1, 2);
                switch (instSendingResult)
                {
                    case "DQ":
                        {
                            // For QC frames this field is the control ID. Its results start at the
                            // fixed offset 45, whatever sampleIdLength is.
                            string sampleID = pb_.GetRangeCopyAsString(14, au_.sampleIdLength).Trim();
                            processQCResults(pb_, 45, storage, sampleID, m_log);
                        }
                        break;
                    case "D ":
                        {
                            string sampleID = pb_.GetRangeCopyAsString(14, au_.sampleIdLength).Trim();
                            // Results start after the sample ID plus 131 fixed bytes. With
                            // sampleIdLength 26 this is 14 + 26 + 131 = 171.
                            int pos4Results = 14 + au_.sampleIdLength + 4 + 1 + 1 + 3 + 2 + 120;
                            processResults(pb_, pos4Results, storage, sampleID, m_log);
                        }
                        break;
                    // "DH", "d " and "dH" are parsed exactly as "D " is, with the same sample ID
                    // field and result offset.
                    case "DH":
                        {
                            string sampleID = pb_.GetRangeCopyAsString(14, au_.sampleIdLength).Trim();
                            int pos4Results = 14 + au_.sampleIdLength + 4 + 1 + 1 + 3 + 2 + 120;
                            processResults(pb_, pos4Results, storage, sampleID, m_log);
                        }
                        break;
                    case "d ":
                        {
                            string sampleID = pb_.GetRangeCopyAsString(14, au_.sampleIdLength).Trim();
                            int pos4Results = 14 + au_.sampleIdLength + 4 + 1 + 1 + 3 + 2 + 120;
                            processResults(pb_, pos4Results, storage, sampleID, m_log);
                        }
                        break;
                    case "dH":
                        {
                            string sampleID = pb_.GetRangeCopyAsString(14, au_.sampleIdLength).Trim();
                            int pos4Results = 14 + au_.sampleIdLength + 4 + 1 + 1 + 3 + 2 + 120;
                            processResults(pb_, pos4Results, storage, sampleID, m_log);
                        }
                        break;
                    default:
                        return null;
                }
            }
            catch (Exception ex)
            {
                // Logged through the analyzer's own logger. Any exception from a parser drops the
                // whole frame.
                au_.Log.Error("Exception from QuaritoAU400e_Messages ( {0}\n{1}\n", ex.Message, ex.StackTrace);
                return null;
            }
            // Scratch buffer that storage.Serialize writes into. The blob is the bytes from 0 to
            // pb.Length.
            PacketBuffer pb = new PacketBuffer();
            xwmResults auResult = new xwmResults();
            // A fresh Guid for each message, so two posts of the same frame get different IDs.
            auResult.MessageUid = Guid.NewGuid();
            auResult.SendingEntityUidType = kvKey.ConfigurationEngineUID;
            auResult.SendingEntityUid = ConfigDb.Instance.EngineUid;
            auResult.RecipientEntityUidType = kvKey.QUARITOResourceCoordinatorUID;
            auResult.RecipientEntityUid = Guid.Empty;
            auResult.SourceDeviceUid = au_.ModuleUid;
            auResult.BlobType = kvKey.APP_BLOB_XASTM;
            auResult.BinaryBlob = storage.Serialize(pb).GetRangeCopy(0, pb.Length);
            return auResult;
        }

        /// <summary>
        /// Reads QC results. It sets the patient type from the control ID, builds one specimen ID
        /// shared by every order, then adds one order per test block with the same layout that
        /// processResults uses.
        /// </summary>
        private void processQCResults(PacketBuffer pb_, int startResults, xAstmStorage storage, string controlID, ILogger m_log)
        {
            // Orders are numbered 1, 2, 3… in the order of their blocks in the frame.
            int testSequenceNr = 1;
            int resultSequenceNr = 1;
            xAstmPatient patient = storage.Header.Patients[0];

            // The last character of the control ID selects the level: 'L' gives 10, 'H' gives 12,
            // and anything else, including an empty ID, gives 11.
            patient.f36x_PatientType = "11"; // Normal
            
            // This check keeps Last() from throwing on an empty control ID.
            if (controlID != string.Empty)
            {
                switch (controlID.Last())
                {
                    case 'L':
                        patient.f36x_PatientType = "10";
                        break;
                    case 'N':
                        patient.f36x_PatientType = "11";
                        break;
                    case 'H':
                        patient.f36x_PatientType = "12";
                        break;
                    default:
                        patient.f36x_PatientType = "11";
                        break;
                }
            }
            
            // Stored before padding, so LabId holds the trimmed control ID as read.
            patient.f04_LabId = controlID;
            // Padding to 9 characters keeps Substring(0, 9) from throwing on short IDs. IDs longer
            // than 9 are cut to 9.
            if (controlID.Length < 9) controlID = controlID.PadRight(9, ' '); // makes sure all if 9 char the proper control id 
            // The specimen ID is a local-time stamp using a 12-hour clock without AM/PM, plus the
            // control ID, so the same control run within the same second repeats the ID.
            string specimenID = DateTime.Now.ToString("MMddhhmmss") + controlID.Substring(0, 9).Trim();
            // Each test occupies 27 + TestDigits bytes. The last 2 bytes of the frame, ETX and
            // checksum, are skipped. With 3 digits the stride is 30.
            for (int i = startResults; i < pb_.Length - 2; i += (27 + TestDigits))
            {
                // Example with TestDigits 3, start 45 and a 107-byte frame: blocks start at 45 and
                // 75. At 105 the loop stops, because the bound is 107 − 2 = 105.
                xAstmOrder order = new xAstmOrder(storage);
                // Block layout from offset i: test code of TestDigits bytes, 16 skipped bytes,
                // 9-byte result, 2-byte flag. With TestDigits 3 and i = 45 these are 45–47, 64–72
                // and 73–74.
                string test_ID = pb_.GetRangeCopyAsString(i, TestDigits);
                // The result value is 9 characters, 16 bytes after the test code. It is followed
                // by a 2-character flag.
                string testResult = pb_.GetRangeCopyAsString(i + TestDigits + 16, 9);
                string resultFlag = pb_.GetRangeCopyAsString(i + TestDigits + 16 + 9, 2);
                order.f02_SequenceNr = testSequenceNr++;
                order.f03_SpecimenIds.Add(specimenID);
                order.f23_ResultsReportTimestamp = DateTime.Now;
                order.f26_RecordType = "O";
                string specimenType = string.Empty;
                // The sample type byte at offset 9 is the same field auQuery reads. A blank gives
                // "SRM", "U" gives "URN", and any other value leaves the type empty.
                switch (pb_.GetRangeCopyAsString(9, 1))
                {
                    case " ": specimenType = "SRM"; break;
                    case "U": specimenType = "URN"; break; 
                }
                order.f16_SpecimenDescriptor.c01_SpecimenType = specimenType;
                xAstmResult result = new xAstmResult(storage);
                // resultSequenceNr is never changed, so each result is number 1 inside its own
                // order.
                result.f02_SequenceNr = resultSequenceNr;
                // Urine test "010" is reported as "U010", so it can be told apart from the serum
                // test with the same code.
                if (specimenType == "URN" && test_ID == "010")
                {
                    test_ID = "U" + test_ID;
                    m_log.Debug2("Prepending U to Test Code: " + test_ID);
                }
                order.f05_TestIds.Add(new xAstmTestInfo(storage) { c04_TestCode = test_ID });
                result.f03_TestIds.Add(new xAstmTestInfo(storage) { c04_TestCode = test_ID });
                double r = 0.00;
                // Numeric results are normalized, for example "  001.50 " becomes "1.5".
                // Non-numeric text is kept as it is.
                if (Double.TryParse(testResult, NumberStyles.Float, CultureInfo.InvariantCulture, out r))
                {
                    // The invariant culture keeps "." as the decimal separator for both parsing
                    // and output, whatever the host locale is. NumberStyles.Float accepts the
                    // padding around the value.
                    testResult = r.ToString(CultureInfo.InvariantCulture);
                }

                result.f04_ResulValues.Add(testResult);
                // Only "H " and "L " set an abnormal flag. A blank flag, or any other code, leaves
                // f07 empty.
                switch (resultFlag)
                {
                    case "H ":
                        result.f07_ResultAbnormal.Add("H");
                        break;
                    case "L ":
                        result.f07_ResultAbnormal.Add("L");
                        break;
                    case "  ":

                        break;
                }
                // Completion time is the time of translation, not a time taken from the frame.
                result.f13_CompletedTimestamp = DateTime.Now;
                result.f09_ResultStatus = "F";
                order.Results.Add(result);
                // Every order is attached to the one patient created in auMakeResult.
                patient.Orders.Add(order);
            }
        }
        /// <summary>
        /// Reads patient results with the same block layout and stride as processQCResults. The
        /// specimen ID is the trimmed sample ID from the frame, and no patient type or LabId is
        /// set.
        /// </summary>
        private void processResults(PacketBuffer pb_, int startResults, xAstmStorage storage, string sampleID, ILogger m_log)
        {
            int testSequenceNr = 1;
            int resultSequenceNr = 1;
            xAstmPatient patient = storage.Header.Patients[0];
            for (int i = startResults; i < pb_.Length - 2; i += (27 + TestDigits))
            {
                xAstmOrder order = new xAstmOrder(storage);
                string test_ID = pb_.GetRangeCopyAsString(i, TestDigits);
                string testResult = pb_.GetRangeCopyAsString(i + TestDigits + 16, 9);
                string resultFlag = pb_.GetRangeCopyAsString(i + TestDigits + 16 + 9, 2);
                order.f02_SequenceNr = testSequenceNr++;
                // The same sample ID goes on every order. It can be empty if the field was blank.
                order.f03_SpecimenIds.Add(sampleID);
                string specimenType = string.Empty;
                // This switch is evaluated again for each block, but it always reads the same
                // byte, so every order in a frame gets the same specimen type.
                switch (pb_.GetRangeCopyAsString(9, 1))
                {
                    case " ": specimenType = "SRM"; break;
                    case "U": specimenType = "URN"; break;
                }
                order.f16_SpecimenDescriptor.c01_SpecimenType = specimenType;
                // Same urine "010" prefix as in processQCResults, which auOrder strips again when
                // sending orders.
                if (specimenType == "URN" && test_ID == "010")
                {
                    test_ID = "U" + test_ID;
                    m_log.Debug2("Prepending U to Test Code: " + test_ID);
                }
                order.f05_TestIds.Add(new xAstmTestInfo(storage) { c04_TestCode = test_ID });
                // Order and result timestamps both use the current time at parsing.
                order.f23_ResultsReportTimestamp = DateTime.Now;
                order.f26_RecordType = "O";
                xAstmResult result = new xAstmResult(storage);
                // resultSequenceNr is never incremented, so every result is sequence 1 within its
                // own order.
                result.f02_SequenceNr = resultSequenceNr;
                result.f03_TestIds.Add(new xAstmTestInfo(storage) { c04_TestCode = test_ID });
                double r = 0.00;
                // Numeric values are normalized as in processQCResults. Text that does not parse
                // keeps its padding.
                if (Double.TryParse(testResult, NumberStyles.Float, CultureInfo.InvariantCulture, out r))
                {
                    testResult = r.ToString(CultureInfo.InvariantCulture);
                }
                result.f04_ResulValues.Add(testResult);
                // Same flag mapping as in processQCResults: only "H " and "L " are recorded.
                switch (resultFlag)
                {
                    case "H ":
                        result.f07_ResultAbnormal.Add("H");
                        break;
                    case "L ":
                        result.f07_ResultAbnormal.Add("L");
                        break;
                    case "  ":
                        break;
                }
                result.f13_CompletedTimestamp = DateTime.Now;
                result.f09_ResultStatus = "F";
                order.Results.Add(result);
                // Orders are appended in frame order, so the patient's order list follows the
                // sequence numbers.
                patient.Orders.Add(order);
            }
        }
    }
}
