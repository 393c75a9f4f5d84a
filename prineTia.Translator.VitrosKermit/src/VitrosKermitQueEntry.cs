/*
 * Stores a queued message's id, timestamp, type string and PacketBuffer payload, and serializes it
 * for a disk queue; Deserialize must read the fields in the same order that Serialize writes them.
 */
using System;
using prineTia.Framework;

namespace prineTia.Translator.VitrosKermit
{
    public class VitrosKermitQueEntry : IDiskQueueEntry
    {
        /// <summary>
        /// MessageUid and Timestamp are public views over the explicit interface properties, so
        /// each pair of names shares one stored value.
        /// </summary>
        public Guid MessageUid { get { return ((IDiskQueueEntry)this).DQE_EntryUid; } set { ((IDiskQueueEntry)this).DQE_EntryUid = value; } }
        public DateTime Timestamp { get { return ((IDiskQueueEntry)this).DQE_Timestamp; } set { ((IDiskQueueEntry)this).DQE_Timestamp = value; } }
        public String ContainerXwmType { get; set; }
        public PacketBuffer pb { get; set; }

        Guid IDiskQueueEntry.DQE_EntryUid { get; set; }
        DateTime IDiskQueueEntry.DQE_Timestamp { get; set; }
        public kvStatusCode DQE_Status { get; set; }

        void IDiskQueueEntry.DQE_Serialize(PacketBuffer pb_)
        {
            pb_.Write(MessageUid);
            pb_.WriteStringWithLen(ContainerXwmType);
            pb_.Write(pb.Length);
            pb_.Write(pb.RawUnsafeBuffer);
        }

        void IDiskQueueEntry.DQE_Deserialize(PacketBuffer pb_)
        {
            MessageUid = pb_.ReadGuid();
            ContainerXwmType = pb_.ReadStringWithLen();
            // The Int32 length written just before the payload tells how many bytes to read back
            // into the new buffer.
            int length = pb_.ReadInt32();
            pb=new PacketBuffer(pb_.ReadBytes(length), true);
        }
    }
}
