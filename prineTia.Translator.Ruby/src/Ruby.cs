/*
 * Rewrites outbound ASTM order messages into the layout the device expects, answers device queries
 * from the routed-message buffer, and turns incoming result messages into a single flattened
 * order. ProcessDeviceQueDerived records the message Guid in m_LastMessage. ProcessResult later
 * uses that Guid to report a rejection as a failure status. When the xlate_sampletype parameter
 * allows it, InitializeAstmTranslator fills m_mapSampleType with sample type codes.
 */
using System;
using System.Net.Sockets;
using System.Collections.Generic;
using prineTia.Framework;

namespace prineTia.Translator.Ruby
{
	public class Ruby : xAstmTranslatorBase
	{
		/// <summary>
		/// Stays Guid.Empty until an outbound message is processed, and while it is empty
		/// ProcessResult sends no status for a rejection.
		/// </summary>
		private Guid m_LastMessage=Guid.Empty;

		public Ruby(
			xModule module_,
			xParamDictionary params_,
			IPluginActivator activator_
			)
			: base(
			module_,
			params_,
			activator_
			)
		{
		}

		protected override void InitializeAstmTranslator()
		{
			// The parameter defaults to "true", so the map is built unless it is set otherwise;
			// codes 6 and 7 both map to BLD.
			if(m_params.ParamBool("xlate_sampletype","true"))
			{
				m_mapSampleType=new xParamDictionary
				{
					{"1","SRM"},
					{"2","PLA"},
					{"3","URN"},
					{"4","CSF"},
					{"5","ORL"},
					{"6","BLD"},
					{"7","BLD"},
					{"8","OTH"},
				};
			}
		}

		/// <summary>
		/// ProcessResult compares these values with c01_SpecimenType, and only Patient and QC
		/// results are kept.
		/// </summary>
		private class SpecimenTypes
		{
			public const string Patient = "Patient";
			public const string QC = "QC";
			public const string AutoBackground = "Autobackground";
			public const string CalibratorWholeBlood = "Calibrator Whole Blood";
			public const string CalibratorCommercial = "Calibrator Commercial";
			public const string StandardReferenceParticle = "Standard Reference Particle";
		}

		/// <summary>
		/// Only WholeBlood is checked: QC results are kept only when c02_SpecimenSource equals it.
		/// </summary>
		private class SpecimenSubTypes
		{
			public const string WholeBlood = "Whole Blood";
			public const string Commercial = "Commercial";
			public const string BackgroundCBC = "Background CBC";
			public const string BackgroundRetic = "Background Retic";

		}

		protected override void ProcessDeviceQueDerived(xAstmQueueEntry msg_)
		{
			m_LastMessage = vmMsg.Value.MessageUid;

			msg_.Storage.Header.f12_ProcessingID = "P";

			// Indexes the first patient and, below, its first physician, order and test, so a
			// message without them throws here. The combined "Last, First" value replaces the
			// last-name component only.
			string patientName = msg_.Storage.Header.Patients[0].f06_Patient.c01_LastName + ", " + msg_.Storage.Header.Patients[0].f06_Patient.c02_FirstName;
			patientName = patientName.Trunicate(28);

			// Built before the physician list is replaced below, because it reads the original
			// names; no space follows the comma, unlike the patient name.
			string phyId = string.Format(
				"{0},{1}"
				, msg_.Storage.Header.Patients[0].f14_Physicians[0].c02_LastName
				, msg_.Storage.Header.Patients[0].f14_Physicians[0].c03_FirstName
				);
			phyId = phyId.Trunicate(22);

			msg_.Storage.Header.Patients[0].f06_Patient.c01_LastName = patientName;
			msg_.Storage.Header.Patients[0].f03_PracticeId = string.Empty;
			msg_.Storage.Header.Patients[0].f14_Physicians = new xAstmSerializableList<xAstmPhysicianInfo>
															 {
																	new xAstmPhysicianInfo(msg_.Storage)
																		{
																				c01_ID = phyId
																		}
															 };
			msg_.Storage.Header.Patients[0].f05_SSN = string.Empty;
			msg_.Storage.Header.Patients[0].f07_MothersMaidenName = string.Empty;
			msg_.Storage.Header.Patients[0].TrimBlankFields = true;

			msg_.Storage.Header.Patients[0].f15_VisitId = string.Empty;
			msg_.Storage.Header.Patients[0].f35_DoseCat = string.Empty;
			msg_.Storage.Header.Patients[0].f36x_PatientType = string.Empty;
			msg_.Storage.Header.Patients[0].FormatDateTime_f08 = "yyyyMMdd";

			// The first ordering physician is replaced with an entry whose fields are not set
			// here.
			msg_.Storage.Header.Patients[0].Orders[0].f17_OrderingPhysician[0] = new xAstmPhysicianInfo(msg_.Storage);
			// The initializer reads c04_TestCode from the existing entry before the assignment
			// replaces it, so the code survives while the other components are blanked and two "0"
			// extra components are added.
			msg_.Storage.Header.Patients[0].Orders[0].f05_TestIds[0] = new xAstmTestInfo(msg_.Storage)
																	   {
																		   c01_TestId = string.Empty,
																		   c02_TestName = string.Empty,
																		   c03_TestIdType = string.Empty,
																		   c04_TestCode = msg_.Storage.Header.Patients[0].Orders[0].f05_TestIds[0].c04_TestCode,
																		   ExtraComps = new List<string> { "0", "0" }
																	   };
			msg_.Storage.Header.Patients[0].Orders[0].f16_SpecimenDescriptor = new xAstmSpecimenInfo(msg_.Storage)
																			   {
																				   c01_SpecimenType = "Patient",
																				   c02_SpecimenSource = "Human",
																			   };
			// Both timestamps are set to DateTime.MinValue.
			msg_.Storage.Header.Patients[0].Orders[0].f07_RequestedOrderedTimestamp = DateTime.MinValue ;
			msg_.Storage.Header.Patients[0].Orders[0].f09_CollectionEndTimestamp = DateTime.MinValue;

			msg_.Storage.Terminator.f03_TerminationCode = "N";

			m_log.Debug4("Message Sent:\n" + AstmToString(msg_.Storage));
		}

		/// <summary>
		/// Queues the reply straight onto m_DeviceMsgQue. A specimen id of "ALL", in any case,
		/// queues every entry built from m_RoutedMsgBuffer; any other id queues at most one match.
		/// </summary>
		protected override void ProcessQuery(xAstmQuery query_)
		{
			//turn this thing around at once:
			bool responded = false;
			if (query_.f03_StartingRangeId.c02_SpecimenId.ToUpper() == "ALL")
			{
				var msgs = xAstmUtil.makeQueueList(m_RoutedMsgBuffer);
				foreach (var msg in msgs)
				{
					m_DeviceMsgQue.Add(msg);
					responded = true;
				}
			}
			else
			{
				var msg = xAstmUtil.makeQueue(query_.f03_StartingRangeId.c02_SpecimenId, m_RoutedMsgBuffer);
				if (msg != null)
				{
					m_DeviceMsgQue.Add(msg);
					responded = true;
				}
			}

			if (!responded)
			{
				// Nothing matched, so a message with termination code "T" and an empty Guid is
				// queued, giving the device a reply either way.
				xAstmStorage messageStorage;
				//no dice
				messageStorage = new xAstmStorage();
				messageStorage.Terminator.f03_TerminationCode = "T";
				xAstmQueueEntry nextQuestQueue = new xAstmQueueEntry
												 {
													 MessageUid = Guid.Empty,
													 ContainerXwmType = typeof (xwmOrder).AssemblyQualifiedName,
													 Storage = messageStorage
												 };
				m_DeviceMsgQue.Add(nextQuestQueue);
			}

		}

		protected override xAstmStorage ProcessResult(xAstmStorage storage_)
		{
			// Record type "X" on the first order marks a rejection, and its header comments are
			// appended one per line. For example, two comments give a three-line text under the
			// heading.
			if(storage_.Header.Patients.Count > 0 && storage_.Header.Patients[0].Orders[0].f26_RecordType.ToUpper() == "X" )
			{
				string rejectionText = "Ruby Rejection Message, See below";
				foreach(xAstmComment c in storage_.Header.Comments)
				{
					rejectionText += Environment.NewLine + c.f04c1_CommentCode + " - " + c.f04c2_CommentText;
				}
				if (m_LastMessage!=Guid.Empty)
				{
					SendStatusMessage(m_LastMessage, kvStatusCode.Failure, rejectionText, kvErrorCode.DataError);
				}
				// A rejection yields null whether or not a status was sent.
				return null;
			}
			xAstmStorage storage = null;
			try
			{
				if (storage_.Header.Patients.Count == 0)
				{
					m_log.Error("ASTM Message received with no Patient Segment");
					return null;
				}
				// Results are cleared on the clone while storage_ is still read, so the loops
				// below iterate the untouched source.
				storage = storage_.Clone();
				// Any specimen type other than Patient or QC is dropped by returning null.
				if (storage.Header.Patients[0].Orders[0].f16_SpecimenDescriptor.c01_SpecimenType !=SpecimenTypes.Patient && storage.Header.Patients[0].Orders[0].f16_SpecimenDescriptor.c01_SpecimenType !=SpecimenTypes.QC)
				{
					return null;
				}

				if (storage.Header.Patients[0].Orders[0].f16_SpecimenDescriptor.c01_SpecimenType == SpecimenTypes.QC)
				{
					if (storage.Header.Patients[0].Orders[0].f16_SpecimenDescriptor.c02_SpecimenSource != SpecimenSubTypes.WholeBlood)
					{
						return null;
					}
				}

				// Results from every patient and order are flattened onto the first order of the
				// clone, whose orders all start empty.
				storage.Header.Patients.ForEach(p => p.Orders.ForEach(o => o.Results = new List<xAstmResult>()));

				foreach (xAstmPatient patient in storage_.Header.Patients)
				{
					foreach (xAstmOrder order in patient.Orders)
					{
						// The same value, the first source test's c01_TestId, is written on every
						// pass.
						storage.Header.Patients[0].Orders[0].f05_TestIds[0].c04_TestCode = storage_.Header.Patients[0].Orders[0].f05_TestIds[0].c01_TestId;

						
						foreach (xAstmResult item in order.Results)
						{
							xAstmResult result = new xAstmResult(storage)
							                     {
							                     	f02_SequenceNr = item.f02_SequenceNr,
							                     	f03_TestIds =
							                     		new xAstmSerializableList<xAstmTestInfo>
							                     		{
							                     			new xAstmTestInfo(storage)
							                     			{
							                     				// Reads the third extra component of each result's
							                     				// first test; a shorter list throws, which the catch
							                     				// below turns into null.
							                     				c04_TestCode = item.f03_TestIds[0].ExtraComps[2]
							                     			}
							                     		},
							                     	f04_ResulValues = item.f04_ResulValues
							                     };
							storage.Header.Patients[0].Orders[0].Results.Add(result);
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Any exception drops the whole message: only the text is logged and null is
				// returned.
				m_log.Error("Exception: " + ex.Message);
				storage = null;
			}
			return storage;
		}
	}

}
