/*
 * Adapts ASTM traffic for one instrument type by overriding three hooks of xAstmTranslatorBase.
 * Outgoing device messages are restamped in ProcessDeviceQueDerived. Instrument queries are
 * answered in ProcessQuery by finding a buffered order through the specimen id and adding a reply
 * to m_DeviceMsgQue. Incoming results are rewritten on a clone in ProcessResult. The two delimiter
 * fields are shared by outgoing messages and query replies, so both use '!' between components and
 * '~' as the escape.
 */
using System;
using System.Collections.Generic;
using prineTia.Framework;

namespace prineTia.Translator.DxH800
{
    public class DxH800 : xAstmTranslatorBase
    {
        char ComponentDelimiter = '!';
        char EscapeDelimiter = '~';

        public DxH800(xModule module_, xParamDictionary params_, IPluginActivator activator_)
            : base(module_, params_, activator_)
        {
        }

        /// <summary>
        /// Rewrites an outgoing message in place before it is sent and logs it. Patients[0] and its
        /// Orders[0] must exist, or the indexing throws. Physicians and instrument specimen ids are
        /// set to empty lists and patient type to an empty string, so those fields are blanked.
        /// </summary>
        protected override void ProcessDeviceQueDerived(xAstmQueueEntry msg_)
        {
            msg_.Storage.ComponentDelimiter = ComponentDelimiter;
            msg_.Storage.EscapeDelimiter = EscapeDelimiter;
            msg_.Storage.Header.f12_ProcessingID = "P";
            msg_.Storage.Header.f13_Version = "LIS2-2A";
            msg_.Storage.Header.Patients[0].TrimBlankFields = true;
            msg_.Storage.Header.Patients[0].FormatDateTime_f08 = "yyyyMMdd";
            msg_.Storage.Header.Patients[0].f14_Physicians = new xAstmSerializableList<xAstmPhysicianInfo>();
            msg_.Storage.Header.Patients[0].f36x_PatientType = String.Empty;
            msg_.Storage.Header.Patients[0].Orders[0].f04_InstumentSpecimenIds = new List<String>();
            msg_.Storage.Header.Patients[0].Orders[0].f12_ActionCode = "N";
            msg_.Storage.Header.Patients[0].Orders[0].f16_SpecimenDescriptor.c02_SpecimenSource = String.Empty;

            String TubeType = msg_.Storage.Header.Patients[0].Orders[0].f16_SpecimenDescriptor.c01_SpecimenType;
            String SampleType = String.Empty;
            // ToUpper makes the match case-insensitive, so "bld" gives "Whole blood". A code not
            // listed, such as "XYZ", reaches default and leaves SampleType empty, which blanks the
            // specimen type. A null specimen type makes ToUpper throw.
            switch (TubeType.ToUpper())
            {
                case "BLD":
                    SampleType = "Whole blood";
                    break;
                case "SRM":
                    SampleType = "Serium";
                    break;
                case "CSF":
                    SampleType = "CSF";
                    break;
                case "URN":
                    SampleType = "Urine";
                    break;
                case "AMN":
                    SampleType = "Amnio Fluid";
                    break;
                case "ORL":
                    SampleType = "Oral Fluid";
                    break;
                case "PLA":
                    SampleType = "Plasma";
                    break;
                default:
                    break;
            }
            msg_.Storage.Header.Patients[0].Orders[0].f16_SpecimenDescriptor.c01_SpecimenType = SampleType;

            msg_.Storage.Terminator.f03_TerminationCode = "N";
            m_log.Debug4("Message Sent:\n" + AstmToString(msg_.Storage));
        }

        /// <summary>
        /// Builds a reply holding only a copy of the entry's first patient, with this translator's
        /// delimiters, blank-field trimming, the yyyyMMdd date format and termination code "N".
        /// Patients after the first are not carried over.
        /// </summary>
        private xAstmStorage createQueryResponse(xAstmQueueEntry qe_)
        {
            xAstmStorage outStorage = new xAstmStorage();
            outStorage.Header = new xAstmHeader(outStorage);
            outStorage.ComponentDelimiter = ComponentDelimiter;
            outStorage.EscapeDelimiter = EscapeDelimiter;
            outStorage.Header.Patients.Add(qe_.Storage.Header.Patients[0].Clone(outStorage, true));
            outStorage.Header.Patients[0].TrimBlankFields = true;
            outStorage.Header.Patients[0].FormatDateTime_f08 = "yyyyMMdd";
            outStorage.Terminator.f03_TerminationCode = "N";

            return outStorage;
        }

        /// <summary>
        /// This method will process astm query commands.
        /// </summary>
        /// <param name="query_"></param>
        protected override void ProcessQuery(xAstmQuery query_)
        {
            // Set only when a buffered order was found, so exactly one of the two replies is
            // queued per query.
            bool haveResponse = false;
            // A queued order is looked up by the specimen id in the query's starting range. A match
            // is answered with its order, no match with a message that ends "N".
            xAstmQueueEntry entry =
                xAstmUtil.makeQueue(query_.f03_StartingRangeId.c02_SpecimenId, m_RoutedMsgBuffer)?.Clone();
            if (entry != null)
            {
                // The right side runs first, so createQueryResponse reads the entry's old storage
                // before it is replaced.
                entry.Storage = createQueryResponse(entry);

                m_DeviceMsgQue.Add(entry);
                haveResponse = true;
            }

            if (!haveResponse)
            {
                // Fallback reply with no header or patient, only the "N" terminator. It carries
                // Guid.Empty and the xwmOrder type name so it can be queued like an order entry.
                xAstmStorage query_response_s = new xAstmStorage();
                query_response_s.Terminator.f03_TerminationCode = "N";
                xAstmQueueEntry qe = new xAstmQueueEntry();
                qe.MessageUid = Guid.Empty;
                qe.ContainerXwmType = typeof (xwmOrder).AssemblyQualifiedName;
                qe.Storage = query_response_s;
                m_DeviceMsgQue.Add(qe);
            }
        }

        /// <summary>
        /// Returns a rewritten clone of the received message, or null when there is no patient
        /// segment or any step throws.
        /// </summary>
        protected override xAstmStorage ProcessResult(xAstmStorage storage_)
        {
            xAstmStorage s = null;

            try
            {
                if (storage_.Header.Patients.Count == 0)
                {
                    m_log.Error("ASTM Message received with no Patient Segment");
                    return null;
                }

                // All later edits go to s, and s is what gets returned.
                s = storage_.Clone();
                // The clone's orders are edited and give up their results, which are rebuilt and
                // collected into the first order alone.
                var results = new List<xAstmResult>();

                foreach (xAstmPatient p in s.Header.Patients)
                {
                    foreach (xAstmOrder o in p.Orders)
                    {
                        // Orders with action code "Q" must carry at least three specimen id
                        // components: lab id, sample index, then tube barcode. With fewer, the
                        // indexing throws and the catch below returns null.
                        if (o.f12_ActionCode == "Q")
                        {
                            String LabId = o.f03_SpecimenIds[0];
                            String SampleIdex = o.f03_SpecimenIds[1];
                            String tubeBC = o.f03_SpecimenIds[2];
                            // Level and named-control texts set the patient type directly, so
                            // "LOW" gives "10" whatever it was before. "ALTERNATE MATERIAL" and
                            // "CONTROL" only remap 20, 21 and 22 to 10, 11 and 12. For example,
                            // "21" becomes "11", and any other value is kept.
                            switch (SampleIdex.ToUpper())
                            {
                                case "ALTERNATE MATERIAL":
                                    if (p.f36x_PatientType == "20") p.f36x_PatientType = "10";
                                    if (p.f36x_PatientType == "21") p.f36x_PatientType = "11";
                                    if (p.f36x_PatientType == "22") p.f36x_PatientType = "12";
                                    break;
                                case "LEVEL 1":
                                    p.f36x_PatientType = "10";
                                    break;
                                case "LEVEL 2":
                                    p.f36x_PatientType = "11";
                                    break;
                                case "LEVEL 3":
                                    p.f36x_PatientType = "12";
                                    break;
                                case "CONTROL LEVEL 1":
                                case "LOW":
                                    p.f36x_PatientType = "10";
                                    break;
                                case "CONTROL LEVEL 2":
                                case "NORMAL":
                                    p.f36x_PatientType = "11";
                                    break;
                                case "CONTROL LEVEL 3":
                                case "HIGH":
                                    p.f36x_PatientType = "12";
                                    break;
                                case "CONTROL":
                                    if (p.f36x_PatientType == "20") p.f36x_PatientType = "10";
                                    if (p.f36x_PatientType == "21") p.f36x_PatientType = "11";
                                    if (p.f36x_PatientType == "22") p.f36x_PatientType = "12";
                                    break;
                                default:
                                    break;
                            }
                            p.f24_SpecimenRefNr = tubeBC;
                            p.f04_LabId = LabId;
                            // Padding to nine characters keeps Substring(0, 9) from throwing.
                            // Longer ids are cut to nine, and Trim drops the padding again. For
                            // example, "12345" becomes "12345    ", then "12345". The prefix has
                            // ten digits, with hh giving a 12-hour clock hour.
                            if (LabId.Length < 9)
                            {
                                LabId = LabId.PadRight(9, ' ');
                            }
                            String col04 = DateTime.Now.ToString("MMddhhmmss") + LabId.Substring(0, 9).Trim();
                            // The received specimen ids are replaced by the single generated id,
                            // and instrument specimen ids are emptied.
                            o.f03_SpecimenIds.Clear();
                            o.f03_SpecimenIds.Add(col04);
                            o.f04_InstumentSpecimenIds.Clear();
                            // This gives 14 digits with a 24-hour clock and seconds fixed at "00".
                            o.f13_RequestedTimestamp = DateTime.Now.ToString("yyyyMMddHHmm") + "00";
                        }

                        // Each result is rebuilt with only some of its fields. The first abnormal
                        // flag becomes the high reference range, so an empty flag list throws.
                        foreach (xAstmResult r in o.Results)
                        {
                            xAstmResult nr = new xAstmResult(s);
                            nr.f02_SequenceNr = r.f02_SequenceNr;
                            nr.f04_ResulValues = r.f04_ResulValues;
                            nr.f03_TestIds = r.f03_TestIds;
                            nr.f05_Units = r.f05_Units;
                            nr.f06_ReferenceRanges = new xAstmSerializableList<xAstmRefRange>()
                            {
                                new xAstmRefRange(s) {c01_Hi = r.f07_ResultAbnormal[0]}
                            };
                            // The completion time is parsed from the instrument id field with the
                            // message's date format. On failure, TryParseExact leaves
                            // DateTime.MinValue.
                            DateTime.TryParseExact(r.f14_InstrumentId, s.DateTimeFormat, null, System.Globalization.DateTimeStyles.None, out nr.f13_CompletedTimestamp);

                            results.Add(nr);
                        }
                        // Emptying each order's results means they are moved, not duplicated, when
                        // gathered below.
                        o.Results = new List<xAstmResult>();
                    }
                }
                // Results from every patient and order end up under the first order of the first
                // patient. If that patient has no orders, the indexing throws and null is
                // returned.
                s.Header.Patients[0].Orders[0].Results = results;
            }
            catch (Exception e)
            {
                // Any failure is only logged, and the caller gets null, the same as for a message
                // with no patients.
                m_log.Error("Exception: " + e.Message);
                s = null;
            }
            return s;
        }
    }
}
