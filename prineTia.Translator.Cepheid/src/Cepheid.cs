/*
 * Answers ASTM host queries for a device by turning buffered routed messages into order responses,
 * and adjusts test codes in incoming results. ProcessQuery picks either every buffered entry
 * (patient id "ALL", in any letter case) or the one entry matching the query's specimen id. It
 * clones each pick, replaces its storage with a response built by createQueryResponse, and adds it
 * to m_DeviceMsgQue. When nothing matches, it queues a bare storage with termination code "N".
 * ProcessResult edits result test codes in place and returns the same storage.
 */
using System.Collections.Generic;
using prineTia.Framework;

namespace prineTia.Translator.Cepheid
{
    public class Cepheid : xAstmTranslatorBase
    {
        public Cepheid(xModule module_, xParamDictionary params_, IPluginActivator activator_) : base(module_, params_, activator_) { }
        protected override void ProcessDeviceQueDerived(xAstmQueueEntry msg_){ }
        protected override void ProcessQuery(xAstmQuery query_)
        {
            bool matchFound = false;
            if (query_.f03_StartingRangeId.c01_PatientId.ToUpper() == "ALL")
            {
                // Storage is assigned on the clones rather than on the entries taken from
                // m_RoutedMsgBuffer.
                var queueList = xAstmUtil.makeQueueList(m_RoutedMsgBuffer).ConvertAll(e => e.Clone());
                foreach (var routingEntry in queueList)
                {
                    routingEntry.Storage = createQueryResponse(routingEntry, query_);
                    m_DeviceMsgQue.Add(routingEntry);
                    matchFound = true;
                }
            }
            else
            {
                // The null-conditional Clone leaves entry null when makeQueue finds nothing, which
                // sends control to the no-match branch below.
                var entry = xAstmUtil.makeQueue(query_.f03_StartingRangeId.c02_SpecimenId, m_RoutedMsgBuffer)?.Clone();
                if (entry != null)
                {
                    entry.Storage = createQueryResponse(entry, query_);
                    m_DeviceMsgQue.Add(entry);
                    matchFound = true;
                }

            }
            // This branch is also reached when the "ALL" list is empty.
            if (!matchFound)
            {
                var storage = new xAstmStorage();
                storage.Terminator.f03_TerminationCode = "N";
                // The entry has an empty Guid and the order container type, and carries only the
                // terminator record.
                var entry = new xAstmQueueEntry
                {
                    MessageUid = System.Guid.Empty,
                    ContainerXwmType = typeof(xwmOrder).AssemblyQualifiedName,
                    Storage = storage
                };
                m_DeviceMsgQue.Add(entry);
            }
        }

        /// <summary>
        /// Builds the response by copying the query's five delimiters, so the reply uses the same
        /// separators. The sender id is replaced with "xLab", and the query's sender becomes the
        /// receiver.
        /// </summary>
        private xAstmStorage createQueryResponse(xAstmQueueEntry qe_, xAstmQuery query_)
        {
            xAstmStorage s = new xAstmStorage();
            s.ComponentDelimiter = query_.Storage.ComponentDelimiter;
            s.FieldDelimiter = query_.Storage.FieldDelimiter;
            s.RepeatDelimiter = query_.Storage.RepeatDelimiter;
            s.EscapeDelimiter = query_.Storage.EscapeDelimiter;
            s.RecordDelimiter = query_.Storage.RecordDelimiter;

            s.Header = new xAstmHeader(s);
            s.Header.f03_Field3 = query_.Storage.Header.f03_Field3;
            s.Header.f04_Field4 = query_.Storage.Header.f04_Field4;
            s.Header.f05_SenderId.Clear();
            s.Header.f05_SenderId.Add("xLab");

            // Only the first sender entry is split. One to three parts fill receiver components in
            // order; for example, "A^B" with '^' sets c1 to A and c2 to B. Four or more parts set
            // none of them.
            var senderParts = query_.Storage.Header.f05_SenderId[0].Split(s.ComponentDelimiter);

            s.Header.f10_ReceiverID = new xAstmReceiverIdInfo(s);
            if (senderParts.Length == 3)
            {
                s.Header.f10_ReceiverID.c01_c1 = senderParts[0];
                s.Header.f10_ReceiverID.c02_c2 = senderParts[1];
                s.Header.f10_ReceiverID.c03_c3 = senderParts[2];
            }
            else if (senderParts.Length == 2)
            {
                s.Header.f10_ReceiverID.c01_c1 = senderParts[0];
                s.Header.f10_ReceiverID.c02_c2 = senderParts[1];
            }
            else if (senderParts.Length == 1)
            {
                s.Header.f10_ReceiverID.c01_c1 = senderParts[0];
            }

            s.Header.f12_ProcessingID = query_.Storage.Header.f12_ProcessingID;
            s.Header.f13_Version = query_.Storage.Header.f13_Version;
            s.Header.f14_Timestamp = System.DateTime.Now;

            // Reads the first patient and the first order of the routed entry, so both must exist.
            var nP = new xAstmPatient(s) { f03_PracticeId = qe_.Storage.Header.Patients[0].f03_PracticeId, TrimBlankFields = false };
            s.Header.Patients.Add(nP);
            var existingOrder = qe_.Storage.Header.Patients[0].Orders[0];
            int orderSeq = 1;
            // Creates one order per test, numbered 1, 2, 3 and so on. Each order carries only the
            // first specimen id.
            foreach (var test in existingOrder.f05_TestIds)
            {
                var nO = new xAstmOrder(s) { f02_SequenceNr = orderSeq++, f03_SpecimenIds = new List<string>() { existingOrder.f03_SpecimenIds[0] } };
                nO.f05_TestIds = new xAstmSerializableList<xAstmTestInfo>() { new xAstmTestInfo(s) { c04_TestCode = test.c04_TestCode } };
                nO.f06_Priorities = new List<string>() { "R" };
                nO.f07_RequestedOrderedTimestamp = System.DateTime.Now;
                nO.f12_ActionCode = "A";
                nO.f16_SpecimenDescriptor = new xAstmSpecimenInfo(s) { c01_SpecimenType = "ORH" };
                nO.f26_RecordType = "Q";
                nO.TrimBlankFields = true;

                s.Header.Patients[0].Orders.Add(nO);
            }
            s.Terminator.f03_TerminationCode = "N";
            return s;
        }

        protected override xAstmStorage ProcessResult(xAstmStorage storage_)
        {
            foreach (var p in storage_.Header.Patients)
            {
                foreach (var o in p.Orders)
                {
                    foreach (var r in o.Results)
                    {
                        foreach (var t in r.f03_TestIds)
                        {
                            // When the first extra component is blank, the result's sequence
                            // number is appended to the test code. For example, "GLU" in result 2
                            // becomes "GLU2". The Count check guards the index.
                            if (t.ExtraComps.Count > 0 && string.IsNullOrWhiteSpace(t.ExtraComps[0]))
                            {
                                t.c04_TestCode = t.c04_TestCode + r.f02_SequenceNr.ToString();
                            }
                        }
                    }
                }
            }
            return storage_;
        }

    }
}
