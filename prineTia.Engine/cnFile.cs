/*
 * Watches a folder on a background thread and turns each finished file into one data message for
 * the owning translator. An open-resource message resolves the folder, reports the resource as
 * open and starts the poller; a later open while it runs only repeats that report. Each pass
 * compares every file's size with the size seen on the pass before, hands a file on only when the
 * two match, and then deletes it. The size map and the set of undeletable files are touched only
 * by the poller thread, so they need no lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using prineTia.Framework;

namespace prineTia.Engine
{
    /// <summary>
    /// The file connector. When its translator opens the resource it watches the folder its
    /// "folder" param names (relative to the settings file) and hands each file that appears
    /// there, once its size has held for one look, to the translator as one xmDataAvailable with
    /// the file's path in the param "filename"; the file is then deleted (the parts keep what they
    /// take in their own queues).
    /// </summary>
    public class cnFile : xConnectorBase
    {
        /// <summary>
        /// A file is handed on no sooner than one poll after its size was first recorded.
        /// </summary>
        private const int PollMs = 500;

        /// <summary>
        /// Last size seen per path; an entry is set on a change and removed when the file is handed
        /// on or leaves the folder.
        /// </summary>
        private readonly Dictionary<string, long> m_sizes = new Dictionary<string, long>();
        /// <summary>
        /// Files handed on but not deleted, kept so they are not sent again while they stay in the
        /// folder.
        /// </summary>
        private readonly HashSet<string> m_handed = new HashSet<string>();
        private readonly ManualResetEvent m_stop = new ManualResetEvent(false);
        private Guid m_resourceUid = Guid.Empty;
        private string m_folder;
        private Thread m_thread;

        public cnFile(xModule module_, xParamDictionary params_, IPluginActivator activator_)
            : base(module_, params_, activator_)
        {
        }

        protected override void InitializeConnector()
        {
        }

        protected override void DestroyConnector()
        {
            m_stop.Set();
            m_thread?.Join(5000);
        }

        public override void ReceiveMessage(xmIMessage xm_)
        {
            HandleMessage((dynamic)xm_);
        }

        private void HandleMessage(xmOpenResource xm_)
        {
            // The watcher already runs, so the same resource uid is reported again and no second
            // thread starts.
            if (m_thread != null)
            {
                PostToParent(new xmResourceOpen(ModuleUid, m_resourceUid));
                return;
            }
            try
            {
                string baseDir = Path.GetDirectoryName(ConfigDb.Instance.SettingsFile);
                // The folder defaults to the module name and is resolved against the settings
                // file's directory.
                m_folder = Path.Combine(baseDir, m_params.ParamString("folder", ModuleName));
                Directory.CreateDirectory(m_folder);
            }
            catch (Exception e_)
            {
                PostToParent(new xmTransportError(ModuleUid, Guid.Empty, eTransportError.IoError, e_.Message));
                return;
            }
            m_resourceUid = Guid.NewGuid();
            // Reset so a watcher started after a close does not see the earlier stop and exit at
            // once.
            m_stop.Reset();
            m_log.Info("Watching {0}", m_folder);
            PostToParent(new xmResourceOpen(ModuleUid, m_resourceUid));
            m_thread = new Thread(WatchProc) { IsBackground = true, Name = "Watch-" + ModuleName };
            m_thread.Start();
        }

        private void HandleMessage(xmCloseResource xm_)
        {
            // A close for any other uid, or when nothing watches, is ignored without a reply.
            if (m_thread == null || xm_.ResourceUid != m_resourceUid)
                return;
            m_stop.Set();
            m_thread.Join(5000);
            // Clearing the thread lets a later open start a new watcher with a new uid.
            m_thread = null;
            PostToParent(new xmResourceClosed(ModuleUid, m_resourceUid));
        }

        private void WatchProc()
        {
            while (!m_stop.WaitOne(PollMs))
            {
                string[] files;
                try
                {
                    files = Directory.GetFiles(m_folder);
                }
                catch (Exception e_)
                {
                    m_log.Warning("Cannot list {0}: {1}", m_folder, e_.Message);
                    continue;
                }
                // Drops bookkeeping for files that left the folder, so a later file of the same
                // name is treated as new.
                m_handed.IntersectWith(files);
                foreach (var gone in m_sizes.Keys.Except(files).ToList())
                    m_sizes.Remove(gone);
                // Oldest write first, ties broken by ordinal path, so files go on in the order
                // they were written.
                foreach (var file in files.OrderBy(f => File.GetLastWriteTimeUtc(f)).ThenBy(f => f, StringComparer.Ordinal))
                {
                    if (m_handed.Contains(file))
                        continue;
                    long size = new FileInfo(file).Length;
                    // Example: a 10-byte file first seen stores 10; if the next pass sees 10 again
                    // it is handed on, but if it has grown to 20, 20 is stored and checked on the
                    // pass after.
                    if (!m_sizes.TryGetValue(file, out long last) || last != size)
                    {
                        m_sizes[file] = size; // still being written, perhaps: taken when it holds
                        continue;
                    }
                    m_sizes.Remove(file);
                    HandOn(file);
                }
            }
        }

        private void HandOn(string file_)
        {
            byte[] data;
            try
            {
                data = File.ReadAllBytes(file_);
            }
            catch (Exception e_)
            {
                // A file its writer still holds is left; its size entry was already removed, so
                // the next pass records it afresh and the one after retries it.
                m_log.Debug1("Cannot read {0} yet: {1}", file_, e_.Message);
                return;
            }
            m_log.Debug1("File {0} ({1} bytes) handed on", file_, data.Length);
            var xm = new xmDataAvailable(ModuleUid, m_resourceUid, new PacketBuffer(data, true));
            xm.Params["filename"] = file_;
            PostToParent(xm);
            try
            {
                File.Delete(file_);
            }
            catch (Exception e_)
            {
                // Recorded so the poller skips it while it remains, instead of sending it again.
                m_handed.Add(file_);
                m_log.Error("Cannot delete {0}, which was handed on: {1}", file_, e_.Message);
            }
        }
    }
}
