using System;
using prineTia.Framework;

namespace prineTia.Translator.SolneVan
{
    /// <summary>
    /// @moduleClass@ quaritoSolneVan
    /// @moduleIcon@ /Modules/Base/Shared/Images/hl7_translator_22x22.png
    /// @moduleLargeIcon@ /Modules/Base/Shared/Images/hl7_translator_72x72.png
    /// @moduleDescription@ A plugin translator that receives data in SolneVan HL7 format and writes it in the framework hl7 format.
    /// @moduleLongDescription@ A plugin translator that receives data in SolneVan HL7 format and writes it in the framework hl7 format.
    /// @xParam@ xlate_race The module will translate the race from the source hl7 to the target hl7. Example: BLACK OR AFRICAN AMERICAN will be translated to AA, true
    /// @xParam@ xlate_relationship The module will translate the Relationship from the source hl7 to the target hl7. Example: 1 will be translated to SEL, true
    /// @xParam@ xlate_sex The module will translate the sex from the source hl7 to the target hl7. Example: M will be translated to M, true
    /// @xParam@ date_format The format of date for the results. e.g 'YYYYMMDDHHmmss' or 'yyyyMMdd', yyyyMMddHHmmss
    /// @xParam@ create_audit_entry Whether to write an audit entry, True or False, false.  - copied from base: see base for description
    /// @xParam@ audit_db_connection Audit database connection string - copied from base: see base for description
    /// @xParam@ audit_queue Auditing queue name - copied from base: see base for description
    /// @xParam@ raw_msg_folder Location of the immediate raw message folder - copied from base: see base for description
    /// @xParam@ audit_limit the number of times an entry can be retried before removing entry from audit - copied from base: see base for description
    /// </summary>
    public class QuaritoSolneVan : xHl7TranslatorBase
    {
        public QuaritoSolneVan(xModule module_, xParamDictionary params_, IPluginActivator activator_)
            : base(module_, params_, activator_)
        {
        }
        /// <summary>
        /// Perform translator specific initialization.
        /// 
        /// ************************* Note ************************* 
        /// xe_hl7_patient.race is an array containing xe_race rows.
        ///     Section t_hl7 of reference data defines the xe_race table.
        /// </summary>
        protected override void InitializeHl7Translator()
        {
            // The output date/time format is the date_format parameter, by default a 14-character
            // pattern running from the four-digit year down to seconds.
            m_xHL7Impl.SetDateTimeFormat(m_params.ParamString("date_format", "yyyyMMddHHmmss"));

            // A missing parameter counts as true, so the race map is assigned unless the parameter
            // is set to false. The same applies to the relationship and sex maps below.
            if (m_params.ParamBool("xlate_race", "true"))
            {
                // As per framework Reference Data
                m_mapRace = new xParamDictionary
                    {
                        { "BLACK OR AFRICAN AMERICAN","AA"},
                        { "WHITE","CA"},
                        { "HISPANIC","H"},
                        { "AMERICAN INDIAN OR ALASKA NATIVE","NA"},
                        { "OTHER RACE","O"},
                        { "ASIAN","AS"},
                        { "NATIVE HAWAIIAN","PI"},
                    };
            }

            // Relationship codes 1 to 4 become self, spouse, child and other.
            if (m_params.ParamBool("xlate_relationship", "true"))
            {
                // As per framework Reference Data
                m_mapRelationship = new xParamDictionary
                    {
                        { "1", "SEL"},
                        { "2", "SPO"},
                        { "3", "CHD"},
                        { "4", "OTH"}
                    };
            }

            if (m_params.ParamBool("xlate_sex", "true"))
            {
                // As per framework Reference Data
                m_mapSex = new xParamDictionary
                    {
                        { "M", "M"},
                        { "F", "F"},
                        { "U", "U"}
                    };
            }
        }

        /// <summary>
        /// Process the device info request
        /// </summary>
        /// <param name="xm_">The xmDeviceInfoReq structure</param>
        /// <returns>an xmDeviceInfoAvailable structure</returns>
        protected override xmDeviceInfoAvailable ProcessDeviceInfoReq(xmDeviceInfoReq xm_)
        {
            xmDeviceInfoAvailable msg = new xmDeviceInfoAvailable(ModuleUid);

            msg.DevInfo = new DeviceInfo();
            msg.DevInfo.DeviceUid = ModuleUid;
            msg.DevInfo.DeviceType = kvDeviceType.kvTranslator;
            msg.DevInfo.DeviceName = ModuleName;
            msg.DevInfo.DeviceDesc = m_module.description;
            return msg;
        }

        /// <summary>
        /// Create an audit entry
        /// </summary>
        /// <param name="storage_">the storage_</param>
        /// <param name="status_">the status_</param>
        protected override void CreateAnAuditEntry(xHL7Storage storage_, kvStatusCode status_)
        {
            //obtain the patient name
            try
            {
                // Only the first patient and that patient's first order are read. If either list
                // is empty, the exception is caught below and no audit entry is written.
                xHL7Patient patient = storage_.Header.Patients[0];
                // The name is built as "Last,First Initial". A missing initial leaves a trailing
                // space.
                string PatientName = patient.f05_Patient.c01_LastName + "," + patient.f05_Patient.c02_FirstName + " " + patient.f05_Patient.c03_Initial;
                string PatientId = patient.f03_PatientIdInternal;
                string FillerOrderNum = patient.ORC[0].f03_FillerOrderNumber;

                // m_AuditLimit caps how many times the entry is retried before it is removed from
                // the audit.
                CreateAudit.CreateAuditEntry(m_AuditQueue, storage_, "AuditQueEntry", PatientId, FillerOrderNum, PatientName, m_AuditLimit, status_);
            }
            catch (Exception exc)
            {
                // Only the stack trace is logged. A failed audit never stops the translation.
                m_log.Error("Exception: " + exc.StackTrace);
            }
        }

        /// <summary>
        /// Translate the storage_ to HL7
        /// </summary>
        /// <param name="storage_">The storage_ to translate</param>
        /// <returns>The newly translated message</returns>
        protected override xHL7Storage TranslateStorage(xHL7Storage storage_)
        {
            // If null, create the visit segment
            if (storage_.Header.Patients[0].PV1 == null)
            {
                // The visit segment is created when it is missing so that the patient location can
                // always be set.
                storage_.Header.Patients[0].PV1 = new xHL7Visit(storage_);
            }
            // Any incoming patient location is replaced wholesale. Only the point of care is kept,
            // taken from the sending facility namespace ID.
            storage_.Header.Patients[0].PV1.f03_PatientLocation =
                new xHL7LocationInfo(storage_) { c01_PointOfCare = storage_.Header.f04_SendingFacility.NameSpaceID };

            foreach (xHL7CommonOrderSegment order in storage_.Header.Patients[0].ORC)
            {
                // Each order gets its own location object, so no object is shared between orders.
                order.f13_EntersLocation = new xHL7LocationInfo(storage_) { c01_PointOfCare = storage_.Header.f04_SendingFacility.NameSpaceID };
            }

            // The same storage is returned, changed in place.
            return storage_;
        }
    }
}
