/*
 * Queue entry holding a message id, a container type name and a payload buffer, written to and
 * read from a PacketBuffer in a fixed order for disk-backed queues.
 */
using System;
using prineTia.Framework;

namespace prineTia.Translator.LabProt {
    public class LabProtQueEntry : IDiskQueueEntry {
        #region IDiskQueueEntry
        /// <summary>
        /// MessageUid and Timestamp forward to the explicit interface properties, so each pair of
        /// names reads and writes one value.
        /// </summary>
        public Guid MessageUid {
            get => ((IDiskQueueEntry)this).DQE_EntryUid;
            set => ((IDiskQueueEntry)this).DQE_EntryUid = value;
        }
        public DateTime Timestamp {
            get => ((IDiskQueueEntry)this).DQE_Timestamp;
            set => ((IDiskQueueEntry)this).DQE_Timestamp = value;
        }

        public string ContainerXwmType { get; set;}
        #endregion
        Guid IDiskQueueEntry.DQE_EntryUid { get; set;}
        DateTime IDiskQueueEntry.DQE_Timestamp { get; set;}
        public kvStatusCode DQE_Status { get; set;}
        /// <summary>
        /// Layout is Guid, length-prefixed type name, Int32 payload length, then payload bytes;
        /// Timestamp and DQE_Status are not stored, and pb must be set before this runs.
        /// </summary>
        void IDiskQueueEntry.DQE_Serialize(PacketBuffer pb_) {
            pb_.Write(MessageUid);
            pb_.WriteStringWithLen(ContainerXwmType);
            pb_.Write(pb.Length);
            pb_.Write(pb.RawUnsafeBuffer);
        }

        /// <summary>
        /// Must read fields in exactly the order DQE_Serialize writes them; the Int32 read just
        /// before decides how many bytes become the new payload.
        /// </summary>
        void IDiskQueueEntry.DQE_Deserialize(PacketBuffer pb_) {
            MessageUid = pb_.ReadGuid();
            ContainerXwmType = pb_.ReadStringWithLen();
            int length  = pb_.ReadInt32();
            pb = new PacketBuffer(pb_.ReadBytes(length), true);
        }
        public PacketBuffer pb { get; set; }
    }
}
