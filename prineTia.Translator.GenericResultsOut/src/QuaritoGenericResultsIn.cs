/*
 * Configures an HL7 result translator: it fixes the timestamp format, optionally builds code maps
 * for race, relationship and sex, reports itself as a host device, and otherwise defers to the
 * base class. Storage is handed back as is, and queued device messages go to the base handling.
 */
using prineTia.Framework;

namespace prineTia.Translator.GenericResultsOut
{
    /// <summary>
    /// HL7 translator to translate test results to and from device formats using HL7 (mainly for LIS).
    /// </summary>
	public class QuaritoGenericResultsIn : xHl7TranslatorBase
	{
        public QuaritoGenericResultsIn(xModule module_, xParamDictionary params_, IPluginActivator activator_) : base(module_, params_ ,activator_)
		{
        }

        protected override void InitializeHl7Translator()
        {
            // Timestamps use 14 digits with no separators: year, month, day, hour, minute, second.
            m_xHL7Impl.SetDateTimeFormat("yyyyMMddHHmmss");
            // Each map is built only when its parameter is true; a missing parameter counts as
            // "true", so all three maps are built by default.
            if (m_params.ParamBool("xlate_race", "true"))
                m_mapRace = new xParamDictionary()
                    {
                        { "AA", "BLACK OR AFRICAN AMERICAN" },
                        { "CA", "WHITE" },
                        { "H", "HISPANIC" },
                        { "NA", "AMERICAN INDIAN OR ALASKA NATIVE" },
                        { "O", "OTHER RACE" },
                        { "AS", "ASIAN" },
                        { "PI", "NATIVE HAWAIIAN" }
                    };
            // Three-letter relationship codes map to the numeric strings "1" to "4".
            if (m_params.ParamBool("xlate_relationship", "true"))
                m_mapRelationship = new xParamDictionary()
                    {
                        { "SEL", "1" },
                        { "SPO", "2" },
                        { "CHD", "3" },
                        { "OTH", "4" }
                    };
            if (m_params.ParamBool("xlate_sex", "true"))
                m_mapSex = new xParamDictionary()
                    {
                        {"M", "MALE" },
                        {"F","FEMALE" },
                        {"U", "UNKNOWN" }
                    };
        }

        protected override xmDeviceInfoAvailable ProcessDeviceInfoReq(xmDeviceInfoReq xm_)
        {
            // The reply describes this module as a HOST device, using the module's own uid, name
            // and description.
            xmDeviceInfoAvailable xmout = new xmDeviceInfoAvailable(ModuleUid);
            xmout.DevInfo = new DeviceInfo()
            {
                DeviceUid = ModuleUid,
                DeviceType = kvDeviceType.HOST,
                DeviceName = ModuleName,
                DeviceDesc = m_module.description
            };
            return xmout;
        }

            protected override xHL7Storage TranslateStorage(xHL7Storage storage_)
            {
                // Returns the same storage object it was given, with no translation.
                return storage_;
            }

        protected override xHL7Storage ProcessDeviceQueDerived(xHL7LogEntry msg_)
        {
            return base.ProcessDeviceQueDerived(msg_);
        }
    }
}
