/*
 * A WCF ServiceHost built around an already-created service object. During configuration it makes
 * sure a ServiceMetadataBehavior exists. Then, for every HTTP base address, it enables HTTP GET
 * metadata and adds two endpoints relative to that address: "mex" for metadata exchange and "Soap"
 * for IDsLisServiceSoap over BasicHttpBinding. The timeout and lifecycle overrides only defer to
 * the base class.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;

using prineTia.Framework;

namespace prineTia.Translator.H60
{
    public class H60SoapServiceHost: ServiceHost
    {
        private readonly ILogger m_log;

        /// <summary>
        /// WCF accepts a singleton instance only if its service behavior uses
        /// InstanceContextMode.Single, as DsLisServiceSoap does.
        /// </summary>
        public H60SoapServiceHost(Object singletonInstance, ILogger logger, params Uri[] baseAddresses)
            :
            base(singletonInstance, baseAddresses)
        {
            m_log = logger;
        }

        protected override TimeSpan DefaultCloseTimeout
        {
            get
            {
                return base.DefaultCloseTimeout;
            }
        }

        protected override TimeSpan DefaultOpenTimeout
        {
            get
            {
                return base.DefaultOpenTimeout;
            }
        }

        protected override void ApplyConfiguration()
        {
            base.ApplyConfiguration();

            // Find returns null when no metadata behavior is configured; reusing an existing one
            // avoids adding a duplicate behavior.
            var behavior = Description.Behaviors.Find<ServiceMetadataBehavior>();
            if (behavior == null)
            {
                behavior = new ServiceMetadataBehavior();
                Description.Behaviors.Add(behavior);
            }

            foreach (var baseAddress in base.BaseAddresses)
            {
                if (baseAddress.Scheme == Uri.UriSchemeHttp)
                {
                    behavior.HttpGetEnabled = true;
                    base.AddServiceEndpoint("IMetadataExchange",
                        MetadataExchangeBindings.CreateMexHttpBinding(), "mex");
                    AddServiceEndpoint(typeof(IDsLisServiceSoap), new BasicHttpBinding(), "Soap");
                }
            }
        }

        /// <summary>
        /// These lifecycle overrides add nothing beyond calling the base implementation.
        /// </summary>
        protected override void OnOpen(TimeSpan timeout)
        {
            base.OnOpen(timeout);
        }

        protected override void OnOpening()
        {
            base.OnOpening();
        }

        protected override void OnOpened()
        {
            base.OnOpened();
        }

        protected override void OnClose(TimeSpan timeout)
        {
            base.OnClose(timeout);
        }

        protected override void OnClosing()
        {
            base.OnClosing();
        }

        protected override void OnClosed()
        {
            base.OnClosed();
        }

        protected override void OnAbort()
        {
            base.OnAbort();
        }

        protected override void OnFaulted()
        {
            base.OnFaulted();
        }
    }
}
