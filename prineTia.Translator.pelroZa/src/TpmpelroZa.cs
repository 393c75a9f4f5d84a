/*
 * Adapts HL7 storage messages for upload. Each translated storage gets a receiving facility taken
 * from the first patient's PV1 facility name. A file name built from a configured template is
 * stored, with the configured extension, in a freshly created m_tpmparams. Device info reports the
 * module as an HL7 application, and audit entries are built from the first patient and first
 * order.
 */
using System;
using System.Linq;
using prineTia.Framework;
using System.IO;

namespace prineTia.Translator.pelroZa
{
    public class TpmpelroZa : xHl7TranslatorBase
    {
        public TpmpelroZa(xModule module_, xParamDictionary params_, IPluginActivator activator_)
            : base(module_, params_, activator_)
        {

        }

        protected override void InitializeHl7Translator()
        {
            // HL7 timestamps use a year-first, fourteen-digit form running through seconds with no
            // separators.
            m_xHL7Impl.SetDateTimeFormat("yyyyMMddHHmmss");
        }

        protected override xmDeviceInfoAvailable ProcessDeviceInfoReq(xmDeviceInfoReq xm_)
        {
            xmDeviceInfoAvailable info = new xmDeviceInfoAvailable(ModuleUid);
            info.DevInfo = new DeviceInfo() { DeviceUid = this.ModuleUid, DeviceType = kvDeviceType.HL7_APP, DeviceName = this.ModuleName, DeviceDesc = this.m_module.description };

            return info;
        }
        protected override xHL7Storage TranslateStorage(xHL7Storage storage_)
        {
            // Create the params that we'll make available to the configuration activator.
            m_tpmparams = new xParamDictionary();

            

            // Modify the Header returned in the upload to make it suitable for upload
            string NamespaceID = storage_.Header.Patients[0].PV1.f03_PatientLocation.c04_FacilityName;
            // A new field object holding only this namespace ID replaces the existing receiving
            // facility.
            storage_.Header.f06_ReceivingFacility = new xHL7DH(storage_) { NameSpaceID = NamespaceID };

            string filename = ParseFileName(storage_);
            m_tpmparams.Add("file_name", filename);
            m_tpmparams.Add("file_ext", m_params.ParamString("file_ext",""));

           

            return storage_;
        }

        private string ParseFileName(xHL7Storage storage_)
        {
            // The placeholders {LocationCode} and {DateTime} are replaced in the template; if no
            // file_name param is set, the name is empty.
            string FileName = m_params.ParamString("file_name", "");

            if (FileName.Contains("{LocationCode}"))
            {              
                 FileName = FileName.Replace("{LocationCode}", ToFileNamePart(storage_.Header.Patients[0].PV1.f03_PatientLocation.c04_FacilityName));             
                
            }
            if (FileName.Contains("{DateTime}"))
            {
                // This uses local time in month-first order, unlike the year-first HL7 format, so
                // two calls within the same second produce the same name.
                FileName = FileName.Replace("{DateTime}", DateTime.Now.ToString("MMddyyyyHHmmss"));

            }
            return FileName;

        }

        private static string ToFileNamePart(string value_)
        {
            if (string.IsNullOrEmpty(value_))
                return value_;

            char[] invalid = Path.GetInvalidFileNameChars();
            string part = new string(value_.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
            // Characters that are invalid in file names become underscores, so "A/B" gives "A_B".
            // A value made only of dots, such as "..", becomes "__" so it is not left as a
            // dot-only name.
            return part.Trim('.').Length == 0 ? part.Replace('.', '_') : part;
        }

        protected override void CreateAnAuditEntry(xHL7Storage storage_, kvStatusCode status_)
        {
            xHL7Patient patient = storage_.Header.Patients[0];
            // Formatted as "Last,First Initial"; null parts concatenate as empty text.
            string PatientName = patient.f05_Patient.c01_LastName + "," + patient.f05_Patient.c02_FirstName + " " + patient.f05_Patient.c03_Initial;
            string PatientId = patient.f03_PatientIdInternal;
            // The accession number is the first order's placer order number.
            string AccessionNumber = patient.ORC[0].f02_PlacerOrderNumber;
            CreateAudit.CreateAuditEntry(m_AuditQueue, storage_, "AuditQueEntry", PatientId, AccessionNumber, PatientName, m_AuditLimit, status_);
        }
        protected override void CreateFileAuditEntry(string message_, kvStatusCode status_)
        {
            CreateAudit.CreateAuditEntry(m_AuditFile, message_, "File Audit", m_AuditLimit, status_);
        }
    }
}
