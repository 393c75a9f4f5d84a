/*
 * Translates HL7 storage for this interface. Initialization sets the date-time format and, if
 * enabled by parameters, code maps for race, relationship and sex. Device-info requests return
 * this module's identity, and audit entries take patient and order fields from the first patient.
 * TranslateStorage edits the storage in place: it makes sure a visit exists, stamps the sending
 * facility's namespace as the location, trims placer order numbers, sets requested timestamps, and
 * turns MEDn/LASTn observation results into medication entries on the visit.
 */
using System;
using System.Xml.Serialization;

using prineTia.Framework;

namespace prineTia.Translator.LanveNia
{
    public class TmpLanveNia : xHl7TranslatorBase
    {
        public TmpLanveNia(xModule module_, xParamDictionary params_, IPluginActivator activator_) : base(module_, params_, activator_) { }

        /// <summary>
        /// initializes stuff
        /// </summary>
        protected override void InitializeHl7Translator()
        {
            m_xHL7Impl.SetDateTimeFormat("yyyyMMddHHmmss.ffffzzzz");

            // Each map is assigned only when its parameter is true, and each parameter defaults to
            // "true"; when one is false, the field is not set here.
            if (m_params.ParamBool("xlate_race", "true"))
                m_mapRace = new xParamDictionary { { "B", "AA" }, { "C", "CA" }, { "H", "H" }, { "I", "NA" }, { "O", "O" }, {"A","AS" } };

            if (m_params.ParamBool("xlate_relationship", "true"))
                m_mapRelationship = new xParamDictionary { { "1", "SEL" }, { "2", "SPO" }, { "3", "OTH" } };

            if (m_params.ParamBool("xlate_sex", "true"))
                m_mapSex = new xParamDictionary { { "M", "M" }, { "F", "F" }, { "N", "U" } };
        }

        /// <summary>
        /// process device info request
        /// </summary>
        protected override xmDeviceInfoAvailable ProcessDeviceInfoReq(xmDeviceInfoReq xm_)
        {
            xmDeviceInfoAvailable dia = new xmDeviceInfoAvailable(ModuleUid);
            dia.DevInfo = new DeviceInfo()
            {
                DeviceUid = ModuleUid,
                DeviceType = kvDeviceType.InterfaceEngine,
                DeviceName = ModuleName,
                DeviceDesc = m_module.description,
            };
            return dia;
        }

        protected override void CreateAnAuditEntry(xHL7Storage storage_, kvStatusCode status_)
        {
            try
            {
                // Only the first patient and its first common order are read, and any failure
                // here, such as an empty list, is caught below.
                xHL7Patient patient = storage_.Header.Patients[0];
                string modifiedName = patient.f05_Patient.c01_LastName + "," + patient.f05_Patient.c02_FirstName + " " + patient.f05_Patient.c03_Initial;
                string serPatId = patient.f03_PatientIdInternal;
                string serAccNum = patient.ORC[0].f03_FillerOrderNumber;

                CreateAudit.CreateAuditEntry(m_AuditQueue, storage_, "AuditQueEntry", serPatId, serAccNum, modifiedName, m_AuditLimit, status_);
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, and only its stack trace is written.
                m_log.Error("Exception: " + ex.StackTrace);
            }
        }

        protected override xHL7Storage TranslateStorage(xHL7Storage storage_)
        {
            // This message timestamp is the fallback for orders that carry no transaction time.
            DateTimeOffset currentTime = storage_.Header.f07_Timestamp;
            xHL7Visit pv1 = storage_.Header.Patients[0].PV1;
            // A missing visit is created here because the medication entries below are added to
            // it.
            if (storage_.Header.Patients[0].PV1 == null)
            {
                pv1 = new xHL7Visit(storage_);
                pv1.f03_PatientLocation.c01_PointOfCare = storage_.Header.f04_SendingFacility.NameSpaceID;
                storage_.Header.Patients[0].PV1 = pv1;
            }

            foreach (xHL7CommonOrderSegment orcOrder in storage_.Header.Patients[0].ORC)
            {

                orcOrder.f13_EntersLocation.c01_PointOfCare = storage_.Header.f04_SendingFacility.NameSpaceID;

                foreach (xHL7ObservationRequest obr in orcOrder.OBR)
                {
                    // Only the first component is kept, so "123^X" with a '^' delimiter becomes
                    // "123"; a value without a delimiter is left as is.
                    string[] components = obr.f02_PlacerOrderNumber.Split(storage_.ComponentDelimiter);
                    if (components.Length > 1)
                        obr.f02_PlacerOrderNumber = components[0];

                    // DateTime.MinValue marks an unset transaction time.
                    if (orcOrder.f09_TransactionDateTime == DateTime.MinValue)
                        obr.f06_RequestedTimeStamp = currentTime;
                    else
                        obr.f06_RequestedTimeStamp = orcOrder.f09_TransactionDateTime;

                    // create the medications from the OBXs
                    for (Int32 i = 1; i < 11; i++)
                    {
                        // The loop checks MED1 through MED10.
                        String medName = "MED" + i.ToString();
                        xHL7Result medRes = obr.OBX.Find((o) => { return o.f03_TestIds.c01_TestId == medName; });

                        // A missing result, or one whose value is "NONE" in any letter case, adds
                        // no medication.
                        if (medRes != null && medRes.f05_ResultValues.ToUpper() != "NONE")
                        {
                            xHL7MXO mxoMed = new xHL7MXO(storage_);
                            // The sequence number is the slot index plus one, so MED1 gets
                            // sequence 2.
                            mxoMed.f01_SequenceNr = i + 1;
                            mxoMed.f02_Medications = new xHL7MedicationInfo(storage_);
                            mxoMed.f02_Medications.c02_MedicationName = medRes.f05_ResultValues;

                            String lastName = "LAST" + i.ToString();
                            // The matching LASTn result is optional and supplies the last-taken
                            // value.
                            xHL7Result lastRes = obr.OBX.Find((o) => { return o.f03_TestIds.c01_TestId == lastName; });

                            if (lastRes != null)
                            {
                                mxoMed.f02_Medications.c03_LastTaken = lastRes.f05_ResultValues;
                            }

                            // Every order and request adds to the same visit, so a MEDn found in
                            // two requests gives two entries with the same sequence number.
                            pv1.MXO.Add(mxoMed);
                        }
                    }
                }
            }

            return storage_;
        }
    }
}
