/*
 * Adapts HL7 order results for one destination by overriding hooks of a shared HL7 translator
 * base. At startup it sets a timestamp format. It answers device-info requests with this module's
 * own identity. Each parsed storage is rewritten in place and returned: the acknowledgement type,
 * insurance, guarantor, patient fields, order control, provider fields and result timestamps all
 * change. The audit overrides record either the first patient and order of a storage or a raw
 * message.
 */
using System;
using System.Collections.Generic;
using prineTia.Framework;

namespace prineTia.Translator.dorreZoResults
{
    public class TpmeMdResults : prineTia.Framework.xHl7TranslatorBase
    {
        public TpmeMdResults(xModule module_, xParamDictionary params_, IPluginActivator activator_)
            : base(module_, params_, activator_)
        {
        }

        #region Overriden Base Methods

        protected override void InitializeHl7Translator()
        {
            // DateTime Format
            m_xHL7Impl.SetDateTimeFormat("yyyyMMddHHmmss.ffffzzzz");
        }

        protected override xmDeviceInfoAvailable ProcessDeviceInfoReq(xmDeviceInfoReq xm_)
        {
            xmDeviceInfoAvailable xmSend = new xmDeviceInfoAvailable(ModuleUid);
            xmSend.DevInfo = new DeviceInfo();
            xmSend.DevInfo.DeviceUid = ModuleUid;
            xmSend.DevInfo.DeviceType = kvDeviceType.QuaritoOrderEntry;
            xmSend.DevInfo.DeviceName = ModuleName;
            xmSend.DevInfo.DeviceDesc = m_module.description;
            return xmSend;
        }

        protected override xHL7Storage TranslateStorage(xHL7Storage storage_)
        {
            try
            {
                storage_.Header.f15_AcceptAckType = "AA";
                foreach (xHL7Patient patient in storage_.Header.Patients)
                {
                    // Insurance is replaced with an empty list and the guarantor with a new object
                    // built from the storage, so incoming values for both are dropped.
                    patient.INX = new List<xHL7Insurance>();
                    patient.GTX = new xHL7Guarantor(storage_);

                    patient.f19_SSN = SanitizeSSN(patient.f19_SSN);
                    // An unknown sex code "U" is sent as an empty string rather than passed
                    // through.
                    if (patient.f08_sex == "U") patient.f08_sex = string.Empty;
                    patient.f11_Address = SanitizeAddress(storage_, patient.f11_Address);
                    patient.f13_HomePhone = SanitizePhoneInfo(patient.f13_HomePhone, false);
                    patient.f14_WorkPhone = SanitizePhoneInfo(patient.f14_WorkPhone, false);

                    foreach (xHL7CommonOrderSegment orc in patient.ORC)
                    {
                        orc.f01_OrderControl = "NW";
                        orc.f12_OrderingProvider.c13_IdentifierTypeCode = "NPI";

                        foreach (xHL7ObservationRequest obr in orc.OBR)
                        {
                            obr.DateTimeFormat = "yyyyMMddHHmmss";
                            // The provider's suffix component is copied into the degree component,
                            // overwriting any degree already present.
                            obr.f16_OrderingProvider.c07_Degree = obr.f16_OrderingProvider.c05_Suffix;

                            foreach (xHL7Result obx in obr.OBX)
                            {
                                obx.f19_DateTimeOfAnalysis = obx.f14_ObservationTimestamp; // dorreZo uses OBX-19 instead of OBX-14
                                // This runs once per OBX, so with several results the OBR
                                // collection time ends up as the last OBX timestamp. With no OBX
                                // it is left unchanged.
                                obr.f07_CollectedTimeStamp = obx.f14_ObservationTimestamp; // Same as OBX-19
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // A failure stops the rewrite midway. Segments already changed stay changed, the
                // message is added to the storage's error list, and the storage is still returned.
                storage_.ErrorList.Add("dorreZo Exception:\n" + e.Message);
            }

            return storage_;
        }

        protected override void CreateAnAuditEntry(xHL7Storage storage_, kvStatusCode status_)
        {
            // Only the first patient and its first order are audited, so the storage needs at
            // least one of each.
            var patient = storage_.Header.Patients[0];

            // The name is built as last name, comma, first name, space, initial, giving for
            // example "Last,First I".
            string sName = patient.f05_Patient.c01_LastName + "," + patient.f05_Patient.c02_FirstName + " " + patient.f05_Patient.c03_Initial;
            string sPatientID = patient.f03_PatientIdInternal;
            string sOrderNumber = patient.ORC[0].f02_PlacerOrderNumber;
            CreateAudit.CreateAuditEntry(m_AuditQueue, storage_, "AuditQueEntry", sPatientID, sOrderNumber, sName, m_AuditLimit, status_);
        }

        protected override void CreateFileAuditEntry(string message_, kvStatusCode status_)
        {
            CreateAudit.CreateAuditEntry(m_AuditFile, message_, "File Audit", m_AuditLimit, status_);
        }
        #endregion
    }
}
