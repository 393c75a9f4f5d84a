/*
 * An HL7 translator module that sets a fourteen-digit timestamp format and, when the matching
 * boolean parameters are on (they default to true), builds code-to-text maps for race,
 * relationship and sex. It reports itself as a billing device. For the storage passed in, it
 * sanitizes the message, blanks both acknowledgement type fields, copies the first patient's first
 * order filler number into the visit id and then drops every order segment, recording any
 * exception in the storage's error list instead of throwing.
 */
using System;
using System.Collections.Generic;
using prineTia.Framework;

namespace prineTia.Translator.GarlaTo
{
    public class QuaritoGarlaTo : xHl7TranslatorBase
    {
        public QuaritoGarlaTo(xModule module_, xParamDictionary params_, IPluginActivator activator_) : base(module_, params_, activator_) { }

        protected override void InitializeHl7Translator()
        {
            // The pattern runs year through seconds with no separators.
            m_xHL7Impl.SetDateTimeFormat("yyyyMMddHHmmss");

            if (m_params.ParamBool("xlate_race", "true"))
            {
                m_mapRace = new xParamDictionary()
                    {
                        { "AA", "BLACK OR AFRICAN AMERICAN" },
                        { "CA", "WHITE" },
                        { "H", "HISPANIC" },
                        { "NA", "AMERICAN INDIAN OR ALASKA NATIVE" },
                        { "O", "OTHER RACE" },
                        { "AS", "ASIAN" },
                        { "PI", "NATIVE HAWAIIAN" }
                    };
            }
            if (m_params.ParamBool("xlate_relationship", "true"))
            {
                // Relationship codes become numeric strings; for example, "SPO" is sent as "2".
                m_mapRelationship = new xParamDictionary()
                    {
                        { "SEL", "1" },
                        { "SPO", "2" },
                        { "CHD", "3" },
                        { "OTH", "4" }
                    };
            }
            if (m_params.ParamBool("xlate_sex", "true"))
            {
                m_mapSex = new xParamDictionary()
                    {
                        { "M", "MALE" },
                        { "F", "FEMALE" },
                        { "U", "UNKNOWN" }
                    };
            }
        }

        protected override xmDeviceInfoAvailable ProcessDeviceInfoReq(xmDeviceInfoReq xm_)
        {
            xmDeviceInfoAvailable xmDevAvail = new xmDeviceInfoAvailable(ModuleUid);
            xmDevAvail.DevInfo = new DeviceInfo()
            {
                DeviceUid = ModuleUid,
                DeviceType = kvDeviceType.kvBilling,
                DeviceName = ModuleName,
                DeviceDesc = m_module.description
            };
            return xmDevAvail;
        }

        protected override xHL7Storage TranslateStorage(xHL7Storage storage_)
        {
            try
            {
                this.SanitizeAll(storage_, true);
                storage_.Header.f15_AcceptAckType = string.Empty;
                storage_.Header.f16_ApplicationAckType = string.Empty;

                // Read the filler number before the order list is replaced on the next line, or it
                // would be lost. A missing patient or order here throws and lands in the catch
                // below.
                string accountId = storage_.Header.Patients[0].ORC[0].f03_FillerOrderNumber;
                storage_.Header.Patients[0].ORC = new List<xHL7CommonOrderSegment>();
                storage_.Header.Patients[0].PV1.f19_VisitId = accountId;
            }
            catch (Exception ex)
            {
                // Changes made before the failure stay in the returned storage.
                storage_.ErrorList.Add("Pritevel Exception:\n" + ex.Message);
            }
            return storage_;
        }
    }
}
