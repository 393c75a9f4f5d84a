/*
 * Queue entry that carries a message id, a container type name and a raw packet buffer, written to
 * and read back from a disk queue through IDiskQueueEntry.
 */
using System;

using prineTia.Framework;

namespace prineTia.Translator.ABI7500
{
  public class ABI7500_QueEntry : IDiskQueueEntry
  {
    /// <summary>
    /// MessageUid and Timestamp are public aliases over the explicit interface properties.
    /// </summary>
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

    public string ContainerXwmType { get;  set; }

    public PacketBuffer Storage { get; set; }

    #region IDiskQueueEntry Members
    Guid IDiskQueueEntry.DQE_EntryUid
    {
      get;
      set;
    }

    DateTime IDiskQueueEntry.DQE_Timestamp
    {
      get;
      set;
    }

    public kvStatusCode DQE_Status
    {
      get;
      set;
    }

    /// <summary>
    /// Only the id, type name and blob are stored, so Timestamp and DQE_Status are not part of the
    /// record; DQE_Deserialize must read the fields in this same order.
    /// </summary>
    void IDiskQueueEntry.DQE_Serialize(PacketBuffer pb_)
    {
      pb_.Write(this.MessageUid);
      pb_.WriteStringWithLen(this.ContainerXwmType);
      pb_.WriteBlobWithLen(this.Storage);
    }

    void IDiskQueueEntry.DQE_Deserialize(PacketBuffer pb_)
    {
      MessageUid = pb_.ReadGuid();
      ContainerXwmType = pb_.ReadStringWithLen();
      Storage = new PacketBuffer(pb_.ReadBlobWithLen(), true);
    }
    #endregion
  }
}
