/*
 * Rewrites an HL7 result message before it goes out. The receiving facility comes from the first
 * patient's visit location. Order and request placer numbers are replaced by filler numbers.
 * Results whose notes contain "EDITED BY:" are marked corrected. Embedded PDF reports become
 * Base64 OBX values. OBR filler field 20 is built from a matching ZPS segment. ZPS segments are
 * read by ZpsToProducer and then cleared, and SanitizeAll runs whether or not translation failed.
 */
using System;
using System.Collections.Generic;
using System.Text;

using prineTia.Framework;

namespace prineTia.Translator.TorroZa
{
public class QuaritoTorroZa : xHl7TranslatorBase
{
	public QuaritoTorroZa(xModule module_, xParamDictionary params_, IPluginActivator activator_) : base(module_, params_, activator_) {}
	
	protected override void  InitializeHl7Translator()
	{
		m_xHL7Impl.SetDateTimeFormat("yyyyMMddHHmmsszzzz");
	}
	
	/// <summary>
	/// Describes this translator as a third-party device, using the module's own uid, name and
	/// description.
	/// </summary>
	protected override xmDeviceInfoAvailable ProcessDeviceInfoReq(xmDeviceInfoReq xm_)
	{
		xmDeviceInfoAvailable xm = new xmDeviceInfoAvailable(this.ModuleUid);
		xm.DevInfo = new DeviceInfo();
		
		xm.DevInfo.DeviceUid = this.ModuleUid;
		//translator is a 3rd party application
		xm.DevInfo.DeviceType = kvDeviceType.DT_THIRDPART;
		xm.DevInfo.DeviceName = this.ModuleName;
		xm.DevInfo.DeviceDesc = m_module.description;
		
		return xm;
	}
		
	
	
	override protected xHL7Storage TranslateStorage(xHL7Storage storage_)
	{
		try
		{
			xHL7Header hd = storage_.Header;
			
			// Only the first patient is read. An empty patient list throws here, so nothing is
			// rewritten and the message is reported as an error.
			xHL7LocationInfo locationInfo = storage_.Header.Patients[0].PV1.f03_PatientLocation;
			
			hd.f06_ReceivingFacility	= new xHL7DH(storage_);
			hd.f06_ReceivingFacility.NameSpaceID = locationInfo.c04_FacilityName;
			// Acceptance acknowledgements are always requested, and the application
			// acknowledgement type is blanked.
			hd.f15_AcceptAckType				= "AL";
			hd.f16_ApplicationAckType			= string.Empty;
			
			List<xHL7CommonOrderSegment> orc = hd.Patients[0].ORC;
			foreach(xHL7CommonOrderSegment order in orc)
			{
				order.f01_OrderControl = "RE";	// Set the OrderControl to RE - Observation for order.	
				order.f02_PlacerOrderNumber = order.f03_FillerOrderNumber;
				
				foreach(xHL7ObservationRequest obr in order.OBR)
				{
					// Only requests that are not PDF reports are checked. A single note on a
					// result containing "EDITED BY:", in any letter case, sets both that result
					// and its request to "C", and later notes never reset it.
					if(!obr.f04_TestId.c01_TestId.Contains("PDFReport"))
					{
						foreach(xHL7Result obx in obr.OBX)
						{
							if(obx.NTE.Count != 0)
							{
								foreach(xHL7Comment comment in obx.NTE)
								{
									if(comment.f03_CommentText.ToUpper().Contains("EDITED BY:"))
									{
										obr.f25_ResultStatus = "C";
										obx.f11_ResultStatus = "C";
									}
								}
							}
						}
					}
					
					// The same filler-to-placer copy is made at request level as at order level.
					// The callback phone is replaced with a new empty phone object.
					obr.f02_PlacerOrderNumber = obr.f03_FillerOrderNumber;
					obr.f17_CallBackPhone	= new xHL7PhoneInfo(storage_);
					
					// Every request must carry at least one OBX; a missing one throws, and the
					// message is reported as an error.
					xHL7Result result = obr.OBX[0];
					
					// For PDF requests only the first OBX is rewritten. Its value becomes
					// caret-separated text ending in the Base64 of the first ZEF file, and the ZEF
					// segments are then removed. A result with no ZEF throws and is reported as an
					// error.
					if(obr.f04_TestId.c01_TestId.Contains("PDFReport"))
					{
						
						result.f03_TestIds.c02_TestName = string.Empty;
						result.f03_TestIds.c03_CodingSystem = string.Empty;
						
						result.f05_ResultValues = "Clinical^multipart^PDF^Base64^" + Convert.ToBase64String(result.ZEF[0].f02_EmbeddedFile);
						result.f06_Units = new xHL7UnitsInfo(storage_);
						result.f15_ProducerId = new xHL7ProducerInfo(storage_);
						result.ZEF.Clear();
					}
					
					// With no matching ZPS segment, field 20 is set to an empty string.
					if(!string.IsNullOrWhiteSpace(obr.f24_DiagnosticServiceId))
					{
						obr.f20_Filler1 = ZpsToProducer(storage_, hd.Patients[0].ZPS, obr.f24_DiagnosticServiceId);
					}
					
				}
			}
			
			// Cleared only after every request has done its lookup; clearing earlier would leave
			// later requests without producers.
			hd.Patients[0].ZPS.Clear();
		}
		catch(Exception ex)
		{
			// The exception is logged and recorded in the message, so the partly rewritten message
			// is reported as an error and not sent.
			m_log.Error("Exception in TranslateStorage:\r\n"+ex.StackTrace);
			storage_.ErrorList.Add("TorroZa Exception:\n" + ex.Message);
		}
			
		// Runs even after an exception.
		SanitizeAll(storage_, false);
		
		return storage_;
	}
	
	
	
	private string ZpsToProducer(xHL7Storage storage_, List<xHL7ZPS> zps_, string zpsMnemonic_)
	{
		xHL7ProducerInfo producerInfo = new xHL7ProducerInfo(storage_);
				
		// Takes the first ZPS whose mnemonic equals the service id exactly, or null if none
		// matches.
		xHL7ZPS zps = zps_.Find(z => (z.f02_FacilityMnemonic == zpsMnemonic_));
		
		if(zps == null)
			return string.Empty;
		
		producerInfo.c01_ID = zps.f02_FacilityMnemonic;
		producerInfo.c02_Name = zps.f03_FacilityName;
		producerInfo.c03_Address = zps.f04_FacilityAddress.c01_Address;
		producerInfo.c04_Addr1 = zps.f04_FacilityAddress.c02_Address2;
		producerInfo.c05_City = zps.f04_FacilityAddress.c03_City;
		producerInfo.c06_State = zps.f04_FacilityAddress.c04_State;
		producerInfo.c07_Zip = zps.f04_FacilityAddress.c05_Zip;
		
		StringBuilder sb = new StringBuilder();
		
		// Joins eight fields with seven component delimiters. With '^' the result reads
		// mnemonic^name^address^phone^contact^director^f08^CLIA.
		char cDelim = storage_.ComponentDelimiter;
		
		sb.Append(zps.f02_FacilityMnemonic);
		sb.Append(cDelim);
		sb.Append(zps.f03_FacilityName);
		sb.Append(cDelim);
		sb.Append(zps.f04_FacilityAddress.c01_Address);
		sb.Append(cDelim);
		sb.Append(zps.f05_FacilityPhone);
		sb.Append(cDelim);
		sb.Append(zps.f06_FacilityContact);
		sb.Append(cDelim);
		
		// If both names are empty this is a single space, which counts as whitespace, so an empty
		// string is written instead. If only one name is empty, a leading or trailing space
		// remains.
		string sDirectorName = zps.f07_Director.c03_FirstName + " " + zps.f07_Director.c02_LastName;
		if(!string.IsNullOrWhiteSpace(sDirectorName))
		{
			sb.Append(sDirectorName);	
		}
		else
		{
			sb.Append("");
		}
		
		sb.Append(cDelim);
		sb.Append(zps.f08_FacilityMneminic);
		sb.Append(cDelim);
		sb.Append(zps.f09_CliaNumber);
		
		return sb.ToString();
	}
	
}
}
