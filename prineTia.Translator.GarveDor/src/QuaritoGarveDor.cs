/*
 * Translates HL7 storage for this plugin and reports it as a middleware device. Outbound,
 * facilities are taken from the first patient's account number and location, and every order of
 * that patient is relabelled "RE". The storage is then sanitized and its placer numbers
 * translated.
 */
using System.Collections.Generic;
using prineTia.Framework;

namespace prineTia.Translator.GarveDor
{
    public partial class QuaritoGarveDor : xHl7TranslatorBase
    {
        public QuaritoGarveDor (xModule module_, xParamDictionary params_, IPluginActivator activator_) : base (module_, params_, activator_) { }

        protected override void InitializeHl7Translator()
        {
            // Fourteen digits with no separators: year, month, day, hour, minute, second.
            m_xHL7Impl.SetDateTimeFormat("yyyyMMddHHmmss");
        }

        protected override xmDeviceInfoAvailable ProcessDeviceInfoReq (xmDeviceInfoReq xm_)
        {
            xmDeviceInfoAvailable xm = new xmDeviceInfoAvailable(ModuleUid);
            xm.DevInfo = new DeviceInfo
            {
                DeviceUid = ModuleUid,
                DeviceType = kvDeviceType.Middleware,
                DeviceName = ModuleName,
                DeviceDesc = this.m_module.description
            }; 
            return xm;
        }

        protected override xHL7Storage TranslateStorage(xHL7Storage storage_)
        {
            xHL7Header t_Header = storage_.Header;
            // Only the first patient is read; an empty patient list would throw here.
            xHL7LocationInfo t_Loc = storage_.Header.Patients[0].PV1.f03_PatientLocation;

            t_Header.f04_SendingFacility = new xHL7DH(storage_) 
            { NameSpaceID = t_Header.Patients[0].f18_AccountNo };
            
            t_Header.f06_ReceivingFacility = new xHL7DH(storage_)
            { NameSpaceID = t_Loc.c04_FacilityName };

            List<xHL7CommonOrderSegment> t_OrcLst = t_Header.Patients[0].ORC;

            foreach (xHL7CommonOrderSegment t_Orc in t_OrcLst)
            {
                // Overwrites whatever order control each ORC arrived with.
                t_Orc.f01_OrderControl = "RE";
            }

            SanitizeAll(storage_, false);
            // Runs after sanitizing, and its result replaces the storage returned.
            return TranslatePlacerNumbers(storage_);
        }

        protected override bool ProcessInBound(xHL7Storage storage_)
        {
            // Adds no behaviour beyond the base class.
            return base.ProcessInBound(storage_);
        }
    }
}
