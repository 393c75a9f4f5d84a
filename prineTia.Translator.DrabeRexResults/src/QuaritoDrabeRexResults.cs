/*
 * Rewrites an incoming HL7 result message before it is passed on. Initialization sets a
 * minute-precision date format and, depending on parameters, code maps for race, relationship and
 * sex. TranslateStorage works only on the first patient: it sanitizes the message and blanks the
 * acknowledgement types. For each order request it then copies matching ZPS facility details into
 * OBR-21, drops every ED-type OBX, and finally clears the ZPS segments. Failures are recorded on
 * the storage or in the log rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using prineTia.Framework;


namespace prineTia.Translator.DrabeRexResults
{
    public class QuaritoDrabeRexResults : prineTia.Framework.xHl7TranslatorBase
    {
        public QuaritoDrabeRexResults(xModule module_, xParamDictionary params_, IPluginActivator activator_)
        : base(module_, params_, activator_)
        {
        }


        protected override void InitializeHl7Translator()
        {
            m_xHL7Impl.SetDateTimeFormat("yyyyMMddHHmm");
            // Each map is built only when its parameter is true, and a missing parameter counts as
            // "true".
            if (m_params.ParamBool("xlate_race", "true"))
            {
                m_mapRace = new xParamDictionary()
                {{"AA","B"},{"CA","C"},{"H","H"},{"NA","I"},{"O","O"},{"AS","A"}};
            }
            if (m_params.ParamBool("xlate_relationship", "true"))
            {
                // SPO and OTH both become "2", so the outgoing code cannot tell them apart.
                m_mapRelationship = new xParamDictionary()
                {{"SEL","1"},{"SPO","2"},{"OTH","2"}};
            }
            if (m_params.ParamBool("xlate_sex", "true"))
            {
                // M and F pass through unchanged and U becomes N.
                m_mapSex = new xParamDictionary()
                {{"M","M"},{"F","F"},{"U","N"}};
            }
        }

        protected override xmDeviceInfoAvailable ProcessDeviceInfoReq(xmDeviceInfoReq xm_)
        {
            // The reply describes this module itself, and nothing from the request is read.
            xmDeviceInfoAvailable xmAvail = new xmDeviceInfoAvailable(ModuleUid);
            xmAvail.DevInfo = new DeviceInfo
            {
                DeviceUid = ModuleUid,
                DeviceType = kvDeviceType.Hl7DeviceGeneral,
                DeviceName = ModuleName,
                DeviceDesc = m_module.description
            };
            return xmAvail;
        }

        protected override xHL7Storage TranslateStorage(xHL7Storage storage_)
        {
            try
            {

                // Sanitizing runs first so every later step works on the sanitized values.
                SanitizeAll(storage_, true);

                // Do not acknowledge
                storage_.Header.f15_AcceptAckType = string.Empty;
                storage_.Header.f16_ApplicationAckType = string.Empty;

                // The message's own component delimiter is used, so the built OBR-21 parses as
                // components of that message.
                char componentDelimiter = storage_.ComponentDelimiter;

                // A message with no patients throws here, and the catch below records the error.
                foreach (xHL7CommonOrderSegment orc in storage_.Header.Patients[0].ORC)
                {
                    foreach (xHL7ObservationRequest obr in orc.OBR)
                    {
                        if (storage_.Header.Patients[0].ZPS.Count > 0)
                        {
                            // The first ZPS whose facility mnemonic equals OBR-24 is used, and
                            // with no match OBR-21 is left unchanged.
                            xHL7ZPS zps = storage_.Header.Patients[0].ZPS.Find(z => z.f02_FacilityMnemonic == obr.f24_DiagnosticServiceId);
                            if (zps != null)
                            {
                                // The field holds nine values joined by eight delimiters, with the
                                // director as "First Last" and no trailing delimiter. With '^'
                                // this gives "MN^Name^Addr^City^ST^Zip^Ann Lee^Phone^Clia", and a
                                // null CLIA number leaves the field ending in '^'.
                                StringWriter building_location = new StringWriter();
                                building_location.Write(string.Format("{0}{1}", zps.f02_FacilityMnemonic, componentDelimiter));
                                building_location.Write(string.Format("{0}{1}", zps.f03_FacilityName, componentDelimiter));
                                building_location.Write(string.Format("{0}{1}", zps.f04_FacilityAddress.c01_Address, componentDelimiter));
                                building_location.Write(string.Format("{0}{1}", zps.f04_FacilityAddress.c03_City, componentDelimiter));
                                building_location.Write(string.Format("{0}{1}", zps.f04_FacilityAddress.c04_State, componentDelimiter));
                                building_location.Write(string.Format("{0}{1}", zps.f04_FacilityAddress.c05_Zip, componentDelimiter));
                                building_location.Write(string.Format("{0} {1}{2}", zps.f07_Director.c03_FirstName, zps.f07_Director.c02_LastName, componentDelimiter));
                                building_location.Write(string.Format("{0}{1}", zps.f05_FacilityPhone, componentDelimiter));
                                building_location.Write(zps.f09_CliaNumber ?? "");
                                obr.f21_Filler2 = building_location.ToString();
                            }
                       }
                        // After a removal, i is stepped back so the item shifted into slot i is
                        // checked too. For example, ED results at indexes 0 and 1 are both
                        // removed.
                        for (int i = 0; i < obr.OBX.Count; ++i)
                        {
                            if (obr.OBX[i].f02_ValueType == "ED")
                            {
                                obr.OBX.RemoveAt(i);
                                --i;
                            }
                        }
                    }
                }
                // ZPS is emptied only after every OBR is processed, because the lookup above needs
                // it. Afterwards the facility data remains only in OBR-21.
                storage_.Header.Patients[0].ZPS = new List<xHL7ZPS>();
            }
            catch (Exception e)
            {
                // The storage is still returned, possibly partly modified, with the exception
                // message added to its error list.
                storage_.ErrorList.Add("eClinical Exception:\n" + e.Message);
            }
            return storage_;
        }

        protected override void CreateAnAuditEntry(xHL7Storage storage_, kvStatusCode status_)
        {
            try
            {
                xHL7Patient patient = storage_.Header.Patients[0];
                // This builds a name such as "Lee,Ann M", with a trailing space when there is no
                // initial.
                string patient_name = patient.f05_Patient.c01_LastName + "," +
                                      patient.f05_Patient.c02_FirstName + " " +
                                      patient.f05_Patient.c03_Initial;
                string mrn = patient.f03_PatientIdInternal;
                // The accession is the first order's placer number, and an empty ORC list throws
                // into the catch.
                string accession = patient.ORC[0].f02_PlacerOrderNumber;

                CreateAudit.CreateAuditEntry(m_AuditQueue, storage_, "AuditQueEntry", mrn, accession, patient_name, m_AuditLimit, status_);
            }
            catch (Exception e)
            {
                // Only the stack trace is logged, not the exception message.
                m_log.Error("Exception: " + e.StackTrace);
            }
        }

        protected override void CreateFileAuditEntry(string message_, kvStatusCode status_)
        {
            try
            {

                CreateAudit.CreateAuditEntry(m_AuditFile, message_, "File Audit", m_AuditLimit, status_);
            }
            catch (Exception e)
            {
                m_log.Error("Exception: " + e.StackTrace);
            }
        }

    }
}
