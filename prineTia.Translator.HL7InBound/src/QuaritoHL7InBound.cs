using prineTia.Framework;

namespace prineTia.Translator.HL7InBound
{
	public class QuaritoHL7InBound : xHl7TranslatorBase
	{
		public QuaritoHL7InBound(xModule module_, xParamDictionary params_, IPluginActivator activator_) 
			: base(module_, params_, activator_) {}

		protected override xmDeviceInfoAvailable ProcessDeviceInfoReq(xmDeviceInfoReq xm_)
		{
			xmDeviceInfoAvailable xm = new xmDeviceInfoAvailable(ModuleUid);
			// Reports this module as a translator, reusing the module's own uid, name and
			// description.
			xm.DevInfo = new DeviceInfo() { DeviceUid = this.ModuleUid, DeviceType = kvDeviceType.Translator, 
											DeviceName = this.ModuleName, DeviceDesc = this.m_module.description};
			return xm;
		}

		protected override void InitializeHl7Translator()
		{
			// Each map is built only when its setting is on; an absent setting defaults to "true",
			// so translation runs unless turned off, and a disabled map is left unassigned here.
			if (m_params.ParamBool("xlate_race", "true"))
			{
				m_mapRace = new xParamDictionary()
				{
					{"B", "AA" }, //black to black/african american
					{"C", "CA" }, //Caucasian to White
					{"H", "H" },  //Hispanic to Hispanic
					{"I", "NA" }, //Ind/Alaskan to Native American
					{"O", "O" },  //Other to other
					{"A", "AS" }, //Asian to Asian
					{"X", "U" }   //Unknown to Unknown
				};
			}
			
			if (m_params.ParamBool("xlate_relationship", "true"))
			{
				// Only local codes 1, 2 and 5 have entries.
				m_mapRelationship = new xParamDictionary()
				{
					{ "1", "SEL" }, //contact is self to Self
					{ "2", "SPO" }, //contact is spouse to spouse
					{ "5", "OTH" }, //contact is friend/neighbor to other
				};
			}
			
			if (m_params.ParamBool("xlate_sex", "true"))
			{
				m_mapSex = new xParamDictionary()
				{
					{ "2", "M" }, //Male to m
					{ "1", "F" }, //Female to f
					{ "0", "U" }, //unknown to unknown
				};
			}
		}

		protected override xHL7Storage TranslateStorage(xHL7Storage storage_)
		{
			/*
			 * No base translation is required.  Return the value provided in the 
			 * message received
			 */
			return storage_;
		}
	}
}
