/*
 * Holds one queued message (an identifier, a container type name and a packet buffer of stored
 * data) and writes it to or reads it from a packet buffer so a disk-backed queue can persist it.
 */
using System;
using prineTia.Framework;

namespace prineTia.Translator.BioerFQD
{
    public class BioerFQD_QueEntry : IDiskQueueEntry
    {
        Guid IDiskQueueEntry.DQE_EntryUid { get; set; }
        DateTime IDiskQueueEntry.DQE_Timestamp { get; set; }
        /// <summary>
        /// MessageUid and Timestamp are public views of the explicit interface properties, so both
        /// names read and write the same value.
        /// </summary>
        public Guid MessageUid {
            get { return (this as IDiskQueueEntry).DQE_EntryUid; }
            set { (this as IDiskQueueEntry).DQE_EntryUid = value; }
        }
        public DateTime Timestamp {
            get { return (this as IDiskQueueEntry).DQE_Timestamp; }
            set { (this as IDiskQueueEntry).DQE_Timestamp = value; }
        }
        public String ContainerXwmType { get; set; }
        public PacketBuffer Storage { get; set; }

        public kvStatusCode DQE_Status { get; set; }

        /// <summary>
        /// Fields are written as uid, type name, then blob; DQE_Deserialize must read them back in
        /// this same order.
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
            Storage = new PacketBuffer(pb_.ReadBlobWithLen(), true);
        }
    }
}
