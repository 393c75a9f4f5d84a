/*
 * Holds one disk-queue entry (a message id, a container type name and a packet buffer) and writes
 * and reads those three fields to a PacketBuffer in a fixed order. The public MessageUid and
 * Timestamp properties read and write the explicit IDiskQueueEntry properties, so both views share
 * one value.
 */
namespace prineTia.Translator.IntelliQube
{
    using System;
    using prineTia.Framework;

    public class IntelliQube_QueEntry : IDiskQueueEntry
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
        Guid IDiskQueueEntry.DQE_EntryUid { get; set; }
        DateTime IDiskQueueEntry.DQE_Timestamp { get; set; }
        public kvStatusCode DQE_Status { get; set; }

        void IDiskQueueEntry.DQE_Serialize(PacketBuffer pb_)
        {
            pb_.Write(MessageUid);
            pb_.WriteStringWithLen(ContainerXwmType);
            pb_.WriteBlobWithLen(Storage);
        }
        /// <summary>
        /// Reads in the same order DQE_Serialize wrote: Guid, length-prefixed string, then blob.
        /// Timestamp and DQE_Status are not in the serialized form, so they are not restored here.
        /// </summary>
        void IDiskQueueEntry.DQE_Deserialize(PacketBuffer pb_)
        {
            MessageUid = pb_.ReadGuid();
            ContainerXwmType = pb_.ReadStringWithLen();
            Storage = new PacketBuffer(pb_.ReadBlobWithLen(), true);
        }
    }
}
