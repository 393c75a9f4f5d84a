/*
 * Disk queue entry holding a message ID, a type name and a raw packet buffer. MessageUid and
 * Timestamp read and write the explicit interface properties. DQE_Serialize writes a Guid, a
 * length-prefixed string and a length-prefixed blob, and DQE_Deserialize reads them back in that
 * same order. Timestamp and DQE_Status are not written, so they are not restored from disk.
 */
using System;

using prineTia.Framework;


namespace prineTia.Translator.WatersHPLC
{
	#region class WatersHPLC_QueEntry ------------------------------------------------------------
	public class WatersHPLC_QueEntry : IDiskQueueEntry
	{
		#region properties --------------------------------------------------------------------------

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
		#endregion properties -----------------------------------------------------------------------

		#region IDiskQueueEntry implementing --------------------------------------------------------

		Guid IDiskQueueEntry.DQE_EntryUid { get; set; }

		DateTime IDiskQueueEntry.DQE_Timestamp { get; set; }

		public kvStatusCode DQE_Status { get; set; }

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
			// The blob read here is wrapped in a new PacketBuffer; the boolean argument matches
			// the one ParseFile's caller uses when deserializing orders.
			Storage = new PacketBuffer(pb_.ReadBlobWithLen(), true);
		}
		#endregion IDiskQueueEntry implementing -----------------------------------------------------
	}
	#endregion class WatersHPLC_QueEntry ---------------------------------------------------------
}
