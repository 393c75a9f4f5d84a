/*
 * Translates HL7 order messages. Initialization sets the HL7 date-time format and builds race,
 * relationship and sex lookup tables, each enabled by a boolean parameter that defaults to true.
 * The translator reports itself as a workstation device and writes audit entries from the first
 * patient's name, internal ID and first order's filler number. Before each message passes on, it
 * rewrites the first patient's orders.
 */
using System;
using System.Diagnostics;
using System.Collections.Concurrent;

using System.Runtime.CompilerServices;

using prineTia.Framework;

namespace prineTia.Translator.WelriTorOrders
{
    public class QuaritoWelriTorOrders : xHl7TranslatorBase
    {
        public QuaritoWelriTorOrders(xModule module_, xParamDictionary params_, IPluginActivator activator_) : base(module_, params_, activator_)
        {
        }

        protected override void InitializeHl7Translator()
        {
            // The format carries fractional seconds and a time zone offset after the seconds.
            m_xHL7Impl.SetDateTimeFormat("yyyyMMddHHmmss.ffffzzzz");

            // Each table below is built only when its parameter is true.
            if (m_params.ParamBool("xlate_race", "true"))
            {
                m_mapRace = new xParamDictionary
                {
                    { "AA", "AA" },
                    { "WHITE", "CA" },
                    { "HISPANIC", "H" },
                    { "AMERICAN INDIAN OR ALASKA NATIVE", "NA" },
                    { "OTHER RACE", "O" },
                    { "ASIAN", "AS" },
                    { "NATIVE HAWAIIAN", "PI" }
                };
            }

            if (m_params.ParamBool("xlate_relationship", "true"))
            {
                m_mapRelationship = new xParamDictionary
                {
                    { "1", "SEL" }, { "2", "SPO" }, { "3", "CHD" }, { "4", "OTH" }
                };
            }

            if (m_params.ParamBool("xlate_sex", "true"))
            {
                m_mapSex = new xParamDictionary
                {
                    { "MALE", "M" }, { "FEMALE", "F" }, { "UNKNOWN", "U" },
                    { "M", "M" }, { "F", "F" }, { "U", "U" }
                };
            }
        }

        protected override xmDeviceInfoAvailable ProcessDeviceInfoReq(xmDeviceInfoReq xm_)
        {
            xmDeviceInfoAvailable xmmRet = new xmDeviceInfoAvailable(ModuleUid)
            {
                DevInfo = new DeviceInfo()
                {
                    DeviceUid = ModuleUid,
                    DeviceType = kvDeviceType.Workstation,
                    DeviceName = ModuleName,
                    DeviceDesc = m_module.description
                }
            };
            return xmmRet;
        }

        /// <summary>
        /// Any exception is logged with its stack trace only, so a failed audit does not stop the
        /// message.
        /// </summary>
        protected override void CreateAnAuditEntry( xHL7Storage storage_, kvStatusCode status_)
        {
            try
            {
                // An empty patient or ORC list throws here and is caught below.
                xHL7Patient patient = storage_.Header.Patients[0];
                // Builds "Last,First Initial", e.g. "DOE,JOHN Q".
                string patientName = $"{patient.f05_Patient.c01_LastName},{patient.f05_Patient.c02_FirstName} {patient.f05_Patient.c03_Initial}";
                string mrn = patient.f03_PatientIdInternal;
                string accessionNo = patient.ORC[0].f03_FillerOrderNumber;

                CreateAudit.CreateAuditEntry(m_AuditQueue, storage_, "AuditQueEntry", mrn, accessionNo, patientName, m_AuditLimit, status_);
            }
            catch (Exception e)
            {
                m_log.Error($"Exception: {e.StackTrace}");
            }
        }

        protected override xHL7Storage TranslateStorage(xHL7Storage storage_)
        {
            // A blank external patient ID is filled from the internal ID.
            if (string.IsNullOrWhiteSpace(storage_.Header.Patients[0].f02_PatientIdExternal))
            {
                storage_.Header.Patients[0].f02_PatientIdExternal = storage_.Header.Patients[0].f03_PatientIdInternal;
            }

            foreach (var orc in storage_.Header.Patients[0].ORC)
            {
                // Every order's point of care becomes the trimmed sending facility.
                orc.f13_EntersLocation.c01_PointOfCare = storage_.Header.f04_SendingFacility.Trim();

                // With no last name, the ID is set to the "default_ordeby" parameter, default
                // "Matrix".
                if (string.IsNullOrWhiteSpace(orc.f10_EnteredBy.c02_LastName))
                {
                    orc.f10_EnteredBy.c01_ID = m_params.ParamString("default_ordeby", "Matrix");
                }
                else
                {
                    // Components shift one place: e.g. ID "SMITH", last "JOHN" becomes last
                    // "SMITH", first "JOHN", ID empty. First name must be copied before last name
                    // is overwritten.
                    orc.f10_EnteredBy.c03_FirstName = orc.f10_EnteredBy.c02_LastName;
                    orc.f10_EnteredBy.c02_LastName = orc.f10_EnteredBy.c01_ID;
                    orc.f10_EnteredBy.c01_ID = string.Empty;
                }

                foreach (var obr in orc.OBR)
                {
                    // The collector is shifted the same way with no blank check, so an empty ID
                    // leaves an empty last name.
                    obr.f10_CollectorIndentifier.c03_FirstName = obr.f10_CollectorIndentifier.c02_LastName;
                    obr.f10_CollectorIndentifier.c02_LastName = obr.f10_CollectorIndentifier.c01_ID;
                    obr.f10_CollectorIndentifier.c01_ID = string.Empty;
                }
            }

            // The same storage object is returned, changed in place.
            return storage_;
        }
    }
}
