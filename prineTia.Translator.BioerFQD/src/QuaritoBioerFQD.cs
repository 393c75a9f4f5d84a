/*
 * Turns spreadsheet exports received over a transport into ASTM result messages and forwards them
 * to the data server. Raw bytes arrive in HandleMessage(xmDataAvailable), are read into a DataSet
 * by ExcelDataReader, mapped to patients, orders and results by NativeToAstm, and added to a
 * disk-backed result queue. A background thread started in InitializeTranslator polls that queue
 * and posts each entry to the parent as a routed xwmResults message. ReceiveMessage passes every
 * incoming message to a HandleMessage overload chosen by its runtime type; xmRun opens the
 * resource, and resource messages drive LinkState. Incoming xwmOrder messages are decoded and
 * stored in a second disk-backed list.
 */
using System;
using System.Threading;
using System.Linq;
using System.Data;
using System.IO;
using prineTia.Framework;
using System.Linq.Expressions;
using ExcelDataReader;

namespace prineTia.Translator.BioerFQD
{
    ///<Summary>
    /// Translator plugin
    ///</Summary>
    public class QuaritoBioerFQD : xTranslatorBase
    {
        private DiskBackedSyncList<xAstmQueueEntry> m_RoutedMsgBuffer;
        private DiskBackedSyncList<xAstmQueueEntry> m_ResultQueue;
        private PacketBuffer m_pb = new PacketBuffer();
        private Guid m_ResourceUid = Guid.Empty;
        private ThreadProcImpl m_ThreadProcessResult;

        public QuaritoBioerFQD(xModule module_, xParamDictionary params_, IPluginActivator activator_)
            : base(module_, params_, activator_)
        {
            // Each list gets its own file in the database directory, named after the module; a
            // module named FQD1 uses FQD1-queue.db and FQD1-Rqueue.db.
            m_RoutedMsgBuffer = new DiskBackedSyncList<xAstmQueueEntry>(
                m_log,
                Path.Combine(
                    ConfigDb.Instance.DatabaseDir,
                    this.ModuleName + "-queue.db"));
            m_ResultQueue = new DiskBackedSyncList<xAstmQueueEntry>(
                m_log,
                Path.Combine(
                    ConfigDb.Instance.DatabaseDir,
                    this.ModuleName + "-Rqueue.db"));
        }

        protected override void InitializeTranslator()
        {
            // Persisted entries are loaded before the sender thread starts, so results still on
            // disk are sent once the thread runs.
            m_RoutedMsgBuffer.ReadFromDisk();
            m_ResultQueue.ReadFromDisk();
            m_ThreadProcessResult = ThreadProcImpl.CreateThread(ProcessResult);
        }

        protected override void DestroyTranslator()
        {
            try
            {
                if (m_ThreadProcessResult != null)
                {
                    m_ThreadProcessResult.Stop();
                    // A timeout of -1 waits without limit, so shutdown blocks until the sender
                    // loop notices the stop and returns.
                    m_ThreadProcessResult.WaitForExit(-1);
                }
                LinkState = eLinkState.EXIT;
            }
            finally
            {
                // Runs even if stopping the thread throws, so the link always ends up
                // DISCONNECTED; EXIT is replaced at once.
                LinkState = eLinkState.DISCONNECTED;
            }
        }

        /// <summary>
        /// Builds one patient per row of the Sample sheet and, when that sample has rows in the
        /// Quan. Result sheet, one order holding one result per such row. Table names come from
        /// sheet names and column names from each sheet's header row.
        /// </summary>
        xAstmStorage NativeToAstm(DataSet ds)
        {
            m_log.Debug4("Creating ASTM Data");
            var storage = new xAstmStorage();
            var header = new xAstmHeader(storage);
            storage.Header = header;

            int counter = 1;
            foreach (DataRow row in ds.Tables["Sample"].Rows)
            {
                xAstmPatient pat = new xAstmPatient(storage);
                // Patients are numbered 1, 2, 3 in row order across the whole workbook.
                pat.f02_SequenceNr = counter++;
                pat.f04_LabId = row.ToDbString("Sample Name");
                header.Patients.Add(pat);
                // Single quotes are doubled so the id stays one literal in the Select expression;
                // an id of A'1 becomes the filter [Sample ID] = 'A''1'.
                string filter = string.Format("[Sample ID] = '{0}'", row["Sample Id"].ToString().Replace("'", "''"));
                DataRow[] childrows = ds.Tables["Quan. Result"].Select(filter);
                // A sample without matching result rows still gets a patient record, but with no
                // order.
                if (childrows.Length > 0)
                {
                    int i = 1;
                    string testcode = m_params.ParamString("testcode", "COVID-19");
                    string testname = m_params.ParamString("testcode", "COVID");
                    xAstmOrder o = new xAstmOrder(storage);
                    // The counter starts at 1 for each sample, so every order gets sequence number
                    // 1.
                    o.f02_SequenceNr = i++;
                    o.f05_TestIds.Add(new xAstmTestInfo(storage)
                    {
                        c02_TestName = testcode,
                        c04_TestCode = testname,
                    });
                    // DateTime.Parse throws on text it cannot read, and the exception leaves
                    // NativeToAstm and the calling handler without queuing anything.
                    DateTime completeTime = DateTime.Parse(row.ToDbString("Submitting Date"));
                    o.f03_SpecimenIds.Add(row.ToDbString("Sample Name"));
                    o.f23_ResultsReportTimestamp = completeTime;
                    pat.Orders.Add(o);
                    int j = 1;
                    foreach (DataRow childRow in childrows)
                    {
                        // The result name joins target and dye with no separator; target N with
                        // dye FAM gives NFAM.
                        string resultName = childRow["Target"].ToString() + childRow["Dye"];
                        xAstmResult r = new xAstmResult(storage);
                        r.f02_SequenceNr = j++;
                        r.f03_TestIds.Add(new xAstmTestInfo(storage)
                        {
                            c02_TestName = resultName,
                            c04_TestCode = resultName,
                        });
                        // Appending an empty string turns the Ct cell into text, and an empty cell
                        // becomes an empty string.
                        r.f04_ResulValues.Add(childRow["Ct"] + "");
                        r.f09_ResultStatus = "F";
                        r.f13_CompletedTimestamp = completeTime;
                        o.Results.Add(r);
                    }
                }
            }
            return storage;
        }

        private DataSet ParseBytes(PacketBuffer pb_)
        {
            // Copies the whole buffer, from offset 0 to its length, into a byte array for the
            // Excel reader.
            return ExcelToDataSet(pb_.GetRangeCopy(0, pb_.Length));
        }

        public DataSet ExcelToDataSet(byte[] data) {
            using (var reader = ExcelReaderFactory.CreateReader(new MemoryStream(data)))
            {
                // UseColumnDataType keeps typed cell values, and the filters accept every sheet,
                // row and column, so nothing in the workbook is skipped.
                return reader.AsDataSet(new ExcelDataSetConfiguration()
                {
                    UseColumnDataType = true,
                    FilterSheet = (tableReader, sheetIndex) => true,
                    ConfigureDataTable = (tableReader) => new ExcelDataTableConfiguration()
                    {
                        EmptyColumnNamePrefix = "",
                        UseHeaderRow = true,
                        FilterRow = (rowReader) => true,
                        FilterColumn = (rowReader, columnIndex) => true
                    }
                });
            }
        }

        private void ConnectToResource()
        {
            LinkState = eLinkState.CONNECTING;
            m_Connector.Post(new xmOpenResource(this.ModuleUid));
        }

        ///<Summary>
        /// A resource is open and available for use.
        ///</Summary>
        private void HandleMessage(xmResourceOpen xm_)
        {
            m_log.Debug4("Resource open: {0}", xm_.ResourceUid);
            m_ResourceUid = xm_.ResourceUid; // Save the allocated UID
            // Only READY marks the resource as usable; until this message arrives the link stays
            // CONNECTING.
            LinkState = eLinkState.READY;   // Set the operational state. If we are not in this state, we can't touch the HW.
        }

        ///<Summary>
        /// A resource has been closed (for whatever reason).
        ///</Summary>
        private void HandleMessage(xmResourceClosed xm_)
        {
            m_log.Debug4("Resource closed: {0}", xm_.ResourceUid);
            LinkState = eLinkState.DISCONNECTED;
            m_ResourceUid = Guid.Empty; // Clear out the UID
        }

        ///<Summary>
        /// Raw data received on transport
        ///</Summary>
        private void HandleMessage(xmDataAvailable xm_)
        {
            xAstmQueueEntry ent = new xAstmQueueEntry()
            {
                MessageUid = Guid.NewGuid(),
                Timestamp = DateTime.Now,
                ContainerXwmType = typeof(xwmOrder).AssemblyQualifiedName,
                Storage = NativeToAstm(ParseBytes(xm_.Data))
            };
            m_ResultQueue.Add(ent);
        }

        ///<Summary>
        /// A fault has occured - HW connection, engine fault etc.
        ///</Summary>
        private void HandleMessage(xmError xm_)
        {
            // Only PORT_IN_USE is acted on: the link is marked DISCONNECTED and a new open request
            // is posted. Other transport errors are ignored.
            if (xm_ is xmTransportError)
            {
                xmTransportError err = xm_ as xmTransportError;
                switch (err.TransportError)
                {
                    case eTransportError.PORT_IN_USE:
                        LinkState = eLinkState.DISCONNECTED;
                        ConnectToResource();
                        break;
                }
            }
            else
            {
                // Handle engine parent resource error
                PostToParent(xm_);
            }
        }

        private void ProcessResult(ManualResetEvent exitEvent_)
        {
            // WaitOne returns true once the exit event is set, ending the loop; otherwise it times
            // out after 1000 ms, so at most one entry is sent per second.
            while(!exitEvent_.WaitOne(1000))
            {
                if(!m_ResultQueue.isEmpty)
                {
                    // The stored ASTM data is serialized into a fresh buffer, whose bytes become
                    // both the logged text and the message blob.
                    var item = m_ResultQueue.Next();
                    var buffer = new PacketBuffer();
                    item.Storage.Serialize(buffer);
                    string text=buffer.GetRangeCopyAsString(0, buffer.Length);
                    m_log.Debug4("Sending data to DataServer");
                    m_log.Debug4(text);

                    var result = new xwmResults()
                    {
                        SendingEntityUidType = kvKey.KEY_INSTANCE_UID,
                        SendingEntityUid = ConfigDb.Instance.EngineUid,
                        RecipientEntityUidType = kvKey.KEY_QUARITO_DATASERVER_UID,
                        RecipientEntityUid = Guid.Empty,
                        SourceDeviceUid = ModuleUid,
                        BlobType = kvKey.KEY_XML_VALUE,
                        BinaryBlob = buffer.GetRangeCopy(0, buffer.Length)
                    };

                    // Routing to the data server relies on QuaritoDataServerUid here; the result's
                    // RecipientEntityUid is left empty.
                    PostToParent(new xmRoutedWireMessage(
                                            this.ModuleUid,
                                            ConfigDb.Instance.QuaritoDataServerUid,
                                            result));
                }
            }
        }

        ///<Summary>
        /// Dispatches an incoming message to the matching handler.
        ///</Summary>
        public override void ReceiveMessage(xmIMessage xm_)
        {
            // Casting to dynamic makes the runtime pick the HandleMessage overload that best
            // matches the message's actual type; a transport error goes to the xmError overload
            // because no narrower one exists.
            HandleMessage(xm_ as dynamic);
        }
        
        private void HandleMessage(xmRun xm_)
        {
            ConnectToResource();
        }

        ///<Summary>
        /// This message is sent from the Engine from the DevInt module.
        ///</Summary>
        private void HandleMessage(xmDeviceInfoReq xm_)
        {
            xmDeviceInfoAvailable xm = new xmDeviceInfoAvailable(this.ModuleUid);
            xm.DevInfo = new DeviceInfo()
                                                {
                                                    DeviceUid = this.ModuleUid,
                                                    DeviceType = kvDeviceType.METER,
                                                    DeviceName = this.ModuleName,
                                                    DeviceDesc = m_module.description,
                                                };
            PostToParent(xm);
        }

        /// <summary>
        /// Only xwmOrder payloads are handled; any other routed message is ignored.
        /// </summary>
        private void HandleMessage(xmRoutedWireMessage xm_)
        {
            if (xm_.xwmMessage is xwmOrder)
            {
                xwmOrder inOrder = xm_.xwmMessage as xwmOrder;
                var buffer = new PacketBuffer(inOrder.BinaryBlob, false);
                var storage = new xAstmStorage();
                // An order whose blob does not deserialize as ASTM is logged and dropped, and
                // nothing is added to the list.
                if (!storage.Deserialize(buffer, true))
                {
                    m_log.Error("Unable to deserilize ASTM from " + inOrder.GetType() + ", " + inOrder.MessageUid);
                    return;
                }
                var ent = new xAstmQueueEntry()
                {
                    ContainerXwmType = inOrder.GetType().AssemblyQualifiedName,
                    MessageUid = inOrder.MessageUid,
                    Storage = storage
                };
                m_RoutedMsgBuffer.Add(ent);
            }
        }
    }
}
