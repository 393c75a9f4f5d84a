/*
 * Sets up an HL7 translator module. At initialization it sets the date-time format and, for each
 * of race, relationship and sex that its parameter flag allows, builds a table mapping text values
 * to short codes. It answers device-information requests with a translator record about itself,
 * and accepts inbound storage without reading it.
 */
namespace prineTia.Translator.PrivoNor
{
	using System.Xml.XPath;

	using prineTia.Framework;

	public class QuaritoPrivoNor : xHl7TranslatorBase
	{
		public QuaritoPrivoNor(xModule module_, xParamDictionary params_, IPluginActivator activator_) : base(module_, params_, activator_)
		{
		} // ctor

		protected override void InitializeHl7Translator()
		{
			m_xHL7Impl.SetDateTimeFormat("yyyyMMddHHmmss.ffffzzzz");

			// A missing flag reads as "true", so each table is built unless its parameter turns it
			// off.
			if(m_params.ParamBool("xlate_race", "true"))
				m_mapRace = new xParamDictionary()
				{
					{ "BLACK OR AFRICAN AMERICAN", "AA" },
					{ "WHITE", "CA" },
					{ "HISPANIC", "H" },
					{ "AMERICAN INDIAN OR ALASKA NATIVE", "NA" },
					{ "OTHER RACE", "O" },
					{ "ASIAN", "AS" },
					{ "NATIVE HAWAIIAN", "PI" },
				};

			// Keys are numeric strings, so "2" maps to "SPO".
			if(m_params.ParamBool("xlate_relationship", "true"))
				m_mapRelationship = new xParamDictionary()
				{
					{ "1", "SEL" },
					{ "2", "SPO" },
					{ "3", "CHD" },
					{ "4", "OTH" },
				};

			if(m_params.ParamBool("xlate_sex", "true"))
				m_mapSex = new xParamDictionary()
				{
					{ "MALE", "M" },
					{ "FEMALE", "F" },
					{ "UNKNOWN", "U" },
				};
		} // InitializeHl7Translator

		protected override xmDeviceInfoAvailable ProcessDeviceInfoReq(xmDeviceInfoReq xm_)
		{
			// The module's own uid serves as both the sender uid and the device uid.
			xmDeviceInfoAvailable xm = new xmDeviceInfoAvailable(ModuleUid)
			{
				DevInfo = new DeviceInfo()
				{
					DeviceUid = ModuleUid,
					DeviceType = kvDeviceType.DvTranslator,
					DeviceName = ModuleName,
					DeviceDesc = m_module.description
				}
			};

			return xm;
		} // ProcessDeviceInfoReq

		protected override bool
		ProcessInBound(xHL7Storage storage_)
		{
			// Every inbound storage yields true without being inspected.
			return true;
		} // ProcessInBound
	} // class QuaritoPrivoNor
} // namespace
