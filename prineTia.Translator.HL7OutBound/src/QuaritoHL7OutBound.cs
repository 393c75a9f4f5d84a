/*
 * Adapts the HL7 translator base for an outbound module, answering device-info requests with a
 * description of the module as a vital signs monitor.
 */
using prineTia.Framework;

namespace prineTia.Translator.HL7OutBound
{
    public class QuaritoHL7OutBound : xHl7TranslatorBase
    {

        // constructor
        public QuaritoHL7OutBound(xModule module_, xParamDictionary params_, IPluginActivator activator_) : base(module_, params_, activator_) { }


        protected override xmDeviceInfoAvailable ProcessDeviceInfoReq(xmDeviceInfoReq xm_)
        {
            xmDeviceInfoAvailable xm = new xmDeviceInfoAvailable(this.ModuleUid);

            // Uid, name and description come from the module itself, so the module is reported as
            // the device.
            xm.DevInfo = new DeviceInfo()
            {
                DeviceUid = this.ModuleUid,
                DeviceType = kvDeviceType.VitalSignsMonitor,
                DeviceName = this.ModuleName,
                DeviceDesc = this.m_module.description
            };

            return xm;
        }

        /// <summary>
        /// Left empty, so this translator adds no setup steps of its own.
        /// </summary>
        protected override void InitializeHl7Translator()
        {                        
            
        }

    }
}
