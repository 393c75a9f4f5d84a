/*
 * Rewrites HL7 result messages in place through the framework's translator base. Initialization
 * fixes the date-time format and builds optional code-translation maps, each switched on by its
 * own boolean parameter. Device-info requests are answered with this module's identity. Each
 * storage object passed to TranslateStorage is sanitized, has its acknowledgment types cleared and
 * its orders and patient visits reshaped, then is returned.
 */
using System;
using prineTia.Framework;

namespace prineTia.Translator.CureMdResults
{
    public class QuaritoCureMdResults : xHl7TranslatorBase
    {
        public QuaritoCureMdResults(xModule module_, xParamDictionary params_, IPluginActivator activator_)
            : base(module_, params_, activator_)
        {
        }

        /// <summary>
        /// Each map is built only when its parameter is true. Race, relationship and sex default to
        /// off and priority defaults to on, so an unconfigured module prepares only the priority
        /// map.
        /// </summary>
        protected override void InitializeHl7Translator()
        {
            // Fourteen digits with no separators: four for the year, then two each for month, day,
            // hour, minute and second.
            m_xHL7Impl.SetDateTimeFormat("yyyyMMddHHmmss");

            if (m_params.ParamBool("xlate_race", "false") == true)
            {
                m_mapRace = new xParamDictionary();
                // Keys are the short incoming codes; values are what the translator writes in
                // their place.
                m_mapRace.Add("AA", "2054-5");
                m_mapRace.Add("CA", "2106-3");
                m_mapRace.Add("NA", "1002-5");
                m_mapRace.Add("O", "2131-1");
                m_mapRace.Add("AS", "2028-9");
                m_mapRace.Add("PI", "2076-8");
            }

            if (m_params.ParamBool("xlate_relationship", "false") == true)
            {
                m_mapRelationship = new xParamDictionary();
                m_mapRelationship.Add("SEL", "1");
                m_mapRelationship.Add("SPO", "2");
                m_mapRelationship.Add("CHD", "3");
                m_mapRelationship.Add("OTH", "4");
            }

            if (m_params.ParamBool("xlate_sex", "false") == true)
            {
                m_mapSex = new xParamDictionary();
                m_mapSex.Add("M", "MALE");
                m_mapSex.Add("F", "FEMALE");
                m_mapSex.Add("U", "UNKNOWN");
            }

            if (m_params.ParamBool("xlate_priority", "true") == true)
            {
                m_mapPriority = new xParamDictionary();

                m_mapPriority.Add("A", "Asap");
                m_mapPriority.Add("C", "Callback");
                m_mapPriority.Add("P", "Preop");
                m_mapPriority.Add("PRN", "AsNeeded");
                m_mapPriority.Add("R", "Normal");
                m_mapPriority.Add("S", "Stat");
                m_mapPriority.Add("T", "CriticalTiming");
            }
        }

        protected override xmDeviceInfoAvailable ProcessDeviceInfoReq(xmDeviceInfoReq xm_)
        {
            xmDeviceInfoAvailable mxInfoAvailable = new xmDeviceInfoAvailable(ModuleUid);
            // The identity is built from this module's own uid, name and configured description.
            mxInfoAvailable.DevInfo = new DeviceInfo
            {
                DeviceUid = this.ModuleUid,
                DeviceType = kvDeviceType.DeviceTypeHl7Translator,
                DeviceName = this.ModuleName,
                DeviceDesc = base.m_module.description
            };
            return mxInfoAvailable;
        }

        protected override xHL7Storage TranslateStorage(xHL7Storage storage_)
        {
            // An exception ends the patient loop partway, so earlier patients stay rewritten and
            // later ones keep their original orders and PV1.
            try
            {
                // Sanitize all special characters
                SanitizeAll(storage_, true);

                // Clear the acknowledgment types
                storage_.Header.f15_AcceptAckType = String.Empty;
                // Both acknowledgment fields become empty strings rather than null.
                storage_.Header.f16_ApplicationAckType = String.Empty;

                foreach (xHL7Patient patient in storage_.Header.Patients)
                {
                    foreach (xHL7CommonOrderSegment orc in patient.ORC)
                    {
                        // Each order becomes RE, and the placer number takes the filler's value,
                        // empty or not, so the filler number appears in both fields.
                        orc.f01_OrderControl = "RE";
                        orc.f02_PlacerOrderNumber = orc.f03_FillerOrderNumber;
                        orc.f05_OrderStatus = String.Empty;
                    }

                    // Not allowed
                    patient.PV1 = null;
                }
            }
            catch (Exception err)
            {
                // The storage is still returned with the message recorded, so callers must check
                // ErrorList to detect the failure.
                storage_.ErrorList.Add("CureMD Exception:\n" + err.Message);
            }
            return storage_;
        }
    }
}
