/*
 * Links client connections on one resource with a parent module. Raw client data is split into
 * wire messages per connection, and requests are answered from disk-backed queues that messages
 * routed from the parent fill. The constructor creates the queues, InitializeTranslator loads them
 * and hooks send confirmations, and xmRun starts the connection. A result stays queued until its
 * send is confirmed, and only one is in flight at a time.
 */
using System;

using prineTia.Framework;
using System.Collections.Generic;
using System.Linq;

namespace prineTia.Translator.xPortalServer{public class TpmxPortalServer : xTranslatorBase{
	private PacketBuffer m_pb = new PacketBuffer();

	/// <summary>
	/// Parse state per resource uid, so partial data from one connection never mixes with
	/// another's; it is dropped when the resource closes.
	/// </summary>
	private Dictionary<Guid, xWireParseState> m_ps = new Dictionary<Guid, xWireParseState>();

	private List<LicenseInfo> licenses = new List<LicenseInfo>();

	/// <summary>
	/// Maps each open resource to the client uid it reported in an RPC request, Guid.Empty until
	/// then.
	/// </summary>
	private Dictionary<Guid,Guid> m_clientList = new Dictionary<Guid, Guid>();

	/// <summary>
	/// Stored compendium and web portal init messages, keyed by client uid in MessageUid plus the
	/// type's ToString tag.
	/// </summary>
	private DiskBackedSyncList<InfoResponseQueEntry> m_ResponseQue;

	/// <summary>
	/// Results from the parent keyed by client uid; an entry leaves only after onPacketSent
	/// confirms its send.
	/// </summary>
	private DiskBackedSyncList<xwmQueEntry> m_ResultQue;

	private VarMutex<xwmQueEntry> vmHL7Order = new VarMutex<xwmQueEntry>();

	private DiskBackedSyncList<xwmQueEntry> m_OrderQue;

	/// <summary>
	/// Result currently being sent; non-null blocks further result sends until the confirmation
	/// clears it.
	/// </summary>
	private VarMutex<xwmQueEntry> vmHL7Result = new VarMutex<xwmQueEntry>();

	private Guid m_ResourceUid = Guid.Empty;

	/// <summary>
	/// One license response per client, tagged with the assembly-qualified name of
	/// xwmLicenseResponse.
	/// </summary>
	private DiskBackedSyncList<xwmQueEntry> m_LicenseQue;

	protected override void InitializeTranslator()
	{
		// Restores persisted entries; the in-flight markers are cleared because no send is pending
		// after a restart.
		m_OrderQue.ReadFromDisk();
		m_ResultQue.ReadFromDisk();
		m_ResponseQue.ReadFromDisk();
		m_LicenseQue.ReadFromDisk();
		vmHL7Order.Value = null;
		vmHL7Result.Value = null;
		// Without this subscription a sent result would never leave m_ResultQue or clear
		// vmHL7Result.
		base.OnPacketSent += onPacketSent;
	}

	protected override void DestroyTranslator()
	{
	}

	private void ConnectToResource()
	{
		base.LinkState = eLinkState.CONNECTING;
		// Completion arrives as xmResourceOpen, which moves the link to CONNECTED.
		m_Connector.Post(new xmOpenResource(base.ModuleUid));
	}

	private void HandleMessage(xmResourceOpen xm_)
	{
		m_log.Info("Resource open: {0}", xm_.ResourceUid);
		m_ResourceUid = xm_.ResourceUid;
		base.LinkState = eLinkState.CONNECTED;
		// Dictionary.Add throws on a key already present, so a second open for the same uid
		// without a close in between fails here.
		m_clientList.Add(xm_.ResourceUid, Guid.Empty);
	}

	private void HandleMessage(xmResourceClosed xm_)
	{
		m_log.Info("Resource closed: {0}", xm_.ResourceUid);
		m_ResourceUid = Guid.Empty;
		m_clientList.Remove(xm_.ResourceUid);
		m_ps.Remove(xm_.ResourceUid);
	}

	private void HandleMessage(xmError xm_)
	{
		if (xm_ is xmTransportError)
		{
			// Only address-unavailable and connectivity errors drop the link; other transport
			// errors change nothing, and non-transport errors go to the parent.
			switch ((xm_ as xmTransportError).TransportError)
			{
				case eTransportError.ADDRESS_NOT_AVAIL:
				case eTransportError.CONNECTIVITY_ERROR:
					base.LinkState = eLinkState.DISCONNECTED;
					break;
			}
		}
		else
		{
			PostToParent(xm_);
		}
	}

	private void HandleMessage(xmDataAvailable xm_)
	{
		// Each client's connection has its own parse state, and every whole message in it is handled.
		if (!m_ps.TryGetValue(xm_.ResourceUid, out xWireParseState ps))
		{
			m_ps[xm_.ResourceUid] = ps = new xWireParseState();
		}
		ps.AppendData(xm_.Data);
		while (ps.TryParseHeader())
		{
			xWireMessageBase xwm = xWireMessageBase.Deserialize(ps);
			if (xwm == null)
			{
				m_log.Warning("Wire message '" + ps.MessageType.ToString() + "' is not mapped in xPluginBase::m_msgTypeMap.");
			}
			else
			{
				// dynamic picks the HandleWireMessage overload for the runtime type; a type with
				// no overload throws at runtime.
				HandleWireMessage((dynamic)xwm, xm_.ResourceUid);
			}
		}
	}

	private void HandleWireMessage(xwmAccessionBlock xm_, Guid resource)
	{
		m_log.Debug3($"AccessionBlock Request {xm_.SendingEntityUid}/n{typeof(kvCommandCode).GetEnumName(xm_.ResponseCode)}");
		m_log.Debug3("Resource Guid: " + resource.ToString());
	}

	private void HandleWireMessage(xwmInfoRequest xm_, Guid resource)
	{
		m_log.Debug3($"InfoRequest {xm_.SendingEntityUid}/n{typeof(kvCommandCode).GetEnumName(xm_.CommandCode)}");
		m_log.Debug3("Resource Guid: " + resource.ToString());
		switch (xm_.CommandCode)
		{
			case kvCommandCode.COMPENDIUM_QUERY:
				{
					// Uses the same client uid and tag that HandleMessage(xwmInfoResponse) stores,
					// and sends only the first match.
					List<InfoResponseQueEntry> list = m_ResponseQue.Find((InfoResponseQueEntry ir) => ir.MessageUid == xm_.ClientUid && ir.ContainerXwmType == typeof(xwmInfoResponse).ToString());
					if (list.Count == 0)
					{
						xwmInfoResponse noCompendium = new xwmInfoResponse
						{
							ClientUid = xm_.ClientUid,
							StatusCode = kvStatusCode.SUCCESS,
							ResponseCode = kvCommandCode.COMPENDIUM_QUERY,
							StatusDescription = "No Compendium Available"
						};
						m_log.Debug4("No Compendium Available Sent");
						WriteDataToConnector(resource, noCompendium);
					}
					else
					{
						m_log.Debug4("Sending Compendium");
						WriteDataToConnector(resource, list[0].xwm);
					}
					break;
				}
			case kvCommandCode.PORTAL_RESULTS:
				{
					xwmPortalResults noResults = new xwmPortalResults
					{
						MessageUid = Guid.NewGuid(),
						SendingEntityUidType = kvKey.SERVERUID,
						SendingEntityUid = base.ModuleUid,
						RecipientEntityUidType = kvKey.SERVERUID,
						RecipientEntityUid = Guid.NewGuid(),
						ClientUid = xm_.ClientUid,
						StatusCode = kvStatusCode.SUCCESS
					};
					// While another result is in flight, every request gets the empty reply,
					// keeping one result outstanding.
					if (vmHL7Result.Value != null)
					{
						m_log.Debug4("No Results Available");
						WriteDataToConnector(resource, noResults);
						break;
					}
					List<xwmQueEntry> results = m_ResultQue.Find((xwmQueEntry qe) => qe.MessageUid == xm_.ClientUid);
					if (results.Count == 0)
					{
						m_log.Debug4("No Results Available");
						WriteDataToConnector(resource, noResults);
						break;
					}
					// The entry stays queued; if no confirmation arrives, it is resent on a later
					// request once the marker is cleared.
					vmHL7Result.Value = results[0];
					m_log.Debug4("Sending Results");
					WriteDataToConnector(resource, vmHL7Result.Value.xwm);
					break;
				}
			case kvCommandCode.LICENSE_QUERY:
				{
					// This tag uses AssemblyQualifiedName, not ToString as in the info queue, and
					// must match what HandleMessage(xwmLicense) stores.
					List<xwmQueEntry> list3 = m_LicenseQue.Find((xwmQueEntry q) => q.MessageUid == xm_.ClientUid && q.ContainerXwmType == typeof(xwmLicenseResponse).AssemblyQualifiedName);
					if (list3.Count == 0)
					{
						// With no stored license the reply is FAILURE with DateTime.MinValue
						// formatted as yyyy/MM/dd.
						xwmLicenseResponse xwmLicenseResponse = new xwmLicenseResponse
						{
							SendingEntityUidType = kvKey.SERVERUID,
							SendingEntityUid = base.ModuleUid,
							RecipientEntityUidType = kvKey.SERVERUID,
							RecipientEntityUid = xm_.RecipientEntityUid,
							clientUid = xm_.ClientUid,
							clientExpDate = DateTime.MinValue.ToString("yyyy/MM/dd"),
							StatusCode = kvStatusCode.FAILURE
						};
						m_log.Debug4("License Failure");
						WriteDataToConnector(resource, xwmLicenseResponse);
					}
					else
					{
						m_log.Debug4("License Success!");
						WriteDataToConnector(resource, list3[0].xwm);
					}
					break;
				}
		}
	}

	private void HandleWireMessage(xwmPortalOrder xm_, Guid resource)
	{
		m_log.Debug3($"Order Received {xm_.ClientUid}");
		xm_.RecipientEntityUidType = kvKey.SRVRUID;
		xm_.SourceDeviceUid = ModuleUid;
		// Orders are not queued here; each is stamped with this module as source and routed to the
		// data server uid from ConfigDb.
		PostToParent(new xmRoutedWireMessage(ModuleUid, ConfigDb.Instance.QuaritoDataServerUid, xm_));
	}

	private void HandleWireMessage(xwmRpcRequest xm_, Guid resource)
	{
		// The default passed is the empty Guid's string, used when the request has no ClientUid
		// parameter.
		m_clientList[resource] = xm_.Params.ParamGuid("ClientUid", Guid.Empty.ToString());
	}

	private void onPacketSent(Guid packetUid)
	{
		// Only the packet carrying the in-flight result's message uid clears it; other
		// confirmations are ignored.
		if (vmHL7Result.Value != null && vmHL7Result.Value.xwm.MessageUid == packetUid)
		{
			m_ResultQue.Remove(vmHL7Result.Value);
			vmHL7Result.Value = null;
		}
	}

	public override void ReceiveMessage(xmIMessage xm_)
	{
		// Dispatches on the runtime type to the matching HandleMessage overload.
		HandleMessage((dynamic)xm_);
	}

	public TpmxPortalServer(xModule module_,xParamDictionary params_,IPluginActivator activator_)
		: base(module_, params_, activator_)
	{
		// Each queue file is named from the module name in the database directory, e.g. module
		// Portal1 gives Portal1-Infoqueue.db.
		m_ResponseQue = new DiskBackedSyncList<InfoResponseQueEntry>(m_log, System.IO.Path.Combine(ConfigDb.Instance.DatabaseDir, ModuleName + "-Infoqueue.db"));
		m_ResultQue = new DiskBackedSyncList<xwmQueEntry>(m_log, System.IO.Path.Combine(ConfigDb.Instance.DatabaseDir, ModuleName + "-Resultqueue.db"));
		m_OrderQue = new DiskBackedSyncList<xwmQueEntry>(m_log, System.IO.Path.Combine(ConfigDb.Instance.DatabaseDir, ModuleName + "-Orderqueue.db"));
		m_LicenseQue = new DiskBackedSyncList<xwmQueEntry>(m_log, System.IO.Path.Combine(ConfigDb.Instance.DatabaseDir, ModuleName + "-Licensequeue.db"));
	}

	private void HandleMessage(xmRun xm_)
	{
		ConnectToResource();
	}

	private void HandleMessage(xmDeviceInfoReq xm_)
	{
		xmDeviceInfoAvailable reply = new xmDeviceInfoAvailable(base.ModuleUid);
		reply.DevInfo = new DeviceInfo
		{
			DeviceUid = base.ModuleUid,
			DeviceType = kvDeviceType.PORTALSERVER,
			DeviceName = base.ModuleName,
			DeviceDesc = m_module.description
		};
		PostToParent(reply);
	}

	private void HandleMessage(xmRoutedWireMessage xm_)
	{
		_ = xm_.xwmMessage.SendingEntityUidType;
		// The wrapped wire message is dispatched again, e.g. an xwmPortalResults reaches
		// HandleMessage(xwmPortalResults).
		HandleMessage((dynamic)xm_.xwmMessage);
	}

	private void HandleMessage(xwmWebPortalInit xm_)
	{
		m_log.Debug3("Received WebPortalInit from DataServer for Client: " + xm_.ClientUid.ToString());
		// Removing the earlier entry first keeps at most one init per client.
		List<InfoResponseQueEntry> list = m_ResponseQue.Find((InfoResponseQueEntry i) => i.MessageUid == xm_.ClientUid && i.ContainerXwmType == typeof(xwmWebPortalInit).ToString());
		if (list.Count != 0)
		{
			m_ResponseQue.Remove(list[0]);
		}
		InfoResponseQueEntry infoResponseQueEntry = new InfoResponseQueEntry
		{
			MessageUid = xm_.ClientUid,
			ContainerXwmType = typeof(xwmWebPortalInit).ToString(),
			xwm = xm_,
			Timestamp = DateTime.Now
		};
		m_ResponseQue.Add(infoResponseQueEntry);
	}

	private void HandleMessage(xwmInfoResponse xm_)
	{
		// Only compendium responses are kept; other response codes are dropped.
		if (xm_.ResponseCode == kvCommandCode.COMPENDIUM_QUERY)
		{
			m_log.Debug3("Received Compendium from DataServer for Client: " + xm_.ClientUid.ToString());
			List<InfoResponseQueEntry> list = m_ResponseQue.Find((InfoResponseQueEntry ir) => ir.MessageUid == xm_.ClientUid && ir.ContainerXwmType == typeof(xwmInfoResponse).ToString());
			if (list.Count != 0)
			{
				m_ResponseQue.Remove(list[0]);
			}
			InfoResponseQueEntry infoResponseQueEntry = new InfoResponseQueEntry
			{
				MessageUid = xm_.ClientUid,
				ContainerXwmType = typeof(xwmInfoResponse).ToString(),
				xwm = xm_,
				Timestamp = DateTime.Now
			};
			m_ResponseQue.Add(infoResponseQueEntry);
		}
	}

	private void HandleMessage(xwmPortalResults xm_)
	{
		m_log.Debug3("Received xPortalResults from DataServer ClientUid: " + xm_.ClientUid.ToString());
		xwmQueEntry entry = new xwmQueEntry
		{
			MessageUid = xm_.ClientUid,
			Timestamp = DateTime.Now,
			ContainerXwmType = typeof(xwmPortalResults).AssemblyQualifiedName,
			xwm = xm_
		};
		// Results are appended, not replaced, so a client can have several queued and requests
		// send them first match first.
		m_ResultQue.Add(entry);
	}

	private void HandleMessage(xwmLicense xwm)
	{
		foreach (LicenseInfo license in xwm.Licenses)
		{
			// A first license for a client stores SUCCESS; a repeat replaces the stored one with
			// WARNING and the new expiry date, e.g. a second xwmLicense for the same client stores
			// WARNING.
			List<xwmQueEntry> list = m_LicenseQue.Find((xwmQueEntry q) => q.MessageUid == license.clientUid && q.ContainerXwmType == typeof(xwmLicenseResponse).AssemblyQualifiedName);
			if (list.Count == 0)
			{
				xwmQueEntry xwmQueEntry = new xwmQueEntry
				{
					MessageUid = license.clientUid,
					Timestamp = DateTime.Now,
					ContainerXwmType = typeof(xwmLicenseResponse).AssemblyQualifiedName,
					xwm = new xwmLicenseResponse
					{
						clientUid = license.clientUid,
						clientExpDate = license.clientExpDate,
						StatusCode = kvStatusCode.SUCCESS
					}
				};
				m_LicenseQue.Add(xwmQueEntry);
			}
			else
			{
				m_LicenseQue.Remove(list[0]);
				xwmQueEntry xwmQueEntry = new xwmQueEntry
				{
					MessageUid = license.clientUid,
					Timestamp = DateTime.Now,
					ContainerXwmType = typeof(xwmLicenseResponse).AssemblyQualifiedName,
					xwm = new xwmLicenseResponse
					{
						clientUid = license.clientUid,
						clientExpDate = license.clientExpDate,
						StatusCode = kvStatusCode.WARNING
					}
				};
				m_LicenseQue.Add(xwmQueEntry);
			}
		}
	}
}
}
