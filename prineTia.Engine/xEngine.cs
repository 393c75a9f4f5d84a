/*
 * Builds each module's translator and optional connector by reflection, pairs them, and acts as
 * the parent both post to. Connector messages always go to their owning translator; translator
 * messages go to another local translator or, as wire messages, to the data server. A background
 * thread keeps one TCP link to the data server, retrying every 2 s, and hands messages read from
 * it to the translator named as recipient. Outgoing wire messages queue in m_pending, whose lock
 * also guards m_link, so messages sent while the link is down wait in order.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using prineTia.Framework;

namespace prineTia.Engine
{
    /// <summary>
    /// Runs the modules of the settings: creates each translator and its connector, starts them,
    /// routes their messages, and keeps the TCP link to the data server.
    /// </summary>
    public class xEngine : IPluginActivator, IProvideLoggerContext
    {
        private readonly ConfigDb m_config;
        private readonly ILogger m_log;
        /// <summary>
        /// Keyed by module uid, which is also the address that wire messages name as recipient.
        /// </summary>
        private readonly Dictionary<Guid, xTranslatorBase> m_translators = new Dictionary<Guid, xTranslatorBase>();
        /// <summary>
        /// Connector to its translator, looked up whenever a connector posts to its parent.
        /// </summary>
        private readonly Dictionary<xConnectorBase, xTranslatorBase> m_owners = new Dictionary<xConnectorBase, xTranslatorBase>();

        /// <summary>
        /// Wire messages not yet written, oldest first; its lock also guards m_link.
        /// </summary>
        private readonly List<xWireMessageBase> m_pending = new List<xWireMessageBase>();
        private readonly ManualResetEvent m_stop = new ManualResetEvent(false);
        private TcpClient m_link;
        private Thread m_linkThread;

        public xEngine(ConfigDb config_)
        {
            m_config = config_;
            // Sets the shared instance that plugins read, such as cnFile resolving its folder from
            // the settings file.
            ConfigDb.Instance = config_;
            m_log = new Logger(this);
        }

        public string CallerName => "Engine";
        public string LogDirectory => m_config.DatabaseDir;
        public LL MaxLogLevel => Logger.Options.MaxLogLevel;

        public xPluginBase CreatePlugin(string typeName_, xModule module_, xParamDictionary params_)
        {
            // Type.GetType with true throws if the name does not resolve, and the type needs a
            // constructor taking module, params and this activator; in Start, any failure here is
            // caught per module.
            return (xPluginBase)Activator.CreateInstance(Type.GetType(typeName_, true), module_, params_, this);
        }

        /// <summary>Creates and initializes every module, asks each for its device info, then runs it.</summary>
        public void Start()
        {
            // A module whose plugins cannot be built is logged and skipped; the other modules
            // still run.
            foreach (var module in m_config.Modules)
            {
                try
                {
                    var translator = (xTranslatorBase)CreatePlugin(module.translator_type, module, module.translator_params);
                    if (!string.IsNullOrEmpty(module.connector_type))
                    {
                        translator.m_Connector = (xConnectorBase)CreatePlugin(module.connector_type, module, module.connector_params);
                        m_owners[translator.m_Connector] = translator;
                    }
                    m_translators[module.module_uid] = translator;
                }
                catch (Exception e_)
                {
                    m_log.Error("Module {0} not started: {1}", module.module_name, e_.Message);
                }
            }
            foreach (var translator in m_translators.Values)
            {
                // The connector is initialized before its translator.
                translator.m_Connector?.Initialize();
                translator.Initialize();
                m_log.Info("Module {0} ({1}) started", translator.ModuleName, translator.GetType().FullName);
            }
            // The link thread starts before any module gets a message; anything sent before it
            // connects waits in m_pending.
            m_linkThread = new Thread(LinkProc) { IsBackground = true, Name = "DataServerLink" };
            m_linkThread.Start();
            foreach (var translator in m_translators.Values)
            {
                // Each translator is asked for its device info before it is told to run.
                translator.Post(new xmDeviceInfoReq(m_config.EngineUid));
                translator.Post(new xmRun(m_config.EngineUid));
            }
        }

        public void Stop()
        {
            m_stop.Set();
            // Closed under the lock so no flush writes on it at the same time; closing also ends
            // ReadLink's blocking read.
            lock (m_pending)
                m_link?.Close();
            foreach (var translator in m_translators.Values)
            {
                // Each translator is destroyed before its connector.
                translator.Destroy();
                translator.m_Connector?.Destroy();
            }
            m_linkThread?.Join(5000);
        }

        public void PostToParent(xPluginBase sender_, xmIMessage xm_)
        {
            if (sender_ is xConnectorBase connector)
            {
                m_owners[connector].Post(xm_);
                return;
            }
            switch (xm_)
            {
                case xmRoutedWireMessage routed:
                    // To a local module if one has the recipient's uid, else to the data server.
                    if (m_translators.TryGetValue(routed.RecipientUid, out var target) && target != sender_)
                        target.Post(routed);
                    else
                        SendToDataServer(routed.xwmMessage);
                    break;
                case xmDeviceInfoAvailable info:
                    // The module is named both as sender and as source device, addressed to the
                    // data server.
                    SendToDataServer(new xwmDeviceInfo
                    {
                        SendingEntityUidType = kvKey.Module,
                        SendingEntityUid = sender_.ModuleUid,
                        RecipientEntityUid = m_config.QuaritoDataServerUid,
                        SourceDeviceUid = sender_.ModuleUid,
                        DevInfo = info.DevInfo
                    });
                    break;
                case xmError error:
                    m_log.Error("{0}: {1}", sender_.ModuleName, error.Message);
                    break;
                default:
                    m_log.Debug2("{0} posted {1}; nothing to do", sender_.ModuleName, xm_.GetType().Name);
                    break;
            }
        }

        /// <summary>Writes a wire message on the link, or keeps it until the link is up.</summary>
        private void SendToDataServer(xWireMessageBase xwm_)
        {
            lock (m_pending)
            {
                // Appended before flushing so a new message always goes after those already
                // waiting.
                m_pending.Add(xwm_);
                FlushPending();
            }
        }

        private void FlushPending()
        {
            // No link: messages stay queued until LinkProc connects and flushes them.
            if (m_link == null)
                return;
            try
            {
                while (m_pending.Count > 0)
                {
                    var data = m_pending[0].Serialize();
                    m_link.GetStream().Write(data, 0, data.Length);
                    m_log.Debug1("Sent {0} to the data server", m_pending[0].GetType().Name);
                    // Removed only after its write returned; on failure it stays at the head and
                    // is written first on the next link.
                    m_pending.RemoveAt(0);
                }
            }
            catch (Exception e_)
            {
                m_log.Warning("Data server link write failed: {0}", e_.Message);
                m_link.Close();
                // Clearing the link makes later sends queue; LinkProc reconnects once its read on
                // the closed socket ends.
                m_link = null;
            }
        }

        /// <summary>Connects to the data server, and reconnects after a loss, until Stop.</summary>
        private void LinkProc()
        {
            // WaitOne(0) only tests the stop flag without waiting.
            while (!m_stop.WaitOne(0))
            {
                var client = new TcpClient();
                try
                {
                    client.Connect(m_config.DataServerHost, m_config.DataServerPort);
                }
                catch (Exception e_)
                {
                    client.Close();
                    m_log.Debug1("Data server not reached: {0}", e_.Message);
                    m_stop.WaitOne(2000);
                    continue;
                }
                m_log.Info("Linked to the data server at {0}:{1}", m_config.DataServerHost, m_config.DataServerPort);
                lock (m_pending)
                {
                    m_link = client;
                    // The backlog goes out as soon as the link is up; the lock makes new sends
                    // wait behind it.
                    FlushPending();
                }
                ReadLink(client);
                lock (m_pending)
                    if (m_link == client)
                        m_link = null;
                client.Close();
                m_stop.WaitOne(2000);
            }
        }

        private void ReadLink(TcpClient client_)
        {
            // A fresh parse state per connection, so a partial message from a lost link never
            // joins data from the next one.
            var ps = new xWireParseState();
            try
            {
                ps.ReadAll(client_.GetStream(), xwm =>
                {
                    // A null message means its type is not mapped; the parse state still holds the
                    // type it read.
                    if (xwm == null)
                        m_log.Warning("Wire message '{0}' from the data server is not mapped", ps.MessageType);
                    else if (m_translators.TryGetValue(xwm.RecipientEntityUid, out var target))
                        target.Post(new xmRoutedWireMessage(m_config.QuaritoDataServerUid, xwm.RecipientEntityUid, xwm));
                    else
                        m_log.Warning("{0} from the data server names no module here ({1})", xwm.GetType().Name, xwm.RecipientEntityUid);
                });
            }
            catch (Exception e_)
            {
                m_log.Debug1("Data server link read ended: {0}", e_.Message);
            }
            m_log.Warning("Data server link lost");
        }
    }
}
