using System;
using System.Collections.Generic;
using prineTia.Framework;

namespace prineTia.Translator.QuidelSofia
{
    /// <summary>
    /// This is the astm1381 implementation
    /// </summary>
    public class QuaritoQuidelSofia : xTranslatorBase, IAstm1381Callback
    {
        private xAstm1381Impl m_AstmImpl = new xAstm1381Impl();

        void IAstm1381Callback.OnAstmMessageSent(xAstmStorage storage_)
        {

        }

        void IAstm1381Callback.OnAstmMessageFail(xAstmStorage storage_)
        {
        }


        void IAstm1381Callback.OnAstmMessageReceived(xAstmStorage storage_)
        {
             
            // A patient or order that is tossed is taken out of the storage; the others go on.
            foreach (xAstmPatient patient in storage_.Header.Patients.ToArray())
            {

                //Translate and package each result
                if (patient.Orders.Count == 0)//Toss if no results... HOST ASKED
                {
                    storage_.Header.Patients.Remove(patient);
                    continue;
                }
                 
                // Only the first order's specimen type classifies the patient. ToUpper lets a
                // lowercase "p" or "q" match as well.
                var specimenType = patient.Orders[0].f16_SpecimenDescriptor.c01_SpecimenType.ToUpper();
                switch (specimenType) {
                    case "P": // Patient specimen with accession
                        patient.f36x_PatientType = "00"; //outpatient
                        break;
                    case "Q": // QC Control
                        patient.f36x_PatientType = "11"; //QC Sample
                        break;
                    default: // Toss if not "P" or "Q"
                        storage_.Header.Patients.Remove(patient);
                        continue;
                }

                foreach (var order in patient.Orders.ToArray())
                {
                    // This replaces whatever specimen IDs the device sent with the single practice
                    // ID. The error log below therefore reports the practice ID.
                    order.f03_SpecimenIds = new List<string> { patient.f03_PracticeId };
                    order.f12_ActionCode = "N"; //NORMAL
                    // This is cleared only after the patient type was set from it. From here on,
                    // patient or QC is carried by f36x_PatientType alone.
                    order.f16_SpecimenDescriptor.c01_SpecimenType = string.Empty;

                    // This assumes each order carries at least one test ID. Only the first one
                    // gets its test code set.
                    order.f05_TestIds[0].c04_TestCode = order.f05_TestIds[0].c01_TestId;//Host uses tube type to determine test types
                    
                    if (order.Results.Count == 0)//NOTHING TO TRANSLATE
                    {
                        m_log.Error($"Sample received with no results: {order.f03_SpecimenIds[0]}");
                        patient.Orders.Remove(order);
                    }
                }
                if (patient.Orders.Count == 0)
                {
                    storage_.Header.Patients.Remove(patient);
                }
            }
            // With every patient tossed no packet is posted.
            if (storage_.Header.Patients.Count == 0)
            {
                return;
            }
            var buffer = new PacketBuffer();

            //One packet for channel factory to process
            xwmResults xm = new xwmResults
            {
                MessageUid = Guid.NewGuid(),
                SendingEntityUidType = kvKey.xKvModuleUid,
                SendingEntityUid = ConfigDb.Instance.EngineUid,
                RecipientEntityUidType = kvKey.xKvServicesUid,
                RecipientEntityUid = Guid.Empty, // this will go to the uploader and use the appropriate tranlsator from there
                SourceDeviceUid = ModuleUid,
                BlobType = kvKey.xKvBlobTypeAstmStorage,
                BinaryBlob = storage_.Serialize(buffer).GetRangeCopy(0, buffer.Length),
            };

            PostToParent(new xmRoutedWireMessage(ModuleUid, ConfigDb.Instance.QuaritoDataServerUid, xm));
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

        /// <summary>
        /// Tells the connector process to connect to the resource Astm connection
        /// </summary>
        private void ConnectToResource()
        {
            LinkState = eLinkState.LINK_UP_BUSY;

            m_Connector.Post(new xmOpenResource(ModuleUid) );
        }

        /// <summary>
        /// Procedure for connection from the connector process
        /// </summary>
        /// <param name="xm_"></param>
        private void HandleMessage(xmResourceOpen xm_)
        {
            m_log.Debug4($"Connected");//Connected to the device use ovverride
            m_ResourceUid = xm_.ResourceUid;
            LinkState = eLinkState.RESOURCE_CONNECTED;
            // The ASTM layer is marked connected only after m_ResourceUid is set, so its first
            // writes reach this resource.
            m_AstmImpl.AstmLinkState = eAstmLinkState.CONNECTED;
        }

        /// <summary>
        /// Procedure for disconnection from the connector process
        /// </summary>
        /// <param name="xm_"></param>
        private void HandleMessage(xmResourceClosed xm_)
        {
            m_log.Debug4($"Disconnected");//disconnected, generic
            // Clearing the resource ID makes later writes target Guid.Empty. LinkState is left as
            // it was.
            m_ResourceUid = Guid.Empty;
        }
        /// <summary>
        /// Procedure for data received from the connector process
        /// </summary>
        /// <param name="xm_"></param>
        private void HandleMessage(xmDataAvailable xm_)
        {
            //Got some data, put it in the input momory
            //wake up the input thread
            m_AstmImpl.HandleNewData(xm_.Data);
        }
        /// <summary>
        /// Procedure for an error from the connector process
        /// </summary>
        /// <param name="xm_"></param>
        private void HandleMessage(xmError xm_)
        {
            switch (xm_)
            {
                case xmTransportError transportError:
                    {
                        switch (transportError.TransportError)
                        {
                            case eTransportError.CONNECTION_FAILURE:
                                {
                                    //couldn't connect to the remote device, 
                                    //set link state to down
                                    LinkState = eLinkState.LINK_DOWN;

                                    // The ASTM layer is told first, so it stops using the link
                                    // before the reconnect attempt starts.
                                    m_AstmImpl.AstmLinkState = eAstmLinkState.NOT_CONNECTED;
                                    //keep trying to connect
                                    ConnectToResource();
                                }
                                break;

                            // After a lost connection no reconnect is requested here. The link
                            // stays down until something else calls ConnectToResource.
                            case eTransportError.CONNECTION_LOST:
                                {
                                    //lost connectionto the remote device, 
                                    LinkState = eLinkState.LINK_DOWN;
                                    m_AstmImpl.AstmLinkState = eAstmLinkState.NOT_CONNECTED;
                                }
                                break;
                        }
                    }
                    break;

                default:
                    // Every other error type goes up to the parent unchanged, including transport
                    // errors other than the two handled above.
                    PostToParent(xm_);
                    break;
            }
        }
        public override void ReceiveMessage(xmIMessage xm_)
        {
            // The overload is chosen at run time from the message's actual type, so each message
            // kind needs its own HandleMessage overload. A type with no matching overload makes
            // the binder throw.
            HandleMessage((dynamic)xm_);
        }
        /// <summary>
        /// Procedure for running the module
        /// </summary>
        /// <param name="xm_"></param>
        /// 
        private void HandleMessage(xmRun xm_)
        {
            //Try to connect to the resource
            ConnectToResource();
        }

        /// <summary>
        /// Procedure for a device information request. The message told us
        /// it wants device info from all modules that support it.
        ///
        /// We have to send it back through the chain of command
        /// </summary>
        /// <param name="xm_"></param>
        private void HandleMessage(xmDeviceInfoReq xm_)
        {
            //we have to send it back.
            var xm = new xmDeviceInfoAvailable(ModuleUid);

            //we send back our device info
            xm.DevInfo = new DeviceInfo
            {
                DeviceUid = ModuleUid,
                DeviceType = kvDeviceType.ANALYZER,
                DeviceName = ModuleName,
                DeviceDesc = m_module.description
            };


            PostToParent(xm);


        }

        /// <summary>
        /// Routed wire message, not handled by this translator
        /// </summary>
        /// <param name="xm_"></param>
        private void HandleMessage(xmRoutedWireMessage xm_)
        {
        }

        public QuaritoQuidelSofia(xModule module_, xParamDictionary params_, IPluginActivator activator_) :
          base(module_, params_, activator_)
        {
        }

        Guid m_ResourceUid = Guid.Empty;
        VarMutex<xAstmQueueEntry> vmMsg = new VarMutex<xAstmQueueEntry>();

        protected override void InitializeTranslator()
        {
            // This registers this object as the callback before any device data can arrive.
            m_AstmImpl.Initialize(this);
        }

        protected override void DestroyTranslator()
        {
            try
            {
                LinkState = eLinkState.SHUTTING_DOWN;
                m_AstmImpl.Destroy();
            }
            finally
            {
                // The finally block sets LINK_DOWN even if Destroy throws, so the module never
                // stays in SHUTTING_DOWN.
                LinkState = eLinkState.LINK_DOWN; // Just to be clear this is not eLinkState.UNINITIALIZED
            }
        }

    }
}
