/*
 * Turns CSV text received from a resource into ASTM result storages, one per sample, and forwards
 * them to the data server. ReceiveMessage dispatches each message to a HandleMessage overload.
 * xmRun opens the resource, xmResourceOpen marks the link established, and a refused transport
 * error closes the link and reopens it. Parsed samples go into a disk-backed result queue, which a
 * background thread polls and sends on as xwmResults wire messages. Routed xwmOrder messages are
 * deserialized into a second disk-backed list. The constructor creates both lists,
 * InitializeTranslator reloads them from disk and starts the thread, and DestroyTranslator stops
 * that thread.
 */
namespace prineTia.Translator.IntelliQube
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using prineTia.Framework;

    public class Snp
    {
        public string AssayName { get; set; }
        public string AssayId { get; set; }
        public string FAM { get; set; }
        public string VIC { get; set; }
        public string SampleId { get; set; }
        public string Gene { get; set; }
    }
    public class Cvn
    {
        public string SampleId { get; set; }
        public string AssayId { get; set; }
        public string Result { get; set; }
    }
    /// <summary>
    /// Translator for the IntelliQube
    /// Supported Features:
    /// Results
    /// General Errors
    /// Communication Errors
    /// This Translator uses the Core xAstmStorage and xAstmQueueEntry
    /// </summary>
    public class QuaritoIntelliQube : xTranslatorBase
    {
        public class ItemResult
        {
            public string SampleId { get; set; }
            public string TestName { get; set; }
            public string Result { get; set; }
        }
        public class SampleInfo
        {
            public string Name { get; set; }
            public string SampleId { get; set; }
        }

        private PacketBuffer Buffer             = new PacketBuffer();
        private PacketBuffer m_pb               = new PacketBuffer();
        private DiskBackedSyncList< xAstmQueueEntry > m_RoutedMsgBuffer;
        private DiskBackedSyncList< xAstmQueueEntry > m_ResultQueue;
        private Guid m_ResourceUid              = Guid.Empty;
        private ThreadProcImpl m_ThreadProcessResult;

        public enum eLineType
        {
            None,
            Printed,
            Sample,
            Header,
            Unknown
        }
        /// <summary>
        /// Strips '\n' and splits on '\r', then picks the format from the first line's column
        /// count: 4 columns means an SNP report and 3 means a CVN report. Any other count returns
        /// an empty list. Any exception, including an empty input or a row with too few commas, is
        /// logged and yields an empty list, so one bad row drops the whole file.
        /// </summary>
        List<xAstmStorage> ParseData( string data_ )
        {
            var aRet = new List< xAstmStorage >();
            try
            {
                data_ = data_.Replace("\n", "");
                var aStrings = data_.Split(new[] { '\r' }, StringSplitOptions.RemoveEmptyEntries);


                // Empty columns are removed here but not in the row splits below, so a header like
                // "a,,b,c" counts as 3 columns.
                var headerColumns = aStrings[0].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                //Snp report
                if (headerColumns.Length == 4)
                {
                    // The header row is parsed like any data row. Its third field becomes the
                    // group key "Sample Id", which is skipped below, so this relies on the header
                    // using exactly that text.
                    var snpList = aStrings.Select(x =>
                        {
                            var fields = x.Split(',');
                            return new Snp { AssayName = fields[0].Trim(), AssayId = fields[1].Trim(), SampleId = fields[2].Trim(), Gene = fields[3].Trim() };
                        }).ToList();
                    // List.Sort is not stable, so rows of one sample may not keep their file
                    // order. That order decides their sequence numbers. GroupBy then yields the
                    // groups in sorted sample order.
                    snpList.Sort((samp1, samp2) => samp1.SampleId.CompareTo(samp2.SampleId));
                    var results = snpList.GroupBy(u => u.SampleId)
                                    .Select(grp => new { GroupID = grp.Key, csv = grp.ToList() }).ToList();

                    foreach (var item in results)
                    {
                        if (item.GroupID == "Sample Id")
                        {
                            continue;
                        }
                        // Each sample becomes its own storage holding one patient and one order.
                        // The sample id serves as both the lab id and the specimen id.
                        var aStorage = new xAstmStorage();
                        // patient
                        var patient = new xAstmPatient(aStorage)
                        {
                            f04_LabId = item.GroupID
                        };
                        aStorage.Header.Patients.Add(patient);
                        //Order
                        var aOrder = new xAstmOrder(aStorage) { f03_SpecimenIds = new List<string> { item.GroupID } };
                        patient.Orders.Add(aOrder);

                        // Numbering restarts for each sample. For example, a sample with three
                        // assay rows gets results 1, 2 and 3.
                        int ordNo = 1;
                        foreach (var testItem in item.csv)
                        {
                            //Result
                            var aResult = new xAstmResult(aStorage)
                            {
                                f02_SequenceNr = ordNo++,
                                f03_TestIds = new xAstmSerializableList<xAstmTestInfo> { new xAstmTestInfo(aStorage) { c02_TestName = testItem.AssayName, c04_TestCode = testItem.AssayId } },
                                f04_ResulValues = new List<string> { testItem.Gene }
                            };
                            aOrder.Results.Add(aResult);
                        }
                        aRet.Add(aStorage);
                    }
                }
                //Cvn report
                else if (headerColumns.Length == 3)
                {
                    // CVN rows are SampleId, AssayId, Result. Here the header's first field must
                    // read "Sample Id" for it to be dropped.
                    var cvnList = aStrings.Select(x =>
                        {
                            var fields = x.Split(',');
                            return new Cvn { SampleId = fields[0].Trim(), AssayId = fields[1].Trim(), Result = fields[2].Trim() };
                        }).ToList();
                    cvnList.Sort((samp1, samp2) => samp1.SampleId.CompareTo(samp2.SampleId));
                    var results = cvnList.GroupBy(u => u.SampleId)
                                    .Select(grp => new { GroupID = grp.Key, csv = grp.ToList() }).ToList();

                    foreach (var item in results)
                    {
                        // Case-sensitive match: any sample id containing "control" is dropped, and
                        // so is the header group, keyed "Sample Id".
                        if (item.GroupID.Contains("control") || item.GroupID == "Sample Id")
                        {
                            continue;
                        }
                        var aStorage = new xAstmStorage();
                        // patient
                        var patient = new xAstmPatient(aStorage)
                        {
                            f04_LabId = item.GroupID
                        };
                        aStorage.Header.Patients.Add(patient);
                        //Order
                        var aOrder = new xAstmOrder(aStorage) { f03_SpecimenIds = new List<string> { item.GroupID } };
                        patient.Orders.Add(aOrder);

                        int ordNo = 1;
                        foreach (var testItem in item.csv)
                        {
                            //Result
                            var aResult = new xAstmResult(aStorage)
                            {
                                f02_SequenceNr = ordNo++,
                                f03_TestIds = new xAstmSerializableList<xAstmTestInfo> { new xAstmTestInfo(aStorage) { c02_TestName = testItem.AssayId, c04_TestCode = testItem.AssayId } },
                                f04_ResulValues = new List<string> { testItem.Result }
                            };
                            aOrder.Results.Add(aResult);
                        }
                        aRet.Add(aStorage);
                    }
                }

            }
            catch (Exception e)
            {
                // Returning an empty list here makes HandleMessage(xmDataAvailable) queue nothing
                // for this data.
                m_log.Error("Exception parsing CSV File: Exception:" + e.Message + ", StackTrace: " + e.StackTrace);
                return new List<xAstmStorage>();
            }
            return aRet;
        }
        /// <summary>
        /// ParseExact with the invariant culture accepts only this exact pattern, with English day
        /// and month abbreviations. Any other text throws FormatException.
        /// </summary>
        public DateTime ConvertFrom(String sDate_)
        {
            return DateTime.ParseExact(sDate_, "ddd MMM dd HH:mm:ss yyyy", CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// The state is set before posting so that it is already waiting when the xmResourceOpen
        /// reply arrives.
        /// </summary>
        void ConnectToResource()
        {
            LinkState = eLinkState.WaitingForOpenResourceMsg;
            m_Connector.Post( new xmOpenResource( ModuleUid ) );
        }

        void HandleMessage( xmResourceOpen xm_ )
        {
            m_log.Debug4( "Resource open: {0}", xm_.ResourceUid );
            m_ResourceUid = xm_.ResourceUid;
            LinkState = eLinkState.LinkEstablished;
        }
        void HandleMessage( xmResourceClosed xm_ )
        {
            m_log.Debug4( "Resource closed: {0}", xm_.ResourceUid );
            LinkState = eLinkState.Closed;
            m_ResourceUid = Guid.Empty;
        }
        void HandleMessage( xmDataAvailable xm_ )
        {
            // Each xmDataAvailable is parsed on its own, so CSV text split across two messages
            // would be parsed as two separate inputs.
            var data = xm_.Data.GetRangeCopyAsString(0, xm_.Data.Length);
            m_log.Debug4("Results Received from the IntelliQube, Raw");
            m_log.Debug4(data);
            var list = ParseData(data);
            if (list.Count == 0)
            {
                return;
            }    
            foreach (var storage in list)
            {
                // ParseData builds exactly one patient with one order per storage. For its output,
                // only the empty specimen id check can skip a sample, for example when a row's
                // sample field is blank.
                if (storage.Header.Patients[0].Orders.Count < 1)
                {
                    m_log.Error("Sample Received with not Orders: " + storage.Header.Patients[0].f06_Patient.c01_LastName);
                    continue;
                }
                if (string.IsNullOrEmpty(storage.Header.Patients[0].Orders[0].f03_SpecimenIds[0]))
                {
                    continue;
                }
                // The entry gets a fresh id and is labelled as an xwmOrder container. Adding it to
                // the disk-backed queue lets results survive a restart before the thread sends
                // them.
                var q = new xAstmQueueEntry
                {
                    MessageUid = Guid.NewGuid(), 
                    Timestamp = DateTime.Now,
                    ContainerXwmType = typeof (xwmOrder).AssemblyQualifiedName, 
                    Storage = storage
                };
                m_ResultQueue.Add(q);
            }
        }
        /// <summary>
        /// A refused transport error triggers a reconnect. Other transport errors are dropped, and
        /// any error that is not a transport error goes to the parent.
        /// </summary>
        void HandleMessage( xmError xm_ )
        {
            if( xm_ is xmTransportError )
            {
                var xm = xm_ as xmTransportError;
                var te = xm.TransportError;
                if(  te == eTransportError.Refused )
                {
                    LinkState = eLinkState.Closed;
                    ConnectToResource();
                }
                return;
            }
            PostToParent( xm_ ); // pass along if we can't use it
        }

        void ProcessResult(ManualResetEvent exitEvent_)
        {
            // WaitOne returns true once the exit event is set, which ends the loop. Otherwise the
            // thread wakes every second and handles at most one queued entry per wake-up.
            while (!exitEvent_.WaitOne(1000))
            {
                if (m_ResultQueue.isEmpty) continue;
                var item = m_ResultQueue.Next();
                var pb = new PacketBuffer();
                item.Storage.Serialize(pb);
                var data = pb.GetRangeCopyAsString(0, pb.Length);
                m_log.Debug4("Sending data to DataServer");
                m_log.Debug4(data);
                // No recipient is set in the wire message. Delivery comes from the routed wrapper
                // below, addressed to the configured data server.
                var  xm = new xwmResults
                {
                    SendingEntityUidType   = kvKey.quaritoModuleUid,
                    SendingEntityUid       = ConfigDb.Instance.EngineUid,

                    RecipientEntityUidType = kvKey.undefined,
                    RecipientEntityUid     = Guid.Empty,

                    SourceDeviceUid        = ModuleUid,
                    BlobType               = kvKey.blobType_ASTM_LIS2_A2,
                    BinaryBlob             = pb.GetRangeCopy(0, pb.Length)
                };
                PostToParent(new xmRoutedWireMessage(ModuleUid, ConfigDb.Instance.QuaritoDataServerUid, xm));
            }
        }
        public override void ReceiveMessage( xmIMessage xm_ )
        {
            // The dynamic cast picks the HandleMessage overload by the message's runtime type. No
            // overload takes a plain xmIMessage, so a type without a matching overload makes the
            // runtime binder throw.
            HandleMessage( (dynamic) xm_ );
        }

        void HandleMessage( xmRun xm_ )
        {
            ConnectToResource();
        }

        void HandleMessage( xmDeviceInfoReq xm_ )
        {
            var response = new xmDeviceInfoAvailable( ModuleUid );
            response.DevInfo = new DeviceInfo
                               {
                                   DeviceUid = ModuleUid,
                                   DeviceType = kvDeviceType.IMPORTER,
                                   DeviceName = ModuleName,
                                   DeviceDesc = m_module.description
                               };
            PostToParent( response );
        }

        void HandleMessage( xmRoutedWireMessage xm_ )
        {
            // Only xwmOrder messages are handled; every other routed wire message is ignored.
            if (xm_.xwmMessage is xwmOrder)
            {
                var msg = xm_.xwmMessage as xwmOrder;
                var pb = new PacketBuffer(msg.BinaryBlob, false);
                var aStorage = new xAstmStorage();
                // A blob that fails to deserialize is logged and dropped, so it is never added to
                // the buffer.
                if (!aStorage.Deserialize(pb, true))
                {
                    m_log.Error($"Unable to deserilize ASTM from {msg.GetType()}, {msg.MessageUid}");
                    return;
                }

                var item = new xAstmQueueEntry
                           {
                               ContainerXwmType = msg.GetType().AssemblyQualifiedName,
                               MessageUid = msg.MessageUid,
                               Storage = aStorage,
                           };
                m_RoutedMsgBuffer.Add(item);
            }
        }
        /// <summary>
        /// Both queue files live in the database directory and are named after ModuleName, so each
        /// module name keeps its own pair of files.
        /// </summary>
        public QuaritoIntelliQube( xModule module_, xParamDictionary params_, IPluginActivator activator_ )
            : base( module_, params_, activator_ )
        {
            m_RoutedMsgBuffer = new DiskBackedSyncList< xAstmQueueEntry >(m_log, Path.Combine(ConfigDb.Instance.DatabaseDir, ModuleName + "-queue.db"));
            m_ResultQueue     = new DiskBackedSyncList<xAstmQueueEntry>(m_log, Path.Combine(ConfigDb.Instance.DatabaseDir, ModuleName + "-Rqueue.db"));
        }

        protected override void InitializeTranslator()
        {
            // The persisted entries are reloaded before the thread starts, so results queued
            // before a restart are sent first.
            m_RoutedMsgBuffer.ReadFromDisk();
            m_ResultQueue.ReadFromDisk();
            m_ThreadProcessResult = ThreadProcImpl.CreateThread( ProcessResult );
        }
        protected override void DestroyTranslator()
        {
            // The thread is stopped and waited on without a time limit before the link state
            // changes. The finally block leaves LinkState Closed even if stopping the thread
            // throws.
            try
            {
                if( m_ThreadProcessResult != null )
                {
                    m_ThreadProcessResult.Stop();
                    m_ThreadProcessResult.WaitForExit(Timeout.Infinite);
                }
                LinkState = eLinkState.Destroyed;
            }
            finally
            {
                LinkState = eLinkState.Closed;
            }
        }
    }
}
