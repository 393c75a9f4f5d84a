/*
 * Defines an audit record that can be kept in a DiskBackedSyncList, and helpers that add one and
 * trim the list to a limit. The record writes its fields in a fixed order and reads them back in
 * that same order, so the two methods must change together. Each add rewrites the file once for
 * the add and once more for every entry removed.
 */
using System;

namespace prineTia.Framework
{
    /// <summary>One audit record: what was sent or received, about whom, and how it ended.</summary>
    public class AuditQueEntry : IDiskQueueEntry
    {
        public Guid EntryUid { get; set; } = Guid.NewGuid();
        /// <summary>
        /// Local time, not UTC.
        /// </summary>
        public DateTime Timestamp { get; set; } = DateTime.Now;
        /// <summary>Who wrote the record (a queue name, or why the audit was taken).</summary>
        public string Sender { get; set; }
        public string Mrn { get; set; }
        public string AccessionNumber { get; set; }
        public string PatientName { get; set; }
        public string Message { get; set; }
        public kvStatusCode Status { get; set; }

        /// <summary>
        /// Explicit implementations map the queue's common fields onto this record's own
        /// properties.
        /// </summary>
        Guid IDiskQueueEntry.DQE_EntryUid { get => EntryUid; set => EntryUid = value; }
        DateTime IDiskQueueEntry.DQE_Timestamp { get => Timestamp; set => Timestamp = value; }
        kvStatusCode IDiskQueueEntry.DQE_Status { get => Status; set => Status = value; }

        public void DQE_Serialize(PacketBuffer pb_)
        {
            pb_.Write(EntryUid);
            pb_.Write(Timestamp);
            pb_.WriteStringWithLen(Sender);
            pb_.WriteStringWithLen(Mrn);
            pb_.WriteStringWithLen(AccessionNumber);
            pb_.WriteStringWithLen(PatientName);
            pb_.WriteStringWithLen(Message);
            // The status is stored as its int value and cast back on reading.
            pb_.Write((int)Status);
        }

        public void DQE_Deserialize(PacketBuffer pb_)
        {
            EntryUid = pb_.ReadGuid();
            Timestamp = pb_.ReadDateTime();
            Sender = pb_.ReadStringWithLen();
            Mrn = pb_.ReadStringWithLen();
            AccessionNumber = pb_.ReadStringWithLen();
            PatientName = pb_.ReadStringWithLen();
            Message = pb_.ReadStringWithLen();
            Status = (kvStatusCode)pb_.ReadInt32();
        }
    }

    /// <summary>Adds audit records to a disk-backed audit list, keeping only the newest auditLimit_.</summary>
    public static class CreateAudit
    {
        /// <summary>An audit of a message (an xHL7Storage or xAstmStorage: its text is kept).</summary>
        public static void CreateAuditEntry(DiskBackedSyncList<AuditQueEntry> messageQ_, object storage_, string responseQName_,
            string mrn_, string accNum_, string patientNmae_, int auditLimit_, kvStatusCode status_)
        {
            // The stored text is whatever storage_.ToString() returns; a null storage_ leaves
            // Message null.
            Add(messageQ_, new AuditQueEntry
            {
                Sender = responseQName_,
                Mrn = mrn_,
                AccessionNumber = accNum_,
                PatientName = patientNmae_,
                Message = storage_?.ToString(),
                Status = status_
            }, auditLimit_);
        }

        public static void CreateAuditEntry(DiskBackedSyncList<AuditQueEntry> messageQ_, string message_, string sender_, int auditLimit_, kvStatusCode status_)
        {
            Add(messageQ_, new AuditQueEntry { Sender = sender_, Message = message_, Status = status_ }, auditLimit_);
        }

        private static void Add(DiskBackedSyncList<AuditQueEntry> messageQ_, AuditQueEntry entry_, int auditLimit_)
        {
            // With no list nothing is recorded, and no error is raised.
            if (messageQ_ == null)
                return;
            messageQ_.Add(entry_);
            // Snapshot of all entries, taken so removal does not change the list being counted.
            var all = messageQ_.Find(e => true);
            // The first Count minus limit entries of the snapshot are removed: with 5 entries and
            // limit 3, all[0] and all[1] go; a limit of 0 or less counts as 1.
            for (int i = 0; i < all.Count - Math.Max(auditLimit_, 1); i++)
                messageQ_.Remove(all[i]);
        }
    }
}
