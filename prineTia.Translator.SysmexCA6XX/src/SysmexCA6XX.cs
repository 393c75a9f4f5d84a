/*
 * Adapts ASTM traffic for one analyzer: it rewrites outgoing order messages into the header,
 * patient and order layout the device takes, answers the device's host queries, and normalizes
 * incoming results. For a query, m_RoutedMsgBuffer is searched for an order matching the queried
 * specimen. A match is adjusted and queued; otherwise a minimal placeholder order is built and
 * queued. Both kinds of reply go on m_DeviceMsgQue. Results are rewritten so each order's specimen
 * id comes from the instrument specimen field.
 */
using System;
using System.Collections.Generic;
using prineTia.Framework;

namespace prineTia.Translator.SysmexCA6XX
{
    /// <summary>
    /// Defines the <see cref="SysmexCA6XX" />
    /// </summary>
    public class SysmexCA6XX : xAstmTranslatorBase
    {
        /// <summary>
        /// Defines the ComponentDelimiter
        /// </summary>
        private char ComponentDelimiter = '!';

        /// <summary>
        /// Defines the EscapeDelimiter
        /// </summary>
        private char EscapeDelimiter = '~';

        /// <summary>
        /// Initializes a new instance of the <see cref="SysmexCA6XX"/> class.
        /// </summary>
        /// <param name="module_">The module_<see cref="xModule"/></param>
        /// <param name="params_">The params_<see cref="xParamDictionary"/></param>
        /// <param name="activator_">The activator_<see cref="IPluginActivator"/></param>
        public SysmexCA6XX(xModule module_, xParamDictionary params_, IPluginActivator activator_) : base(module_, params_, activator_)
        {
        }

        /// <summary>
        /// The ProcessDeviceQueDerived
        /// </summary>
        /// <param name="msg_">The msg_<see cref="xAstmQueueEntry"/></param>
        protected override void ProcessDeviceQueDerived(xAstmQueueEntry msg_)
        {
            // The sender id is "xLab" followed by four of the message's component delimiters, so
            // with '^' it becomes "xLab^^^^".
            string newSenderId = string.Format("xLab{0}{1}{2}{3}", msg_.Storage.ComponentDelimiter, msg_.Storage.ComponentDelimiter, msg_.Storage.ComponentDelimiter, msg_.Storage.ComponentDelimiter);

            // Clearing before Add leaves exactly one sender id entry.
            msg_.Storage.Header.f05_SenderId.Clear();
            msg_.Storage.Header.f05_SenderId.Add(newSenderId);
            // The receiver is fixed to "CA-600" with an empty second component, and the optional
            // header fields below are blanked or set to DateTime.MinValue.
            msg_.Storage.Header.f10_ReceiverID.c01_c1 = "CA-600";
            msg_.Storage.Header.f10_ReceiverID.c02_c2 = string.Empty;
            msg_.Storage.Header.f12_ProcessingID = string.Empty;
            msg_.Storage.Header.f13_Version = string.Empty;
            msg_.Storage.Header.f11_Comment = string.Empty;
            msg_.Storage.Header.f12_ProcessingID = string.Empty;
            msg_.Storage.Header.f13_Version = string.Empty;
            msg_.Storage.Header.f14_Timestamp = DateTime.MinValue;
            msg_.Storage.Header.TrimBlankFields = true;

            // All orders of the first patient are moved onto one new patient, which then replaces
            // every patient, so orders under any other patient are dropped; Patients[0] must exist
            // or the index throws.
            xAstmPatient p = new xAstmPatient(msg_.Storage);
            foreach (xAstmOrder o in msg_.Storage.Header.Patients[0].Orders)
            {
                // Each order gets a fresh specimen descriptor, a cleared record type and
                // collection time, and priority "R".
                o.f16_SpecimenDescriptor = new xAstmSpecimenInfo(msg_.Storage);
                o.f26_RecordType = string.Empty;
                o.f08_SpecimenCollectionTimestamp = DateTime.MinValue;
                o.f06_Priorities = new List<string>() { "R" };
                foreach (xAstmTestInfo testId in o.f05_TestIds)
                {
                    // Every test id gets exactly two extra components: an empty one, then "100".
                    testId.ExtraComps = new List<string>() { "", "100" };
                }
                p.Orders.Add(o);
            }
            msg_.Storage.Header.Patients.Clear();
            msg_.Storage.Header.Patients.Add(p);
            msg_.Storage.Header.Patients[0].TrimBlankFields = true;

            // Only the first order gets action code "N" and the physician rewrite, and a patient
            // with no orders makes this index throw.
            msg_.Storage.Header.Patients[0].Orders[0].f12_ActionCode = "N";

            if (msg_.Storage.Header.Patients[0].Orders[0].f17_OrderingPhysician.Count > 0)
            {
                // The physician ID is built as last name, a space, then first name, passed through
                // Trunicate(16) and trimmed, so a blank first name leaves no trailing space.
                string p_id = msg_.Storage.Header.Patients[0].Orders[0].f17_OrderingPhysician[0].c02_LastName + " " + msg_.Storage.Header.Patients[0].Orders[0].f17_OrderingPhysician[0].c03_FirstName;
                p_id = p_id.Trunicate(16).Trim();
                msg_.Storage.Header.Patients[0].Orders[0].f17_OrderingPhysician[0].c01_ID = p_id;
            }
            msg_.Storage.Terminator.f03_TerminationCode = "N";
            m_log.Debug4("Message Sent:\n" + AstmToString(msg_.Storage));
        }

        /// <summary>
        /// The ProcessQuery
        /// </summary>
        /// <param name="query_">The query_<see cref="xAstmQuery"/></param>
        protected override void ProcessQuery(xAstmQuery query_)
        {
            bool SampleFound = false;
            // The lookup key is the trimmed first extra component of the starting range id, so
            // ExtraComps must have at least one entry; the ?. makes a failed lookup yield null
            // instead of throwing.
            xAstmQueueEntry qmsg = xAstmUtil.makeQueue(query_.f03_StartingRangeId.ExtraComps[0].Trim(), m_RoutedMsgBuffer)?.Clone();
            if (qmsg != null)
            {
                m_log.Debug("Queuing: " + query_.f03_StartingRangeId.ExtraComps[0]);
                SampleFound = true;
            }
            if (!SampleFound)
            {
                // With no routed order, a minimal message is built holding one empty patient, one
                // order with test code "000" and termination code "N".
                xAstmStorage s = new xAstmStorage();
                s.Header = new xAstmHeader(s);
                string newSenderId = string.Format("xLab{0}{1}{2}{3}", query_.Storage.ComponentDelimiter, query_.Storage.ComponentDelimiter, query_.Storage.ComponentDelimiter, query_.Storage.ComponentDelimiter);

                s.Header.f05_SenderId.Clear();
                s.Header.f05_SenderId.Add(newSenderId);

                s.Header.Patients.Add(new xAstmPatient(s));
                xAstmOrder o = new xAstmOrder(s);
                // Specimen ids are added in the order patient id, specimen id, then extra
                // components 0 and 1, so ExtraComps needs two entries; these are not trimmed,
                // unlike the found branch.
                o.f03_SpecimenIds.Add(query_.f03_StartingRangeId.c01_PatientId);
                o.f03_SpecimenIds.Add(query_.f03_StartingRangeId.c02_SpecimenId);
                o.f03_SpecimenIds.Add(query_.f03_StartingRangeId.ExtraComps[0]);
                o.f03_SpecimenIds.Add(query_.f03_StartingRangeId.ExtraComps[1]);
                o.f05_TestIds.Add(new xAstmTestInfo(s) { c04_TestCode = "000"});
                s.Header.Patients[0].Orders.Add(o);
                s.Terminator = new xAstmTerminator(s);
                s.Terminator.f03_TerminationCode = "N";
                // Each placeholder gets a new Guid, the local time and PENDING status, and is
                // typed as an xwmOrder container.
                xAstmQueueEntry qmsg_o = new xAstmQueueEntry
                {
                    MessageUid = Guid.NewGuid(),
                    Timestamp = DateTime.Now,
                    Status = kvStatusCode.PENDING,
                    ContainerXwmType = typeof(xwmOrder).AssemblyQualifiedName
                };
                qmsg_o.Storage = s;

                m_DeviceMsgQue.Add(qmsg_o);
            }
            else
            {
                foreach (xAstmPatient p in qmsg.Storage.Header.Patients)
                {
                    foreach (xAstmOrder o in p.Orders)
                    {
                        // Every order in every patient that contains the trimmed specimen has its
                        // specimen ids replaced by the query's four components, so the reply
                        // carries the device's range id.
                        if (o.ContainsSpecimen(query_.f03_StartingRangeId.ExtraComps[0].Trim()))
                        {
                            o.f03_SpecimenIds.Clear();
                            o.f03_SpecimenIds.Add(query_.f03_StartingRangeId.c01_PatientId);
                            o.f03_SpecimenIds.Add(query_.f03_StartingRangeId.c02_SpecimenId);
                            o.f03_SpecimenIds.Add(query_.f03_StartingRangeId.ExtraComps[0].Trim());
                            o.f03_SpecimenIds.Add(query_.f03_StartingRangeId.ExtraComps[1]);
                        }
                    }
                }
                m_DeviceMsgQue.Add(qmsg);
           }
        }

        /// <summary>
        /// The ProcessResult
        /// </summary>
        /// <param name="storage_">The storage_<see cref="xAstmStorage"/></param>
        /// <returns>The <see cref="xAstmStorage"/></returns>
        protected override xAstmStorage ProcessResult(xAstmStorage storage_)
        {
            try
            {
                // A message without any patient is rejected by returning null.
                if (storage_.Header.Patients.Count == 0)
                {
                    m_log.Error("ASTM Message received with no Patient Segment");
                    return null;
                }

                foreach (xAstmPatient p in storage_.Header.Patients)
                {
                    foreach (xAstmOrder o in p.Orders)
                    {
                        // The third instrument specimen component (index 2), trimmed, becomes the
                        // only specimen id; fewer than three components throws and is caught
                        // below.
                        string sid = o.f04_InstumentSpecimenIds[2].Trim();
                        o.f03_SpecimenIds.Clear();
                        o.f03_SpecimenIds.Add(sid);
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception is logged and turns into a null result, the same as the no-patient
                // case.
                m_log.Error($"Exception: {e.Message}");
                storage_ = null;
            }
            return storage_;
        }
    }
}
