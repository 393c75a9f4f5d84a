/*
 * Keeps a SyncList in one file, rewriting the whole file under the list's lock after every change.
 * Each entry is framed by its length, so ReadFromDisk can split the file back into entries and let
 * each read its own bytes.
 */
using System;
using System.IO;

namespace prineTia.Framework
{
    /// <summary>An entry of a DiskBackedSyncList; it writes and reads its own fields.</summary>
    public interface IDiskQueueEntry
    {
        Guid DQE_EntryUid { get; set; }
        DateTime DQE_Timestamp { get; set; }
        kvStatusCode DQE_Status { get; set; }
        void DQE_Serialize(PacketBuffer pb_);
        void DQE_Deserialize(PacketBuffer pb_);
    }

    /// <summary>
    /// A SyncList kept in a file: every Add, Remove and Clear rewrites the file, and ReadFromDisk
    /// loads it again. The file holds each entry as a 32-bit length and what DQE_Serialize wrote.
    /// </summary>
    public class DiskBackedSyncList<T> : SyncList<T> where T : IDiskQueueEntry, new()
    {
        private readonly ILogger m_log;
        private readonly string m_path;

        public DiskBackedSyncList(ILogger log_, string path_)
        {
            m_log = log_;
            m_path = path_;
        }

        public void ReadFromDisk()
        {
            lock (m_list)
            {
                // Reading replaces what is in memory; a missing file leaves the list empty.
                m_list.Clear();
                if (!File.Exists(m_path))
                    return;
                var pb = new PacketBuffer(File.ReadAllBytes(m_path), true);
                // Loops while pb.Length is at least 4, the size of a length prefix.
                while (pb.Length >= 4)
                {
                    var entry = new T();
                    entry.DQE_Deserialize(new PacketBuffer(pb.ReadBlobWithLen(), true));
                    m_list.Add(entry);
                }
                m_log.Debug2("Read {0} entries from {1}", m_list.Count, m_path);
            }
        }

        private void WriteToDisk()
        {
            var pb = new PacketBuffer();
            foreach (var entry in m_list)
            {
                var epb = new PacketBuffer();
                entry.DQE_Serialize(epb);
                pb.WriteBlobWithLen(epb.RawUnsafeBuffer);
            }
            // Creates the target directory first, so the first write also works in a new folder.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(m_path)));
            // Written to a .tmp file and then moved into place, so a failure while writing leaves
            // the earlier file whole.
            File.WriteAllBytes(m_path + ".tmp", pb.RawUnsafeBuffer);
            if (File.Exists(m_path))
                File.Delete(m_path);
            File.Move(m_path + ".tmp", m_path);
        }

        public override void Add(T item_)
        {
            lock (m_list)
            {
                m_list.Add(item_);
                WriteToDisk();
            }
        }

        public override bool Remove(T item_)
        {
            lock (m_list)
            {
                bool removed = m_list.Remove(item_);
                // The file is rewritten even when nothing was removed.
                WriteToDisk();
                return removed;
            }
        }

        public override void Clear()
        {
            lock (m_list)
            {
                m_list.Clear();
                WriteToDisk();
            }
        }
    }
}
