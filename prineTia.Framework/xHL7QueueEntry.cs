using System;

namespace prineTia.Framework
{
    /// <summary>A queued HL7 message kept in a DiskBackedSyncList, with the file it came from, if any.</summary>
    public class xHL7QueueEntry : IDiskQueueEntry
    {
        public Guid MessageUid { get => ((IDiskQueueEntry)this).DQE_EntryUid; set => ((IDiskQueueEntry)this).DQE_EntryUid = value; }
        public DateTime Timestamp { get => ((IDiskQueueEntry)this).DQE_Timestamp; set => ((IDiskQueueEntry)this).DQE_Timestamp = value; }
        /// <summary>The assembly-qualified type of the wire message the entry goes out in.</summary>
        public string ContainerXwmType { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
        public xHL7Storage Storage { get; set; }

        Guid IDiskQueueEntry.DQE_EntryUid { get; set; }
        DateTime IDiskQueueEntry.DQE_Timestamp { get; set; }
        public kvStatusCode DQE_Status { get; set; }

        void IDiskQueueEntry.DQE_Serialize(PacketBuffer pb_)
        {
            pb_.Write(MessageUid);
            pb_.WriteStringWithLen(ContainerXwmType);
            pb_.WriteStringWithLen(FileName);
            pb_.WriteStringWithLen(Storage.Serialize());
        }

        void IDiskQueueEntry.DQE_Deserialize(PacketBuffer pb_)
        {
            MessageUid = pb_.ReadGuid();
            ContainerXwmType = pb_.ReadStringWithLen();
            FileName = pb_.ReadStringWithLen();
            Storage = new xHL7Storage();
            Storage.Deserialize(pb_.ReadStringWithLen());
        }
    }
}
