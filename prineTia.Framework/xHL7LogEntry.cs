/*
 * Persists a queued HL7 message for a disk queue. DQE_Serialize writes the uid, timestamp,
 * container type, the storage's date-time format and its text, and DQE_Deserialize must read them
 * back in exactly that order.
 */
using System;

namespace prineTia.Framework
{
    /// <summary>An HL7 message kept on disk until it has been sent (and acknowledged).</summary>
    public class xHL7LogEntry : IDiskQueueEntry
    {
        public Guid MessageUid { get; set; }
        public DateTime Timestamp { get; set; }
        public string ContainerXwmType { get; set; }
        public xHL7Storage Storage { get; set; }

        /// <summary>
        /// The queue's uid and timestamp map onto the public properties, so both names reach the
        /// same values. DQE_Status is not written to disk.
        /// </summary>
        Guid IDiskQueueEntry.DQE_EntryUid { get => MessageUid; set => MessageUid = value; }
        DateTime IDiskQueueEntry.DQE_Timestamp { get => Timestamp; set => Timestamp = value; }
        public kvStatusCode DQE_Status { get; set; }

        public void DQE_Serialize(PacketBuffer pb_)
        {
            pb_.Write(MessageUid);
            pb_.Write(Timestamp);
            pb_.WriteStringWithLen(ContainerXwmType);
            pb_.WriteStringWithLen(Storage?.DateTimeFormat);
            pb_.WriteStringWithLen(Storage?.Text());
        }

        public void DQE_Deserialize(PacketBuffer pb_)
        {
            MessageUid = pb_.ReadGuid();
            Timestamp = pb_.ReadDateTime();
            ContainerXwmType = pb_.ReadStringWithLen();
            // The format is set before the text is parsed, so the text is read with the format it
            // was saved with.
            Storage = new xHL7Storage { DateTimeFormat = pb_.ReadStringWithLen() };
            Storage.Deserialize(pb_.ReadStringWithLen());
        }
    }
}
