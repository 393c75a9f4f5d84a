/*
 * Reshapes a parsed HL7 storage before it is passed on. It copies the first patient's account
 * number into the receiving facility's namespace, marks every order of that patient "RE", clears
 * each ordering provider's source table and swaps two producer-ID components in every result. It
 * then calls SanitizeAll and returns whatever TranslateFacilitiesAndPlacer gives back.
 */
using prineTia.Framework;

namespace prineTia.Translator.ObdeLin
{
    public partial class QuaritoObdeLin : xHl7TranslatorBase
    {
        public QuaritoObdeLin(xModule module_, xParamDictionary params_, IPluginActivator activator_)
            : base(module_, params_, activator_)
        {
        }

        override protected void InitializeHl7Translator()
        {
            // Timestamps have 14 digits, down to whole seconds, with no fractional part or zone
            // offset.
            m_xHL7Impl.SetDateTimeFormat("yyyyMMddHHmmss");
        }

        override protected xmDeviceInfoAvailable ProcessDeviceInfoReq(xmDeviceInfoReq xm_)
        {
            xmDeviceInfoAvailable available_ = new xmDeviceInfoAvailable(this.ModuleUid);
            available_.DevInfo = new DeviceInfo();
            available_.DevInfo.DeviceUid = this.ModuleUid;
            available_.DevInfo.DeviceType = kvDeviceType.Translator;
            available_.DevInfo.DeviceName = this.ModuleName;
            available_.DevInfo.DeviceDesc = m_module.description;
            return available_;
        }

        override protected xHL7Storage TranslateStorage(xHL7Storage storage_)
        {
            xHL7Header header_ = storage_.Header;

            // Only the first patient is read, so an empty Patients collection throws here before
            // any field is changed.
            header_.f06_ReceivingFacility.NameSpaceID = header_.Patients[0].f18_AccountNo;

            // Orders of any further patients are left as they are.
            foreach (xHL7CommonOrderSegment orc in header_.Patients[0].ORC)
            {
                orc.f01_OrderControl = "RE";
                orc.f12_OrderingProvider.c08_SourceTable = string.Empty;

                foreach (xHL7ObservationRequest obr in orc.OBR)
                {
                    foreach (xHL7Result obx in obr.OBX)
                    {
                        // Both values are read before either is written, so the swap loses
                        // neither.
                        string phone = obx.f15_ProducerId.c09_Phone;
                        string director = obx.f15_ProducerId.c08_Director;
                        obx.f15_ProducerId.c08_Director = phone;
                        obx.f15_ProducerId.c09_Phone = director;
                    }
                }
            }

            // This runs after the edits above, so the copied and swapped values pass through it as
            // well.
            SanitizeAll(storage_, false);

            return TranslateFacilitiesAndPlacer(storage_);
        }

    }

}
