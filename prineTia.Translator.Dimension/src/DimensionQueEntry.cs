/*
 * Holds one payload with its message id and container type name as a disk-queue entry. MessageUid
 * and Timestamp are public views of the explicitly implemented interface properties, and serialize
 * and deserialize share one fixed field order.
 */
using System;
using prineTia.Framework;

namespace prineTia.Translator.Dimension
{
    public class DimensionQueEntry:IDiskQueueEntry
    {
        public Guid MessageUid
        {
            get { return ((IDiskQueueEntry)this).DQE_EntryUid; }
            set { ((IDiskQueueEntry)this).DQE_EntryUid = value;}
        }

        public DateTime Timestamp
        {
            get { return ((IDiskQueueEntry)this).DQE_Timestamp; }
            set { ((IDiskQueueEntry) this).DQE_Timestamp = value; }
        }

        public string ContainerXwmType { get; set; }
        public PacketBuffer pb { get; set; }

        Guid IDiskQueueEntry.DQE_EntryUid { get; set; }

        DateTime IDiskQueueEntry.DQE_Timestamp { get; set; }

        public kvStatusCode DQE_Status { get; set; }

        /// <summary>
        /// Writes the uid, the length-prefixed type name, the payload length and then the payload
        /// bytes, and DQE_Deserialize reads them back in this order. Timestamp and DQE_Status are
        /// not written, so they come back unset.
        /// </summary>
        void IDiskQueueEntry.DQE_Serialize( PacketBuffer pb_ )
        {
            pb_.Write( MessageUid );
            pb_.WriteStringWithLen( ContainerXwmType );
            pb_.Write( pb.Length );
            pb_.Write( pb.RawUnsafeBuffer );
        }

        void IDiskQueueEntry.DQE_Deserialize( PacketBuffer pb_ )
        {
            MessageUid = pb_.ReadGuid();
            ContainerXwmType = pb_.ReadStringWithLen();
            int len = pb_.ReadInt32();
            pb = new PacketBuffer( pb_.ReadBytes( len ), true );
        }
    }
}
