/*
 * Configures an ASTM translator that answers the instrument's host queries from routed messages
 * held in m_RoutedMsgBuffer. ProcessQuery picks either every buffered entry (specimen id "ALL") or
 * the one matching the queried specimen id, and clones it. createQueryResponse then rebuilds each
 * clone as a fresh message carrying the first patient and first order, and the result goes to
 * m_DeviceMsgQue. When nothing matches, an empty order echoing the queried id is queued instead.
 * Outgoing messages are logged at debug level, and results pass through unchanged.
 */
using System;
using System.Collections.Generic;
using prineTia.Framework;

namespace prineTia.Translator.ErbaXL400
{
    public class ErbaXL400 : xAstmTranslatorBase
    {
        public ErbaXL400(xModule module_, xParamDictionary params_, IPluginActivator activator_)
            : base(module_, params_, activator_)
        {
        }

        protected override void InitializeAstmTranslator()
        {
            // Frames may be split, with a custom frame size of 1024 bytes.
            base.m_Astm1381FrameFlag = eAstm1381FrameFlags.ALLOW_SPLIT;
            base.m_Astm1381FrameSize = eAstm1381FrameSize.CUSTOM.Bytes(1024);
        }

        protected override void ProcessDeviceQueDerived(xAstmQueueEntry msg_)
        {
            m_log.Debug4("Message Sent:\n" + AstmToString(msg_.Storage));
        }

        private xAstmStorage createQueryResponse(xAstmQueueEntry qe_)
        {
            xAstmStorage storage = new xAstmStorage();
            storage.Header = new xAstmHeader(storage);
            storage.Header.f12_ProcessingID = "P";
            storage.Header.f13_Version = "1384-97";
            storage.Header.f14_Timestamp = DateTime.Now;
            // Repeat fields in the response are separated by a backtick.
            storage.RepeatDelimiter = '`';
            // Only the routed message's first patient is copied. The mother's maiden name is
            // blanked and the DOB is written as yyyyMMdd.
            storage.Header.Patients.Add(new xAstmPatient(storage)
            {
                f03_PracticeId = qe_.Storage.Header.Patients[0].f03_PracticeId,
                f06_Patient = qe_.Storage.Header.Patients[0].f06_Patient,
                f07_MothersMaidenName = string.Empty,
                f08_DOB = qe_.Storage.Header.Patients[0].f08_DOB,
                f09_Sex = qe_.Storage.Header.Patients[0].f09_Sex,
                TrimBlankFields = true,
                FormatDateTime_f08 = "yyyyMMdd"
            });
            // Clones the first order into the new storage, so edits below leave the routed order
            // untouched.
            xAstmOrder order = qe_.Storage.Header.Patients[0].Orders[0].Clone(storage, true);
            // Keeps only the first specimen id, dropping any further ones.
            order.f03_SpecimenIds = new List<string> { order.f03_SpecimenIds[0] };
            order.f26_RecordType = "";
            order.TrimBlankFields = true;
            storage.Header.Patients[0].Orders.Add(order);
            // Codes other than the three below fall back to "SRM". For example, "PLS" is sent as
            // "SRM", while "URN" becomes "Urine".
            string specimenType = "SRM";
            switch (storage.Header.Patients[0].Orders[0].f16_SpecimenDescriptor.c01_SpecimenType)
            {
                case "SRM":
                    specimenType = "Serum";
                    break;
                case "URN":
                    specimenType = "Urine";
                    break;
                case "BLD":
                    specimenType = "Blood";
                    break;
            }
            storage.Header.Patients[0].Orders[0].f16_SpecimenDescriptor.c01_SpecimenType = specimenType;
            storage.Terminator.f03_TerminationCode = "N";
            return storage;
        }

        protected override void ProcessQuery(xAstmQuery query_)
        {
            bool responseQueued = false;
            // ToUpper lets "all" or "All" match as well.
            if (query_.f03_StartingRangeId.c02_SpecimenId.ToUpper() == "ALL")
            {
                // Works on clones so the buffered routed entries themselves are not modified.
                List<xAstmQueueEntry> list = xAstmUtil.makeQueueList(m_RoutedMsgBuffer).ConvertAll(e => e.Clone());
                foreach (xAstmQueueEntry item in list)
                {
                    // Replaces the copy's storage, so the routed content is read before it is
                    // overwritten.
                    item.Storage = createQueryResponse(item);
                    m_DeviceMsgQue.Add(item);
                    responseQueued = true;
                }
            }
            else
            {
                // A null lookup result skips Clone, so entry stays null when no routed message
                // matches.
                xAstmQueueEntry entry = xAstmUtil.makeQueue(query_.f03_StartingRangeId.c02_SpecimenId, m_RoutedMsgBuffer)?.Clone();
                if (entry != null)
                {
                    entry.Storage = createQueryResponse(entry);
                    m_DeviceMsgQue.Add(entry);
                    responseQueued = true;
                }
            }
            // Runs only when no routed message produced a response.
            if (!responseQueued)
            {
                xAstmStorage storage = new xAstmStorage();
                xAstmPatient patient = new xAstmPatient(storage);
                storage.Header.Patients.Add(patient);
                xAstmOrder order = new xAstmOrder(storage)
                {
                    TrimBlankFields = true
                };
                // The queried id is placed second in the specimen id list, after an empty first
                // id.
                order.f03_SpecimenIds.Add("");
                order.f03_SpecimenIds.Add(query_.f03_StartingRangeId.c02_SpecimenId);
                order.f26_RecordType = "";
                patient.Orders.Add(order);
                storage.Terminator.f03_TerminationCode = "N";
                xAstmQueueEntry entry = new xAstmQueueEntry();
                // Guid.Empty marks an entry that has no routed message behind it.
                entry.MessageUid = Guid.Empty;
                entry.ContainerXwmType = typeof(xwmOrder).AssemblyQualifiedName;
                entry.Storage = storage;
                m_DeviceMsgQue.Add(entry);
            }
        }

        /// <summary>
        /// Results are forwarded exactly as received.
        /// </summary>
        protected override xAstmStorage ProcessResult(xAstmStorage storage_)
        {
            return storage_;
        }
    }
}
