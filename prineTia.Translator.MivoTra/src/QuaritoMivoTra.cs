/*
 * Specializes the HL7 translator base by setting a fixed HL7 date/time pattern in its
 * initialization hook and answering device-info requests with a descriptor built from this
 * module's own identity.
 */
using prineTia.Framework;


namespace prineTia.Translator.MivoTra
{
    public class QuaritoMivoTra : xHl7TranslatorBase
    {
        #region *** construct/destruct    ***
        public QuaritoMivoTra(xModule module_, xParamDictionary params_, IPluginActivator activator_) :
            base(module_, params_, activator_)
		{
		}
        #endregion

        #region *** helpers                ***
        protected override void InitializeHl7Translator()
        {
            // Timestamps use year through seconds, four fractional-second digits, then a time-zone
            // offset.
            m_xHL7Impl.SetDateTimeFormat("yyyyMMddHHmmss.ffffzzzz");
        }
        #endregion

		#region *** overrides              ***
        /// <summary>
        /// request device information
        /// </summary>
        protected override xmDeviceInfoAvailable ProcessDeviceInfoReq(xmDeviceInfoReq xm_)
        {
            // The reply describes this module itself as a HIS interface device, reusing its uid,
            // name and description.
            xmDeviceInfoAvailable xm = new xmDeviceInfoAvailable(base.ModuleUid);
            xm.DevInfo = new DeviceInfo
            {
                DeviceUid   = base.ModuleUid,
                DeviceType  = kvDeviceType.kDevice_HisInterface,
                DeviceName  = base.ModuleName,
                DeviceDesc  = base.m_module.description
            };

			return xm;
		}
        #endregion
    }
}
