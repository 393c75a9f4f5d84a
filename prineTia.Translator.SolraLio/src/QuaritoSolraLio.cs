/*
 * Configures an HL7 translator and reshapes each message before the base class sanitizes it.
 * Initialization sets the date-time format and installs race, relationship and sex maps, each only
 * when its boolean param is true. Translation clears guarantor and insurance data on the first
 * patient and routes the message by that patient's facility name. The audit methods write patient
 * or file entries and log, rather than rethrow, any exception.
 */
using System;
using prineTia.Framework;

namespace prineTia.Translator.SolraLio
{
    public class QuaritoSolraLio : xHl7TranslatorBase
    {
        public QuaritoSolraLio(xModule module_, xParamDictionary params_, IPluginActivator activator_) :
            base(module_, params_, activator_)
        {
        }

        protected override void InitializeHl7Translator()
        {
            m_xHL7Impl.SetDateTimeFormat("yyyyMMddHHmmss");

            if (m_params.ParamBool("xlate_race", "false"))
            {
                m_mapRace = new xParamDictionary();
            }
            if (m_params.ParamBool("xlate_relationship", "false"))
            {
                // Left unset unless the param is true, since its default is "false".
                m_mapRelationship = new xParamDictionary {
                    {"SEL", "1"}, {"SPO", "2"}, {"OTH", "3"},
                };
            }
            if (m_params.ParamBool("xlate_sex", "false"))
            {
                // Male and female codes pass through unchanged; "U" is rewritten to "N".
                m_mapSex = new xParamDictionary(){
                    {"M","M"},
                    {"F","F"},
                    {"U","N"},
                };
            }
        }

        protected override xmDeviceInfoAvailable ProcessDeviceInfoReq(xmDeviceInfoReq xm_)
        {
            var m = new xmDeviceInfoAvailable(ModuleUid);
            m.DevInfo = new DeviceInfo() { DeviceUid = ModuleUid, DeviceType = kvDeviceType.Translator, DeviceName = ModuleName, DeviceDesc = m_module.description };
            return m;
        }

        protected override xHL7Storage TranslateStorage(xHL7Storage storage_)
        {
            // These three lines run outside the try, so any exception they raise propagates to the
            // caller.
            storage_.Header.Patients[0].GTX = null;
            storage_.Header.Patients[0].INX = new System.Collections.Generic.List<xHL7Insurance>();
            // The receiving application namespace is taken from the first patient's visit facility
            // name.
            storage_.Header.f05_ReceivingApplication = new xHL7DH(storage_) {NameSpaceID = storage_.Header.Patients[0].PV1.f03_PatientLocation.c04_FacilityName};
            try
            {
                base.SanitizeAll(storage_, true);
            }
            catch (Exception ex)
            {
                // Sanitize failures are recorded on the storage, which is still returned.
                storage_.ErrorList.Add("SolneVan Exception:\n" + ex.Message);
            }
            return storage_;
        }

        protected override void CreateAnAuditEntry(xHL7Storage storage_, kvStatusCode status_)
        {
            try
            {
                xHL7Patient pat = storage_.Header.Patients[0];
                // The name is built as "Last,First Initial", for example "Doe,Jane Q".
                string patName = pat.f05_Patient.c01_LastName + "," + pat.f05_Patient.c02_FirstName + " " + pat.f05_Patient.c03_Initial;
                string patId = pat.f03_PatientIdInternal;
                // Any missing patient, name or order field ends in the catch, which logs only the
                // stack trace.
                string correlationId = pat.ORC[0].f02_PlacerOrderNumber;

                CreateAudit.CreateAuditEntry(m_AuditQueue, storage_, "AuditQueEntry", patId, correlationId, patName, m_AuditLimit, status_);
            }
            catch (Exception ex)
            {
                m_log.Error("Exception: " + ex.StackTrace);
            }
        }

        protected override void CreateFileAuditEntry(String message_,kvStatusCode status_)
        {
            try
            {
                CreateAudit.CreateAuditEntry(m_AuditFile, message_, "File Audit", m_AuditLimit, status_);
            }
            catch (Exception ex)
            {
                m_log.Error("Exception: " + ex.StackTrace);
            }
        }
    }
}
