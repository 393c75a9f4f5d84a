using prineTia.Framework;

namespace prineTia.Translator.ObdeLin
{
    /// <summary>
    /// Translator that relays HL7 result messages, rewriting facility fields and order control
    /// segments before they are sent on.
    /// </summary>
    public class QuaritoObdeLin : xHl7TranslatorBase
    {
        public QuaritoObdeLin(xModule module_, xParamDictionary params_, IPluginActivator activator_) : base(module_, params_, activator_)
        {
        }

        protected override void InitializeHl7Translator()
        {
            // "hh" is the 12-hour clock, so afternoon times repeat morning hours.
            m_xHL7Impl.SetDateTimeFormat("yyyyMMddhhmmss");
        }

        protected override xmDeviceInfoAvailable ProcessDeviceInfoReq(xmDeviceInfoReq xm_)
        {
            var xm_availInst = new xmDeviceInfoAvailable(ModuleUid);
            xm_availInst.DevInfo = new DeviceInfo
            {
                DeviceUid = ModuleUid,
                DeviceType = kvDeviceType.LabAnalyzer,
                DeviceName = ModuleName,
                DeviceDesc = m_module.description
            };
            return xm_availInst;
        }

        protected override xHL7Storage TranslateStorage(xHL7Storage storage_)
        {
            var hdr = storage_.Header;
            // Only the first patient is read; a header with no patients throws here.
            var loc = storage_.Header.Patients[0].PV1.f03_PatientLocation;

            // Sending facility takes the patient's account number, not a facility name.
            hdr.f04_SendingFacility = hdr.Patients[0].f18_AccountNo;
            hdr.f06_ReceivingFacility = loc.c04_FacilityName;

            //Order Control codes explicitly req'ed by the receiver - don't mess about.
            var xOrderControlSegments = hdr.Patients[0].ORC;
            foreach (var cnst in xOrderControlSegments) {
                cnst.f01_OrderControl = "RE";                   //Force "RE" - don't mess with this.
                // Overwrites any existing placer number; an empty filler number leaves the placer
                // empty too.
                cnst.f02_PlacerOrderNumber = cnst.f03_FillerOrderNumber; // Use Filler as Placer.
            }

            SanitizeAll(storage_, false);
            return storage_;
        }
    }
}
