/*
 * Persists print jobs from routed xwmPrint messages to a disk-backed list and an in-memory send
 * queue, then a worker thread polls every five seconds, connects the resource when the link is
 * down and writes the head entry to the connector once the link is up. Only one entry is in flight
 * at a time, tracked by vmGuid. The packet-sent callback removes the matching entry from both
 * lists and reports success. Transport IO and write errors clear vmGuid and mark the link down, so
 * the worker reconnects and sends the same entry again. On startup, saved entries are reloaded
 * into the send queue before the thread starts.
 */
using System;
using System.IO;

using System.Collections.Generic;
using System.Threading;

using prineTia;
using prineTia.Framework;

namespace prineTia.Translator.Printer{
    public class PrinterQueueEntry : IDiskQueueEntry{
        /// <summary>
        /// MessageUid and Timestamp forward to the explicit interface properties, so each pair of
        /// names shares one stored value.
        /// </summary>
        public Guid MessageUid { get => ((IDiskQueueEntry)this).DQE_EntryUid; set => ((IDiskQueueEntry)this).DQE_EntryUid = value; }
        public DateTime Timestamp { get => ((IDiskQueueEntry)this).DQE_Timestamp; set => ((IDiskQueueEntry)this).DQE_Timestamp = value; }
        public String ContainerXwmType { get; set; }
        public Byte[] Storage { get; set; }

        #region IDiskQueEntry
        Guid IDiskQueueEntry.DQE_EntryUid { get; set; }
        DateTime IDiskQueueEntry.DQE_Timestamp { get; set; }

        public kvStatusCode DQE_Status { get; set; }

        /// <summary>
        /// The write order (Guid, length-prefixed string, length-prefixed blob) must match the read
        /// order in DQE_Deserialize, or reloaded entries are misparsed.
        /// </summary>
        void IDiskQueueEntry.DQE_Serialize(PacketBuffer pb_){
            pb_.Write(MessageUid);
            pb_.WriteStringWithLen(ContainerXwmType);
            pb_.WriteBlobWithLen(Storage);
		}

        void IDiskQueueEntry.DQE_Deserialize(PacketBuffer pb_){
            MessageUid = pb_.ReadGuid();
            ContainerXwmType = pb_.ReadStringWithLen();
            // The blob is read back as an Int32 length followed by that many bytes.
            var DataLen = pb_.ReadInt32();
            Storage = pb_.ReadBytes(DataLen);
        }
        #endregion IDiskQueueEntry
    }

    public class QuaritoPrinter : xTranslatorBase{
        /// <summary>
        /// Holds the MessageUid of the entry currently being written, or Guid.Empty when nothing is
        /// in flight.
        /// </summary>
        private VarMutex<Guid> vmGuid = new VarMutex<Guid>();

        private PacketBuffer m_pb = new PacketBuffer();
        private ThreadProcImpl m_ThreadToDevice;
        /// <summary>
        /// This is the UID assigned by a xmResourceOpen message. Used to route packets
        /// and to close the resource
        /// </summary>
        private Guid m_ResourceUid = Guid.Empty;

        private SyncList<PrinterQueueEntry> m_ToDeviceMsgQue = new SyncList<PrinterQueueEntry>();
        private DiskBackedSyncList<PrinterQueueEntry> m_RoutedMsgBuffer;
        public QuaritoPrinter(xModule module_, xParamDictionary params_, IPluginActivator activator_)
        : base(module_, params_, activator_){
            // The queue file lives in the database directory and is named after the module, so a
            // module named "P1" uses "P1-queue.db".
            m_RoutedMsgBuffer = new DiskBackedSyncList<PrinterQueueEntry>(m_log, Path.Combine(ConfigDb.Instance.DatabaseDir, this.ModuleName + "-queue.db"));
        }
        /// <summary>
        /// Reloads the queued entries from disk and starts the device queue thread.
        /// </summary>
        protected override void InitializeTranslator(){
            vmGuid.Value = Guid.Empty;
            m_RoutedMsgBuffer.ReadFromDisk();
            // Only entries tagged with PrinterQueueEntry's assembly-qualified name are reloaded,
            // which is the tag set when a print message is queued.
            var que = m_RoutedMsgBuffer.Find((itm) => itm.ContainerXwmType == typeof(PrinterQueueEntry).AssemblyQualifiedName);
            Log.Debug1("Preparing " + que.Count.ToString() + " que entries for Host Results");
            foreach (var entry in que)
                m_ToDeviceMsgQue.Add(entry);
            // The handler is attached before the worker starts, so a send completion is never
            // missed.
            OnPacketSent += onPacketSent;
            m_ThreadToDevice = ThreadProcImpl.CreateThread(ToDeviceQueProc);
        }
        /// <summary>
        /// Stops the device queue thread and takes the link down.
        /// </summary>
        protected override void DestroyTranslator()
        {
            try
            {
                LinkState = eLinkState.Disconnecting;
                m_ThreadToDevice.Stop();
                // A timeout of -1 waits without limit, and the finally block sets the link Down
                // even if stopping throws.
                m_ThreadToDevice.WaitForExit(-1);
            }
            finally
            {
                LinkState = eLinkState.Down;
            }
        }
        /// <summary>
        /// Opens the resource for communications
        /// </summary>
        private void ConnectToResource(){
            LinkState = eLinkState.Connecting;
            // LinkState stays Connecting until an xmResourceOpen reply sets it Up and supplies the
            // resource UID used for writes.
            m_Connector.Post(new xmOpenResource(ModuleUid));
        }
        /// <summary>
        /// Close Our Resource for communications
        /// </summary>
        private void DisconnectFromResource(){
            LinkState = eLinkState.Disconnecting;
            m_Connector.Post(new xmCloseResource(ModuleUid, m_ResourceUid));
        }
        private void HandleMessage(xmResourceOpen xm_){
            m_log.Debug4("Resource open: {0}", xm_.ResourceUid);
            m_ResourceUid = xm_.ResourceUid;
            LinkState = eLinkState.Up;
        }
        private void HandleMessage(xmResourceClosed xm_){
            m_log.Debug4("Resource closed: {0}", xm_.ResourceUid);
            LinkState = eLinkState.Down;
            m_ResourceUid = Guid.Empty;
        }
        private void onPacketSent(Guid packetUid)
        {
            // Only a completion for the in-flight entry removes anything. Any completion frees the
            // in-flight slot.
            if (vmGuid.Value == packetUid)
            {
                var packet = m_ToDeviceMsgQue.Find((le) => le.MessageUid == packetUid);
                if (packet.Count > 0)
                    m_ToDeviceMsgQue.Remove(packet[0]);
                var routedItem = m_RoutedMsgBuffer.Find((le) => le.MessageUid == packetUid);
                if (routedItem.Count > 0)
                    m_RoutedMsgBuffer.Remove(routedItem[0]);

                // The status is sent before vmGuid is cleared, because it reads the UID from
                // vmGuid.
                SendStatusMessage(vmGuid.Value, kvStatusCode.NORMAL, "Message Successfully Sent", kvErrorCode.NONE, null);
            }
            vmGuid.Value = Guid.Empty;
        }
        public override void ReceiveMessage(xmIMessage xm_){
            // The dynamic cast picks the HandleMessage overload by the message's runtime type. A
            // type with no matching overload raises a RuntimeBinderException.
            HandleMessage((dynamic)xm_);
        }
        private void HandleMessage(xmDataAvailable xm_){
        }
        /// <summary>
        /// A remote disconnect reconnects at once. IO and write errors mark the link Down and leave
        /// reconnecting to the worker. Other transport errors are ignored, and non-transport errors
        /// go to the parent.
        /// </summary>
        private void HandleMessage(xmError xm_){
            if (xm_ is xmTransportError){
                var errMsg = xm_ as xmTransportError;
                switch (errMsg.TransportError){
                    case eTransportError.RemoteDisconnect:
                        LinkState = eLinkState.Down;
                        ConnectToResource();
                        break;
                    case eTransportError.IoError: {
                            if(vmGuid.Value != Guid.Empty){
                                SendStatusMessage(vmGuid.Value, kvStatusCode.ERROR, "eClinical disconnected preventing the sending of results " + errMsg.Message + " prineTia will attempt to reconnect and send this message", kvErrorCode.NONE, null);
                            }
                            // Clearing the in-flight UID lets the worker send the same head entry
                            // again, since it was never removed from the queue.
                            vmGuid.Value = Guid.Empty;
                            m_log.Error("IoError: " + this.LinkState.ToString());
                            LinkState = eLinkState.Down;
                            break;
				        }
                    case eTransportError.WriteError: {
                            if(vmGuid.Value != Guid.Empty){
                                SendStatusMessage(vmGuid.Value, kvStatusCode.ERROR, "eClinical disconnected preventing the sending of results " + errMsg.Message + " prineTia will attempt to reconnect and send this message", kvErrorCode.NONE, null);
                            }
                            vmGuid.Value = Guid.Empty;

					        m_log.Error("IoError: " + this.LinkState.ToString());
					        // As on an IoError the link is marked down, so the worker reconnects
					        // and sends the entry again.
					        LinkState = eLinkState.Down;
					        break;
					    }
                }
            }else{
                // Post this up for the parent to get
                PostToParent(xm_);
            }
        }
        private void sendToDevice(){
        }
        private void HandleMessage(xmRun xm_){
            ConnectToResource();
        }
        private void HandleMessage(xmDeviceInfoReq xm_)
        {
            var reply = new xmDeviceInfoAvailable(ModuleUid);
            reply.DevInfo = new DeviceInfo() { DeviceUid = this.ModuleUid, DeviceType = kvDeviceType.PRINTER, DeviceName = this.ModuleName, DeviceDesc = m_module.description };
            this.PostToParent(reply);
        }
        private void HandleMessage(xmRoutedWireMessage xm_)
        {
            if (xm_.xwmMessage is xwmPrint){
                var msg = xm_.xwmMessage as xwmPrint;
                var queItem = new PrinterQueueEntry
                {
                    MessageUid = msg.MessageUid,
                    Timestamp = DateTime.MinValue,
                    ContainerXwmType = typeof(PrinterQueueEntry).AssemblyQualifiedName,
                    Storage = msg.BinaryBlob
                };
                // The entry goes to the disk-backed list first, so it survives a restart even
                // before it is sent.
                m_RoutedMsgBuffer.Add(queItem);
                m_ToDeviceMsgQue.Add(queItem);
            }
        }
        private void ToDeviceQueProc(ManualResetEvent exitEvent_){
            // WaitOne returns true once the exit event is signalled, so the loop wakes every 5000
            // ms until shutdown.
            while (exitEvent_.WaitOne(5000) == false){
                // Device Sync Process
                if (m_ToDeviceMsgQue.isEmpty == false){
                    if(LinkState != eLinkState.Up){
                        switch(LinkState){
                            case eLinkState.Down:
                                // After connecting, the state is Connecting, so later passes skip
                                // sending until the open reply arrives.
                                ConnectToResource();
                                continue;
                            case eLinkState.Connecting:
                            case eLinkState.Connected:
                            case eLinkState.Cts:
                            case eLinkState.Disconnecting:
                                continue;
                        }
                    }
                    // A new entry is sent only when none is in flight. The head entry stays queued
                    // until onPacketSent removes it.
                    if (vmGuid.Value == Guid.Empty){
                        var que_entry = m_ToDeviceMsgQue.Peek();
                        vmGuid.Value = que_entry.MessageUid;
                        var pb = new PacketBuffer();
                        pb.Write(que_entry.Storage, que_entry.Storage.Length);
                        // The message UID is passed as the packet UID, which is the value
                        // onPacketSent compares with vmGuid.
                        this.WriteDataToConnector(m_ResourceUid, que_entry.MessageUid, pb);
                    }
                }// Device Sync Process
            }// Loop
        }// Method
    }// xmTranslator


}// prineTia.Translator.Printer
