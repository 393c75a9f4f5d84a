/*
 * Queue entry for messages sent to the CLC800. It holds the reply ASTM storage, the container type
 * name and the uids of the orders the reply answers, and writes and reads them from a packet
 * buffer in one fixed order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using prineTia.Framework;


namespace prineTia.Translator.CLC800
{
    public class xAstmCLC800QueueEntry : IDiskQueueEntry
    {
        #region Implement IDiskQueueEntry
        /// <summary>
        /// MessageUid and Timestamp map onto the explicit interface properties, so each public name
        /// shares one stored value with its interface twin.
        /// </summary>
        public Guid MessageUid
        {
            get
            {
                return ((IDiskQueueEntry)this).DQE_EntryUid;
            }

            set
            {
                ((IDiskQueueEntry)this).DQE_EntryUid = value;
            }
        }

        public DateTime Timestamp
        {
            get
            {
                return ((IDiskQueueEntry)this).DQE_Timestamp;
            }

            set
            {
                ((IDiskQueueEntry)this).DQE_Timestamp = value;
            }
        }

        public string ContainerXwmType { get; set; }
        public List<Guid> OrdersMessageUid = new List<Guid>();
        public xAstmStorage Storage { get; set; }

        #endregion

        #region IDiskQueueEntry Explicit interface definitions

        Guid IDiskQueueEntry.DQE_EntryUid { get; set; }
        DateTime IDiskQueueEntry.DQE_Timestamp { get; set; }
        kvStatusCode IDiskQueueEntry.DQE_Status { get; set; }

        void IDiskQueueEntry.DQE_Serialize(PacketBuffer pb_)
        {
            // The field order here must match DQE_Deserialize: uid, type name, count followed by
            // each order uid, then the storage; timestamp and status are not written.
            pb_.Write(MessageUid);
            pb_.WriteStringWithLen(ContainerXwmType);
            pb_.Write(OrdersMessageUid.Count);
            foreach (var msgUid in OrdersMessageUid)
            {
                pb_.Write(msgUid);
            }
            Storage.Serialize(pb_);
        }

        void IDiskQueueEntry.DQE_Deserialize(PacketBuffer pb_)
        {
            MessageUid = pb_.ReadGuid();
            ContainerXwmType = pb_.ReadStringWithLen();
            Int32 count = pb_.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                OrdersMessageUid.Add(pb_.ReadGuid());
            }
            Storage = new xAstmStorage();
            Storage.Deserialize(pb_, true);
        }
        #endregion
    }
}
