/*
 * Holds one queued message for a disk queue: an id, a type string and a payload buffer. MessageUid
 * and Timestamp pass through to the explicit interface properties, so each pair of names shares
 * one value.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using prineTia.Framework;
using System.Net.Sockets;
using System.Timers;

namespace prineTia.Translator.Coagsense
{
	public class Coagsense_QueEntry : IDiskQueueEntry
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
			// Fields are written as id, type, then payload. DQE_Deserialize must read them back in
			// this order. Timestamp and DQE_Status are not written.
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
