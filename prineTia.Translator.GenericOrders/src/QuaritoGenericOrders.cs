/*
 * An HL7 translator for generic orders that sets the shared HL7 date-time format, describes itself
 * as an infection-type device, and hands back each logged message's own storage.
 */
using prineTia.Framework;

namespace prineTia.Translator.GenericOrders
{
    public class QuaritoGenericOrders : xHl7TranslatorBase
    {
        public QuaritoGenericOrders(xModule module_, xParamDictionary params_, IPluginActivator activator_) : base(module_, params_, activator_)
        {
        }

        protected override void InitializeHl7Translator()
        {
            // Timestamps carry four fractional-second digits and a time-zone offset.
            m_xHL7Impl.SetDateTimeFormat("yyyyMMddHHmmss.ffffzzzz");
        }

        protected override xmDeviceInfoAvailable ProcessDeviceInfoReq(xmDeviceInfoReq xm_)
        {
            xmDeviceInfoAvailable rval = new xmDeviceInfoAvailable(ModuleUid);
            // The device reuses the module's identifier and name, so both share one identity.
            rval.DevInfo = new DeviceInfo() { DeviceUid = ModuleUid, DeviceType = kvDeviceType.INFECTION, DeviceName = ModuleName, DeviceDesc = base.m_module.description };

            return rval;
        }

        /// <summary>
        ///  This is inherited because you don't usually keep orders, you mainly produce them.
        /// </summary>
        protected override xHL7Storage ProcessDeviceQueDerived(xHL7LogEntry msg_)
        {
            return msg_.Storage;
        }
    }
}
