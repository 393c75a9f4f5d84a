/*
 * Bridges a POCT1 coagulation instrument to the data server. Bytes from the connector resource
 * collect in m_poct until the closing tag of the message's root element arrives. The message is
 * then acknowledged by its header control id; observation messages are also converted from XML
 * through Newtonsoft JSON into an xAstmStorage tree and queued on disk. One background loop sends
 * one queued result per second to the data server, while another sends a request once a DST
 * message has set MachineState. Framework messages reach the HandleMessage overloads by dynamic
 * dispatch, and orders arriving that way are buffered on disk.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Sockets;
using System.Timers;
using System.Xml.Linq;
using System.Collections.Generic;
using prineTia.Framework;

namespace prineTia.Translator.Coagsense
{
	public class QuaritoCoagsense : xTranslatorBase
	{
		private List<xAstmStorage> astmPackets;

		public enum eDataState { None, Idle, HEL, DST, Complete };
		/// <summary>
		/// Observation time of the SVC being converted. HandleSVC sets it before its patients, so
		/// every result HandleObs builds under that SVC gets it as its completion time.
		/// </summary>
		public DateTime m_RunDt = DateTime.Now;
		/// <summary>
		/// The first nine characters of the message being received, e.g. "&lt;OBS.R01&gt;"; empty
		/// between messages and reset after each one is handled.
		/// </summary>
		private string m_messageType = string.Empty;
		public eDataState DataState
		{
			get { return _dataState; }
			set
			{
				_dataState = value;
				m_log.Debug1("Data State: " + Enum.GetName(typeof(eDataState), _dataState));
			}
		}

		public enum eMachineState { OffLine, HEL_Received, DST_Received, REQ_Sent, EOT_Received, OPL_Sent, PTL_Sent, END_Sent }
		private eMachineState _machinestate = eMachineState.OffLine;
		public eMachineState MachineState
		{
			get { return _machinestate; }
			set
			{
				_machinestate = value;
				m_log.Debug1("Machine State: " + Enum.GetName(typeof(eMachineState), _machinestate));
			}
		}

		public enum eMessageState { None, Idle, Receiving, Ack }

		private eDataState _dataState = eDataState.Idle;
		private eMessageState _messagestate = eMessageState.Idle;
		public eMessageState MessageState
		{
			get { return _messagestate; }
			set
			{
				_messagestate = value;
				m_log.Debug1("Message State: " + Enum.GetName(typeof(eMessageState), _messagestate));
			}
		}

		public static class MessageTypes
		{
			public const string HEL = "HEL";
			public const string DST = "DST";
			public const string OBS = "OBS";
			public const string ACK = "ACK";
			public const string EOT = "EOT";
			public const string OPL = "OPL";
			public const string PTL = "PTL";
			public const string END = "END";
		}

		/// <summary>
		/// Bytes of the POCT message being assembled across reads; cleared once a message is
		/// handled or the link goes idle.
		/// </summary>
		private PacketBuffer m_poct = new PacketBuffer();
		private PacketBuffer m_pb = new PacketBuffer();
		/// <summary>
		/// The closing tag the buffer must contain before the message is handled: "&lt;OBS.R01&gt;"
		/// gives "&lt;/OBS.R01&gt;" by inserting a slash after the bracket.
		/// </summary>
		private string m_Terminator = string.Empty;

		private Guid m_ResourceUid = Guid.Empty;
		private DiskBackedSyncList<xAstmQueueEntry> m_RoutedMsgBuffer;
		/// <summary>
		/// Converted results waiting for ProcessResult, kept on disk so they survive a restart once
		/// InitializeTranslator reads them back.
		/// </summary>
		private DiskBackedSyncList<xAstmQueueEntry> m_ResultQueue;
		private ThreadProcImpl m_ThreadProcessResult;
		private ThreadProcImpl m_ThreadMachineStatus;
		public xAstmStorage HandlePatient(xAstmStorage storage, JToken pt)
		{
			xAstmPatient astmPatient = new xAstmPatient(storage);
			storage.Header.Patients.Add(astmPatient);
			// The patient id also becomes the specimen id of each of this patient's orders.
			astmPatient.f03_PracticeId = pt["PT.patient_id"]["@V"].ToString(); // id

			// SampleProcessingOrder for Multi Order
			int orderSeq = 1;

			JToken jtoken_OBS = pt["OBS"];
			// Newtonsoft turns repeated XML elements into an array and a single one into an
			// object, so both shapes are handled.
			if (jtoken_OBS is JArray)
			{
				foreach (JToken obs in jtoken_OBS)
				{
					// orderSeq is passed by ref, so orders under one patient are numbered 1, 2, 3
					// in OBS order, and numbering starts again at 1 for the next patient.
					storage = HandleObs(storage, astmPatient, obs, ref orderSeq);
				}
			}
			else
			{
				storage = HandleObs(storage, astmPatient, jtoken_OBS, ref orderSeq);
			}

			return storage;
		}

		public xAstmStorage HandleObs(xAstmStorage storage, xAstmPatient patient, JToken obs, ref int orderSeq) {

			// Each observation makes one order with one result, and the test code from the
			// observation id's DN attribute goes on both.
			xAstmOrder astmOrder = new xAstmOrder(storage);
			astmOrder.f02_SequenceNr = orderSeq++; // SampleProcessingOrder
			astmOrder.f03_SpecimenIds.Add(patient.f03_PracticeId); // ScanResult
			xAstmSerializableList<xAstmTestInfo> testInfos = new xAstmSerializableList<xAstmTestInfo>();
			xAstmTestInfo astmTestInfo = new xAstmTestInfo(storage)
			{
				c04_TestCode = obs["OBS.observation_id"]["@DN"].ToString()
			};
			astmOrder.f05_TestIds.Add(astmTestInfo);
			patient.Orders.Add(astmOrder);

			// Every order holds a single result, so its sequence number is always 1.
			int resultSeq = 1;
			xAstmResult astmResult = new xAstmResult(storage);
			astmResult.f02_SequenceNr = resultSeq++;
			astmResult.f03_TestIds.Add(new xAstmTestInfo(storage)
			{
				c04_TestCode = obs["OBS.observation_id"]["@DN"].ToString()
			});
			astmResult.f04_ResulValues.Add(obs["OBS.value"]["@V"].ToString());
			astmResult.f05_Units = obs["OBS.value"]["@U"].ToString();
			astmResult.f07_ResultAbnormal.Add(obs["OBS.interpretation_cd"]["@V"].ToString());
			astmResult.f09_ResultStatus = "F"; // "F" or "X"
			// Uses the time HandleSVC stored; a timestamp that failed to parse reads as
			// DateTime.MinValue.
			astmResult.f13_CompletedTimestamp = m_RunDt;
			astmOrder.Results.Add(astmResult);
			return storage;
		}


		public xAstmStorage HandleSVC(xAstmStorage storage, JToken svc) {
			// Must run before the patients are handled, since HandleObs reads m_RunDt.
			m_RunDt = GetDateTime(svc["SVC.observation_dttm"]["@V"].ToString());

			JToken jtoken_PT = svc["PT"];
			if (jtoken_PT is JArray)
			{
				foreach (JToken pt in jtoken_PT)
				{
					storage = HandlePatient(storage, pt);
				}
			}
			else
			{
				storage = HandlePatient(storage, jtoken_PT);
			}
			return storage;
		}

		public xAstmStorage PoctToAstm(PacketBuffer pb_)
		{
			string xMsg = pb_.GetRangeCopyAsString(0, pb_.Length);

			XDocument doc = XDocument.Parse(xMsg);
			// The JSON conversion turns each attribute into an "@" key, so the V, U and DN
			// attributes are read as "@V", "@U" and "@DN", and the root element becomes the
			// top-level key.
			string jsonText = JsonConvert.SerializeXNode(doc, Newtonsoft.Json.Formatting.Indented);

			JToken jRoot = JsonConvert.DeserializeObject<JToken>(jsonText);

			JToken jsvc = jRoot["OBS.R01"]["SVC"];
			// SVC is array in case of multi patients

			xAstmStorage storage = new xAstmStorage();
			// One header collects the patients of every SVC, so a message with several services
			// becomes one ASTM message.
			storage.Header = new xAstmHeader(storage);

			if (jsvc is JArray)
			{
				foreach (JToken svc in jsvc)
				{
					storage = HandleSVC(storage, svc);
				}
			}
			else
			{
				storage = HandleSVC(storage, jsvc);
			}
			return storage;
		}

		#region Qc Datas

		public xAstmStorage HandleQcSVC(xAstmStorage storage, JToken svc) {
			string LotNo = string.Empty;
			int orderSeq = 1;

			JToken jCtc = svc["CTC"];
			JToken jRgt = svc["RGT"];

			// OBS is an array when the control has several observations: one order for each
			JArray jOBsList = jCtc["OBS"] as JArray ?? new JArray(jCtc["OBS"]);
			
			xAstmPatient astmPatient = new xAstmPatient(storage);
			JToken jLevel = jCtc["CTC.level_cd"]["@V"];

			if (jLevel.ToString().ToUpper() == "HIGH") {
				astmPatient.f36x_PatientType = "12"; // level 2
			} else if (jLevel.ToString().ToUpper() == "LOW") {
				astmPatient.f36x_PatientType = "10"; // level 1
			} else {
				astmPatient.f36x_PatientType = "11"; // level 3
			}

			// The reagent lot number becomes the lab id and, through Trunicate(10), part of every
			// specimen id.
			LotNo = jRgt["RGT.lot_number"]["@V"].ToString();

			astmPatient.f04_LabId = LotNo;
			// The control's name stands in the patient last name.
			astmPatient.f06_Patient = new xAstmPatientInfo(storage) {
				c01_LastName = jCtc["CTC.name"]["@V"].ToString()
			};

			// Each SVC adds its own control patient to the shared header.
			storage.Header.Patients.Add(astmPatient);

			DateTime dt = GetDateTime(svc["SVC.observation_dttm"]["@V"].ToString());

			// 여기선 SampleProcessingOrder 할당 안해도 됨.
			// 다른 Qc Level에서 다른 Result 결과가 왔을 때 new QC(Astm Iselab에서 신규 Scan) 하려면, 1만 되면 됨

			foreach (JToken jOBs in jOBsList)
			{
				// Declared inside the loop, so each order's single result is numbered 1.
				int resultSeq = 1;
				xAstmOrder astmOrder = new xAstmOrder(storage);
				astmOrder.f02_SequenceNr = orderSeq++; // SampleProcessingOrder
			
				// The specimen id is built here from the current time in MMddhhmmss form followed
				// by the lot number part, not taken from the message.
				string specimenId = DateTime.Now.ToString("MMddhhmmss") + LotNo.Trunicate(10);
				astmOrder.f03_SpecimenIds.Add(specimenId); // ScanResult

				xAstmSerializableList<xAstmTestInfo> testInfos = new xAstmSerializableList<xAstmTestInfo>();
				xAstmTestInfo astmTestInfo = new xAstmTestInfo(storage)
				{
					c04_TestCode = jOBs["OBS.observation_id"]["@DN"].ToString()
				};
				astmOrder.f05_TestIds.Add(astmTestInfo);
				astmPatient.Orders.Add(astmOrder);

				xAstmResult astmResult = new xAstmResult(storage);
				astmResult.f02_SequenceNr = resultSeq++;
				astmResult.f03_TestIds.Add(new xAstmTestInfo(storage)
				{
					c04_TestCode = jOBs["OBS.observation_id"]["@DN"].ToString()
				});
				astmResult.f04_ResulValues.Add(jOBs["OBS.value"]["@V"].ToString());
				astmResult.f05_Units = jOBs["OBS.value"]["@U"].ToString();
				// QC results take the abnormal flag from the qualitative value, where patient
				// results use the interpretation code.
				astmResult.f07_ResultAbnormal.Add(jOBs["OBS.qualitative_value"]["@V"].ToString());
				astmResult.f09_ResultStatus = "F"; // "F" or "X"
				astmResult.f13_CompletedTimestamp = GetDateTime(svc["SVC.observation_dttm"]["@V"].ToString());
				astmOrder.Results.Add(astmResult);
			}
			return storage;
		}

		public xAstmStorage PoctQcToAstm(PacketBuffer pb_)
		{
			string xMsg = pb_.GetRangeCopyAsString(0, pb_.Length);

			XDocument doc = XDocument.Parse(xMsg);
			string jsonText = JsonConvert.SerializeXNode(doc, Newtonsoft.Json.Formatting.Indented);

			JToken jRoot = JsonConvert.DeserializeObject<JToken>(jsonText);

			// Same path as PoctToAstm, but under the OBS.R02 root and through HandleQcSVC.
			JToken jsvc = jRoot["OBS.R02"]["SVC"];
			// SVC is array in case of multi patients

			xAstmStorage storage = new xAstmStorage();
			storage.Header = new xAstmHeader(storage);

			if (jsvc is JArray)
			{
				foreach (JToken svc in jsvc)
				{
					storage = HandleQcSVC(storage, svc);
				}
			}
			else
			{
				storage = HandleQcSVC(storage, jsvc);
			}
			return storage;
		}

		#endregion

		public DateTime GetDateTime(string datetime) {
			DateTime dateTime;
			// A string TryParse rejects leaves DateTime.MinValue, so a bad timestamp yields
			// MinValue instead of an exception.
			DateTime.TryParse(datetime, out dateTime);
			return dateTime;
		}

		private void ConnectToResource()
		{
			// The resource uid arrives later in HandleMessage(xmResourceOpen); until then
			// m_ResourceUid keeps its previous value, Guid.Empty at start.
			LinkState = eLinkState.WaitingToConnect;
			m_Connector.Post(new xmOpenResource(ModuleUid));
		}

		private void HandleMessage(xmResourceOpen xm_)
		{
			m_log.Debug4("Resource open: {0}", xm_.ResourceUid);
			m_ResourceUid = xm_.ResourceUid;
			LinkState = eLinkState.Connected;
		}

		private void HandleMessage(xmResourceClosed xm_)
		{
			m_log.Debug4("Resource closed: {0}", xm_.ResourceUid);
			LinkState = eLinkState.Disconnected;
			// Clears the uid and drops any half-received message, so a reconnect starts from an
			// empty buffer.
			m_ResourceUid = Guid.Empty;
			SetToIdle();
		}

		private void HandleMessage(xmDataAvailable xm_)
		{
			string xMsg = xm_.Data.GetRangeCopyAsString(0, xm_.Data.Length);

			switch (MessageState)
			{
				case eMessageState.Idle:
					// While idle, a read that does not start with "<" is dropped, so stray bytes
					// between messages never start a buffer.
					if (xm_.Data.GetRangeCopyAsString(0, 1) != "<") return;

					m_Terminator = string.Empty;
					m_poct.Clear();
					// m_messageType is emptied after every handled message, so this branch is the
					// usual start of a new message.
					if (string.IsNullOrWhiteSpace(m_messageType))
					{
						m_poct.Write(xm_.Data.GetRangeCopy(0, xm_.Data.Length), xm_.Data.Length);
						if (m_poct.Length >= 9)
						{
							// The first nine bytes hold the root tag, e.g. "<HEL.R01>", and the
							// terminator becomes "</HEL.R01>".
							m_messageType = m_poct.GetRangeCopyAsString(0, 9);
							m_Terminator = m_messageType.Insert(1, "/");
						}
						// Set before the terminator check, so a message that is still incomplete
						// continues in the Receiving branch.
						MessageState = eMessageState.Receiving;

						// A first read shorter than the message type waits for the rest.
						if (m_Terminator.Length == 0 || m_poct.GetPatternPosition(0, m_Terminator) == -1) return;

						DataState = eDataState.Complete;
					}
					else
					{
						m_poct.Write(m_poct.GetRangeCopy(0, m_poct.Length), m_poct.Length);

						if (m_poct.GetPatternPosition(0, m_Terminator) == -1) return;

						DataState = eDataState.Complete;
					}
					break;
				case eMessageState.Receiving:
					// Appends each further read, and fills in the type and terminator once nine
					// bytes have arrived if the first read was shorter.
					m_poct.Write(xm_.Data.GetRangeCopy(0, xm_.Data.Length), xm_.Data.Length);
					if (m_Terminator.Length == 0 && m_poct.Length >= 9)
					{
						m_messageType = m_poct.GetRangeCopyAsString(0, 9);
						m_Terminator = m_messageType.Insert(1, "/");
					}

					// Returns until the closing tag is somewhere in the buffer; each time the
					// whole buffer is searched from 0.
					if (m_Terminator.Length == 0 || m_poct.GetPatternPosition(0, m_Terminator) == -1) return;

					DataState = eDataState.Complete;
					break;
				default:
					// Any MessageState other than Idle or Receiving, such as Ack, drops the data.
					m_log.Error("Instrument sent new data before ack'ing our last message");
					return;
			}

			if (DataState == eDataState.Complete)
			{
				string xMsg2 = m_poct.GetRangeCopyAsString(0, m_poct.Length);
				m_log.Debug2("Message Received:"); m_log.Debug2(xMsg2);

				// The message is taken whatever its handling gives, so a throw does not hold up the next.
				try
				{
					// Characters 1 to 3 of "<OBS.R01>" give "OBS"; characters 1 to 7 give
					// "OBS.R01", which picks the converter below.
					switch (m_messageType.Substring(1, 3))
					{
						case MessageTypes.ACK:
							// An ACK matters only after our END, when it takes the machine back
							// OffLine; other ACKs are ignored.
							if (MachineState == eMachineState.END_Sent)
								MachineState = eMachineState.OffLine;
							break;

						case MessageTypes.HEL:
							// The ack echoes the control id from the received message's header,
							// found by parsing the buffer again.
							WriteDataToConnector(m_ResourceUid, CreateAck(GetControlId(m_poct, m_messageType)));
							MachineState = eMachineState.HEL_Received;
							break;

						case MessageTypes.DST:
							WriteDataToConnector(m_ResourceUid, CreateAck(GetControlId(m_poct, m_messageType)));
							MachineState = eMachineState.DST_Received;
							break;

						case MessageTypes.OBS:
							// The ack is written before conversion, so the instrument is
							// acknowledged even when conversion throws.
							this.WriteDataToConnector(m_ResourceUid, CreateAck(GetControlId(m_poct, m_messageType)));
							switch (m_messageType.Substring(1, 7))
							{
								case "OBS.R01":
									xAstmStorage storage = PoctToAstm(m_poct);
									xAstmQueueEntry newRawItem = new xAstmQueueEntry() { MessageUid = Guid.NewGuid(), Timestamp = DateTime.Now, Status = kvStatusCode.MessageSent, Storage = storage };
									m_ResultQueue.Add(newRawItem);
									break;

								case "OBS.R02":
									xAstmStorage storage2 = PoctQcToAstm(m_poct);
									xAstmQueueEntry newRawItem2 = new xAstmQueueEntry() { MessageUid = Guid.NewGuid(), Timestamp = DateTime.Now, Status = kvStatusCode.MessageSent, Storage = storage2 };
									m_ResultQueue.Add(newRawItem2);
									break;
							}
							break;

						case MessageTypes.EOT:
							// After END the machine waits in END_Sent for the instrument's ACK,
							// handled above, to go OffLine.
							this.WriteDataToConnector(m_ResourceUid, this.CreateEnd());
							MachineState = eMachineState.END_Sent;
							break;

						default:
							break;
					}
				}
				finally
				{
					m_poct.Clear();
					m_messageType = string.Empty;
					MessageState = eMessageState.Idle;
				}
			}
		}

		private void HandleMessage(xmError xm_)
		{
			// Only a closed connection is acted on: the link is marked down and a new open is
			// posted. Other transport errors are ignored, and other errors go to the parent.
			if (xm_ is xmTransportError)
			{
				xmTransportError xme = (xmTransportError)xm_;

				switch (xme.TransportError)
				{
					case eTransportError.ConnectionClosed:
						LinkState = eLinkState.Disconnected;
						ConnectToResource();
						break;
					default:
						break;
				}
			}
			else
			{
				PostToParent(xm_);
			}
		}

		private PacketBuffer CreateAck(string ackid)
		{
			// A fixed POCT1 acknowledgement in which only ack_control_id varies, carrying the id
			// passed in.
			string ack = "<ACK.R01><HDR><HDR.control_id V = \"4001\"/><HDR.version_id V = \"POCT1\"/>" +
						 $"<HDR.creation_dttm V = \"2014-04-01T12:12:01+09:00\"/></HDR><ACK><ACK.type_cd V = \"AA\"/>" +
						 $"<ACK.ack_control_id V = \"{ackid}\"/></ACK></ACK.R01>";

			PacketBuffer pb_ = new PacketBuffer(); pb_.WriteString(ack);
			return pb_;
		}

		private string GetControlId(PacketBuffer pb_, string msgType_)
		{
			string xMsg = pb_.GetRangeCopyAsString(0, pb_.Length);

			XDocument doc = XDocument.Parse(xMsg);
			string jsonText = JsonConvert.SerializeXNode(doc, Newtonsoft.Json.Formatting.Indented);

			JToken jRoot = JsonConvert.DeserializeObject<JToken>(jsonText);
			// The root key is the type without brackets, e.g. "HEL.R01", matching the top-level
			// key of the converted JSON.
			JToken jHdr = jRoot[msgType_.Substring(1, 7)]["HDR"];
			return jHdr["HDR.control_id"]["@V"].ToString();
		}
		private PacketBuffer CreateEnd()
		{
			string end = "<END.R01><HDR><HDR.control_id V = \"4001\"/><HDR.version_id V = \"POCT1\"/>" +
						 $"<HDR.creation_dttm V = \"2014-04-01T12:12:01+09:00\"/></HDR><TRM><TRM.reason_cd V = \"NRM\"/>" +
						 $"<EOT.update_dttm V = \"2014-04-01T12:12:01+09:00\"/></TRM></END.R01>";

			PacketBuffer pb_ = new PacketBuffer(); pb_.WriteString(end);
			return pb_;
		}

		private PacketBuffer CreateRequest(string control_id, string req_id)
		{
			string request = $"<REQ.R01><HDR><HDR.control_id V = \"{control_id}\" /><HDR.version_id V = \"POCT1\" />" +
						 $"<HDR.creation_dttm V = \"2019-06-17T08:39:48-04:00\" /></HDR><REQ>" +
						 $"<REQ.request_cd V = \"{req_id}\" /></REQ></REQ.R01>";

			PacketBuffer pb_ = new PacketBuffer(); pb_.WriteString(request);
			return pb_;
		}

		private void CheckMachineState(ManualResetEvent exitEvent_)
		{
			// Polls once a second until the exit event is set.
			while (!exitEvent_.WaitOne(1000))
			{
				switch (MachineState)
				{
					case eMachineState.DST_Received:
						// The state moves to REQ_Sent before the request is written, so the next
						// tick does not send it again.
						MachineState = eMachineState.REQ_Sent;
						this.WriteDataToConnector(m_ResourceUid, CreateRequest("1000", "ROBS"));
						break;
					case eMachineState.EOT_Received:
						MachineState = eMachineState.OffLine;
						this.WriteDataToConnector(m_ResourceUid, CreateEnd());
						break;
					default:
						break;
				}
			}
		}

		private void ProcessResult(ManualResetEvent exitEvent_)
		{
			while (!exitEvent_.WaitOne(1000))
			{
				// At most one entry is sent per one-second tick.
				if (!m_ResultQueue.isEmpty)
				{
					xAstmQueueEntry entry = m_ResultQueue.Next();

					PacketBuffer pb_ = new PacketBuffer();
					// The ASTM tree is serialized to text, logged at Debug4 and sent as the
					// results blob.
					entry.Storage.Serialize(pb_);

					string xMsg = pb_.GetRangeCopyAsString(0, pb_.Length);

					m_log.Debug4("Sending data to DataServer");
					m_log.Debug4(xMsg);

					xwmResults resultsToWire = new xwmResults()
					{
						SendingEntityUidType = kvKey.TxName,
						SendingEntityUid = ConfigDb.Instance.EngineUid,
						RecipientEntityUidType = kvKey.ResultServiceName,
						RecipientEntityUid = Guid.Empty,
						SourceDeviceUid = ModuleUid,
						BlobType = kvKey.ResultsOrder,
						BinaryBlob = pb_.GetRangeCopy(0, pb_.Length)
					};

					// Wrapped in a routed message addressed to the data server configured in
					// ConfigDb.
					PostToParent(new xmRoutedWireMessage(ModuleUid, ConfigDb.Instance.QuaritoDataServerUid, resultsToWire));
				}
			}
		}

		private void WriteToConnector(PacketBuffer pb_)
		{
			WriteDataToConnector(m_ResourceUid, pb_);
		}

		public override void ReceiveMessage(xmIMessage xm_)
		{
			// The dynamic cast chooses the HandleMessage overload by the message's runtime type; a
			// type with no overload throws a binder exception at run time.
			HandleMessage((dynamic)xm_);
		}

		private void HandleMessage(xmRun xm_)
		{
			ConnectToResource();
		}

		private void HandleMessage(xmDeviceInfoReq xm_)
		{
			xmDeviceInfoAvailable devInfoXm = new xmDeviceInfoAvailable(ModuleUid);

			devInfoXm.DevInfo = new DeviceInfo()
			{
				DeviceUid = ModuleUid,
				DeviceType = kvDeviceType.Instrument,
				DeviceName = ModuleName,
				DeviceDesc = m_module.description

			};

			PostToParent(devInfoXm);
		}

		private void HandleMessage(xmRoutedWireMessage xm_)
		{
			if (xm_.xwmMessage is xwmOrder)
			{
				xwmOrder xwm = xm_.xwmMessage as xwmOrder;

				PacketBuffer pb_ = new PacketBuffer(xwm.BinaryBlob, false);

				xAstmStorage storage = new xAstmStorage();

				// A blob that does not deserialize is logged and dropped.
				if (!storage.Deserialize(pb_))
				{
					m_log.Error($"Unable to deserilize ASTM from {xwm.GetType()}, {xwm.MessageUid.ToString()}");
					return;
				}

				xAstmQueueEntry entry = new xAstmQueueEntry()
				{
					ContainerXwmType = xwm.GetType().AssemblyQualifiedName,
					MessageUid = xwm.MessageUid,
					Storage = storage
				};

				m_RoutedMsgBuffer.Add(entry);
			}
		}

		public QuaritoCoagsense(xModule module_, xParamDictionary params_, IPluginActivator activator_) : base(module_, params_, activator_)
		{
			// Queue files are named after the module in the database directory: module "Coag1"
			// uses "Coag1-queue.db" and "Coag1-Rqueue.db".
			m_RoutedMsgBuffer = new DiskBackedSyncList<xAstmQueueEntry>(m_log, Path.Combine(ConfigDb.Instance.DatabaseDir, ModuleName + "-queue.db"));
			m_ResultQueue = new DiskBackedSyncList<xAstmQueueEntry>(m_log, Path.Combine(ConfigDb.Instance.DatabaseDir, ModuleName + "-Rqueue.db"));
		}

		protected override void InitializeTranslator()
		{
			// State is reset and both queues are reloaded from disk before the threads start, so
			// ProcessResult sees entries left from the last run.
			SetToIdle();
			m_RoutedMsgBuffer.ReadFromDisk();
			m_ResultQueue.ReadFromDisk();

			m_ThreadProcessResult = ThreadProcImpl.CreateThread(ProcessResult);
			m_ThreadMachineStatus = ThreadProcImpl.CreateThread(CheckMachineState);
		}

		protected override void DestroyTranslator()
		{
			try
			{
				if (m_ThreadProcessResult != null)
				{
					m_ThreadProcessResult.Stop();
					m_ThreadProcessResult.WaitForExit();
				}
				LinkState = eLinkState.ShutingDown;
			}
			finally
			{
				// Runs even if stopping the thread throws, so the link always ends up
				// Disconnected.
				LinkState = eLinkState.Disconnected;
			}
		}

		public void SetToIdle()
		{
			// Drops any partly received message along with its type, and resets all three state
			// machines.
			m_poct.Clear();
			m_messageType = string.Empty;
			DataState = eDataState.Idle;
			MessageState = eMessageState.Idle;
			MachineState = eMachineState.OffLine;
		}
	}
}
