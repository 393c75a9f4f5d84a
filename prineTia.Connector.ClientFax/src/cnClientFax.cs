/*
 * Runs a fax connector that launches a separate proxy executable and talks to it over RPC.
 * InitializeConnector starts an RPC listener and a monitor thread (ProxyInitProc) that starts the
 * proxy with a named stop mutex, the listener's uid, the fax queue database path and log settings.
 * It then blocks until the proxy sends its ProxyReady call. Parent messages are dispatched by
 * runtime type: open and close become RPC calls to the proxy, and routed faxes are saved to the
 * queue database that the proxy is also given. When the proxy exits on its own, the monitor starts
 * it again after five seconds and reopens the link.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using prineTia.Framework;
using prineTia.Framework.MsRpc;

namespace prineTia.Connector.ClientFax
{
    /// <summary>
    /// Connector settings from the parameter dictionary, each with a default used when the key is
    /// absent.
    /// </summary>
    public class ClientFaxParams
    {
        public int retry_count;
        public int max_age_failures;

        public eFaxClass fax_class;
        public string fax_init;

        public bool keep_temp_files;

        public ClientFaxParams(xParamDictionary paramDic_)
        {
            retry_count = paramDic_.ParamInt("retry_count", "5");
            max_age_failures = paramDic_.ParamInt("max_age_failures", "30");

            fax_class = paramDic_.ParamEnum<eFaxClass>("fax_class", "ClassNotSet");
            // Trim turns a value made only of whitespace into an empty string.
            fax_init = paramDic_.ParamString("fax_init", String.Empty).Trim();

            keep_temp_files = paramDic_.ParamBool("keep_temp_files", "false");
        }
    }

    // -------------------------------------------------------------------------------
    // ----
    public class cnClientFax : xConnectorBase, IRpcServerCallback
    {
        // -------------------------------------------------------------------------------
        // ----
        protected eLinkState LinkState
        {
            // The setter logs every transition, including a write of the same state.
            get { return m_LinkState; }
            set
            {
                m_LinkState = value;
                m_log.Debug2(string.Format("LinkState transition: eLinkState.{0}", m_LinkState));
            }
        }

        /// <summary>
        /// Created in InitializeConnector and sent to the parent in both the xmResourceOpen and
        /// xmResourceClosed messages.
        /// </summary>
        private Guid m_ResourceUid;
        /// <summary>
        /// Set by the ProxyReady handler, and read as the target of every OpenResource and
        /// CloseResource call to the proxy.
        /// </summary>
        private Guid m_ProxyRpcServerUid;
        private xRpcApi m_rpc;

        /// <summary>
        /// A new instance is assigned on each pass of the monitor loop, including after a restart.
        /// </summary>
        private xNamedMutex m_mtxStopProxyProcess;
        private ThreadProcImpl m_thdProxyStopMutex;

        /// <summary>
        /// Set by the ProxyReady RPC handler. The monitor waits on it and sets the start-sequence
        /// event, and InitializeConnector waits on that one; both are reset before a restart.
        /// </summary>
        private ManualResetEvent m_evtFaxProxyReady;
        private ManualResetEvent m_evtFaxProxyStartSequenceComplete;

        private string m_faxQueDbPath;
        /// <summary>
        /// Volatile because it is written both by the monitor thread (on reopen after a restart)
        /// and by the message handlers.
        /// </summary>
        private volatile eLinkState m_LinkState = eLinkState.Idle;

        // --------------------------------------------------------------------
        // ----
        public cnClientFax
        (
            xModule module_,
            xParamDictionary params_,
            IPluginActivator activator_
        ) : base(module_, params_, activator_)
        {
            m_evtFaxProxyReady = new ManualResetEvent(false);
            m_evtFaxProxyStartSequenceComplete = new ManualResetEvent(false);

            // For example, ModuleName "Fax1" gives "Fax1-fax-queue.db" in the configured database
            // directory. The same path is passed to the proxy as --queue.
            m_faxQueDbPath = Path.Combine(ConfigDb.Instance.DatabaseDir, ModuleName + "-fax-queue.db");
            // The lambda reads the field, so the queue table always resolves to this connector's
            // file.
            xFaxQueueTable.DbFilenameProvider = () => m_faxQueDbPath;

        } // cnClientFax

        // ------------------------------------------------------------------------
        // ----
        protected override void InitializeConnector()
        {
            m_ResourceUid = Guid.NewGuid();
            m_rpc = new xRpcApi(this, m_log, Guid.NewGuid());
            // Listening must start before the proxy is launched, because the proxy receives
            // AcceptUid and reports ProxyReady over this channel.
            m_rpc.StartListening();

            // A fresh Guid keeps the mutex name unique on each initialisation. ProxyInitProc casts
            // its state argument back to a string and uses it as this name.
            var mtxName = "FaxManJr-proxy-mtx-" + Guid.NewGuid().ToString();
            m_thdProxyStopMutex = ThreadProcImpl.CreateThread(
                "FaxManjr proxy monitor",
                mtxName,
                ProxyInitProc
            );

            // -----
            if (m_evtFaxProxyStartSequenceComplete.WaitOne(m_params.ParamInt("proxy_init_timeout", "30") * 1000) == false)
                throw new Exception("Timed out waiting for FaxManJr proxy process to complete start sequence.");

        } // InitializeConnector

        // ------------------------------------------------------------------------
        // ----
        protected override void DestroyConnector()
        {
            // Closing is set first. The finally block puts the state back to Idle even if stopping
            // the listener or the thread throws.
            try
            {
                LinkState = eLinkState.Closing;
                m_rpc.StopListening();
                m_thdProxyStopMutex.Stop();
                // Waiting for exit makes sure the monitor has finished its exit branch, which
                // releases the stop mutex, before teardown returns.
                m_thdProxyStopMutex.WaitForExit();
            }
            finally
            {
                LinkState = eLinkState.Idle;
            }

        } // DestroyConnector

        // ------------------------------------------------------------------------
        // ------
        // ------------------------------------------------------------------------
        // ----
        public override void ReceiveMessage
        (
            xmIMessage xm_
        )
        {
            // The dynamic cast picks a HandleMessage overload by runtime type. There is no object
            // overload here, so a message type without its own overload makes the runtime binder
            // throw.
            HandleMessage(xm_ as dynamic);

        } // ReceiveMessage

        // ------------------------------------------------------------------------
        // ----
        private void HandleMessage
        (
            xmOpenResource xm_
        )
        {
            // The proxy receives a clone of the connector's parameters. The state becomes Open,
            // and the parent is notified only after CallServer returns.
            m_rpc.CallServer(m_ProxyRpcServerUid, new xwmRpcRequest(kvRequestCode.OpenResource)
            {
                Params = m_params.Clone()
            });
            LinkState = eLinkState.Open;

            // -----
            PostToParent(new xmResourceOpen(ModuleUid, m_ResourceUid));

        } // HandleMessage

        // ------------------------------------------------------------------------
        // ----
        private void HandleMessage
        (
            xmCloseResource xm_
        )
        {
            // Mirrors the open path: close the proxy side first, then mark the link Idle and tell
            // the parent.
            m_rpc.CallServer(m_ProxyRpcServerUid, new xwmRpcRequest(kvRequestCode.CloseResource));
            LinkState = eLinkState.Idle;

            // -----
            PostToParent(new xmResourceClosed(ModuleUid, m_ResourceUid));

        } // HandleMessage


        // ------------------------------------------------------------------------
        // ----
        private void HandleMessage
        (
            xmRoutedWireMessage xwm_
        )
        {
            // Validate and process
            if ((xwm_.xwmMessage is xwmFax) == false)
                return;

            // Only xwmFax payloads reach the queue; other routed messages return without any
            // effect.
            xFaxQueueTable.Save(xwm_.xwmMessage as xwmFax, null);

        } // HandleMessage

        // ------------------------------------------------------------------------
        // ----
        // This can be used to restart the proxy process if it fails
        private void ProxyInitProc(ManualResetEvent exitEvent_, object state_)
        {
            // Any exception ends the monitor thread after logging, and no further restart is
            // attempted.
            try
            {
                string inclProxyStopMtxName = (string)state_;

                bool restartProcess = false;
                bool needLinkOpen = false;

                // Each pass starts one proxy process and waits on it until an exit request or a
                // process exit.
                for (; ; )
                {
                    // The events are reset so the next wait does not see the previous process's
                    // ready signal. needLinkOpen makes the ready branch send OpenResource again,
                    // on every restart.
                    if (restartProcess == true)
                    {
                        restartProcess = false;
                        needLinkOpen = true;
                        m_evtFaxProxyReady.Reset();
                        m_evtFaxProxyStartSequenceComplete.Reset();
                    }

                    m_log.Debug1("Using FaxManJr proxy stop mutex: " + inclProxyStopMtxName);
                    m_mtxStopProxyProcess = new xNamedMutex(true, inclProxyStopMtxName);
                    // Example arguments: --mtx="FaxManJr-proxy-mtx-<guid>" --rpc="{<guid>}"
                    // --queue="<db path>" --log-level="<level>". The "B" format puts braces around
                    // the Guid.
                    var proxyProcStartInfo = new ProcessStartInfo()
                    {
                        FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "prineTia.Connector.ClientFax.FaxManJrProxy.exe"),
                        WindowStyle = ProcessWindowStyle.Hidden,
                        CreateNoWindow = true,
                        ErrorDialog = false,
                        UseShellExecute = false,
                        RedirectStandardError = false,
                        RedirectStandardOutput = false,
                        RedirectStandardInput = false,
                        Arguments = "--mtx=\"" + inclProxyStopMtxName + "\" " +
                                    "--rpc=\"" + m_rpc.AcceptUid.ToString("B") + "\" " +
                                    "--queue=\"" + m_faxQueDbPath + "\" " +
                                    $"--log-level=\"{((IProvideLoggerContext)this).MaxLogLevel}\" "
                    };
                    // For example, a fixed log C:\logs\svc.log gives C:\logs\svc.Proxy.log for the
                    // proxy.
                    if (!string.IsNullOrEmpty(Logger.Options.FixedLogFile))
                    {
                        string proxyLogFile = Path.Combine(
                            Path.GetDirectoryName(Logger.Options.FixedLogFile),
                            Path.GetFileNameWithoutExtension(Logger.Options.FixedLogFile) + ".Proxy.log"
                        );

                        proxyProcStartInfo.Arguments += "--fixed-log=\"" + proxyLogFile + "\" ";
                    }
                    // Splitting on spaces only shapes this log line. A path containing spaces is
                    // shown across several lines, but the arguments themselves are unchanged.
                    m_log.Info("Starting " + proxyProcStartInfo.FileName + " with:\n\t" +
                               string.Join("\n\t", proxyProcStartInfo.Arguments.Split(' ')));
                    // The wait handle borrows the process handle without owning it, so it signals
                    // when this proxy process ends.
                    var proxyProcWaitHandle = new ProcessWaitHandle(Process.Start(proxyProcStartInfo));

                    // WaitAny returns the lowest signalled index, so an exit request outranks a
                    // process exit, and both outrank readiness.
                    int index = WaitHandle.WaitAny(new WaitHandle[]
                    {
                        exitEvent_,
                        proxyProcWaitHandle,
                        m_evtFaxProxyReady
                    });
                    switch (index)
                    {
                        case 0: // proxy exit requested
                            m_log.Debug3("FaxManjr proxy monitor thread: signalling exit to FaxManJr proxy");
                            m_mtxStopProxyProcess.ReleaseMutex();
                            return;

                        case 1:
                            m_log.Error("FaxManJr proxy process " + proxyProcStartInfo.FileName +
                                        " exited abruptly, restarting in 5s ...");
                            // exitEvent_ is not watched during this pause. It is checked next only
                            // after the new process has started.
                            Thread.Sleep(5 * 1000);
                            restartProcess = true;
                            break;

                        case 2: // got this far=> we started fine & are monitoring:
                            m_log.Debug3("FaxManjr proxy monitor thread: starting monitoring loop");
                            // On the first start this unblocks InitializeConnector. After a
                            // restart nothing waits on it, and setting it again has no effect.
                            m_evtFaxProxyStartSequenceComplete.Set();

                            // restart link after proxy restart
                            if (needLinkOpen == true)
                            {
                                needLinkOpen = false;
                                // Reopens the proxy with the same cloned parameters as the
                                // xmOpenResource handler. No xmResourceOpen is posted to the
                                // parent on this path.
                                m_rpc.CallServer(m_ProxyRpcServerUid, new xwmRpcRequest(kvRequestCode.OpenResource)
                                {
                                    Params = m_params.Clone()
                                });
                                LinkState = eLinkState.Open;
                            }

                            // The ready event is left out because it stays signalled as a
                            // ManualResetEvent; including it would make WaitAny return at once on
                            // every call.
                            var waitResult = WaitHandle.WaitAny(new WaitHandle[]
                            {
                                exitEvent_,
                                proxyProcWaitHandle
                            });
                            switch (waitResult)
                            {
                                case 0: // proxy exit requested
                                    m_log.Debug3("FaxManjr proxy monitor thread: signalling exit to FaxManJr proxy");
                                    m_mtxStopProxyProcess.ReleaseMutex();
                                    return;

                                case 1:
                                    m_log.Error("FaxManJr proxy process " + proxyProcStartInfo.FileName +
                                                " exited abruptly, restarting in 5s ...");
                                    Thread.Sleep(5 * 1000);
                                    restartProcess = true;
                                    break;
                            }

                            // Leaves the outer switch. The loop then restarts the proxy if
                            // restartProcess was set.
                            break;
                    }

                }

            }
            catch (Exception e_)
            {
                m_log.Error("Exception in FaxManjr proxy monitor thread: " + e_.Message + "\n" + e_.StackTrace);
            }

        } // ProxyInitProc


        // ------------------------------------------------------------------------
        // ----
        xWireMessageBase IRpcServerCallback.OnMessage
        (
            xWireMessageBase xwm_
        )
        {
            // Picks the HandleRpcMessage overload for the runtime type; a message with no overload
            // of its own gets a failure response.
            return HandleRpcMessage(xwm_ as dynamic);

        } // OnMessage

        // ------------------------------------------------------------------------
        // ----
        // The proxy's first call: its RPC server is up, under the uid it sends from.
        private xWireMessageBase HandleRpcMessage
        (
            xwmRpcRequest xwm_
        )
        {
            // Any other request code is cast to object, which routes it to the fallback overload
            // and a failure response.
            if (xwm_.RequestCode != kvRequestCode.ProxyReady)
                return HandleRpcMessage((object)xwm_);

            // The uid is stored before the event is set, so the monitor's reopen call, made after
            // it wakes, targets this proxy server.
            m_ProxyRpcServerUid = xwm_.SendingEntityUid;
            m_evtFaxProxyReady.Set();
            return new xwmRpcResponse() { StatusCode = kvStatusCode.Success };

        } // HandleRpcMessage

        // ------------------------------------------------------------------------
        // ----
        // A fax's outcome from the proxy goes to the translator: sent as a status report, failed
        // as an error; both carry the fax's message_uid.
        private xWireMessageBase HandleRpcMessage
        (
            xwmStatus xwm_
        )
        {
            // Only CONTINUE is treated as a status report; every other code is posted as an error.
            if (xwm_.StatusCode == kvStatusCode.CONTINUE)
                PostToParent(new xmStatusReport(ModuleUid, xwm_.StatusCode, xwm_.Message) { Params = xwm_.Params });
            else
                PostToParent(new xmError(ModuleUid, xwm_.Message) { Params = xwm_.Params });
            // The proxy always receives Success, whichever parent message was posted.
            return new xwmRpcResponse() { StatusCode = kvStatusCode.Success };

        } // HandleRpcMessage

        // ------------------------------------------------------------------------
        // ----
        private xWireMessageBase HandleRpcMessage
        (
            object xwm_
        )
        {
            // The fallback for any runtime type without its own overload. It answers with Failure
            // and InvalidMessage, naming the type in the message.
            string msg = "Unknown RPC message: " + xwm_.GetType().Name;
            m_log.Debug3(msg);

            var xwmRet = new xwmRpcResponse();
            xwmRet.StatusCode = kvStatusCode.Failure;
            xwmRet.ErrorCode = kvErrorCode.InvalidMessage;
            xwmRet.Message = msg;

            return xwmRet;

        } // Handle

    } // cnClientFax

    /// <summary>
    /// ClassNotSet is the default that ClientFaxParams uses when fax_class is absent.
    /// </summary>
    public enum eFaxClass
    {
        ClassNotSet,

        Class1,
        Class2,
        Class20,

        Class21,
    }
}
