/*
 * Translates messages for a fax module, choosing a handler by each message's runtime type. Running
 * asks the connector to open a resource, and the open and closed replies set the link state and
 * the stored resource id. Fax wire messages are sent on to the connector. Errors and CONTINUE
 * status reports from it become status messages keyed by their message_uid parameter. Device info
 * requests are answered to the parent with a FAX descriptor.
 */
using System;
using System.Collections.Generic;

using prineTia.Framework;

namespace prineTia.Translator.Fax
{
	public class QuaritoFax : xTranslatorBase
	{
		/// <summary>
		/// Id from the latest open reply; set back to Guid.Empty when the resource closes.
		/// </summary>
		private Guid		m_ResourceUid					= Guid.Empty;

		public QuaritoFax( xModule module_, xParamDictionary params_, IPluginActivator activator_ )
			: base( module_, params_, activator_ )
		{}
		

		protected override void InitializeTranslator()
		{
		}

		protected override void DestroyTranslator()
		{
		}

		#region XMessage OVERRIDE HANDLERS
		
		public override void ReceiveMessage( xmIMessage xm_ )
		{
			// Casting to dynamic picks the HandleMessage overload for the message's runtime type
			// rather than its static interface type.
			HandleMessage( (dynamic)xm_ );
		}

		private void HandleMessage( xmDeviceInfoReq xm_ )
		{
			var xmDeviceInfoReply = new xmDeviceInfoAvailable( this.ModuleUid );
			xmDeviceInfoReply.DevInfo = new DeviceInfo()
			{
				DeviceUid = this.ModuleUid,
				DeviceType = kvDeviceType.FAX,
				DeviceName = this.ModuleName,
				DeviceDesc = m_module.description
			};
			PostToParent( xmDeviceInfoReply );
		}
		private void HandleMessage( xmRun xm_ )
		{
			// Only asks for the open; link state and resource id change later, when the
			// xmResourceOpen reply arrives.
			m_Connector.Post( new xmOpenResource( ModuleUid ) );
		}

		private void HandleMessage( xmResourceOpen xm_ )
		{
			LinkState = eLinkState.OPEN;
			m_log.Debug4("Resource open: {0}",xm_.ResourceUid);
			m_ResourceUid = xm_.ResourceUid;
		}
		private void HandleMessage( xmResourceClosed xm_ )
		{
			LinkState = eLinkState.CLOSED;
			m_log.Debug4("Resource closed: {0}",xm_.ResourceUid);
			m_ResourceUid = Guid.Empty;
		}

		private void HandleMessage( xmError xm_ )
		{
			m_log.Debug2("Error received from CN: " + xm_.Message);
			foreach( KeyValuePair<string, string> p in xm_.Params )
			{
				m_log.Debug4("Param: " + p.Key + " - Value: " + p.Value);
			}
			// Errors without a message_uid are only logged and produce no status message.
			if (xm_.Params.ContainsKey("message_uid"))
			{
				SendStatusMessage(xm_.Params.ParamGuid("message_uid"),kvStatusCode.WARNING,"fax_error",kvErrorCode.FAX_ERROR, xm_.Params.Clone());
			}
		}

		private void HandleMessage(xmStatusReport xm_)
		{
			m_log.Debug2("Status received from CN: " + xm_.StatusMessage);
			// Only CONTINUE is passed on; any other status code is logged and dropped.
			switch (xm_.StatusCode)
			{
				//Fax successfully sent. This is a confirmation that the fax has at least been delivered to the CN
				case kvStatusCode.CONTINUE:
					SendStatusMessage(xm_.Params.ParamGuid("message_uid"),kvStatusCode.CONTINUE,"Fax Sent",kvErrorCode.NONE,xm_.Params.Clone());
					break;

			}
		}

		private void HandleMessage( xmRoutedWireMessage xm_ )
		{
			// Wire messages that are not faxes are dropped; a fax is re-sent with this module as
			// source and the connector as target.
			if( xm_.xwmMessage is xwmFax )
			{
				m_Connector.Post( new xmRoutedWireMessage( ModuleUid,
														   m_Connector.ModuleUid,
														   xm_.xwmMessage ) );
			}								  
		}
	
		private void HandleMessage( xmDataAvailable xm_ )
		{
			//Should get no data available messages
		}
		#endregion
		
	}
}
