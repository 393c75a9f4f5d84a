/*
 * Holds one queued message payload with its uid and container type name, and writes itself to and
 * reads itself back from a PacketBuffer for a disk-backed queue. Fields are written in this order:
 * uid, length-prefixed type string, payload length, payload bytes. DQE_Deserialize reads them back
 * in the same order, so the two methods must be changed together.
 */
using System;
using prineTia.Framework;

namespace prineTia.Translator.LabPro
{
    public class LabProQueEntry : IDiskQueueEntry
    {
        /// <summary>
        /// MessageUid and Timestamp are public views of the explicitly implemented interface
        /// properties, so each pair of names shares one value.
        /// </summary>
        public System.Guid MessageUid { get { return ((IDiskQueueEntry)this).DQE_EntryUid; } set { ((IDiskQueueEntry)this).DQE_EntryUid = value; } }
        public System.DateTime Timestamp { get { return ((IDiskQueueEntry)this).DQE_Timestamp; } set { ((IDiskQueueEntry)this).DQE_Timestamp = value; } }
        public string ContainerXwmType { get; set; }
        public PacketBuffer pb { get; set; }

        // Begin IDiskQueueEntry
        System.Guid IDiskQueueEntry.DQE_EntryUid { get; set; }
        System.DateTime IDiskQueueEntry.DQE_Timestamp { get; set; }
        public kvStatusCode DQE_Status { get; set; }

        /// <summary>
        /// Only the uid, type string and payload are written, so Timestamp and DQE_Status are not
        /// restored on deserialize.
        /// </summary>
        void IDiskQueueEntry.DQE_Serialize(PacketBuffer pb_)
        {
            pb_.Write(MessageUid);
            pb_.WriteStringWithLen(ContainerXwmType); // see DQE_Deserialize
            pb_.Write(pb.Length);
            pb_.Write(pb.RawUnsafeBuffer);
        }
        void IDiskQueueEntry.DQE_Deserialize(PacketBuffer pb_)
        {
            MessageUid = pb_.ReadGuid();
            ContainerXwmType = pb_.ReadStringWithLen(); // see DQE_Serialize
            int len = pb_.ReadInt32();
            pb = new PacketBuffer(pb_.ReadBytes(len), true);
        }

        // End IDiskQueueEntry
    }

    /// <summary>
    /// Line states that QuaritoLabPro's receive logic switches on.
    /// </summary>
    public enum eLabProLineStatus
    {
        None,
        Idle,
        AckIn,
        Receive,
        EOT,
    }

    public enum eLabProHostStatus
    {
        None,
        OffLine,
        OnLine
    }
}
