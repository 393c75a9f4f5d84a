using Microsoft.Win32.SafeHandles;
using System;
using System.CodeDom;
using System.Diagnostics;
using System.Threading;

namespace prineTia.Connector.ClientFax
{
    /// <summary>
    /// <see cref="WaitHandle"/> for waiting for a process to exit.
    /// </summary>
    /// <example>
    /// Process process = new Process();
    /// process.StartInfo.FileName = "Test.exe";
    /// process.StartInfo.Arguments = "Arg1";
    /// 
    /// process.Start();
    /// ProcessWaitHandle processWaitHandle = new ProcessWaitHandle(process);
    /// TimeSpan timeout = new TimeSpan(0, 0, 15);
    /// if(processWaitHandle.WaitOne(timeout))
    /// MessageBox.Show("Successful");
    /// else
    /// MessageBox.Show("Failed");
    /// </example>
    public class ProcessWaitHandle : WaitHandle
    {
        #region ctor

        private readonly Process m_proc;

        /// <summary>
        /// Wraps the process's native handle, which is signalled when the process exits, so it can
        /// sit in a WaitHandle.WaitAny set with ordinary events.
        /// </summary>
        public ProcessWaitHandle(Process proc_)
        {
            // The process reference is kept so the handle passed to SafeWaitHandle belongs to an
            // object this wrapper keeps reachable.
            m_proc = proc_;

            // The process handle is reused when the process object is reused
            // so always get a safe wait handle
            SafeWaitHandle = new SafeWaitHandle(m_proc.Handle, ownsHandle: false);
        }

        #endregion ctor

    }

}
