/*
 * Translates incoming WellSky order messages in HL7 form. At setup it fixes the date pattern and,
 * depending on parameters, swaps in its own race, relationship and sex code maps. It answers
 * device-info requests by describing itself as an LIS. It records an audit entry from the first
 * patient and first common order of a storage. Before the storage moves on, it rewrites each
 * observation request's priority and copies its field 20 name into the parent order's entered-by
 * field.
 */
using System;
using prineTia.Framework;

namespace prineTia.Translator.WellSkyOrders
{
    public class QuaritoWellSkyOrders : xHl7TranslatorBase
	{
		public QuaritoWellSkyOrders(xModule module_, xParamDictionary params_, 
			IPluginActivator activator_) :  base(module_, params_, activator_)
		{
        }

		/// <summary>
		/// Each map is replaced only when its flag is on; race defaults to off and the other two
		/// default to on, so an unset flag keeps the base map for race only. The sex map lists both
		/// full words and single letters so already-coded values map to themselves.
		/// </summary>
		protected override void InitializeHl7Translator()
		{
			m_xHL7Impl.SetDateTimeFormat("yyyyMMddHHmmss.ffffzzzz");

			// --- handle 'race' mapping ---
			if (m_params.ParamBool("xlate_race", "false"))
			{
				// replace the default map
				m_mapRace = new xParamDictionary()
				{
					{ "AA", "AA"},
					{ "WHITE", "CA"},
					{ "HISPANIC", "H"},
					{ "AMERICAN INDIAN OR ALASKA NATIVE", "NA"},
					{ "OTHER RACE", "O"},
					{ "ASIAN", "AS"},
					{ "NATIVE HAWAIIAN", "PI"},
				};
			}

            // --- handle 'relationship' mapping ---
            if (m_params.ParamBool("xlate_relationship", "true"))
            {
                // replace the default map
                m_mapRelationship = new xParamDictionary()
                {
                    { "1", "SEL"},     // record subject
                    { "2", "SPO"},     // spouse
                    { "8", "OTH"},     // unknown
                };
            }

            // --- handle 'sex' mapping ---
            if (m_params.ParamBool("xlate_sex", "true"))
            {
                // replace the default map
                m_mapSex = new xParamDictionary()
                {
                    { "MALE", "M" },
                    { "FEMALE", "F"},
                    { "UNKNOWN", "U"},
                    { "M", "M" },
                    { "F", "F" },
                    { "U", "U" },
                };
            }
        }

        //
        // process device info request
        //
        protected override xmDeviceInfoAvailable ProcessDeviceInfoReq
            (xmDeviceInfoReq xm_)
        {
            // create the response
            xmDeviceInfoAvailable xm = new xmDeviceInfoAvailable(ModuleUid);

            // set the device information
            xm.DevInfo = new DeviceInfo()
            {
                DeviceUid = ModuleUid,
                DeviceType = kvDeviceType.LIS,
                DeviceName = ModuleName,
                DeviceDesc = m_module.description,
            };

            // done
            return xm;
        }

        // Create An Audit Entry
        protected override void CreateAnAuditEntry(
            xHL7Storage storage_, kvStatusCode status_)
        {
            // An empty patient list, a patient with no ORC, or a null name part throws here and is
            // caught below, so a malformed storage loses only its audit entry. The name is built
            // as "LAST,FIRST I".
            try
            {
                // there is a single HL7 patient in this storage
                xHL7Patient xhl_patient = storage_.Header.Patients[0];

                // get the patient's name
                string patientName = xhl_patient.f05_Patient.c01_LastName
                     + "," + xhl_patient.f05_Patient.c02_FirstName
                     + " " + xhl_patient.f05_Patient.c03_Initial;

                // id of patient
                string patientId = xhl_patient.f03_PatientIdInternal;

                // filler order number
                string fillerOrder = xhl_patient.ORC[0].f03_FillerOrderNumber;

                // create the audit entry
                CreateAudit.CreateAuditEntry
                    (m_AuditQueue, storage_, "AuditQueEntry",
                     patientId, fillerOrder, patientName, m_AuditLimit, status_);
            }
            catch (Exception ex_)
            {
                m_log.Error("Exception: " + ex_.StackTrace);
            }
        }

        /// <summary>
        /// Walks every patient, common order and observation request, editing the storage in place
        /// and returning the same object.
        /// </summary>
        protected override xHL7Storage TranslateStorage(xHL7Storage storage_)
        {
            foreach (xHL7Patient hl7_patient in storage_.Header.Patients)
            {
                // loop thru ORC
                foreach (xHL7CommonOrderSegment hl7_orc in hl7_patient.ORC)
                {
                    // loop thru OBR
                    foreach (xHL7ObservationRequest hl7_obr in hl7_orc.OBR)
                    {
                        // field 27: Stat
                        var pc_stat = hl7_obr.f27_Priority.Split('^');
                        // Field 27 is split on a literal '^', not the storage's component
                        // delimiter. "a^b^c^d^e^S" gives six parts, so the priority becomes "S". A
                        // bare "S" gives one part and falls back to "R".
                        if (pc_stat.Length < 6)
                        {
                            hl7_obr.f27_Priority = "R";
                        }
                        else if (String.IsNullOrWhiteSpace(pc_stat[5]))
                        {
                            // A sixth component that is empty or blank also falls back to routine
                            // "R".
                            hl7_obr.f27_Priority = "R";
                        }
                        else
                        {
                            hl7_obr.f27_Priority = pc_stat[5];
                        }

                        // field 20: last name & first name
                        var pc_name = hl7_obr.f20_Filler1.Split(storage_.ComponentDelimiter);
                        // Field 20 "SMITH^JOHN" with '^' as delimiter yields last name SMITH and
                        // first name JOHN. A single component leaves entered-by untouched.
                        if (pc_name.Length >= 2)
                        {
                            // This overwrites the order's field 10. When several requests under
                            // one order carry names, the last one processed wins.
                            hl7_orc.f10_EnteredBy = 
                                new xHL7PhysicianInfo(storage_)
                                {
                                    c02_LastName = pc_name[0],
                                    c03_FirstName = pc_name[1],
                                };
                        }

                    }
                }
            }

            // done
            return storage_;
        }
    }
}
