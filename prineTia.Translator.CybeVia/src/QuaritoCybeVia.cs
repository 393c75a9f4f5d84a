/*
 * Adapts HL7 messages for one downstream destination. Setup fixes the date-time format and, when
 * enabled by parameters, builds lookup maps for relationship and sex codes. Translation sanitizes
 * the message, then stamps its header as an ORU^R01, version 2.3, production message. Audit
 * helpers write queue and file entries using the first patient and order.
 */
using System;
using prineTia.Framework;

namespace prineTia.Translator.CybeVia
{
    public class QuaritoCybeVia : xHl7TranslatorBase
    {
        public QuaritoCybeVia(xModule module_, xParamDictionary params_, IPluginActivator activator_)
                 : base(module_, params_, activator_)
        {

        }

        protected override void InitializeHl7Translator()
        {
            m_xHL7Impl.SetDateTimeFormat("yyyyMMddHHmmss");
            // The map is built only when the parameter is true (default "true"). SON, DAU and CHD
            // all collapse to "3".
            if (m_params.ParamBool("xlate_relationship", "true"))
                m_mapRelationship = new xParamDictionary
                {
                    {"SEL" ,"1"},
                    {"SPO" ,"2"},
                    {"SON" ,"3"},
                    {"DAU" ,"3"},
                    {"CHD" ,"3"},
                    {"OTH" ,"4" }
                };

            // An identity map: only M, F and U are listed.
            if (m_params.ParamBool("xlate_sex", "true"))
                m_mapSex = new xParamDictionary
                {
                    {"M", "M" },
                    {"F", "F" },
                    {"U", "U" }
                };
        }
        protected override xmDeviceInfoAvailable ProcessDeviceInfoReq(xmDeviceInfoReq xm_)
        {
            xmDeviceInfoAvailable xmAvailable = new xmDeviceInfoAvailable(ModuleUid);

            xmAvailable.DevInfo = new DeviceInfo()
            {
                DeviceUid = ModuleUid,
                DeviceType = kvDeviceType.Translator,
                DeviceName = ModuleName,
                DeviceDesc = m_module.description
            };

            return xmAvailable;
        }
        protected override xHL7Storage TranslateStorage(xHL7Storage storage_)
        {
            try
            {
                SanitizeAll(storage_, false);

                // The control ID is the local time to the second, 14 digits, so two messages in
                // the same second get the same ID.
                storage_.Header.f10_MessageControlId = DateTime.Now.ToString("yyyyMMddHHmmss");
                storage_.Header.f09_MessageType = "ORU^R01";
                storage_.Header.f11_ProcessingId = "P";
                storage_.Header.f12_VersionId = "2.3";
            }
            catch (Exception ex)
            {
                // Failures are recorded on the storage rather than thrown, and the possibly
                // half-updated storage is still returned.
                storage_.ErrorList.Add("Make Exception:\n" + ex.Message);
            }

            return storage_;
        }

        protected override void CreateAnAuditEntry(xHL7Storage storage_, kvStatusCode status_)
        {
            // This needs at least one patient and one ORC. Empty lists throw here.
            xHL7Patient patient = storage_.Header.Patients[0];
            // Builds the name as "Last,First Initial".
            string patName = patient.f05_Patient.c01_LastName + "," + patient.f05_Patient.c02_FirstName + " " + patient.f05_Patient.c03_Initial;
            string mrn = patient.f02_PatientIdExternal;
            string acc = patient.ORC[0].f02_PlacerOrderNumber;

            CreateAudit.CreateAuditEntry(m_AuditQueue, storage_, "AuditQueEntry", mrn, acc, patName, m_AuditLimit, status_);
        }
        protected override void CreateFileAuditEntry(string message_, kvStatusCode status_)
        {
            CreateAudit.CreateAuditEntry(m_AuditFile, message_, "File Audit", m_AuditLimit, status_);
        }
    }
}
