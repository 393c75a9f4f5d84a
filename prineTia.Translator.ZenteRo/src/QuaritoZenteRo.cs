/*
 * A translator module that reports itself as a billing device and runs every HL7 storage through
 * SanitizeAll, turning any exception into a message on the storage's error list rather than
 * letting it escape.
 */
using System;
using prineTia.Framework;

namespace prineTia.Translator.ZenteRo
{
    public class QuaritoZenteRo : xHl7TranslatorBase
    {
        public QuaritoZenteRo(xModule module_, xParamDictionary params_, IPluginActivator activator_) : base(module_, params_, activator_) { }

        protected override void InitializeHl7Translator() {
        }

        /// <summary>
        /// Fills the device description from this module's own uid, name and description; the
        /// request argument is never read.
        /// </summary>
        protected override xmDeviceInfoAvailable ProcessDeviceInfoReq(xmDeviceInfoReq xm_)
        {
            xmDeviceInfoAvailable xmDeviceInfoAvailable = new xmDeviceInfoAvailable(this.ModuleUid)
            {
                DevInfo = new DeviceInfo
                {
                    DeviceUid = this.ModuleUid,
                    DeviceType = kvDeviceType.BILLING,
                    DeviceName = this.ModuleName,
                    DeviceDesc = m_module.description
                }
            };
            return xmDeviceInfoAvailable;
        }

        protected override xHL7Storage TranslateStorage(xHL7Storage storage_)
        {
            try
            {
                try
                {
                    this.SanitizeAll(storage_, true);
                }
                catch (Exception ex)
                {
                    // The storage is still returned after a failure, so callers get it back
                    // carrying this error entry.
                    storage_.ErrorList.Add($"ZenteRo Exception:\n{ex.Message}");
                }
                return storage_;
            }
            catch (Exception ex)
            {
                storage_.ErrorList.Add($"System ZenteRo Exception:\n{ex.Message}");
            }
            return storage_;
        }
    }
}
