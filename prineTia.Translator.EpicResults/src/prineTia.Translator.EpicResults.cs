/*
 * Adapts HL7 result messages for a receiving lab on top of xHl7TranslatorBase.
 * InitializeHl7Translator sets the date-time format and, depending on two parameters, fills
 * relationship and sex code maps held in inherited fields. TranslateStorage edits the parsed
 * storage in place: it sanitizes it, names the receiving facility, blanks several visit fields and
 * sets every order control to RE. The audit overrides build their entries from the first patient
 * and that patient's first order.
 */
using System;
using prineTia.Framework;

namespace prineTia.Translator.EpicResults
{
    ///<summary><c>QuaritoEpicResults</c> Translation of transactions for the receiving lab</summary>
    public class QuaritoEpicResults : xHl7TranslatorBase
    {
        public QuaritoEpicResults(xModule module_, xParamDictionary params_, IPluginActivator activator_)
            : base(module_, params_, activator_)
        {

        }

        protected override void InitializeHl7Translator()
        {
            // Year through seconds with no separators or time zone.
            m_xHL7Impl.SetDateTimeFormat("yyyyMMddHHmmss");

            // The second argument, "true", is passed as the default for each flag.
            if (m_params.ParamBool("xlate_relationship", "true"))
            {
                // Relationship codes collapse to numbers: SON, DAU and CHD all map to 3, so which
                // kind of child it was is not kept.
                m_mapRelationship = new xParamDictionary
                {
                    { "SEL", "1" },
                    { "SPO", "2" },
                    { "SON", "3" },
                    { "DAU", "3" },
                    { "CHD", "3" },
                    { "OTH", "4" }
                };
            }

            if (m_params.ParamBool("xlate_sex", "true"))
            {
                // Each code maps to itself, so only M, F and U are listed as known values.
                m_mapSex = new xParamDictionary {
                    { "M", "M" },
                    { "F", "F" },
                    { "U", "U" },
                };
            }
        }

        protected override xmDeviceInfoAvailable ProcessDeviceInfoReq(xmDeviceInfoReq xm_)
        {
            var deviceAvailabeMsg = new xmDeviceInfoAvailable(ModuleUid);
            deviceAvailabeMsg.DevInfo = new DeviceInfo
            {
                DeviceUid = ModuleUid,
                DeviceType = kvDeviceType.Emr,
                DeviceName = ModuleName,
                DeviceDesc = m_module.description,
            };

            return deviceAvailabeMsg;
        }

        protected override xHL7Storage TranslateStorage(xHL7Storage storage_)
        {
            try
            {
                SanitizeAll(storage_, true);

                // Replaces any incoming receiving facility with a fixed namespace ID.
                storage_.Header.f06_ReceivingFacility = new xHL7DH(storage_) { NameSpaceID = "SampleLab" };

                foreach (xHL7Patient patient in storage_.Header.Patients)
                {
                    // Patients without a PV1 segment are skipped. Otherwise new empty objects
                    // replace the location and referring doctor, and the admit time is reset to
                    // the default DateTimeOffset.
                    if (patient.PV1 != null)
                    {
                        // null out PV1
                        patient.PV1.f03_PatientLocation = new xHL7LocationInfo(storage_);
                        patient.PV1.f08_ReferringDoc = new xHL7PhysicianInfo(storage_);
                        patient.PV1.f44_AdmitTimeStamp = default(DateTimeOffset);
                    }

                    foreach (xHL7CommonOrderSegment orc in patient.ORC)
                    {
                        // switch orc.f01_OrderControl to RE
                        orc.f01_OrderControl = "RE";
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure is added to the storage's error list instead of being thrown, and
                // the partly edited storage is still returned.
                storage_.ErrorList.Add("Epic Exception:\n" + e.Message);
            }

            return storage_;
        }

        protected override void CreateAnAuditEntry(xHL7Storage storage_, kvStatusCode status_)
        {
            // Needs at least one patient who has at least one ORC; an empty list throws here. The
            // name is built as Last,First Initial.
            var firstPat = storage_.Header.Patients[0];
            var name = firstPat.f05_Patient.c01_LastName + "," + firstPat.f05_Patient.c02_FirstName + " " + firstPat.f05_Patient.c03_Initial;
            var mrn = firstPat.f03_PatientIdInternal;
            var acctId = firstPat.ORC[0].f02_PlacerOrderNumber;
            CreateAudit.CreateAuditEntry(m_AuditQueue, storage_, "AuditQueEntry", mrn, acctId, name, m_AuditLimit, status_);
        }

        protected override void CreateFileAuditEntry(string message_, kvStatusCode status_)
        {
            // File audits record the raw message text under a fixed label, using the same audit
            // limit.
            CreateAudit.CreateAuditEntry(m_AuditFile, message_, "File Audit", m_AuditLimit, status_);
        }
    }
}
