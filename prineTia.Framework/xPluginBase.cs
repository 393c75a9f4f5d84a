using System;
using System.Collections.Concurrent;
using System.Threading;
using Microsoft.CSharp.RuntimeBinder;

namespace prineTia.Framework
{
    /// <summary>What runs plugins: it creates them and takes the messages they post to their parent.</summary>
    public interface IPluginActivator
    {
        /// <summary>Creates the plugin (translator or connector) of the assembly-qualified type for a module.</summary>
        xPluginBase CreatePlugin(string typeName_, xModule module_, xParamDictionary params_);

        /// <summary>A connector's message goes to its translator, a translator's to the engine.</summary>
        void PostToParent(xPluginBase sender_, xmIMessage xm_);
    }

    /// <summary>
    /// A translator or connector of one module. It has its own message queue and thread: Post
    /// queues a message, and ReceiveMessage handles it on the plugin's thread.
    /// </summary>
    public abstract class xPluginBase : IProvideLoggerContext, xIMessageQueHandler
    {
        protected xModule m_module;
        protected xParamDictionary m_params;
        protected IPluginActivator m_activator;
        protected ILogger m_log;

        private readonly BlockingCollection<xmIMessage> m_queue = new BlockingCollection<xmIMessage>();
        private Thread m_thread;

        protected xPluginBase(xModule module_, xParamDictionary params_, IPluginActivator activator_)
        {
            m_module = module_;
            m_params = params_ ?? new xParamDictionary();
            m_activator = activator_;
            m_log = new Logger(this);
        }

        public Guid ModuleUid => m_module.module_uid;
        public string ModuleName => m_module.module_name;
        public ILogger Log => m_log;

        public string CallerName => GetType().Name + ":" + ModuleName;
        public string LogDirectory => ConfigDb.Instance?.DatabaseDir;
        public LL MaxLogLevel => Logger.Options.MaxLogLevel;

        public void Post(xmIMessage xm_)
        {
            if (!m_queue.IsAddingCompleted)
                m_queue.Add(xm_);
        }

        public abstract void ReceiveMessage(xmIMessage xm_);

        public void PostToParent(xmIMessage xm_)
        {
            m_activator.PostToParent(this, xm_);
        }

        protected abstract void InitializePlugin();
        protected abstract void DestroyPlugin();

        /// <summary>Hands a queued message on; a base may take some itself.</summary>
        protected virtual void Dispatch(xmIMessage xm_)
        {
            ReceiveMessage(xm_);
        }

        /// <summary>Initializes the plugin, then starts its message thread.</summary>
        public void Initialize()
        {
            InitializePlugin();
            m_thread = new Thread(MessageLoop) { IsBackground = true, Name = CallerName };
            m_thread.Start();
        }

        /// <summary>Stops the message thread, then lets the plugin take itself down.</summary>
        public void Destroy()
        {
            m_queue.CompleteAdding();
            m_thread?.Join(10000);
            DestroyPlugin();
        }

        private void MessageLoop()
        {
            foreach (var xm in m_queue.GetConsumingEnumerable())
            {
                try
                {
                    Dispatch(xm);
                }
                catch (RuntimeBinderException e_)
                {
                    m_log.Debug3("No handler for {0}: {1}", xm.GetType().Name, e_.Message);
                }
                catch (Exception e_)
                {
                    m_log.Error("Handling {0} failed: {1}", xm.GetType().Name, e_);
                }
            }
        }
    }

    public abstract class xConnectorBase : xPluginBase
    {
        protected xConnectorBase(xModule module_, xParamDictionary params_, IPluginActivator activator_)
            : base(module_, params_, activator_)
        {
        }

        protected abstract void InitializeConnector();
        protected abstract void DestroyConnector();

        protected override void InitializePlugin() => InitializeConnector();
        protected override void DestroyPlugin() => DestroyConnector();
    }
}
