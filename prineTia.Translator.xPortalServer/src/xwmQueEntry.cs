/*
 * Pairs a wire message with a client uid and a type tag so a disk-backed queue can persist and
 * reload it through PacketBuffer. MessageUid and Timestamp read and write the explicit interface
 * properties, so the queue and callers see the same values. Entries are matched by uid and tag,
 * and the serialized layout is uid, length-prefixed tag, then message bytes.
 */
using System;

using prineTia.Framework;

namespace prineTia.Translator.xPortalServer
{
	public class xwmQueEntry : IDiskQueueEntry
	{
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

		/// <summary>
		/// The xWireMessage that includes the data to be stored.
		/// </summary>
		public xWireMessageBase xwm { get; set; }

		Guid IDiskQueueEntry.DQE_EntryUid { get; set; }

		DateTime IDiskQueueEntry.DQE_Timestamp { get; set; }

		public kvStatusCode DQE_Status { get; set; }

		void IDiskQueueEntry.DQE_Serialize(PacketBuffer pb_)
		{
			// Timestamp and DQE_Status are not written, so a reloaded entry has them at their
			// defaults.
			pb_.Write(MessageUid);
			pb_.WriteStringWithLen(ContainerXwmType);
			pb_.Write(xwm.Serialize());
		}

		void IDiskQueueEntry.DQE_Deserialize(PacketBuffer pb_)
		{
			MessageUid = pb_.ReadGuid();
			ContainerXwmType = pb_.ReadStringWithLen();
			// The stored message bytes are read as a type byte, an Int32 length and that many
			// bytes, and the type selects the message class.
			kvMessageType messageType = (kvMessageType)pb_.ReadByte();
			int length = pb_.ReadInt32();
			PacketBuffer packetBuffer = new PacketBuffer();
			packetBuffer.Write(pb_.ReadBytes(length));
			xwm = xWireMessageBase.Deserialize(messageType, packetBuffer);
		}
	}
}
