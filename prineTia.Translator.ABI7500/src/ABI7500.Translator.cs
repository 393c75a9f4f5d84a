/*
 * Reads a spreadsheet export of sample results, turns each sample into an ASTM patient record with
 * a COVID-19 interpretation, and forwards the records to the data server. ReceiveMessage picks a
 * HandleMessage overload by the message's runtime type. xmDataAvailable parses and converts the
 * bytes, then adds the result to a disk-backed queue. A worker thread started in
 * InitializeTranslator polls that queue and posts each serialized entry as an xwmResults message.
 * The link state is halted while the resource is being opened, becomes run once it opens, and
 * returns to uninitialised on close or disconnect.
 */
using System;
using System.IO;
using System.Data;
using System.Collections.Generic;
using System.Threading;
using ExcelDataReader;

using prineTia.Framework;

namespace prineTia.Translator.ABI7500
{
  /// <summary>
  /// Raw cell text for one sample: its name and its FAM and VIC values, read from two adjacent rows
  /// of the sheet.
  /// </summary>
  public class Abi7500
  {
    public string Sample;
    public string FamValue;
    public string VicValue;
  }

  public class QuaritoABI7500 : xTranslatorBase
  {
    PacketBuffer m_pb = new PacketBuffer();
    /// <summary>
    /// Holds ASTM orders received as xwmOrder messages, kept in the -queue.db file.
    /// </summary>
    DiskBackedSyncList<xAstmQueueEntry> m_RoutedMsgBuffer;

    /// <summary>
    /// Results waiting for ProcessResult to send them, kept in the -Rqueue.db file.
    /// </summary>
    DiskBackedSyncList<xAstmQueueEntry> m_ResultQueue;

    Guid m_ResourceUid = Guid.Empty;

    ThreadProcImpl m_ThreadProcessResult;
    public QuaritoABI7500(xModule module_, xParamDictionary params_, IPluginActivator activator_) : base(module_, params_, activator_)
    {
      // Both queue files sit in the shared database directory and are named after the module, so
      // two modules with the same name would share files.
      string dbFileName = Path.Combine(ConfigDb.Instance.DatabaseDir, ModuleName + "-queue.db");
      m_RoutedMsgBuffer = new DiskBackedSyncList<xAstmQueueEntry>(m_log, dbFileName);

      dbFileName = Path.Combine(ConfigDb.Instance.DatabaseDir, ModuleName + "-Rqueue.db");
      m_ResultQueue = new DiskBackedSyncList<xAstmQueueEntry>(m_log, dbFileName);
    }
    protected override void InitializeTranslator()
    {
        // Both lists are read back before the sender thread starts, so stored entries are already
        // present when ProcessResult first checks the queue.
        m_RoutedMsgBuffer.ReadFromDisk();
        m_ResultQueue.ReadFromDisk();
        m_ThreadProcessResult = ThreadProcImpl.CreateThread(ProcessResult);
    }
    protected override void DestroyTranslator()
    {
      try
      {
          // The thread is null if InitializeTranslator never ran; otherwise it is stopped and
          // joined before the link state changes.
          if( m_ThreadProcessResult != null )
          {
              m_ThreadProcessResult.Stop();
              m_ThreadProcessResult.WaitForExit();
          }
          LinkState = eLinkState.LS_FINALIZE;
      }
      finally
      {
          // The finally block leaves the state uninitialised even if stopping the thread throws,
          // so LS_FINALIZE is only transient.
          LinkState = eLinkState.LS_UNINIT;
      }
    }

    ///<summary>Converts the results into ASTM data structure</summary>
    xAstmStorage NativeToAstm(List<Abi7500> list)
    {
      m_log.Debug4("Creating ASTM Data");

      xAstmStorage ret = new xAstmStorage();

      xAstmHeader header = new xAstmHeader(ret);
      ret.Header = header;

      // Patient sequence numbers run 1, 2, 3 across the whole file, one per sample.
      int patientSeq = 1;

      foreach (Abi7500 entry in list)
      {
        decimal vicval = -1;
        decimal famval = -1;
        string sample = entry.Sample;
        string fam = entry.FamValue;
        string vic = entry.VicValue;

        // A cell that is not a number (blank, or text other than Undetermined) cannot be judged,
        // so the sample is reported invalid below.
        bool parsed = decimal.TryParse(fam, out famval) && decimal.TryParse(vic, out vicval);

        xAstmPatient patient = new xAstmPatient(ret);
        patient.f02_SequenceNr = patientSeq++;
        patient.f04_LabId = sample;
        header.Patients.Add(patient);

        // resultCount restarts for each sample, so every order gets sequence number 1.
        int resultCount = 1;
        xAstmOrder order = new xAstmOrder(ret);
        order.f02_SequenceNr = resultCount++;
        order.f05_TestIds.Add(new xAstmTestInfo(ret) { c02_TestName= "COVID-19", c04_TestCode = "COVID" });
        order.f03_SpecimenIds.Add(sample);
        order.f23_ResultsReportTimestamp = DateTime.Now;
        patient.Orders.Add(order);

        xAstmResult result = new xAstmResult(ret);
        result.f02_SequenceNr = 1;
        result.f03_TestIds.Add(new xAstmTestInfo(ret) { c02_TestName = "VIC", c04_TestCode  = "VIC" });
        // The raw cell text is reported rather than the parsed number, so Undetermined or blank
        // cells pass through unchanged.
        result.f04_ResulValues.Add(entry.VicValue);
        result.f09_ResultStatus = "F";
        result.f13_CompletedTimestamp = DateTime.Now;
        order.Results.Add(result);

        result = new xAstmResult(ret);
        result.f02_SequenceNr = 2;
        result.f03_TestIds.Add(new xAstmTestInfo(ret) { c02_TestName = "FAM", c04_TestCode = "FAM" });
        result.f04_ResulValues.Add(entry.FamValue);
        result.f09_ResultStatus = "F";
        result.f13_CompletedTimestamp = DateTime.Now;
        order.Results.Add(result);

        // Example: FAM Undetermined with VIC 28.5 gives NOT DETECTED, because the Undetermined
        // check runs before any number check.
        result = new xAstmResult(ret);
        result.f02_SequenceNr = 3;
        result.f03_TestIds.Add(new xAstmTestInfo(ret) { c04_TestCode = "INTERP", c02_TestName = "INTERPRETATION" });

        // Order of tests matters: UNDETERMINED in either dye gives NOT DETECTED; otherwise a value
        // that is no number, VIC at or above 35, or FAM at or above 37, gives invalid; both below
        // gives DETECTED. Example: FAM 24.1 and VIC 30.2 give DETECTED, while FAM 37.0 gives
        // Invalid-Retest. Labels can be overridden by parameters.
        if( entry.FamValue.ToUpper() == "UNDETERMINED" || entry.VicValue.ToUpper() == "UNDETERMINED" )
        result.f04_ResulValues.Add(m_params.ParamString("neg_value", "NOT DETECTED"));
        else if( !parsed            || vicval >= 35      ||                       famval >= 37) 
        result.f04_ResulValues.Add(m_params.ParamString("invalid_value", "Invalid-Retest"));
        else if(                       vicval < 35       &&                       famval < 37 )
            result.f04_ResulValues.Add(m_params.ParamString("pos_value", "DETECTED"));
        else
        result.f04_ResulValues.Add(m_params.ParamString("neg_value", "NOT DETECTED"));

        // The interpretation is marked final like the two dye results.
        result.f09_ResultStatus = "F";
        result.f13_CompletedTimestamp = DateTime.Now;
        order.Results.Add(result);
      } //foreach entry

      return ret;
    }//NativeToAstm

    List<Abi7500> ParseBytes( PacketBuffer pb_ )
    {
      List<Abi7500> ret = new List<Abi7500>(); 

      // The whole packet is copied into a stream, and ExcelDataReader picks the workbook format
      // from its contents; only the first sheet is used.
      using (var stream = new MemoryStream(pb_.GetRangeCopy(0, pb_.Length)))
      using (var reader = ExcelDataReader.ExcelReaderFactory.CreateReader(stream))
      {
        DataSet dataSet =  reader.AsDataSet();
        DataTable table = dataSet.Tables[0];

        // The header row index is fixed, so a sheet with fewer than eight rows fails at this
        // lookup.
        int ResultTableHeaderRow = 7; //should be in the 8th row. we using 0-based indexing. 

        DataRow HeaderRow = table.Rows[ResultTableHeaderRow];

        // Each sample spans two rows: row i gives the name from column 1 and FAM from column 6,
        // and row i+1 gives VIC from column 6. The bound i < Count - 1 keeps row i+1 inside the
        // table. Example: with 13 rows, pairs 8/9 and 10/11 are read and row 12 is dropped.
        for (int i = 0; i < table.Rows.Count - 1; i+=2)
        {
            if (i >= 8) //start below the titles
            {
                ret.Add(new Abi7500() {Sample = table.Rows[i][1].ToString(),  FamValue = table.Rows[i][6].ToString(), VicValue = table.Rows[i+1][6].ToString() });
            }
        }

      }
      return ret;
    }

    void ConnectToResource()
    {
        // The link stays halted until xmResourceOpen arrives and sets it to run.
        LinkState = eLinkState.LS_HALTED;
        m_Connector.Post( new xmOpenResource(ModuleUid));
    }

    void HandleMessage(xmResourceOpen xm_)
    {
        m_log.Debug4("Resource open: {0}", xm_.ResourceUid);
        // The resource id is kept only while the resource is open; xmResourceClosed clears it.
        m_ResourceUid = xm_.ResourceUid;
        LinkState = eLinkState.LS_RUN;
    }
    void HandleMessage(xmResourceClosed xm_)
    {
        m_log.Debug4("Resource closed: {0}", xm_.ResourceUid);
        LinkState = eLinkState.LS_UNINIT;
        m_ResourceUid = Guid.Empty;
    }

    void HandleMessage(xmDataAvailable xm_)
    {
        // Parsing and conversion happen within the ReceiveMessage call; sending is left to
        // ProcessResult.
        xAstmStorage ret = NativeToAstm(ParseBytes(xm_.Data));

        xAstmQueueEntry msg;

        // Each upload gets a fresh message id, and its container type is recorded as xwmOrder.
        msg = new xAstmQueueEntry
        {
            MessageUid = Guid.NewGuid(),
            Timestamp = DateTime.Now,
            ContainerXwmType = typeof(xwmOrder).AssemblyQualifiedName,
            Storage = ret
        };

            m_ResultQueue.Add(msg);
    }

    void HandleMessage(xmError xm_)
    {
      // Transport errors are never forwarded: a disconnect triggers a reconnect, and other
      // transport errors are dropped.
      if (xm_ is xmTransportError)
      {
        xmTransportError transportError = xm_ as xmTransportError;
        if (transportError.TransportError == eTransportError.TE_DISCONNECTED)
        {
          LinkState = eLinkState.LS_UNINIT;
          ConnectToResource();
        }
        return;
      }

      // Any other error is passed up to the parent module.
      PostToParent(xm_);
    }

    //Sends queued results to the data server
    void ProcessResult(ManualResetEvent exitEvent_)
    {
      // WaitOne returns true only once the exit event is set, so the loop wakes about once a
      // second and handles at most one queued entry per wake.
      while( true != exitEvent_.WaitOne(1000) )
      {
        if (!m_ResultQueue.isEmpty)
        {
          xAstmQueueEntry msg = m_ResultQueue.Next();
          PacketBuffer dataBuffer = new PacketBuffer();
          // The ASTM tree is serialized once, and the same bytes are both logged as text and sent
          // as the blob.
          msg.Storage.Serialize(dataBuffer);
          string data = dataBuffer.GetRangeCopyAsString(0, dataBuffer.Length);

          m_log.Debug4("Sending data to DataServer");
          m_log.Debug4(data);

          xwmResults wm = new xwmResults
          {
            SendingEntityUidType = kvKey.SET_Module,
            SendingEntityUid = ConfigDb.Instance.EngineUid,
            RecipientEntityUidType = kvKey.SET_MessageProcessor,
            RecipientEntityUid = Guid.Empty,
            SourceDeviceUid = ModuleUid,
            BlobType = kvKey.BT_IMAGE,
            BinaryBlob = dataBuffer.GetRangeCopy(0, dataBuffer.Length)
          };
          
          
          // The results are routed through the parent to the data server named in configuration.
          PostToParent(new xmRoutedWireMessage(ModuleUid, ConfigDb.Instance.QuaritoDataServerUid, wm));
        }
      }
    }


    public override void ReceiveMessage(xmIMessage xm_)
    {
      // The dynamic cast makes overload selection happen at runtime from the message's actual
      // type.
      HandleMessage((dynamic)xm_);
    }
    void HandleMessage(xmRun xm_)
    {
        ConnectToResource();
    }

    void HandleMessage(xmDeviceInfoReq xm_)
    {
      // The reply describes this module itself, with an unknown device type.
      var reply = new xmDeviceInfoAvailable(ModuleUid);

      reply.DevInfo = new DeviceInfo
      {
        DeviceUid = this.ModuleUid,
        DeviceType = kvDeviceType.Unknown,
        DeviceName = this.ModuleName,
        DeviceDesc = m_module.description,

      };

      PostToParent(reply);
    }

    void HandleMessage(xmRoutedWireMessage xm_)
    {
        // Only xwmOrder messages are kept; other routed messages are ignored.
        if (xm_.xwmMessage is xwmOrder)
        {
          xwmOrder o = xm_.xwmMessage as xwmOrder;
          var opb = new PacketBuffer(o.BinaryBlob, false);

          xAstmStorage storage = new xAstmStorage();
          // An order whose ASTM body fails to deserialize is logged and dropped.
          if( !storage.Deserialize(opb,true) )
          {
            m_log.Error("Unable to deserilize ASTM from " + o.GetType() + ", " + o.MessageUid);
            return;
          }
          
          // The entry reuses the order's message id, and its timestamp is left unset.
          xAstmQueueEntry msg = new xAstmQueueEntry
          {
            ContainerXwmType = o.GetType().AssemblyQualifiedName,
            MessageUid = o.MessageUid,
            Storage = storage
          };
          m_RoutedMsgBuffer.Add(msg);
        }

    }

    public class ABIResults
    {
      public string Sample { get; set; }

      public string Type { get; set; }

      public string Value { get; set; }

    }

  }// class


}// ns
