/*
 * Configures an HL7 translator that sets the date-time pattern, optionally builds lookup tables
 * for race, relationship and sex codes, reports itself as a translator device, and rewrites the
 * first patient of each storage. Initialization runs the parameter checks once. The storage
 * rewrite changes only the first patient's identifiers and visit class, then returns the same
 * object it received.
 */
using prineTia.Framework;

namespace prineTia.Translator.EpicOrders
{
    public class QuaritoEpicOrders : xHl7TranslatorBase
    {
        public QuaritoEpicOrders(xModule module_, xParamDictionary params_, IPluginActivator activator_) : base(module_, params_, activator_) { }

        protected override void InitializeHl7Translator()
        {
            // The pattern covers date, time to the second, a four-digit fraction and an offset,
            // and applies to the base's HL7 implementation.
            m_xHL7Impl.SetDateTimeFormat("yyyyMMddHHmmss.ffffzzzz");

            // Each table is built only when its parameter is true, and the "false" default keeps
            // translation off when the parameter is absent.
            if (m_params.ParamBool("xlate_race", "false"))
                m_mapRace = new xParamDictionary
                {
                    { "BLACK OR AFRICAN AMERICAN", "AA" },
                    { "WHITE", "CA" },
                    { "HISPANIC", "H" },
                    { "AMERICAN INDIAN OR ALASKA NATIVE", "NA" },
                    { "OTHER RACE", "O" },
                    { "ASIAN", "AS"},
                    { "NATIVE HAWAIIAN", "PI"}
                };

            if (m_params.ParamBool("xlate_relationship", "false"))
                m_mapRelationship = new xParamDictionary
                {
                    { "1", "SEL" },
                    { "2", "SPO" },
                    { "3", "CHD" },
                    { "4", "OTH" }
                };

            if (m_params.ParamBool("xlate_sex", "false"))
                m_mapSex = new xParamDictionary
                {
                    { "MALE", "M" },
                    { "FEMALE", "F" },
                    { "UNKNOWN", "U" }
                };
        }

        protected override xmDeviceInfoAvailable ProcessDeviceInfoReq(xmDeviceInfoReq xm_)
        {
            // The module's own uid, name and description identify this translator.
            return new xmDeviceInfoAvailable(ModuleUid)
            {
                DevInfo = new DeviceInfo()
                {
                    DeviceUid = this.ModuleUid,
                    DeviceType = kvDeviceType.TRANSLATOR,
                    DeviceName = this.ModuleName,
                    DeviceDesc = m_module.description
                }
            };
        }

        protected override xHL7Storage TranslateStorage(xHL7Storage storage_)
        {
            // This assumes at least one patient and overwrites the external id with the internal
            // one.
            storage_.Header.Patients[0].f02_PatientIdExternal = storage_.Header.Patients[0].f03_PatientIdInternal;
            // Both branches assign "O", so the first patient always leaves with class "O".
            if (storage_.Header.Patients[0].PV1.f02_PatientClass == "OUTPATIENT")
            {
                storage_.Header.Patients[0].PV1.f02_PatientClass = "O";
            }
            else
            {
                storage_.Header.Patients[0].PV1.f02_PatientClass = "O";
            }

            return storage_;
        }
    }
}
