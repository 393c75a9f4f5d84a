/*
 * Adapts HL7 data for this interface by overriding hooks of xHl7TranslatorBase. Initialization
 * sets the date format and builds lookup maps for race, relationship and sex, each only when its
 * flag is on. It also reports itself as a parser device, builds an audit entry from the first
 * patient and order, and trims insurance carrier codes before the storage is returned.
 */
using System;
using prineTia.Framework;

namespace prineTia.Translator.EvroMex
{
	public class QuaritoEvroMex : xHl7TranslatorBase
	{
        public QuaritoEvroMex(xModule module_, xParamDictionary params_, IPluginActivator activator_)
            : base(module_, params_, activator_)
        {
        }

        protected override void InitializeHl7Translator()
        {
            m_xHL7Impl.SetDateTimeFormat("yyyyMMddHHmmss.ffffzzzz");

            // Each flag defaults to "true", so a map is built unless its parameter is set false.
            if (m_params.ParamBool("xlate_race", "true"))
            {
                m_mapRace = new xParamDictionary();
            }

            if (m_params.ParamBool("xlate_relationship", "true"))
            {
                // Numeric relationship codes become HL7 ones: "1" becomes SEL, "2" SPO and "3"
                // OTH.
                m_mapRelationship = new xParamDictionary { { "1", "SEL" }, { "2", "SPO" }, { "3", "OTH" } };
            }

            if (m_params.ParamBool("xlate_sex", "true"))
            {
                // M and F pass through unchanged, and N becomes U.
                m_mapSex = new xParamDictionary { { "M", "M" }, { "F", "F" }, { "N", "U" } };
            }
        }

        protected override xmDeviceInfoAvailable ProcessDeviceInfoReq(xmDeviceInfoReq xm_)
        {
            var xmD = new xmDeviceInfoAvailable(ModuleUid);

            xmD.DevInfo = new DeviceInfo()
            {
                DeviceUid = ModuleUid,
                DeviceType = kvDeviceType.Parser,
                DeviceName = ModuleName,
                DeviceDesc = m_module.description
            };

            return xmD;
        }

        protected override void CreateAnAuditEntry(xHL7Storage storage_, kvStatusCode status_)
        {
            // Any exception here, such as an empty Patients or ORC list, is logged and swallowed,
            // so the audit step never fails the caller.
            try
            {
                xHL7Patient xP = storage_.Header.Patients[0];
                // Builds the name as "Last,First I".
                string strPatientName = xP.f05_Patient.c01_LastName + "," + xP.f05_Patient.c02_FirstName + " " + xP.f05_Patient.c03_Initial;
                string patientId = xP.f03_PatientIdInternal;
                string orderId = xP.ORC[0].f03_FillerOrderNumber;
                
                CreateAudit.CreateAuditEntry(m_AuditQueue, storage_, "AuditQueEntry", patientId, orderId, strPatientName, m_AuditLimit, status_);
            }
            catch (Exception ex)
            {
                m_log.Error("Exception: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Only the first patient's insurance records are changed, in place, and the same storage
        /// object is returned.
        /// </summary>
        protected override xHL7Storage TranslateStorage(xHL7Storage storage_)
        {
            // want values to the right of the caret (^)
            // e.g. LabLink^HORIZON
            foreach (var insurance in storage_.Header.Patients[0].INX)
            {
                // split on the caret as we will need to convert it later
                var temp = insurance.f03_CarrierCode.Split('^');
                // "LabLink^HORIZON" splits into two parts and becomes "HORIZON"; a code with no
                // caret stays as it is, and "A^B^C" becomes "B".
                if (temp.Length != 1) // the split was successful as we have more than just the ORIGINAL value
                {
                    insurance.f03_CarrierCode = temp[1]; // want to the right of the ^
                }
            }

            return storage_;
        }
	}
}
