/*
 * Sets up an HL7 translator: initialization fixes the date-time format and, when the matching
 * parameters are true, fills the race, relationship and sex code maps. TranslateStorage can clear
 * every DG1 list, then calls SanitizeAll and stamps the header version as "2.3". Any exception is
 * added to the storage's ErrorList and the storage is returned anyway. The class also answers
 * device-info requests as a robotic device and writes audit entries to the audit queue or file.
 */
using System;
using prineTia.Framework;

namespace prineTia.Translator.TalveNix
{
	public class QuaritoTalveNix : xHl7TranslatorBase
	{
		public QuaritoTalveNix(xModule module_, xParamDictionary params_, IPluginActivator activator_) : base(module_, params_, activator_)
		{

		}

		protected override void InitializeHl7Translator()
		{
			m_xHL7Impl.SetDateTimeFormat(formatDate_: "yyyyMMddHHmmss");

			// Each map is created only when its parameter reads true, with "true" passed as the
			// second argument; otherwise the field is left untouched.
			if (m_params.ParamBool(paramName_: "xlate_race", "true"))
			{
				m_mapRace = new xParamDictionary
				{
					{ "AA","B" },
					{ "CA","C" },
					{ "H","H" },
					{ "NA","I" },
					{ "O","O" },
					{ "AS","A" },
					{ "U","X" }
				};
			}
			if (m_params.ParamBool(paramName_: "xlate_relationship", "true"))
			{
				m_mapRelationship = new xParamDictionary
				{
					{ "SEL", "1" },
					{ "SPO", "2" },
					{ "OTH", "5" }
				};
			}
			if (m_params.ParamBool(paramName_: "xlate_sex", "true"))
			{
				m_mapSex = new xParamDictionary
				{
					{ "M", "M" },
					{ "F", "F" },
					{ "U", "U" }
				};
			}
		}

		protected override xmDeviceInfoAvailable ProcessDeviceInfoReq(xmDeviceInfoReq xm_)
		{
			xmDeviceInfoAvailable xm = new xmDeviceInfoAvailable(ModuleUid);
			xm.DevInfo = new DeviceInfo
				{
					DeviceUid = ModuleUid,
				DeviceType = kvDeviceType.dtRobotic,
				DeviceName = ModuleName,
				DeviceDesc = m_module.description
			};
			return xm;
		}

		protected override xHL7Storage TranslateStorage(xHL7Storage storage_)
		{
			try
			{
				// exclude DG1
				if (m_params.ParamBool("exclude_dg1", "true"))
				{
					// DG1 lists are emptied in three places: OBRs directly under the patient, OBRs
					// nested under each ORC, and the PV1.
					foreach (xHL7Patient patient in storage_.Header.Patients)
					{
						foreach (xHL7ObservationRequest obr in patient.OBR)
							obr.DG1 = new System.Collections.Generic.List<xHL7DG1>();
						foreach (xHL7CommonOrderSegment orc in patient.ORC)
							foreach (xHL7ObservationRequest obr in orc.OBR)
								obr.DG1 = new System.Collections.Generic.List<xHL7DG1>();
						patient.PV1.DG1 = new System.Collections.Generic.List<xHL7DG1>();
					}
				}
				SanitizeAll(storage_: storage_, false);

				// The version is set only on success; if an earlier step throws, the storage
				// returns with its version unchanged.
				storage_.Header.f12_VersionId = "2.3";
				return storage_;
			}
			catch (Exception ex)
			{
				storage_.ErrorList.Add("Obmelor Exception:\n" + ex.Message);
			}
			return storage_;
		}

		protected override void CreateAnAuditEntry(xHL7Storage storage_, kvStatusCode status_)
		{
			// Reads only the first patient and its first ORC, so an empty Patients or ORC list
			// throws here, outside any try.
			xHL7Patient patient = storage_.Header.Patients[0];
			// Builds "Last,First Initial", e.g. "Doe,Jane Q".
			string name = patient.f05_Patient.c01_LastName + "," + patient.f05_Patient.c02_FirstName + " " + patient.f05_Patient.c03_Initial;
			string mrn = patient.f03_PatientIdInternal;
			string accNum = patient.ORC[0].f02_PlacerOrderNumber;
			CreateAudit.CreateAuditEntry(messageQ_: m_AuditQueue, storage_: storage_,
				responseQName_: "AuditQueEntry", mrn_: mrn, accNum_: accNum, patientNmae_: name, auditLimit_: m_AuditLimit, status_: status_);
		}
		protected override void CreateFileAuditEntry(string message_, kvStatusCode status_)
		{
			CreateAudit.CreateAuditEntry(messageQ_: m_AuditFile, message_: message_, sender_: "File Audit", auditLimit_: m_AuditLimit, status_: status_);
		}
	}
}
