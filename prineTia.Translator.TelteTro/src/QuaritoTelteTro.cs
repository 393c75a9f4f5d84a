/*
 * Configures an HL7 translator module, reports its device details, and turns translation failures
 * into entries on the storage object's error list. Setup fixes the date-time format and builds up
 * to three code maps (relationship, sex, race), each gated by its own parameter. Translation
 * passes the incoming storage through SanitizeAll and hands the same object back. Audit entries
 * take their patient and order details from the first patient and that patient's first order.
 */
using System;
using System.IO;
using prineTia.Framework;

namespace prineTia.Translator.TelteTro
{
    public class QuaritoTelteTro : xHl7TranslatorBase
    {
        public QuaritoTelteTro(xModule module_, xParamDictionary params_, IPluginActivator activator_): base(module_, params_, activator_) {}

        protected override void InitializeHl7Translator()
        {
            m_xHL7Impl.SetDateTimeFormat("yyyyMMddHHmmss");
            // Each map is assigned only when its parameter check returns true; otherwise the field
            // is left unchanged here.
            if (m_params.ParamBool("xlate_relationship", "true"))
            {
                m_mapRelationship = new xParamDictionary
                {
                    { "SEL", "SELF" },
                    { "SPO", "SPOUSE" },
                    { "CHD", "CHILD" },
                    { "OTH", "OTHER" }
                };
            }
            if (m_params.ParamBool("xlate_sex", "true"))
            {
                // "U" maps to "N"; the other two codes pass through unchanged.
                m_mapSex = new xParamDictionary
                {
                    { "M", "M" },
                    { "F", "F" },
                    { "U", "N" }
                };
            }
            if (m_params.ParamBool("xlate_race", "true"))
            {
                m_mapRace = new xParamDictionary
                {
                    { "AA",  "B" },
                    { "CA",  "C" },
                    { "H",   "H" },
                    { "NA",  "I" },
                    { "O",   "O" },
                    { "AS",  "A" }
                };
            }

        }
        protected override xmDeviceInfoAvailable ProcessDeviceInfoReq(xmDeviceInfoReq xm_)
        {
            // The reply reuses the module's own uid as the device uid.
            xmDeviceInfoAvailable reply = new xmDeviceInfoAvailable(ModuleUid)
            {
                DevInfo = new DeviceInfo()
                {
                    DeviceUid = ModuleUid,
                    DeviceType = kvDeviceType.XLATOR,
                    DeviceName = ModuleName,
                    DeviceDesc = m_module.description
                }
            };
            return reply;
        }
        protected override xHL7Storage TranslateStorage(xHL7Storage storage_)
        {
            try
            {
                // The false argument is passed unchanged to SanitizeAll.
                SanitizeAll(storage_, false);
            }
            catch (Exception e)
            {
                // The exception does not propagate: its message is appended to ErrorList and the
                // same storage object is still returned.
                storage_.ErrorList.Add("NorveDor Exception:\n" + e.Message);
            }
            return storage_;
        }

        protected override void CreateAnAuditEntry(xHL7Storage storage_, kvStatusCode status_)
        {
            xHL7Patient pat = storage_.Header.Patients[0];

            // Built as "Last,First Initial", so a patient Doe, Jane, Q gives "Doe,Jane Q".
            string patName = pat.f05_Patient.c01_LastName + 
                             "," + 
                             pat.f05_Patient.c02_FirstName + 
                             " " + 
                             pat.f05_Patient.c03_Initial;
            string patConID = pat.f03_PatientIdInternal;
            // The registration number is taken from the first order of the first patient only.
            string regNum = pat.ORC[0].f02_PlacerOrderNumber;
            CreateAudit.CreateAuditEntry(m_AuditQueue, storage_, "AuditQueEntry", patConID, regNum, patName, m_AuditLimit, status_);
        }

        protected override void CreateFileAuditEntry(string message_, kvStatusCode status_)
        {
            CreateAudit.CreateAuditEntry(m_AuditFile, message_, "File Audit", m_AuditLimit, status_);
        }
    }
}
