/*
 * Merges inbound HL7 orders that arrive within a timed window and share the same PV1.44 admit
 * timestamp into one pending message, then serializes that message and posts it to the parent as a
 * routed wire order. Translate takes each inbound message under m_lock. When idle, it normalizes
 * the message with FirstMessage, keeps it as ConsolidateStorage and arms a one-shot timer. While
 * running, it either merges the message into the pending one with AddMessage and re-arms the
 * timer, or posts the pending message and opens a new window with the arrival. When the timer
 * fires, the callback takes the same lock and posts what is pending. InitializeHl7Translator must
 * create the timer before the first message arrives, since both starting and stopping the window
 * go through m_timer.
 */
using System.Threading;
using System;
using prineTia.Framework;

namespace prineTia.Translator.dorreZoOrders
{
    /// <summary>
    /// Translate and the timer callback branch on Idle and Running, and these are the two values
    /// the code here assigns.
    /// </summary>
    public enum TimerState
    {
        None         = 0,
        Idle         = 1,
        Running      = 2,
        TimedOut     = 3
    }

    public class TpmeMdOrders : xHl7TranslatorBase
    {
        public Timer m_timer                              = null;
        public bool m_timeout                             = false;
        /// <summary>
        /// The pending consolidated message: FirstMessage sets it, AddMessage appends orders to its
        /// first patient, and PostMessage serializes it. It is replaced, not cleared, when the next
        /// window opens.
        /// </summary>
        public xHL7Storage ConsolidateStorage;
        /// <summary>
        /// Idle means no window is open, so the next message starts one. Running means a message is
        /// pending and the timer is armed.
        /// </summary>
        public TimerState m_TimerState                    = TimerState.Idle;
        // Taken by the inbound thread and the timer's thread, so neither sees the other's work half done.
        private readonly object m_lock                    = new object();

        //====================================================================
        public TpmeMdOrders(xModule module_, xParamDictionary params_, IPluginActivator activator_) : base(module_, params_, activator_) { }
        
        //===================================================================
        protected override void InitializeHl7Translator()
        {
           // Used to Convert NDI Time to HL7 Time
           this.m_xHL7Impl.SetDateTimeFormat("yyyyMMddHHmmss.ffffzzzz");
           // The timer is created disabled, with no due time and no period. DorrezoTimerStart arms it.
           m_timer = new Timer(new TimerCallback(DorrezoTimerCallBack), null, Timeout.Infinite, Timeout.Infinite);

        }
        //=======================================================
        protected override xmDeviceInfoAvailable ProcessDeviceInfoReq(xmDeviceInfoReq xm_) 
        {
            // Describes this module to the requester using its own uid, name and configured
            // description.
            var deviceInfoAvailable = new xmDeviceInfoAvailable(this.ModuleUid);
            deviceInfoAvailable.DevInfo = new DeviceInfo
             {
                 DeviceUid      = this.ModuleUid,
                 DeviceType     = kvDeviceType.ITS_SIMPLE_GENERAL,
                 DeviceName     = this.ModuleName,
                 DeviceDesc     = m_module.description,
             };
            return deviceInfoAvailable;
        }

        //====================================================================
        protected override bool ProcessInBound(  xHL7Storage storage_)
        {
            // Consolidation and posting happen inside Translate; this returns false whatever
            // Translate did.
            Translate(storage_);
            return false;
        }

        //========================================================
        internal void Translate(xHL7Storage storage_)
        {
            // The whole switch runs under the lock. In the Idle case the timer is armed before
            // ConsolidateStorage is assigned, and a firing in between blocks here until the
            // assignment is done.
            lock (m_lock)
            switch  (m_TimerState)
            {
                case TimerState.Idle:
                  m_log.Debug4("-****Starting Consolidation:  Timer= "+ m_params.ParamInt("Dorrezo_Timer", "3").ToString() + " Sec");
                  // Dorrezo_Timer is read in seconds, with "3" when it is not set.
                  DorrezoTimerStart(m_params.ParamInt("Dorrezo_Timer", "3"));
                  ConsolidateStorage = FirstMessage(storage_);
                  break;
                case TimerState.Running:
                  m_log.Debug4("-****Attempting to add another order");
                  // The merge succeeds only when the admit timestamp matches the pending message,
                  // so a match extends the window by a full timer period from this arrival.
                  if (AddMessage(storage_))
                  {
                     DorrezoTimerStop();
                     m_log.Debug4("-****Continuing Consolidation of Order: Timer= "+ m_params.ParamInt("Dorrezo_Timer", "3").ToString() + " Sec");
                     DorrezoTimerStart(m_params.ParamInt("Dorrezo_Timer", "3"));
                  }
                  else
                  {
                     // A different admit timestamp closes the current window: the pending message
                     // is posted first, and the new message becomes the start of the next one.
                     DorrezoTimerStop();
                     m_log.Debug4("-****Order received with a different PV1.44");
                     m_log.Debug4("-****Posting Order");
                     PostMessage();
                     m_log.Debug4("-****Starting Consolidation of New Order: Timer= "+ m_params.ParamInt("Dorrezo_Timer", "3").ToString() + " Sec");
                     ConsolidateStorage = FirstMessage(storage_);
                     DorrezoTimerStart(m_params.ParamInt("Dorrezo_Timer", "3"));
                  }    
                  break;
             }
        }
         
        //===============================================================================
        internal xHL7Storage FirstMessage(xHL7Storage storage_)
        {
           try
           {
              // Every patient is normalized, though later merges compare and append against
              // patient index 0 only.
              foreach (var first in storage_.Header.Patients)
              {
                 // PID.2 is overwritten with PID.3.
                 first.f02_PatientIdExternal = first.f03_PatientIdInternal;
                 // Only the first component of PV1.19 is kept, so with a component delimiter of
                 // '^' a value "A^B" becomes "A".
                 first.PV1.f19_VisitId = first.PV1.f19_VisitId.Split(storage_.ComponentDelimiter)[0];
                 first.PV1.f03_PatientLocation.c02_Room = first.PV1.f03_PatientLocation.c02_Room.Trunicate(8);
                 // One admit timestamp drives the ORC and OBR times and filler numbers below,
                 // which gives every order in one consolidation the same values.
                 DateTimeOffset time = first.PV1.f44_AdmitTimeStamp;
                 foreach (var commonOrder in first.ORC)
                 {
                    commonOrder.f09_TransactionDateTime = time;
                    commonOrder.f03_FillerOrderNumber = time.toLocalHL7("yyyyMMddHHmmss");
                    foreach (var obrorder in commonOrder.OBR)
                    {
                       obrorder.f03_FillerOrderNumber = time.toLocalHL7("yyyyMMddHHmmss");
                       obrorder.f06_RequestedTimeStamp = time;
                    }
                 }
              }
           }
           catch (Exception ex)
           {
              // A failure part way leaves the fields changed so far in place; the error is
              // recorded on the storage and the same storage is still returned and kept as
              // pending.
              storage_.ErrorList.Add("dorreZo Exception:\n" + ex.Message) ;
           }
           return storage_;
        }

        //===========================================================================  
        internal bool AddMessage(xHL7Storage storage_)
        {
           // Expects at least one patient both here and in ConsolidateStorage.
           var first = storage_.Header.Patients[0];
            
           if (first.PV1.f44_AdmitTimeStamp != ConsolidateStorage.Header.Patients[0].PV1.f44_AdmitTimeStamp)
           {
               return false;
           }
           // The incoming segments are stamped first, so the copies made below carry the stamped
           // times and filler numbers.
           DateTimeOffset time = first.PV1.f44_AdmitTimeStamp;
           
           foreach (var commonOrder in storage_.Header.Patients[0].ORC)
           {
              commonOrder.f09_TransactionDateTime = time;
              commonOrder.f03_FillerOrderNumber = time.toLocalHL7("yyyyMMddHHmmss");
              
              // The new segment belongs to the consolidated storage. Only the fields listed are
              // taken from the incoming ORC, so any other ORC field is not carried over.
              xHL7CommonOrderSegment  commOrder = new xHL7CommonOrderSegment(ConsolidateStorage)
              {
                   f01_OrderControl        = commonOrder.f01_OrderControl,
                   f02_PlacerOrderNumber   = commonOrder.f02_PlacerOrderNumber,
                   f03_FillerOrderNumber   = commonOrder.f03_FillerOrderNumber,
                   f04_PlacerGroupNumber   = commonOrder.f04_PlacerGroupNumber,
                   f05_OrderStatus         = commonOrder.f05_OrderStatus,
                   f09_TransactionDateTime = commonOrder.f09_TransactionDateTime,
                   f10_EnteredBy           = commonOrder.f10_EnteredBy,
                   f12_OrderingProvider    = commonOrder.f12_OrderingProvider,
                   f13_EntersLocation      = commonOrder.f13_EntersLocation,
              };
              // The copied order is appended after those already pending, which keeps arrival
              // order.
              ConsolidateStorage.Header.Patients[0].ORC.Add(commOrder);
              foreach (var obrorder in commonOrder.OBR)
              {
                 obrorder.f03_FillerOrderNumber = time.toLocalHL7("yyyyMMddHHmmss");
                 obrorder.f06_RequestedTimeStamp = time;
                 
                 // As with the ORC, only the listed OBR fields are copied, and each copy is
                 // attached under the copied ORC rather than the incoming one.
                 xHL7ObservationRequest obr = new xHL7ObservationRequest(ConsolidateStorage)
                 {
                    f01_SequenceNr          = obrorder.f01_SequenceNr,
                    f02_PlacerOrderNumber   = obrorder.f02_PlacerOrderNumber,
                    f03_FillerOrderNumber   = obrorder.f03_FillerOrderNumber,
                    f04_TestId              = obrorder.f04_TestId,
                    f06_RequestedTimeStamp  = obrorder.f06_RequestedTimeStamp,
                    f07_CollectedTimeStamp  = obrorder.f07_CollectedTimeStamp,
                    f14_ReceivedTimeStamp   = obrorder.f14_ReceivedTimeStamp,
                    f15_SpecimenSource      = obrorder.f15_SpecimenSource,
                    f10_CollectorIndentifier= obrorder.f10_CollectorIndentifier,
                    f16_OrderingProvider    = obrorder.f16_OrderingProvider,
                    f19_Fasting             = obrorder.f19_Fasting,
                    f22_ResultsReported     = obrorder.f22_ResultsReported,
                    f24_DiagnosticServiceId = obrorder.f24_DiagnosticServiceId,
                    f25_ResultStatus        = obrorder.f25_ResultStatus,
                    f27_Priority            = obrorder.f27_Priority
                 };
                 commOrder.OBR.Add(obr);
                 
                 // Diagnosis segments under each incoming OBR are copied into the matching new
                 // OBR.
                 foreach (var dg1 in obrorder.DG1)
                 {
                    xHL7DG1 DG1 = new xHL7DG1(ConsolidateStorage)
                    {
                       f01_SequenceNr = dg1.f01_SequenceNr,
                       f02_CodingMethod = dg1.f02_CodingMethod,
                       f03_coding = dg1.f03_coding,
                       f04_Description = dg1.f04_Description,
                    };
                    obr.DG1.Add(DG1);
                 }
              }
           }
  
           // Returning true tells Translate to keep the window open and restart the timer.
           return true;
        }
        
        //================================================================
        private void DorrezoTimerCallBack(object state)
        {
           // This runs on a thread-pool thread when the one-shot timer fires. The state is set to
           // Idle before posting so that the next inbound message opens a fresh consolidation.
           // A firing that waited for the lock while the inbound thread merged or replaced the
           // consolidation posts the one now pending; the timer restarted there then finds it
           // posted (Idle) and does nothing.
           lock (m_lock)
           {
              if (m_TimerState != TimerState.Running)
                 return;
              m_TimerState = TimerState.Idle;
              m_log.Debug4("Consolidation Timer Timed Out, Posting Message");
              PostMessage();
           }
        }
        
        //===============================================================
        public void DorrezoTimerStart(int secs_ = 30)
        {
            // Under the default parameter this logs 3 seconds.
            m_log.Debug4(string.Format("Starting Timer {0} Secs", secs_));
            // Seconds are converted to milliseconds, and an infinite period makes the timer fire once.
            // For example, the default Dorrezo_Timer of "3" gives 3000 ms.
            m_timer.Change(secs_ * 1000, Timeout.Infinite);
            // State is set after the timer is armed, so a caller must hold m_lock for the callback
            // to see the two changes together.
            m_TimerState = TimerState.Running;
        }

        //==================================
        public void DorrezoTimerStop()
        {
            m_log.Debug4("Stoping Timer");
            // Disables the timer without posting; what is pending stays in ConsolidateStorage.
            m_timer.Change(Timeout.Infinite, Timeout.Infinite);
            m_TimerState = TimerState.Idle;
        }
        
        //==================================
        public void PostMessage()
        {
           // The whole pending message is serialized into a fresh buffer, and the blob below is a
           // copy of that buffer's full range.
           PacketBuffer pBuf = new PacketBuffer();
           ConsolidateStorage.Serialize(pBuf);
        
           m_log.Debug4("Posting complete eMds Order");
           // Logs the serialized text, with an empty string in place of null.
           m_log.Debug4(pBuf.GetRangeCopyAsString(0, pBuf.Length) ?? "");

           // The wire order leaves the recipient uid empty; delivery goes through the routed
           // message addressed to QuaritoDataServerUid.
           xwmOrder wireOrder = new xwmOrder
           {
               SendingEntityUidType = kvKey.EngineUid,
               SendingEntityUid     = ConfigDb.Instance.EngineUid,
               RecipientEntityUidType = kvKey.DataServerUid,
               RecipientEntityUid   = Guid.Empty,
               SourceDeviceUid      = this.ModuleUid,
               BlobType             = kvKey.Data_Handle,
               BinaryBlob           = pBuf.GetRangeCopy(0, pBuf.Length),
           };

           // The order is wrapped in a routed message from this module to the configured data
           // server and handed to the parent to deliver.
           PostToParent(new xmRoutedWireMessage(this.ModuleUid, ConfigDb.Instance.QuaritoDataServerUid,wireOrder));
        }

        //=====================================================
        protected override void DestroyHl7Translator()
        {
           // Runs at teardown and drops this class's reference to the timer created in
           // InitializeHl7Translator.
           if (m_timer != null)
           {
                m_timer = null;
           }
        }
    }
}
