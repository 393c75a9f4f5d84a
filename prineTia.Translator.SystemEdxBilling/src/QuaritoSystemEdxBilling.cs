/*
 * Sets up an HL7 translator with a date-time format and optional code maps for race, relationship
 * and sex. Each map is built unless its parameter is set to false. When asked for device
 * information, the translator describes itself as a generic device. Each storage is passed through
 * a sanitizing step, and any exception message is added to the storage's error list instead of
 * being thrown.
 */
using System;
using prineTia.Framework;

namespace prineTia.Translator.SystemEdxBilling
{
    public class QuaritoSystemEdxBilling : xHl7TranslatorBase
    {
        public QuaritoSystemEdxBilling(xModule module_, xParamDictionary params_, IPluginActivator activator_)
            : base(module_, params_, activator_) { }

        protected override void InitializeHl7Translator()
        {
            // The format runs from year to seconds with no separators.
            m_xHL7Impl.SetDateTimeFormat("yyyyMMddHHmmss");

            if (m_params.ParamBool("xlate_race", "true"))
            {
                // The race map is created with no entries.
                m_mapRace = new xParamDictionary();
            }
            if (m_params.ParamBool("xlate_relationship", "true"))
            {   // Self=1; Spouse=2; Other=3
                m_mapRelationship = new xParamDictionary {
                    { "SEL", "1" },
                    { "SPO", "2" },
                    { "OTH", "3" } };
            }
            if (m_params.ParamBool("xlate_sex", "true"))
            {
                // Incoming U becomes N, while M and F pass through unchanged.
                m_mapSex = new xParamDictionary {
                    { "M", "M" },
                    { "F", "F" },
                    { "U", "N" } };
            }
        }

        protected override xmDeviceInfoAvailable ProcessDeviceInfoReq(xmDeviceInfoReq xm_)
        {
            xmDeviceInfoAvailable xmAvailable = new xmDeviceInfoAvailable(ModuleUid);
            xmAvailable.DevInfo = new DeviceInfo()
            {
                DeviceUid = ModuleUid,
                DeviceType = kvDeviceType.Generic,
                DeviceName = ModuleName,
                DeviceDesc = m_module.description,
            };
            return xmAvailable;
        }

        protected override xHL7Storage TranslateStorage(xHL7Storage storage_)
        {
            try
            {
                try
                {
                    // An exception here adds its message, prefixed with "EDX Exception", to the
                    // error list, and the same storage is still returned.
                    SanitizeAll(storage_, true);
                }
                catch (Exception e)
                {
                    storage_.ErrorList.Add("EDX Exception:\n" + e.Message);
                }

                return storage_;
            }
            catch (Exception e)
            {
                storage_.ErrorList.Add("System EDX Billing Exception:\n" + e.Message);
            }
            return storage_;


        }
    }
}
