using System;
using System.Threading;

namespace prineTia.Framework
{
    /// <summary>
    /// A background thread that runs one procedure; the procedure is handed an exit event that
    /// Stop sets, and returns when it sees it.
    /// </summary>
    public class ThreadProcImpl
    {
        private readonly ManualResetEvent m_exitEvent = new ManualResetEvent(false);
        private readonly Thread m_thread;

        private ThreadProcImpl(string name_, Action<ManualResetEvent> proc_)
        {
            m_thread = new Thread(() => proc_(m_exitEvent)) { IsBackground = true, Name = name_ };
            m_thread.Start();
        }

        public static ThreadProcImpl CreateThread(Action<ManualResetEvent> proc_) => new ThreadProcImpl(proc_.Method.Name, proc_);

        public static ThreadProcImpl CreateThread(string name_, Action<ManualResetEvent> proc_) => new ThreadProcImpl(name_, proc_);

        public static ThreadProcImpl CreateThread(string name_, object state_, Action<ManualResetEvent, object> proc_) => new ThreadProcImpl(name_, e => proc_(e, state_));

        public void Stop() => m_exitEvent.Set();

        public bool WaitForExit(int milliseconds_ = -1)
        {
            if (m_thread == Thread.CurrentThread)
                return true;
            return m_thread.Join(milliseconds_);
        }
    }
}
