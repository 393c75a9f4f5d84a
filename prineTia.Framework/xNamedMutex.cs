using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace prineTia.Framework
{
    /// <summary>
    /// A mutex named across processes, as a named System.Threading.Mutex is on Windows but not
    /// under Mono: a lock (FileStream.Lock, an fcntl lock under Mono) on a file named after it in
    /// the temp folder. Another process's WaitOne gets it once the owner releases it or ends.
    /// Within one process the same name is the same, already held, lock.
    /// </summary>
    public class xNamedMutex
    {
        private static readonly string s_dir = Path.Combine(Path.GetTempPath(), "prineTia.mtx");
        private static readonly Dictionary<string, FileStream> s_held = new Dictionary<string, FileStream>();

        private readonly string m_name;

        public xNamedMutex(bool initiallyOwned_, string name_)
        {
            m_name = name_;
            if (initiallyOwned_)
                WaitOne(0);
        }

        private string FilePath => Path.Combine(s_dir, m_name);

        /// <summary>True once this process holds the lock; false if another still holds it after milliseconds_.</summary>
        public bool WaitOne(int milliseconds_)
        {
            lock (s_held)
                if (s_held.ContainsKey(m_name))
                    return true;
            Directory.CreateDirectory(s_dir);
            var fs = new FileStream(FilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
            var until = DateTime.Now.AddMilliseconds(milliseconds_);
            for (; ; Thread.Sleep(100))
            {
                try
                {
                    fs.Lock(0, 1);
                    lock (s_held)
                        s_held[m_name] = fs;
                    return true;
                }
                catch (IOException)
                {
                    if (DateTime.Now >= until)
                    {
                        fs.Dispose();
                        return false;
                    }
                }
            }
        }

        public void ReleaseMutex()
        {
            FileStream fs;
            lock (s_held)
            {
                if (!s_held.TryGetValue(m_name, out fs))
                    throw new ApplicationException("Mutex " + m_name + " is not held");
                s_held.Remove(m_name);
            }
            File.Delete(FilePath);
            fs.Unlock(0, 1);
            fs.Dispose();
        }
    }
}
