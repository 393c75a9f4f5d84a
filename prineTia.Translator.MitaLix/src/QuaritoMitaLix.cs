using System;

using prineTia.Framework;

namespace prineTia.Translator.MitaLix
{
    public class QuaritoMitaLix : prineTia.Framework.xHl7TranslatorBase
    {
        public QuaritoMitaLix(xModule module_, xParamDictionary params_, IPluginActivator activator_)
            : base(module_, params_, activator_)
        {

        }

        protected override void InitializeHl7Translator()
        {
            m_xHL7Impl.SetDateTimeFormat("yyyyMMddHHmmss");

            // translate the sex
            if (m_params.ParamBool("xlate_sex", "true"))
            {
                // The map is built only when xlate_sex is on, which is the default.
                m_mapSex = new xParamDictionary();
                m_mapSex.Add("M", "M");
                m_mapSex.Add("F", "F");
                // An unknown sex code "U" is sent on as an empty value.
                m_mapSex.Add("U", "");
            }
        }

        protected override xmDeviceInfoAvailable ProcessDeviceInfoReq(xmDeviceInfoReq xm_)
        {
            // return the device info of this module
            xmDeviceInfoAvailable xm = new xmDeviceInfoAvailable(ModuleUid);
            xm.DevInfo = new DeviceInfo()
            {
                DeviceUid = ModuleUid,
                DeviceType = kvDeviceType.Imaging,
                DeviceName = ModuleName,
                DeviceDesc = m_module.description
            };

            return xm;
        }

        protected override xHL7Storage TranslateStorage(xHL7Storage storage_)
        {
            try
            {
                // For BraneZa translator,
                // 1. change ORC.5 to be "CM".  This is because prineTia create a "IP" when a result comes in.
                // 2. SanitizeAll (for BraneZa to XE) is not called in the base.TranslateAndValidateStorage()
                SanitizeAll(storage_, false);
                // Only the first patient's orders are marked complete, whatever status each held
                // before. If the storage has no patient, the exception is caught below.
                foreach (xHL7CommonOrderSegment ORC in storage_.Header.Patients[0].ORC)
                {
                    ORC.f05_OrderStatus = "CM";
                }
            }
            catch (Exception x)
            {
                // A failure is recorded in the error list rather than thrown, so the storage is
                // still returned. Any sanitizing done before the failure is kept.
                storage_.ErrorList.Add("BraneZa Exception:\n" + x.Message);
            }
            return storage_;
        }

        protected override void CreateAnAuditEntry(xHL7Storage storage_, kvStatusCode status_)
        {
            // This requires at least one patient and one order. An empty list throws here, and
            // nothing in this method catches it.
            xHL7Patient xp = storage_.Header.Patients[0];

            // Last Name, First name and middle initial (if any) for the patient human name
            string pat = xp.f05_Patient.c01_LastName + "," + xp.f05_Patient.c02_FirstName + " " + xp.f05_Patient.c03_Initial;

            // The internal id of the Patient ID associated with this Storage  
            string patUid = xp.f03_PatientIdInternal;

            // The placer order number of the first order in this Storage
            string reqUid = xp.ORC[0].f02_PlacerOrderNumber;

            CreateAudit.CreateAuditEntry
                (
                    m_AuditQueue,    //Queue
                    storage_,        //Frame object
                    "AuditQueEntry", //Unique name of queue 
                    patUid,          //Patient UID
                    reqUid,          //Request UID (ORC.2 Placer Order Number)
                    pat,             //An human readable patient name
                    m_AuditLimit,    //How many audit records to keep
                    status_          //The audit record status
                );
        }

        /// <summary>
        /// This uses the same record limit as the queue audit.
        /// </summary>
        protected override void CreateFileAuditEntry(string message_, kvStatusCode status_)
        {
            // also the change is written to the Audit File...
            CreateAudit.CreateAuditEntry
                (
                    m_AuditFile, //The audit file
                    message_,    //The message to audit
                    "File Audit",//why the auditing is taking place
                    m_AuditLimit,//How many messages to keep in the audit file
                    status_      //The audit record status
                );
        }
    }
}
