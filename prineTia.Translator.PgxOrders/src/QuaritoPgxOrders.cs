/*
 * Turns a batch of HL7 patient orders into an Excel workbook with one two-column block per
 * patient, and saves it as a timestamped .xlsx file. TranslateStorage gets a sheet from
 * InitializeWorkbook and labels column A from ColA. For each patient it fills demographic rows
 * 1–16, current medications from row 17, question answers in rows 26–32 and rs#/genotype pairs
 * from row 33 down. After saving the file it calls onPacketSent and sets m_MessageSent; any
 * exception is added to storage_.ErrorList instead.
 */
using System;
using prineTia.Framework;
using OfficeOpenXml;
using System.IO;

namespace prineTia.Translator.PgxOrders
{
	public class QuaritoPgxOrders : prineTia.Framework.xHl7TranslatorBase
	{
		/// <summary>
		/// Row labels for column A, where entry i-1 labels row i. With 33 entries, "Current
		/// medications" is row 17, the blank entries are rows 18–25 for more medications, and
		/// indexes 25–31 are question labels matched against OBX test names.
		/// </summary>
		private string[] ColA = new string[]
		{
			"Accession number",
			"First name",
			"Last name",
			"Middle initial",
			"",
			"Facility",
			"Ordering physician",
			"DOB",
			"SSN",
			"Gender",
			"Ethnicity",
			"Collection date",
			"Received date",
			"Report generated",
			"Specimen type",
			"Report format type",
			"Current medications",
			"",
			"",
			"",
			"",
			"",
			"",
			"",
			"",
			"MEDICATIONS THAT HAVE BEEN PROBLEMATIC",
			"MEDICATION ALLERGIES",
			"BRIEF MEDICAL HISTORY",
			"Renal function",
			"Smoker",
			"Daily or nearly daily alcohol intake",
			"Language",
			""
		};

		// Constructors
		public QuaritoPgxOrders(
			xModule module_,
			xParamDictionary params_,
			IPluginActivator activator_)
		:
			base(module_, params_, activator_)
		{

		}
		// Constructors

		// Methods
		protected override void InitializeHl7Translator()
		{
			m_xHL7Impl.SetDateTimeFormat("yyyyMMddHHmmss");

			// ParamBool defaults to "true", so each lookup map is built unless its parameter turns
			// it off.
			if (m_params.ParamBool("xlate_race", "true"))
			{
				m_mapRace = new xParamDictionary { 
					{ "AA", "BLACK OR AFRICAN AMERICAN" },
					{ "CA", "WHITE" },
					{ "H",  "HISPANIC" },
					{ "NA", "AMERICAN INDIAN OR ALASKA NATIVE" },
					{ "O", "OTHER RACE" },
					{ "AS", "ASIAN" },
					{ "PI", "NATIVE HAWAIIAN" }
				};
			}
			if (m_params.ParamBool("xlate_relationship", "true"))
			{
				m_mapRelationship = new xParamDictionary { 
					{ "SEL", "1" },
					{ "SPO", "2" },
					{ "CHD", "3" },
					{ "OTH", "4" }
				};
			}
			if (m_params.ParamBool("xlate_sex", "true"))
			{
				m_mapSex = new xParamDictionary { 
					{ "M", "MALE" },
					{ "F", "FEMALE" },
					{ "U", "UNKNOWN" } 
				};
			}
		}
		/// <summary>
		/// Reports this module's own uid, name and description as a device of type Module.
		/// </summary>
		protected override xmDeviceInfoAvailable ProcessDeviceInfoReq(xmDeviceInfoReq xm_)
		{
			xmDeviceInfoAvailable xMsg_ = new xmDeviceInfoAvailable(this.ModuleUid);
			DeviceInfo dev_ = new DeviceInfo();

			dev_.DeviceUid = this.ModuleUid;
			dev_.DeviceType = kvDeviceType.Module;
			dev_.DeviceName = this.ModuleName;
			dev_.DeviceDesc = m_module.description;
			xMsg_.DevInfo = dev_;

			return xMsg_;
		}
		protected override xHL7Storage TranslateStorage(xHL7Storage storage_)
		{
			try
			{
				ExcelPackage p = InitializeWorkbook();
				ExcelWorksheet ws = p.Workbook.Worksheets["Sheet1"];

				this.SanitizeAll(storage_, true);

				// Writes ColA[i-1] into row i, so index 0 lands in A1; the loop stops at i = 32,
				// labelling rows 1–32.
				for (int i = 1; i < ColA.Length; i++)
				{
					ws.Cells[string.Format("A{0}", i)].Value = ColA[i-1];
				}

				int answersStartRow;
				int patienResultsStartRow;
				
				// 33 is the first row below the labelled block, where every patient's genotype
				// section starts.
				answersStartRow = 33;
				patienResultsStartRow = answersStartRow;

				int iPatientCount = storage_.Header.Patients.Count;
				m_log.Debug2("Processing " + iPatientCount.ToString() + " Patients");

				// Create the patient Header for each patient
				patienResultsStartRow = answersStartRow;
				// Merges columns j and j+1 in rows 1–33 so each patient's value spans two columns;
				// with two patients this merges B:C and D:E.
				for (int i = 1; i < answersStartRow + 1; i++)
				{
					for (int j = 2; j < iPatientCount * 2 + 1; j += 2)
					{
						ws.Cells[i, j, i, j + 1].Merge = true;
					}
				}

				int startRow = 17;
				int row = 17;
				// Row 26 is the first question row. Medications fill rows 17–25, and any
				// medication reaching row 26 is appended with a comma to row 25 instead.
				const int numberOfPatientResultCells = 26;
				int currentColumn = 2; // since we have a row header in column A
				int patientOutputcount = 1;
				m_log.Debug2("Starting Patient Processing");
				foreach (xHL7Patient p_ in storage_.Header.Patients)
				{
					// Prepare what we will be outputting
					string doctor = p_.ORC[0].f12_OrderingProvider.c06_prefix + " " + p_.ORC[0].f12_OrderingProvider.c02_LastName;
					// Header dates come only from the first ORC and its first OBR.
					string collectedDateTime = p_.ORC[0].OBR[0].f07_CollectedTimeStamp.ToString("MM/dd/yyyy");
					string receivedDateTime = p_.ORC[0].OBR[0].f14_ReceivedTimeStamp.ToString("MM/dd/yyyy");
					string timeStamp = DateTime.Now.ToString("MM/dd/yyyy");
					string specimenSource = p_.ORC[0].OBR[0].f15_SpecimenSource;
					
					m_log.Debug2("Processing " + p_.f05_Patient.c01_LastName + ", " + p_.f05_Patient.c02_FirstName);
					xHL7Visit v_ = p_.PV1;
					// A null location description becomes an empty string in the Facility cell.
					string location = v_.f03_PatientLocation.c09_LocationsDescription ?? "";

					// Write out the header information for the patient
					ws.Cells[1, currentColumn].Value = p_.ORC[0].f03_FillerOrderNumber;
					ws.Cells[2, currentColumn].Value = p_.f05_Patient.c02_FirstName;
					ws.Cells[3, currentColumn].Value = p_.f05_Patient.c01_LastName;
					ws.Cells[4, currentColumn].Value = p_.f05_Patient.c03_Initial;
					ws.Cells[6, currentColumn].Value = location;
					ws.Cells[7, currentColumn].Value = doctor;
					ws.Cells[8, currentColumn].Value = p_.f07_DOB.ToString("MM/dd/yyyy");
					ws.Cells[9, currentColumn].Value = p_.f19_SSN;
					ws.Cells[10, currentColumn].Value = p_.f08_sex;
					ws.Cells[11, currentColumn].Value = p_.f10_Race.c02_Text;
					ws.Cells[12, currentColumn].Value = collectedDateTime;
					ws.Cells[13, currentColumn].Value = receivedDateTime;
					ws.Cells[14, currentColumn].Value = timeStamp;
					ws.Cells[15, currentColumn].Value = specimenSource;

					// Matches the row 16 label case-insensitively; when no OBX has that name the
					// cell gets "F01".
					xHL7Result report_format = v_.OBX.Find(delegate(xHL7Result q) { return q.f03_TestIds.c02_TestName.ToUpper() == "Report format type".ToUpper(); });
					if (report_format != null)
					{
						ws.Cells[16, currentColumn].Value = report_format.f05_ResultValues;
					}
					else
					{
						ws.Cells[16, currentColumn].Value = "F01";
					}

					// Write out profile information about this patient

					// Collect the Current Medication list
					row = startRow;
					m_log.Debug2("Processing " + v_.RXO.Count.ToString() + " Medications");
					foreach (xHL7RXO rx in v_.RXO)
					{
						// With ten medications, rows 17–25 take the first nine and the tenth is
						// appended to row 25, giving "ninth,tenth".
						if (row == numberOfPatientResultCells)
						{
							// append to this cell
							ws.Cells[row - 1, currentColumn].Value = ws.Cells[row - 1, currentColumn].Value?.ToString() + "," + rx.f01_Medication.c01_ID;
						}
						else
						{
							ws.Cells[row++, currentColumn].Value = rx.f01_Medication.c01_ID;
						}
					}

					// Collect responses to the OBX segments
					int r = numberOfPatientResultCells;
					m_log.Debug2("Processing AOE");
					// Indexes 25–31 map to rows 26–32. A missing answer still advances r, so each
					// answer stays next to its label.
					for (int i = 25; i < 32; i++)
					{
						string question = ColA[i].ToUpper();
						xHL7Result v = v_.OBX.Find(delegate(xHL7Result q) { return q.f03_TestIds.c02_TestName.ToUpper() == question; });
						if (v == null)
						{
							++r;
							continue;
						}
						ws.Cells[r++, currentColumn].Value = v.f05_ResultValues;
					}

					// Output the genotype for each patient
					ws.Cells[answersStartRow++, currentColumn].Value = "Patient " + patientOutputcount++;
					ws.Cells[answersStartRow, currentColumn].Value = "rs#";
					ws.Cells[answersStartRow, currentColumn + 1].Value = "Genotype";
					answersStartRow++;
					m_log.Debug2("Processing ORC record for this patient");
					// Walks every ORC, OBR and OBX of the patient and writes one row per result:
					// the test id in the left column and the result value in the right.
					foreach (xHL7CommonOrderSegment orc_ in p_.ORC)
					{
						m_log.Debug2("Processing " + orc_.OBR.Count.ToString() + " result records for this patient");
						foreach (xHL7ObservationRequest obr_ in orc_.OBR)
						{
							m_log.Debug2("Processing " + obr_.f04_TestId.c01_TestId + " for this patient");
							foreach (xHL7Result obx_ in obr_.OBX)
							{
								ws.Cells[answersStartRow, currentColumn].Value = obx_.f03_TestIds.c01_TestId;
								ws.Cells[answersStartRow, currentColumn + 1].Value = obx_.f05_ResultValues;
								++answersStartRow;
							}
						}
					}
					
					// Prepare for the next patient if there is one
					currentColumn += 2;
					// Resets so the next patient's genotype block also starts at row 33, two
					// columns further right.
					answersStartRow = patienResultsStartRow;
					m_log.Debug2("Next Patient Column " + currentColumn.ToString() + " Starting at Row P" + answersStartRow.ToString());
				}
				// Convert the workbook to a byte[]
				m_log.Debug2("Creating Byte[]");
				byte[] pkgBytes = p.GetAsByteArray();
				// The file name is the current time down to hundredths of a second.
				string fileName = DateTime.Now.ToString("MMddyyyyHHmmssff") + ".xlsx";

				// Write the Excel File
				m_log.Debug2("Writing File " + fileName + " to C:\\PgxSoftware\\Orders");
				string filePath = @"C:\PgxSoftware\Orders\" + fileName;
				System.IO.File.WriteAllBytes(filePath, pkgBytes);

				// notify parent of our completed output
				m_log.Debug2("Notifying parent");
				// Signals the parent with a new Guid only after the file has been written.
				onPacketSent(Guid.NewGuid());
				
			}
			catch (Exception ex_)
			{
				// On any failure the message and stack trace are added to the storage's error
				// list, and m_MessageSent is left unset.
				storage_.ErrorList.Add("pgx Software Exception:\n" + ex_.Message + "\n" + ex_.StackTrace);
				return storage_;
			}
			m_MessageSent = true;
			return storage_;
		}
		/// <summary>
		/// Creates a package with a sheet named "Sheet1", which TranslateStorage looks up by that
		/// name. The labels written here put ColA[i] in row i, and TranslateStorage then overwrites
		/// A1–A32 with its own loop.
		/// </summary>
		private ExcelPackage InitializeWorkbook()
		{
			ExcelPackage p = new ExcelPackage();
			// Create a worksheet with the header of the Excel file
			ExcelWorksheet ws = p.Workbook.Worksheets.Add("Sheet1");

			for (int i = 1; i < ColA.Length; i++)
			{
				ws.Cells[string.Format("A{0}", i)].Value = ColA[i];
			}

			return p;
		}
	}
}
