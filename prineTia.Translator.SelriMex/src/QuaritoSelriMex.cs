/*
 * Translates stored HL7 messages and sends them to a connector. Initialization sets the date-time
 * format and builds up to three code tables (race, relationship, sex), each switched by a
 * parameter. Queued messages go through the base translate-and-validate path. The TranslateStorage
 * override sanitizes the message, clears two acknowledgment header fields, serializes it with a
 * trailing form feed, and writes it using res1_ endpoint settings.
 */
using prineTia.Framework;

namespace prineTia.Translator.SelriMex
{
    public class QuaritoSelriMex : xHl7TranslatorBase
    {
        public QuaritoSelriMex(xModule module_, xParamDictionary params_, IPluginActivator activator_) :
            base(module_, params_, activator_)
        {
        }

        protected override void InitializeHl7Translator()
        {
            m_xHL7Impl.SetDateTimeFormat("yyyyMMddHHmmss");

            // This flag defaults to false, unlike the relationship and sex flags, so the race
            // table stays unset unless it is configured.
            if (m_params.ParamBool("xlate_race", "false"))
            {
                m_mapRace = new xParamDictionary
                {
                    {"AA", "BLACK OR AFRICAN AMERICAN"},
                    {"CA", "WHITE"},
                    {"H", "HISPANIC"},
                    {"NA", "AMERICAN INDIAN OR ALASKA NATIVE"},
                    {"O", "OTHER RACE"},
                    {"AS", "ASIAN"},
                    {"PI", "NATIVE HAWAIIAN"}
                };
            }

            if (m_params.ParamBool("xlate_relationship", "true"))
            {
                m_mapRelationship = new xParamDictionary
                {
                    {"SEL", "P"},
                    {"SPO", "S"},
                    {"CHD", "C"},
                    {"SON", "C"},
                    {"DAU", "C"},
                    {"OTH", "O"},
                    {"BRO", "R"},
                    {"SIS", "R"}
                };
            }

            if (m_params.ParamBool("xlate_sex", "true"))
            {
                // In this table, "U" maps to an empty string, so unknown sex becomes blank instead
                // of passing through as "U".
                m_mapSex = new xParamDictionary
                {
                    {"M", "M"},
                    {"F", "F"},
                    {"U", ""}
                };
            }
        }

        protected override xmDeviceInfoAvailable ProcessDeviceInfoReq(xmDeviceInfoReq xm_)
        {
            xmDeviceInfoAvailable m = new xmDeviceInfoAvailable(ModuleUid);
            m.DevInfo = new DeviceInfo
            {
                DeviceUid = ModuleUid,
                DeviceType = kvDeviceType.XLateHL7,
                DeviceName = ModuleName,
                DeviceDesc = m_module.description
            };
            return m;
        }

        protected override xHL7Storage TranslateStorage(xHL7Storage storage_)
        {
            try
            {
                SanitizeAll(storage_, true);

                // These clear MSH-15 and MSH-16, the accept and application acknowledgment types,
                // before the message is serialized.
                storage_.Header.f15_AcceptAckType = string.Empty;
                storage_.Header.f16_ApplicationAckType = string.Empty;
                var xb = new PacketBuffer();
                storage_.DateTimeFormat = "yyyyMMddHHmmss";
                storage_.Serialize(xb);
                // The form feed goes after the serialized message, so the bytes written always end
                // with that control character.
                xb.Write(eAstmControlChar.FF);
                // Any missing res1_ parameter is stored as a null value under its key.
                var p = new xParamDictionary {
                    {"endpoint", m_params.ParamString("res1_endpoint", null)},
                    {"method", m_params.ParamString("res1_method", null)},
                    {"content_type", m_params.ParamString("res1_content_type", null)},
                    {"accept", m_params.ParamString("res1_accept", null)}
                };

                WriteDataToConnector(m_ResourceUid, xb, p);
                // This flag is set only when the write returns without throwing.
                m_MessageSent = true;
            }
            catch (System.Exception e)
            {
                // The exception is recorded on the storage instead of being rethrown, and the same
                // storage is still returned, so callers must check ErrorList.
                storage_.ErrorList.Add("SelriMex Exception:\n" + e.Message);
            }

            return storage_;
        }

        protected override xHL7Storage ProcessDeviceQueDerived(xHL7LogEntry msg_)
        {
            // The stored message is translated; TranslateStorage posts it to the endpoint itself.
            return TranslateAndValidateStorage(msg_.Storage);
        }
    }
}
