/*
 * Turns tab-separated report text, received over a resource connection, into ASTM result records
 * and sends them to the data server. Incoming bytes collect in a shared buffer under a lock. A
 * background thread polls once a second and takes the buffer once its length stays the same
 * between two polls. It parses the text into one record per sample, stores the records in a
 * disk-backed result queue, and sends one queued entry per pass as a routed results message.
 * Messages reach HandleMessage overloads by runtime type: xmRun opens the resource, and routed
 * orders are kept in a second disk-backed list.
 */
using System;
using System.IO;
using System.Collections.Generic;
using prineTia.Framework;
using System.Threading;
using System.Globalization;

namespace prineTia.Translator.WatersHPLC
{
	public class QuaritoWatersHPLC : xTranslatorBase
	{
		/// <summary>
		/// Shared between HandleMessage(xmDataAvailable) and ProcessResult; every access locks on
		/// this object.
		/// </summary>
		private PacketBuffer Buffer = new PacketBuffer();
		private PacketBuffer m_pb = new PacketBuffer();
		/// <summary>
		/// Set when the resource opens and reset to Guid.Empty when it closes.
		/// </summary>
		private Guid m_ResourceUid = Guid.Empty;

		/// <summary>
		/// Both lists are stored in files named after the module in the configuration database
		/// directory.
		/// </summary>
		private DiskBackedSyncList<xAstmQueueEntry> m_RoutedMsgBuffer;
		private DiskBackedSyncList<xAstmQueueEntry> m_ResultQueue;
		private ThreadProcImpl m_ThreadProcessResult;

		/// <summary>
		/// Parameter keys; their values are read in InitializeTranslator.
		/// </summary>
		private const string sampleId = "col_sample";
		private const string analyte = "col_analyte";
		private const string concentration = "col_concentration";
		private const string startrow = "row_start";
		private const string datetimerow = "row_datetime";
		private const string datetimecol = "col_datetime";

		private int m_sample;
		private int m_analyte;
		private int m_concentration;
		private int m_startrow;
		private int m_rowdatetime;
		private int m_coldatetime;
		private int m_numcols;

		public enum eLineType
		{
			None,
			Printed,
			Sample,
			Header,
			Unknown
		}

		public QuaritoWatersHPLC(xModule module_, xParamDictionary params_, IPluginActivator activator_)
			: base(module_, params_, activator_)
		{
			m_RoutedMsgBuffer = new DiskBackedSyncList<xAstmQueueEntry>(m_log
				, Path.Combine(ConfigDb.Instance.DatabaseDir, ModuleName + "-queue.db"));
			m_ResultQueue = new DiskBackedSyncList<xAstmQueueEntry>(m_log
				, Path.Combine(ConfigDb.Instance.DatabaseDir, ModuleName + "-Rqueue.db"));
		}

		protected override void InitializeTranslator()
		{
			// Each position comes from a module parameter, with the default shown when it is
			// unset.
			m_sample = m_params.ParamInt(sampleId, "1");
			m_analyte = m_params.ParamInt(analyte, "2");
			m_concentration = m_params.ParamInt(concentration, "3");
			m_startrow = m_params.ParamInt(startrow, "4");
			m_rowdatetime = m_params.ParamInt(datetimerow, "3");
			m_coldatetime = m_params.ParamInt(datetimecol, "1");
			// 3 when the date column parameter is -1, otherwise 4.
			m_numcols = (m_coldatetime == -1) ? 3 : 4;

			// The persisted lists are read before the worker thread starts, so the thread sees
			// their entries from its first pass.
			m_RoutedMsgBuffer.ReadFromDisk();
			m_ResultQueue.ReadFromDisk();
			m_ThreadProcessResult = ThreadProcImpl.CreateThread(ProcessResult);
		}

		protected override void DestroyTranslator()
		{
			try
			{
				// Stop signals the thread's exit event and WaitForExit blocks until ProcessResult
				// returns, so no send is still running afterwards.
				m_ThreadProcessResult?.Stop();
				m_ThreadProcessResult?.WaitForExit(Timeout.Infinite);
				LinkState = eLinkState.Failed;
			}
			finally
			{
				LinkState = eLinkState.LinkIdle;
			}
		}

		/// <summary>
		/// Reads the report date from the first line containing "Printed", then walks the lines in
		/// order. A four-column header line sets the units, a sample line starts a new record, and
		/// each later result line for that sample adds an order and a result to it. Samples with no
		/// matching result lines still produce a record.
		/// </summary>
		public List<xAstmStorage> ParseFile(string data_)
		{
			List<xAstmStorage> Storage = new List<xAstmStorage>();
			xAstmStorage Record = null;

			// Removing LF first lets CRLF and bare CR endings split the same way; text with
			// LF-only endings stays one line.
			data_ = data_.Replace("\n", "");
			List<string> lines = new List<string>(data_.Split('\r'));
			int idx = lines.FindIndex(l => l.Contains("Printed"));
			if (idx < 0)
			{
				throw new Exception("Missing Printed Date");
			}
			// Substring(7) skips the word "Printed" only when it begins the line. The rest must
			// match ConvertFrom's format exactly, or ParseExact throws; ProcessResult catches and
			// logs that, and the buffered report is already cleared.
			DateTime reportdate = ConvertFrom(lines[idx].Substring(7).Trim());

			SampleInfo sample = null;
			string units = string.Empty;

			foreach (string sLine in lines)
			{
				if (string.IsNullOrWhiteSpace(sLine))
				{
					continue;
				}

				eLineType type = GetLineData(sLine);
				switch (type)
				{
					case eLineType.Printed:
						break;
					case eLineType.Header:
						var columns = sLine.Split('\t');
						// A header line with any other column count leaves the units from the
						// previous header.
						if (columns.Length != 4)
						{
							break;
						}

						units = columns[3];
						break;
					case eLineType.Sample:
						// A failed parse sets sample to null, so result lines are ignored until
						// the next valid sample line.
						if (!GetSampleInfo(sLine, out sample))
						{
							break;
						}
						Record = new xAstmStorage();
						var Header = new xAstmHeader(Record);
						var Patient = new xAstmPatient(Record)
						{
							f06_Patient = new xAstmPatientInfo(Record)
							{
								c01_LastName = sample.Name
							}
						};
						Record.Header = Header;
						Header.Patients.Add(Patient);
						Storage.Add(Record);
						break;
					case eLineType.Unknown:
						string[] words = sLine.Split('\t');
						ItemResult result = null;
						// GetResultData also requires the line to contain the current sample's ID
						// text.
						if (words.Length >= 3 && sample != null && Record != null)
						{
							if (GetResultData(sLine, sample.SampleId, out result))
							{
								xAstmTestInfo TestInfo = new xAstmTestInfo(Record)
								{
									c01_TestId = result.TestName,
									c04_TestCode = result.TestName
								};
								xAstmSerializableList<xAstmTestInfo> TestIds = new xAstmSerializableList<xAstmTestInfo>
								{
									TestInfo
								};

								xAstmOrder Order = new xAstmOrder(Record)
								{
									f02_SequenceNr = 1,
									f03_SpecimenIds = new List<string> { result.SampleId },
									f05_TestIds = TestIds,
									f23_ResultsReportTimestamp = reportdate
								};
								// Every result line adds its own order with sequence number 1, so
								// a sample with three results gets three single-test orders.
								Record.Header.Patients[0].Orders.Add(Order);

								xAstmResult AstmResult = new xAstmResult(Record)
								{
									f02_SequenceNr = 1,
									f04_ResulValues = new List<string> { result.Result },
									f03_TestIds = TestIds,
									f05_Units = units,
									f13_CompletedTimestamp = reportdate
								};
								Order.Results.Add(AstmResult);
							}
						}
						break;
				}
			}
			return Storage;
		}

		/// <summary>
		/// The checks run in this order, so a "Printed" line wins over everything else. A "Sample
		/// Name:" line that also holds "Sample ID:" is classed as Sample, not Header.
		/// </summary>
		public eLineType GetLineData(string line)
		{
			if (line.Contains("Printed"))
			{
				return eLineType.Printed;
			}
			else if (line.Contains("Sample Name:"))
			{
				return eLineType.Sample;

			}
			else if (line.Contains("ID") && line.Contains("Name"))
			{
				return eLineType.Header;
			}
			else
			{
				return eLineType.Unknown;
			}
		}

		public bool ReportedDateTime(string itm, out DateTime datetime)
		{
			datetime = DateTime.MinValue;
			if (itm.Contains("Printed"))
			{
				// Throws rather than returning false when the text after the first seven
				// characters does not match ConvertFrom's format.
				datetime = ConvertFrom(itm.Substring(7));
				return true;
			}
			return false;
		}

		public class SampleInfo
		{
			public string Name { get; set; }
			public string SampleId { get; set; }
		}

		/// <summary>
		/// Expects "Sample Name:" before "Sample ID:" on the same line. For example, "Sample Name:
		/// Std1 Sample ID: 42" gives Name "Std1" and SampleId "42".
		/// </summary>
		public bool GetSampleInfo(string itm, out SampleInfo info)
		{
			info = null;
			int idKey = itm.IndexOf("Sample ID:");
			int idStart = idKey + "Sample ID:".Length;
			int nameKey = itm.IndexOf("Sample Name:");
			int nameStart = nameKey + "Sample Name:".Length;
			// idKey < nameStart rejects lines where the ID label comes before, or overlaps, the
			// name label.
			if (idKey < 0 || nameKey < 0 || idKey < nameStart)
			{
				return false;
			}

			info = new SampleInfo();
			info.Name = itm.Substring(nameStart, idKey - nameStart).Trim();
			info.SampleId = itm.Substring(idStart).Trim();
			return true;
		}

		public class ItemResult
		{
			public string SampleId { get; set; }
			public string TestName { get; set; }
			public string Result { get; set; }
		}

		/// <summary>
		/// The ID test is plain substring containment. For example, "x\t42\tTestA\t1.23" with ID
		/// "42" gives SampleId "42", TestName "TestA", Result "1.23". Three fields, or an empty
		/// fourth, give Result "0"; any other field count returns false.
		/// </summary>
		public bool GetResultData(string itm, string sampleId, out ItemResult result)
		{
			result = null;
			if (itm.Contains(sampleId))
			{
				string[] words = itm.Split('\t');
				int cnt = words.Length;
				if (cnt == 3)
				{
					result = new ItemResult()
					{
						SampleId = words[1],
						TestName = words[2],
						Result = "0"
					};
					return true;
				}
				else if (cnt == 4)
				{
					result = new ItemResult()
					{
						SampleId = words[1],
						TestName = words[2],
						Result = words[3]
					};
					if (string.IsNullOrEmpty(words[3]))
					{
						result.Result = "0";
					}

					return true;
				}
				return false;
			}
			else
			{
				return false;
			}
		}

		public DateTime ConvertFrom(string sDate_)
		{
			// Abbreviated weekday and month, two-digit day, 24-hour time and four-digit year
			// separated by single spaces, parsed with the invariant culture.
			var format = "ddd MMM dd HH:mm:ss yyyy";
			return DateTime.ParseExact(sDate_, format, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// The link becomes connected only when HandleMessage(xmResourceOpen) runs.
		/// </summary>
		private void ConnectToResource()
		{
			LinkState = eLinkState.LinkConnecting;
			m_Connector.Post(new xmOpenResource(ModuleUid));
		}

		private void HandleMessage(xmResourceOpen xm_)
		{
			m_log.Debug4("Resource open: {0}", xm_.ResourceUid);
			m_ResourceUid = xm_.ResourceUid;
			LinkState = eLinkState.LinkConnected;
		}

		private void HandleMessage(xmResourceClosed xm_)
		{
			m_log.Debug4("Resource closed: {0}", xm_.ResourceUid);
			LinkState = eLinkState.LinkIdle;
			m_ResourceUid = Guid.Empty;
		}

		private void HandleMessage(xmDataAvailable xm_)
		{
			// A report may come in several reads; ProcessResult takes it once it stops growing.
			lock (Buffer)
				Buffer.Write(xm_.Data);
		}

		/// <summary>
		/// Parse errors propagate to ProcessResult.
		/// </summary>
		private void QueueReport(string Message)
		{
			m_log.Debug4("Results Received from the WatersHPLC, Raw");
			m_log.Debug4(Message);
			List<xAstmStorage> Records = ParseFile(Message);

			if (Records.Count == 0)
			{
				return;
			}

			foreach (xAstmStorage Record in Records)
			{
				// Records without orders are logged and skipped.
				if (Record.Header.Patients[0].Orders.Count < 1)
				{
					m_log.Error("Sample Received with not Orders: "
						+ Record.Header.Patients[0].f06_Patient.c01_LastName);
					continue;
				}
				else if (string.IsNullOrEmpty(Record.Header.Patients[0].Orders[0].f03_SpecimenIds[0]))
				{
					continue;
				}

				// Each queued record gets a fresh MessageUid and the current local time.
				var entry = new xAstmQueueEntry()
				{
					MessageUid = Guid.NewGuid(),
					Timestamp = DateTime.Now,
					ContainerXwmType = typeof(xwmOrder).AssemblyQualifiedName,
					Storage = Record
				};
				m_ResultQueue.Add(entry);
			}
		}

		private void HandleMessage(xmError xm_)
		{
			// Transport errors other than ResourceClosed are dropped here; ResourceClosed resets
			// the link and reconnects.
			if (xm_ is xmTransportError)
			{
				var error = (xm_ as xmTransportError);
				if (error.TransportError == eTransportError.ResourceClosed)
				{
					LinkState = eLinkState.LinkIdle;
					ConnectToResource();
					return;
				}
			}
			else
			{
				PostToParent(xm_);
			}
		}

		/// <summary>
		/// Checks the result queue about once a second until the exit event is set and sends one
		/// entry per pass; a report gathered in Buffer that has not grown since the last pass is
		/// parsed and queued first.
		/// </summary>
		private void ProcessResult(ManualResetEvent exitEvent_)
		{
			int length = 0;
			while (!exitEvent_.WaitOne(1000))
			{
				string report = null;
				lock (Buffer)
				{
					// For example, pass one sees 500 bytes and records 500. If nothing arrives,
					// pass two sees 500 again and takes the report.
					if (Buffer.Length > 0 && Buffer.Length == length)
					{
						report = Buffer.GetRangeCopyAsString(0, Buffer.Length);
						Buffer.Clear();
					}
					// After a take this becomes 0, so a new report needs at least two more passes
					// before it is taken.
					length = Buffer.Length;
				}
				try
				{
					if (report != null)
						QueueReport(report);
				}
				catch (Exception e)
				{
					m_log.Error(e.Message);
				}
				if (!m_ResultQueue.isEmpty)
				{
					var entry = m_ResultQueue.Next();
					PacketBuffer pb = new PacketBuffer();
					// The serialized ASTM is logged as text and sent as the binary blob.
					entry.Storage.Serialize(pb);

					string Raw = pb.GetRangeCopyAsString(0, pb.Length);
					m_log.Debug4("Sending data to DataServer");
					m_log.Debug4(Raw);
					var message = new xwmResults
					{
						SendingEntityUidType = kvKey.cmd_DeviceInfo,
						SendingEntityUid = ConfigDb.Instance.EngineUid,
						RecipientEntityUidType = kvKey.LocalEngine,
						RecipientEntityUid = Guid.Empty,
						SourceDeviceUid = ModuleUid,
						BlobType = kvKey.req_NamedLabResult,
						BinaryBlob = pb.GetRangeCopy(0, pb.Length)
					};

					PostToParent(new xmRoutedWireMessage(
						ModuleUid,
						ConfigDb.Instance.QuaritoDataServerUid,
						message));
				}
			}
		}

		public override void ReceiveMessage(xmIMessage xm_)
		{
			// The dynamic call picks the HandleMessage overload by runtime type; a type with no
			// matching overload throws a RuntimeBinderException.
			HandleMessage((dynamic)xm_);
		}

		private void HandleMessage(xmRun xm_)
		{
			ConnectToResource();
		}

		private void HandleMessage(xmDeviceInfoReq xm_)
		{
			var reply = new xmDeviceInfoAvailable(ModuleUid);
			reply.DevInfo = new DeviceInfo()
			{
				DeviceUid = ModuleUid,
				DeviceType = kvDeviceType.Analyzer,
				DeviceName = ModuleName,
				DeviceDesc = m_module.description
			};
			PostToParent(reply);
		}

		private void HandleMessage(xmRoutedWireMessage xm_)
		{
			// Other wire message types are ignored.
			if (xm_.xwmMessage is xwmOrder)
			{
				var order = xm_.xwmMessage as xwmOrder;
				var pb = new PacketBuffer(order.BinaryBlob, false);
				var Record = new xAstmStorage();
				// Orders that fail to deserialize are logged and dropped.
				if (!Record.Deserialize(pb, true))
				{
					m_log.Error("Unable to deserilize ASTM from " + order.GetType()?.ToString()
						+ ", " + order.MessageUid.ToString());
					return;
				}
				var entry = new xAstmQueueEntry()
				{
					ContainerXwmType = order.GetType().AssemblyQualifiedName,
					MessageUid = order.MessageUid,
					Storage = Record
				};

				m_RoutedMsgBuffer.Add(entry);
			}
		}
	}
}
