/*
 * Connects a host framework to an analyser link that uses ASTM 1381. ReceiveMessage sends each
 * framework message to a HandleMessage overload chosen by the message's runtime type. An xmRun
 * opens a connector resource; once it opens, the ASTM layer goes online and its SendToDevice
 * callbacks write to that resource. Result messages routed from the wire are parsed, checked and
 * rebuilt by xLate into a new ASTM message that is queued to the device. Data from the device goes
 * to the ASTM layer, which passes finished messages back through OnAstmMessageReceived for
 * logging.
 */
using System;
using System.Linq;

using prineTia.Framework;

namespace prineTia.Translator.EmuCD1800
{
	public class quaritoEmuCD1800 : xTranslatorBase, IAstm1381Callback
	{
		/// <summary>
		/// ASTM link layer. InitializeTranslator registers this class as its callback, which is how
		/// frames reach the device and how received messages come back here.
		/// </summary>
		private xAstm1381Impl m_AstmImpl = new xAstm1381Impl();
		/// <summary>
		/// Connector resource that every device write targets. It is Guid.Empty until
		/// xmResourceOpen arrives, and again after the resource closes.
		/// </summary>
		private Guid        m_ResourceUid = Guid.Empty;

		void IAstm1381Callback.OnAstmMessageSent(xAstmStorage storage_)
		{
		}

		void IAstm1381Callback.OnAstmMessageFail(xAstmStorage storage_)
		{
		}

		void IAstm1381Callback.OnAstmMessageReceived(xAstmStorage storage_)
		{
			/// show queries log
			xAstmQuery query = storage_.Header.Queries.FirstOrDefault();
			// A message that carries a query is logged as a query only, and the return skips the
			// generic message log below.
			if (query != null)
			{
				PacketBuffer pb = new PacketBuffer();
				storage_.Serialize(pb);

				m_log.Info("ASTM Query Received:");
				m_log.Info(pb.GetRangeCopyAsString(0, pb.Length));

				return;
			}

			/// show results log
			PacketBuffer pb_res = new PacketBuffer();
			storage_.Serialize(pb_res);

			m_log.Info("ASTM Message Received:");
			m_log.Info(pb_res.GetRangeCopyAsString(0, pb_res.Length));
		}

		ILogger IAstm1381Callback.ProvideLogger()
		{
			return m_log;
		}

		string IAstm1381Callback.ProvideModuleName()
		{
			return ModuleName;
		}

		void IAstm1381Callback.SendToDevice(eAstmControlChar val_)
		{
			WriteDataToConnector(m_ResourceUid, val_);
		}

		void IAstm1381Callback.SendToDevice(Guid frameUid_, PacketBuffer pb_)
		{
			WriteDataToConnector(m_ResourceUid, frameUid_, pb_);
		}

		#region CONSTRUCTORS
		public quaritoEmuCD1800(xModule module_, xParamDictionary params_, IPluginActivator activator_)
			: base(module_, params_, activator_)
		{ }
		#endregion CONSTRUCTORS

		#region overridden
		protected override void InitializeTranslator()
		{
			m_AstmImpl.Initialize(this);
		}

		protected override void DestroyTranslator()
		{
			// The finally block sets the link to IDLE even if tearing down the ASTM layer throws.
			try
			{
				LinkState = eLinkState.INITIALIZED;
				m_AstmImpl.Destroy();
			}
			finally
			{
				LinkState = eLinkState.IDLE;
			}
		}
		#endregion

		#region methods
		private void ConnectToResource()
		{
			LinkState = eLinkState.LINKING;
			m_Connector.Post(new xmOpenResource(ModuleUid));
		}

		private void HandleMessage(xmResourceOpen xm_)
		{
			m_log.Debug4("Connected");

			m_ResourceUid = xm_.ResourceUid;
			LinkState = eLinkState.LINKED;

			m_AstmImpl.AstmLinkState = eAstmLinkState.ONLINE;
		}

		private void HandleMessage(xmResourceClosed xm_)
		{
			m_log.Debug4("Disconnected");

			// Without a resource the link and the ASTM layer go offline (a transfer under way is
			// ended), so queued messages wait for the next resource.
			m_ResourceUid = Guid.Empty;
			LinkState = eLinkState.IDLE;

			m_AstmImpl.AstmLinkState = eAstmLinkState.OFFLINE;
		}

		private void HandleMessage(xmDataAvailable xm_)
		{
			m_AstmImpl.HandleNewData(xm_.Data);
		}

		private void HandleMessage(xmError xm_)
		{
			// Only ERROR and NO_DATA transport errors change state, and other transport error
			// values are ignored. Non-transport errors go to the parent. Unlike a closed resource,
			// a transport error keeps the resource id.
			if (xm_ is xmTransportError)
			{
				xmTransportError xme = (xm_ as xmTransportError);

				switch (xme.TransportError)
				{
					case eTransportError.ERROR:
						LinkState = eLinkState.IDLE;

						m_AstmImpl.AstmLinkState = eAstmLinkState.OFFLINE;
						break;

					case eTransportError.NO_DATA:
						LinkState = eLinkState.IDLE;

						m_AstmImpl.AstmLinkState = eAstmLinkState.OFFLINE;
						break;
					}
			}
			else
				PostToParent(xm_);
		}

		public override void ReceiveMessage(xmIMessage xm_)
		{
			// The dynamic cast picks the HandleMessage overload at run time from the message's
			// actual type, so an xmTransportError lands in the xmError overload. Each message type
			// posted here needs a matching overload, or the runtime binder throws.
			HandleMessage((dynamic)xm_);
		}

		private void HandleMessage(xmRun xm_)
		{
			ConnectToResource();
		}

		private void HandleMessage(xmDeviceInfoReq xm_)
		{
			xmDeviceInfoAvailable xm = new xmDeviceInfoAvailable(ModuleUid);
			xm.DevInfo = new DeviceInfo()
				{
					DeviceUid = ModuleUid,
					DeviceType = kvDeviceType.PLUGIN_TRANSLATOR,
					DeviceName = ModuleName,
					DeviceDesc = m_module.description,
				};
			PostToParent(xm);
		}

		private void HandleMessage(xmRoutedWireMessage xm_)
		{
			// Only result messages are handled; any other wire message is dropped without a log
			// entry.
			if (xm_.xwmMessage is xwmResults)
			{
				xwmResults xr = (xm_.xwmMessage as xwmResults);

				xAstmStorage astmStorage = new xAstmStorage();
				// This buffer is used only for the debug log below. The parse reads its own buffer
				// over the same blob.
				PacketBuffer pb = new PacketBuffer(xr.BinaryBlob, false);
				
				if (!astmStorage.Deserialize(
					new PacketBuffer(xr.BinaryBlob, false), 
					allowAutoEncoding: true))
				{
					this.Log.Error("Unable to parse ASTM Wire Message");
					return;
				}

				// These checks let xLate index the first patient, its first order and that order's
				// results. Later patients and orders are never translated.
				if (astmStorage.Header.Patients.Count < 1)
				{
					m_log.Error("Astm Received from Wire with no Patient Records");
					return;
				}

				if (astmStorage.Header.Patients[0].Orders.Count < 1)
				{
					m_log.Error("Astm Received from Wire with no Order Records");
					return;
				}

				if (astmStorage.Header.Patients[0].Orders[0].Results.Count < 1)
				{
					m_log.Error("Astm Received from Wire with no Result Records");
					return;
				}

				m_log.Debug3(pb.GetRangeCopyAsString(0, pb.Length));

				m_AstmImpl.QueMessageToDevice(
					xLate(astmStorage));
			}
		}

		private xAstmStorage xLate(xAstmStorage source)
		{
			// The encoding string is read by position: field, repeat, component, escape. The
			// default gives field '|', repeat '$', component '!' and escape '&'. The string must
			// hold at least four characters.
			string encoding = m_params.ParamString("encoding", @"|$!&");

			xAstmStorage dstAstmStorage = new xAstmStorage();
			dstAstmStorage.ComponentDelimiter   = encoding[2];
			dstAstmStorage.EscapeDelimiter      = encoding[3];
			dstAstmStorage.FieldDelimiter       = encoding[0];
			dstAstmStorage.RepeatDelimiter      = encoding[1];

			dstAstmStorage.Header = new xAstmHeader(dstAstmStorage);

			string sender = m_params.ParamString("sending_app", string.Empty);
			if (sender != string.Empty)
			{
				// With the default encoding, a sending_app of "A!B" becomes two sender id
				// components, A and B.
				string[] vals = sender.Split(dstAstmStorage.ComponentDelimiter);
				foreach (string val in vals)
				{
					dstAstmStorage.Header.f05_SenderId.Add(val);
				}
			}

			dstAstmStorage.Header.f13_Version       = "1";
			dstAstmStorage.Header.f14_Timestamp     = source.Header.f14_Timestamp;

			xAstmPatient patient = new xAstmPatient(dstAstmStorage);
			dstAstmStorage.Header.Patients.Add(patient);

			xAstmOrder order = new xAstmOrder(dstAstmStorage);
			dstAstmStorage.Header.Patients[0].Orders.Add(order);
			order.f02_SequenceNr = 1;

			// Patient type "00" is a patient sample and gets processing ID P. Any other type is
			// treated as a control and gets processing ID Q.
			if (source.Header.Patients[0].f36x_PatientType != "00")
			{
				dstAstmStorage.Header.f12_ProcessingID = "Q";
				dstAstmStorage.Header.Patients[0].f04_LabId = 
					source.Header.Patients[0].f04_LabId;

				string[] parts = xAstmUtil.mapControl(
					m_module.module_name,
					source.Header.Patients[0].f04_LabId);

				///
				/// these control samples will also inform us about the control lots,
				/// so extract the lot from the control mapping, so that we can use it
				///
				if (parts.Length > 1)
				{
					DateTime lot;
					// For a control, a second mapping part that parses as a date is stored as the
					// patient date of birth. Otherwise that field stays unset.
					if (DateTime.TryParse(parts[1], out lot))
					{
						dstAstmStorage.Header.Patients[0].f08_DOB = lot;
					}
				}

				string control_level = string.Empty;
				// Types other than 10, 11 and 12 leave the level empty, but the empty level is
				// still added as a specimen component.
				switch (source.Header.Patients[0].f36x_PatientType)
				{
					case "10": control_level = "Low";    break;
					case "11": control_level = "Normal"; break;
					case "12": control_level = "High";   break;
				}

				order.f03_SpecimenIds.Add(source.Header.Patients[0].f04_LabId);
				order.f03_SpecimenIds.Add(control_level);
				order.f06_Priorities.Add("R");
			}
			else
			{
				dstAstmStorage.Header.f12_ProcessingID = "P";
				order.f03_SpecimenIds.Add(source.Header.Patients[0].Orders[0].f03_SpecimenIds[0]);
				order.f06_Priorities.Add("R");
			}

			int seq_nr = 1;
			// Only results from the first order of the first patient are read.
			foreach (xAstmResult source_result in source.Header.Patients[0].Orders[0].Results)
			{
				xMap mapResult = xAstmUtil.mapEnabledResult(
					m_module.module_name,
					source_result.f03_TestIds[0]);

				// A result is skipped when its first test id has no enabled mapping, and seq_nr
				// only advances for copied results. For example, source results 1, 2 and 3 with 2
				// unmapped come out numbered 1 and 2.
				if (mapResult != null)
				{
					xAstmResult result = new xAstmResult(dstAstmStorage);
					dstAstmStorage.Header.Patients[0].Orders[0].Results.Add(result);

					result.f02_SequenceNr               = seq_nr++;
					result.f04_ResulValues.Add(source_result.f04_ResulValues[0]);
					result.f05_Units                    = source_result.f05_Units;

					if (source_result.f06_ReferenceRanges.Count > 0)
					{
						result.f06_ReferenceRanges.Add(new xAstmRefRange(dstAstmStorage)
							{
								c01_Lo          = source_result.f06_ReferenceRanges[0].c01_Lo,
								c01_Hi          = source_result.f06_ReferenceRanges[0].c01_Hi,
								c02_Description = source_result.f06_ReferenceRanges[0].c02_Description,
							});
					}


					if (source_result.f07_ResultAbnormal.Count > 0)
					{
						// An unknown abnormal flag is replaced by A. When the source has no flag,
						// none is written.
						if (IsKnownAbnormalFlag(source_result.f07_ResultAbnormal[0]))
						{
							result.f07_ResultAbnormal.Add(source_result.f07_ResultAbnormal[0]);
						}
						else
						{
							result.f07_ResultAbnormal.Add("A");
						}
					}

					result.f09_ResultStatus             = "F";
					// Status is always F, and the completed time is taken from the source's
					// started timestamp.
					result.f13_CompletedTimestamp       = source_result.f12_StartedTimestamp;

					result.f03_TestIds.Add(new xAstmTestInfo(dstAstmStorage)
					{
						c04_TestCode = mapResult.dst_code,
						c02_TestName = string.Empty,
					});
				}
			}

			return dstAstmStorage;
		}

		private bool IsKnownAbnormalFlag(string flag)
		{
			// Matching is exact and case sensitive, so "h" or a flag with surrounding spaces
			// counts as unknown.
			switch (flag)
			{
				case "A":
				case ">":
				case "<":
				case "H":   //Above high normal
				case "HH":  //Above high normal
				case "L":   //Below low normal
				case "LL":  //Below low normal
				case "B":   //Better than a Previous Result
				case "U":
				case "D":
				case "W":
				case "N":   //Normal
					return true;
			}

			return false;
		}

		private void ProcessDeviceQue()
		{
		}
		#endregion methods
	}
} // namespace prineTia.Translator.EmuCD1800
