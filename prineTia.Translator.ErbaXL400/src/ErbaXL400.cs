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
            base.m_Astm1381FrameFlag = eAstm1381FrameFlags.ALLOW_SPLIT;
            base.m_Astm1381FrameSize = eAstm1381FrameSize.CUSTOM.Bytes(1024);
        }

        protected override void ProcessDeviceQueDerived(xAstmQueueEntry msg_)
        {
            m_log.Debug4("Message Sent:\n" + AstmToString(msg_.Storage));
        }

        private xAstmStorage createQueryResponse(xAstmQueueEntry qe_)
        {
            xAstmStorage xAstmStorage = new xAstmStorage();
            xAstmStorage.Header = new xAstmHeader(xAstmStorage);
            xAstmStorage.Header.f12_ProcessingID = "P";
            xAstmStorage.Header.f13_Version = "1384-97";
            xAstmStorage.Header.f14_Timestamp = DateTime.Now;
            xAstmStorage.RepeatDelimiter = '`';
            xAstmStorage.Header.Patients.Add(new xAstmPatient(xAstmStorage)
            {
                f03_PracticeId = qe_.Storage.Header.Patients[0].f03_PracticeId,
                f06_Patient = qe_.Storage.Header.Patients[0].f06_Patient,
                f07_MothersMaidenName = string.Empty,
                f08_DOB = qe_.Storage.Header.Patients[0].f08_DOB,
                f09_Sex = qe_.Storage.Header.Patients[0].f09_Sex,
                TrimBlankFields = true,
                FormatDateTime_f08 = "yyyyMMdd"
            });
            // Only the first order of the first patient is answered; any further patients or
            // orders in the routed message are not sent.
            xAstmOrder xAstmOrder = qe_.Storage.Header.Patients[0].Orders[0].Clone(xAstmStorage, true);
            // Keeps only the first specimen id, so the routed order must carry at least one or
            // this throws.
            xAstmOrder.f03_SpecimenIds = new List<string> { xAstmOrder.f03_SpecimenIds[0] };
            xAstmOrder.f26_RecordType = "";
            xAstmOrder.TrimBlankFields = true;
            xAstmStorage.Header.Patients[0].Orders.Add(xAstmOrder);
            string text = "SRM";
            // Codes other than SRM, URN and BLD are sent as "SRM".
            switch (xAstmStorage.Header.Patients[0].Orders[0].f16_SpecimenDescriptor.c01_SpecimenType)
            {
                case "SRM":
                    text = "Serum";
                    break;
                case "URN":
                    text = "Urine";
                    break;
                case "BLD":
                    text = "Blood";
                    break;
            }
            xAstmStorage.Header.Patients[0].Orders[0].f16_SpecimenDescriptor.c01_SpecimenType = text;
            // "N" is the ASTM normal termination code.
            xAstmStorage.Terminator.f03_TerminationCode = "N";
            return xAstmStorage;
        }

        protected override void ProcessQuery(xAstmQuery query_)
        {
            bool flag = false;
            // ToUpper makes "all" match in any case; a null specimen id would throw here.
            if (query_.f03_StartingRangeId.c02_SpecimenId.ToUpper() == "ALL")
            {
                List<xAstmQueueEntry> list = xAstmUtil.makeQueueList(m_RoutedMsgBuffer).ConvertAll(e => e.Clone());
                foreach (xAstmQueueEntry item in list)
                {
                    // Replaces the copy's storage, so the routed content is read before it is
                    // overwritten.
                    item.Storage = createQueryResponse(item);
                    m_DeviceMsgQue.Add(item);
                    flag = true;
                }
            }
            else
            {
                xAstmQueueEntry xAstmQueueEntry = xAstmUtil.makeQueue(query_.f03_StartingRangeId.c02_SpecimenId, m_RoutedMsgBuffer)?.Clone();
                if (xAstmQueueEntry != null)
                {
                    xAstmQueueEntry.Storage = createQueryResponse(xAstmQueueEntry);
                    m_DeviceMsgQue.Add(xAstmQueueEntry);
                    flag = true;
                }
            }
            // Also reached for an ALL query when the buffer holds no entries, so the analyzer
            // always gets a reply.
            if (!flag)
            {
                xAstmStorage xAstmStorage = new xAstmStorage();
                xAstmPatient item2 = new xAstmPatient(xAstmStorage);
                xAstmStorage.Header.Patients.Add(item2);
                xAstmOrder xAstmOrder = new xAstmOrder(xAstmStorage)
                {
                    TrimBlankFields = true
                };
                // The empty first id puts the queried id second, the same position it was read
                // from in the query.
                xAstmOrder.f03_SpecimenIds.Add("");
                xAstmOrder.f03_SpecimenIds.Add(query_.f03_StartingRangeId.c02_SpecimenId);
                xAstmOrder.f26_RecordType = "";
                item2.Orders.Add(xAstmOrder);
                xAstmStorage.Terminator.f03_TerminationCode = "N";
                xAstmQueueEntry xAstmQueueEntry2 = new xAstmQueueEntry();
                // Not tied to any routed message, so Guid.Empty is used.
                xAstmQueueEntry2.MessageUid = Guid.Empty;
                xAstmQueueEntry2.ContainerXwmType = typeof(xwmOrder).AssemblyQualifiedName;
                xAstmQueueEntry2.Storage = xAstmStorage;
                m_DeviceMsgQue.Add(xAstmQueueEntry2);
            }
        }

        protected override xAstmStorage ProcessResult(xAstmStorage storage_)
        {
            return storage_;
        }
    }
}
