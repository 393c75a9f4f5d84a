/*
 * Adapts the HL7 translator base into a generic-device module by fixing the HL7 date-time format
 * at initialization and answering device-info requests with details taken from the module's own
 * identity.
 */
using prineTia;
using static prineTia.xCsvFileReader;
using prineTia.Framework;
using static prineTia.xTools;

namespace prineTia.Translator.GenericResults
{
    public class QuaritoGenericResults : xHl7TranslatorBase
    {
        public QuaritoGenericResults( xModule module_
                                , xParamDictionary params_
                                , IPluginActivator activator_ )
          : base( module_, params_, activator_ )
        {
        }

        protected override void InitializeHl7Translator()
        {
            // The pattern is fourteen digits from year down to seconds, with no separators and no
            // time-zone offset.
            m_xHL7Impl.SetDateTimeFormat( "yyyyMMddHHmmss" );
        }

        protected override xmDeviceInfoAvailable ProcessDeviceInfoReq( xmDeviceInfoReq xm_ )
        {
            xmDeviceInfoAvailable xmResult = new xmDeviceInfoAvailable( ModuleUid );
            // ModuleUid is used both for the reply message and as DeviceUid, so the module reports
            // itself as the device.
            xmResult.DevInfo = new DeviceInfo()
            {
                DeviceUid = ModuleUid,
                DeviceType = kvDeviceType.GenericDevice,
                DeviceName = ModuleName,
                DeviceDesc = this.m_module.description
            };

            return xmResult;
        }
    }
}
