/*
 * Reads instrument data files delivered as xmDataAvailable messages and relays them to the data
 * server. Each file becomes an HL7 ORU message whose accession comes from the file name and whose
 * bytes are embedded as a PDF result; it is then added to a disk-backed queue. A background thread
 * drains that queue once per second, serialises each entry and posts it as an xwmInboundResults
 * wire message. Incoming messages reach the HandleMessage overloads through dynamic dispatch in
 * ReceiveMessage, which also drive the resource link: xmRun opens it and a failed transport
 * connection reopens it. getFrame holds a separate path that turns delimited text rows into one
 * ASTM record per sample.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using prineTia.Framework;

namespace prineTia.Translator.PgxResults
{
    /// <summary>
    /// Queue entry whose MessageUid and Timestamp are public views over the explicit
    /// IDiskQueueEntry properties, so both names read and write the same backing values.
    /// </summary>
    public class PgxResults_QueEntry : IDiskQueueEntry
    {
        public Guid MessageUid
        {
            get { return ((IDiskQueueEntry)this).DQE_EntryUid; }
            set { ((IDiskQueueEntry)this).DQE_EntryUid = value; }
        }

        public DateTime Timestamp
        {
            get { return ((IDiskQueueEntry)this).DQE_Timestamp; }
            set { ((IDiskQueueEntry)this).DQE_Timestamp = value; }
        }

        public string ContainerXwmType { get; set; }
        public PacketBuffer Storage { get; set; }

        #region IDiskQueueEntry Members

        Guid IDiskQueueEntry.DQE_EntryUid { get; set; }
        DateTime IDiskQueueEntry.DQE_Timestamp { get; set; }
        public kvStatusCode DQE_Status { get; set; }

        /// <summary>
        /// Writes only the uid, the type name and the length-prefixed blob; DQE_Deserialize must
        /// read them back in exactly this order.
        /// </summary>
        void IDiskQueueEntry.DQE_Serialize(PacketBuffer pb_)
        {
            pb_.Write(MessageUid);
            pb_.WriteStringWithLen(ContainerXwmType);
            pb_.WriteBlobWithLen(Storage);
        }

        void IDiskQueueEntry.DQE_Deserialize(PacketBuffer pb_)
        {
            MessageUid = pb_.ReadGuid();
            ContainerXwmType = pb_.ReadStringWithLen();
            // The blob read here is wrapped in a new PacketBuffer, so Storage gets its own buffer
            // rather than a view into pb_.
            Storage = new PacketBuffer(pb_.ReadBlobWithLen(), true);
        }

        #endregion
    }
    public class QuaritoPgxResults : xTranslatorBase
    {
        #region eTypeOfSample
        public class eTypeOfSample
        {
            public const string eUnknown = "Unknown";
            public const string eControl = "Control";
            public const string eStandard = "Standard(Calc.Point)";
        }
        #endregion

        /// <summary>
        /// Groups the parsed result rows that share a sample ID; getFrame keeps samples in the
        /// order their IDs first appear.
        /// </summary>
        private class Sample
        {
            public string sampleType;
            public string sampleID;
            public List<SampleResult> resultList;

            public Sample(string sid)
            {
                sampleID = sid;
                resultList = new List<SampleResult>();
            }
        }

        private class SampleResult
        {
            public DateTime timestamp;
            public string analyte = string.Empty;
            public string result = string.Empty;
            public string concentration = string.Empty;
            public string lowerlimit = string.Empty;
            public string upperlimit = string.Empty;
            public string units = string.Empty;
        }

        /// <summary>
        /// Both lists are rebuilt on every getFrame call, so results from an earlier parse are
        /// discarded.
        /// </summary>
        private List<xAstmStorage> astmPackets;
        private List<Sample> sampleList;

        DiskBackedSyncList<xHL7QueueEntry> m_ResultQueue;

        ThreadProcImpl m_ThreadProcessResult;

        /// <summary>
        /// Parses delimited text into one xAstmStorage per distinct sample ID, with one order and
        /// one final result per parsed row. For example, rows "S1,Na,140" and "S1,K,4.1" produce
        /// one storage holding a patient with two orders.
        /// </summary>
        private List<xAstmStorage> getFrame(string data_)
        {
            astmPackets = new List<xAstmStorage>();
            sampleList = new List<Sample>();

            // Remove Line Feeds
            data_ = data_.Replace("\n", "");

            // Split into lines
            string[] requestsArray = data_.Split(new char[] { '\r' });
            m_log.Debug4(String.Format("Processing {0} Lines", requestsArray.Length));

            // Extract Acquisition Date/Time
            DateTime acqDateTime = DateTime.Now;
            // A row index of -1 means the file has no separate date row. Otherwise that row is
            // always split on commas, whatever field_delimiter says, and an unparsable value falls
            // back to the current time.
            if (m_rowdatetime != -1)
            {
                m_log.Debug4($"Processing Acquisition Date/Time");
                string[] items = requestsArray[m_rowdatetime].Split(new char[] { ',' });
                m_log.Debug4("DateTime = " + items[m_coldatetime]);

                if (!DateTime.TryParse(items[m_coldatetime], out acqDateTime))
                    acqDateTime = DateTime.Now;
            } else m_log.Debug4($"No Date Time to Process");

            // Start Processing at m_startrow
            int rowNumber = 0;
            // Process each line
            foreach (string line in requestsArray)
            {
                if (line == null)
                {
                    m_log.Error($"Invalid Data Format");
                    return null;
                }
                else if (rowNumber++ >= m_startrow && !String.IsNullOrEmpty(line))
                {
                    char delimiter = ' ';

                    // Only "Tab" and "Comma" are recognised; any other setting leaves the
                    // delimiter as a space.
                    switch (m_params.ParamString("field_delimiter", "Comma"))
                    {
                        case "Tab": delimiter = '\t'; break;
                        case "Comma": delimiter = ','; break;
                    }

                    string[] items = line.Split(new char[] { delimiter });

                    // Check number of items processed
                    if (items.Length >= m_numcols)
                    {
                        // Linear lookup by sample ID, so repeated IDs anywhere in the file merge
                        // into one Sample.
                        Sample currSample = sampleList.Find(s => s.sampleID == items[m_sample]);
                        if (currSample == null)
                        {
                            m_log.Debug4("Initializing Sample: " + items[m_sample]);
                            currSample = new Sample(items[m_sample]);
                            currSample.sampleType = eTypeOfSample.eUnknown;
                            sampleList.Add(currSample);
                        }

                        var sampleResult = new SampleResult();
                        sampleResult.analyte = items[m_analyte];
                        var concentra = items[m_concentration];
                        // "N/A" is stored as "0" in both the concentration and the result.
                        if (concentra == "N/A") concentra = "0";

                        sampleResult.concentration = concentra;
                        sampleResult.result = concentra;
                        // The per-row timestamp is parsed only when a date column is set and there
                        // is no date row. A failed parse falls back to the current time, and
                        // otherwise acqDateTime keeps the last value assigned to it.
                        if (m_coldatetime >= 0 && m_rowdatetime == -1)
                            if (!DateTime.TryParse(items[m_coldatetime], out acqDateTime))
                                acqDateTime = DateTime.Now;
                        sampleResult.timestamp = acqDateTime;

                        currSample.resultList.Add(sampleResult);
                    }
                }
            }

            // convert results to an AstmStorage object

            foreach (var currSample in sampleList)
            {
                m_log.Debug4("Creating ASTM Data");

                // generate astm data from the result list
                xAstmStorage astmStorage = new xAstmStorage();

                // need a header
                xAstmHeader astmHeader = new xAstmHeader(astmStorage);
                astmStorage.Header = astmHeader;
                // patient comes next
                xAstmPatient p = new xAstmPatient(astmStorage);
                p.f02_SequenceNr = 1;
                p.f04_LabId = currSample.sampleID;
                astmHeader.Patients.Add(p);
                // Orders are numbered 1, 2, 3… per sample, while each order carries a single
                // result that is always numbered 1.
                int order_seq_num = 1;
                foreach (var sampleResult in currSample.resultList)
                {
                    xAstmOrder o = new xAstmOrder(astmStorage);
                    o.f02_SequenceNr = order_seq_num++;
                    o.f05_TestIds.Add(new xAstmTestInfo(astmStorage)
                    {
                        c02_TestName = sampleResult.analyte,
                        c04_TestCode = sampleResult.analyte
                    }); // analyte name and code
                    o.f03_SpecimenIds.Add(currSample.sampleID); // sample id
                    o.f23_ResultsReportTimestamp = sampleResult.timestamp;
                    p.Orders.Add(o);
                    // now the result
                    xAstmResult r = new xAstmResult(astmStorage);
                    r.f02_SequenceNr = 1;
                    r.f03_TestIds.Add(new xAstmTestInfo(astmStorage)
                    {
                        c02_TestName = sampleResult.analyte,
                        c04_TestCode = sampleResult.analyte
                    });
                    r.f04_ResulValues.Add(sampleResult.concentration);
                    // Units are never filled in while parsing, so this is the empty default.
                    r.f05_Units = sampleResult.units;
                    r.f09_ResultStatus = "F";
                    r.f13_CompletedTimestamp = sampleResult.timestamp;
                    o.Results.Add(r);
                }
                astmPackets.Add(astmStorage);

            }

            return astmPackets;

        }

        /// <summary>
        /// The link state is set to requested before posting, so it already reflects the pending
        /// open when xmResourceOpen or an error arrives.
        /// </summary>
        private void ConnectToResource()
        {
            LinkState = eLinkState.LS_RESOURCE_REQUESTED;
            m_Connector.Post(new xmOpenResource(ModuleUid));
        }



        PacketBuffer Buffer = new PacketBuffer();

        PacketBuffer m_pb = new PacketBuffer();
        Guid m_ResourceUid = Guid.Empty;


        public QuaritoPgxResults(xModule module_, xParamDictionary params_, IPluginActivator activator_)
                   : base(module_, params_, activator_)
        {
            // The queue file lives in the configured database directory and is named after the
            // module, e.g. "<ModuleName>-Rqueue.db", so each module instance keeps its own queue.
            m_ResultQueue = new DiskBackedSyncList<xHL7QueueEntry>(m_log, Path.Combine(ConfigDb.Instance.DatabaseDir, ModuleName + "-Rqueue.db"));
        }


        protected override void InitializeTranslator()
        {
            // Entries persisted by an earlier run are loaded before the sender thread starts, so
            // they are sent first.
            m_ResultQueue.ReadFromDisk();
            m_ThreadProcessResult = ThreadProcImpl.CreateThread(ProcessResult);
        }

        protected override void DestroyTranslator()
        {
            try
            {
                // Signals the sender thread and waits for its loop to exit, so no post runs after
                // teardown. The finally block then leaves the link disabled, overriding
                // LS_SHUTDOWN even when stopping throws.
                if (m_ThreadProcessResult != null)
                {
                    m_ThreadProcessResult.Stop();
                    m_ThreadProcessResult.WaitForExit();
                }

                LinkState = eLinkState.LS_SHUTDOWN;
            }
            finally
            {
                LinkState = eLinkState.LS_DISABLED;
            }
        }

        #region Handlers

        void HandleMessage(xmResourceOpen xm_)
        {
            m_log.Debug4("Resource open: {0}", xm_.ResourceUid);
            // The resource uid is kept while the link is open and reset to Guid.Empty when it
            // closes.
            m_ResourceUid = xm_.ResourceUid;
            LinkState = eLinkState.LS_IDLE;
        }

        void HandleMessage(xmResourceClosed xm_)
        {
            m_log.Debug4("Resource closed: {0}", xm_.ResourceUid);
            LinkState = eLinkState.LS_DISABLED;
            m_ResourceUid = Guid.Empty;
        }

        void HandleMessage(xmDataAvailable xm_)
        {
            // A message without parameters or without a non-blank "filename" is ignored, and its
            // data is dropped.
            if (xm_.Params.Count == 0)
                return;

            // Check for Filename otherwise return
            string filename = xm_.Params.ParamString("filename", "");
            if (string.IsNullOrWhiteSpace(filename))
                return;

            // Split filename by "-"
            string fileNoExt = Path.GetFileNameWithoutExtension(filename);
            string[] parts = fileNoExt.Split(new char[] { '-' });
            // The accession is the part of the file name before its first '-'; for
            // "12345-report.pdf" it is "12345", and a name with no dash is used whole.
            string accession = parts[0];

            // Build HL7 skeleton storage packet
            xHL7Storage storage = new xHL7Storage();
            xHL7Header h = new xHL7Header(storage)
            {
                f03_SendingApplication = new xHL7DH(storage) { NameSpaceID = "prineTia" },
                f07_Timestamp = DateTime.Now,
                f09_MessageType = "ORU"
            };
            // The message control id: the "B" format gives the GUID in braces, a fresh value for
            // every message.
            h.f10_MessageControlId = Guid.NewGuid().ToString("B");
            storage.Header = h;

            xHL7Patient p = new xHL7Patient(storage);
            h.Patients.Add(p);

            xHL7Visit v = new xHL7Visit(storage);
            p.PV1 = v;

            // The accession becomes both placer and filler order number; Results copies them onto
            // the OBR.
            xHL7CommonOrderSegment orc = new xHL7CommonOrderSegment(storage)
            {
                f02_PlacerOrderNumber = accession,
                f03_FillerOrderNumber = accession,
                f09_TransactionDateTime = DateTime.Now
            };
            p.ORC.Add(orc);

            // Add PDF as a Result Segment to the OBR
            Results(storage, orc, xm_.Data);

            // Que up result to be sent to DataServer
            xHL7QueueEntry outbound = new xHL7QueueEntry()
            {
                MessageUid = Guid.NewGuid(),
                Timestamp = DateTime.Now,
                ContainerXwmType = typeof(xwmInboundResults).AssemblyQualifiedName,
                FileName = Path.GetFileName(filename),
                Storage = storage
            };

            // Only the bare file name, without its directory, travels with the queued entry.
            m_ResultQueue.Add(outbound);
        }

        void HandleMessage(xmError xm_)
        {
            // Only a failed transport connection is handled here, by disabling the link and
            // requesting the resource again. Other transport errors are ignored, and non-transport
            // errors go to the parent.
            if (xm_ is xmTransportError)
            {
                xmTransportError xerr = xm_ as xmTransportError;
                switch (xerr.TransportError)
                {
                    case eTransportError.TE_V_CONN_FAILED:
                        {
                            LinkState = eLinkState.LS_DISABLED;
                            ConnectToResource();
                        }
                        break;
                }
            }
            else PostToParent(xm_);
        }
        #endregion

        #region Threads

        /// <summary>
        /// WaitOne returns true once the exit event is set, which ends the loop. Otherwise the
        /// one-second timeout paces the loop, so at most one queue entry is sent per second.
        /// </summary>
        void ProcessResult(ManualResetEvent exitEvent_)
        {
            while (true)
            {
                if (exitEvent_.WaitOne(1000))
                    break;

                if (!m_ResultQueue.isEmpty)
                {
                    // Get next item in queue copy and process
                    xHL7QueueEntry que = m_ResultQueue.Next();
                    PacketBuffer pb = new PacketBuffer();
                    // The HL7 storage is serialised into a fresh buffer, and GetRangeCopy hands
                    // the wire message its own copy of those bytes.
                    que.Storage.Serialize(pb);
                    m_log.Debug4("Sending data to DataServer");

                    xwmInboundResults data = new xwmInboundResults()
                    {
                        SendingEntityUidType = kvKey.SET_ENGINE,
                        SendingEntityUid = ConfigDb.Instance.EngineUid,
                        RecipientEntityUidType = kvKey.DistributionServer,
                        RecipientEntityUid = Guid.Empty,
                        SourceDeviceUid = ModuleUid,
                        FileName = que.FileName,
                        BlobType = kvKey.PacketBuffer_ID,
                        BinaryBlob = pb.GetRangeCopy(0, pb.Length)
                    };
                    // The wire message names DistributionServer with an empty uid as recipient,
                    // but the routing envelope addresses the configured data server uid.
                    PostToParent(new xmRoutedWireMessage(ModuleUid, ConfigDb.Instance.QuaritoDataServerUid, data));
                }
            }
        }

        #endregion

        const string sampleId = "col_sample";
        const string analyte = "col_analyte";
        const string concentration = "col_concentration";
        const string startrow = "row_start";

        const string datetimerow = "row_datetime";
        const string datetimecol = "col_datetime";

        /// <summary>
        /// Zero-based column indexes used by getFrame on each split row, plus the date row index,
        /// where -1 means none, and the minimum field count a row needs to be parsed.
        /// </summary>
        int m_sample;
        int m_analyte;
        int m_concentration;
        int m_startrow;

        int m_rowdatetime;
        int m_coldatetime;
        int m_numcols;

        /// <summary>
        /// Adds one OBR under the ORC, one encapsulated-data OBX under it, and one ZEF segment
        /// carrying pb_'s bytes as the embedded PDF.
        /// </summary>
        void Results(xHL7Storage storage_, xHL7CommonOrderSegment orc, PacketBuffer pb_)
        {
            // Create Observation Request Segment OBR
            xHL7ObservationRequest obr = new xHL7ObservationRequest(storage_)
            {
                f02_PlacerOrderNumber = orc.f02_PlacerOrderNumber,
                f03_FillerOrderNumber = orc.f03_FillerOrderNumber,
                f04_TestId = new xHL7TestInfo(storage_) { c01_TestId = "PDFReport", c02_TestName = "xLab PDFReport", c03_CodingSystem = "L" },
                f22_ResultsReported = DateTime.Now,
                f25_ResultStatus = "F"
            };
            orc.OBR.Add(obr);

            // Create Result Segment with ZEF Embedded File Segment

            xHL7Result result = new xHL7Result(storage_)
            {
                f02_ValueType = "ED", // Encapsulated Data
                f03_TestIds = new xHL7TestInfo(storage_)
                {
                    c01_TestId = "PDFReport",
                    c02_TestName = "xLab PDFReport",
                    c03_CodingSystem = "L"
                },
                f05_ResultValues = $"xLab{storage_.ComponentDelimiter}Image{storage_.ComponentDelimiter}PDF{storage_.ComponentDelimiter}Base64{storage_.ComponentDelimiter}EMBEDDED DOCUMENT",
                f06_Units = new xHL7UnitsInfo(storage_) { c01_Identifier = "00" },
                f11_ResultStatus = "F",
                f15_ProducerId = new xHL7ProducerInfo(storage_) { c01_ID = "01" }
            };
            obr.OBX.Add(result);

            // Create Embedded File Segment
            xHL7ZEF pdfContent = new xHL7ZEF(storage_)
            {
                f02_EmbeddedFile = pb_.RawUnsafeBuffer
            };
            // RawUnsafeBuffer is read on the line above, before DetachFromBuffer runs, so the ZEF
            // gets the packet's buffer; swapping the two steps would read it after detaching.
            pb_.DetachFromBuffer();
            result.ZEF.Add(pdfContent);
        }

        public override void ReceiveMessage(xmIMessage xm_)
        {
            // The cast to dynamic makes overload resolution use the message's runtime type, so
            // each message type reaches its own HandleMessage overload.
            HandleMessage((dynamic)xm_);
        }

        #region HandleMessage

        void HandleMessage(xmRun xm_)
        {
            ConnectToResource();
        }

        void HandleMessage(xmDeviceInfoReq xm_)
        {
            // Replies to the parent with this module's uid, name and configured description, typed
            // as a device interface.
            xmDeviceInfoAvailable devinfo = new xmDeviceInfoAvailable(ModuleUid);
            devinfo.DevInfo = new DeviceInfo()
            {
                DeviceUid = ModuleUid,
                DeviceType = kvDeviceType.DEVTYPE_DEVICE_INTERFACE,
                DeviceName = ModuleName,
                DeviceDesc = m_module.description
            };
            PostToParent(devinfo);
        }

        /// <summary>
        /// Routed wire messages are accepted and ignored, so dynamic dispatch still finds an
        /// overload for them.
        /// </summary>
        void HandleMessage(xmRoutedWireMessage xm_)
        {
        }
        #endregion
    }
}
