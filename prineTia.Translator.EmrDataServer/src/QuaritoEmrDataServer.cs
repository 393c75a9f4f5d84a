/*
 * Stores serialized results and orders that arrive as routed wire messages in an EMR database
 * opened when the translator initializes. ReceiveMessage drops work while the link is being
 * destroyed; otherwise it dispatches each message at runtime to the HandleMessage overload
 * matching its concrete type. InitializeTranslator has to run before any routed message arrives,
 * because the handler writes through the database field it sets.
 */
using System;
using System.IO;
using System.Net.Sockets;

using prineTia.Framework;

namespace prineTia.Translator.EmrDataServer
{
  public class QuaritoEmrDataServer : xTranslatorBase
  {
    private Guid m_RemoteEmrDataServerUid = Guid.Empty;
    /// <summary>
    /// Database handle set in InitializeTranslator and null until then.
    /// </summary>
    private xEmrConfigDb m_emrDb;

    public QuaritoEmrDataServer(xModule module_, xParamDictionary params_, IPluginActivator activator_)
        : base(module_, params_, activator_)
    {
    }

    protected override void InitializeTranslator()
    {
      // The database file is xEmr.db inside the configured database directory.
      m_emrDb = xEmrConfigDb.OpenInstance(Path.Combine(ConfigDb.Instance.DatabaseDir, "xEmr.db"));
    }

    protected override void DestroyTranslator()
    {
      try
      {
        this.LinkState = eLinkState.DESTROYING;
      }
      finally
      {
        // Runs even if the first assignment throws, so the link always ends as UNAVAILABLE.
        this.LinkState = eLinkState.UNAVAILABLE;
      }
    }


    public override void ReceiveMessage(xmIMessage xm_)
    {
      //
      // Don't accept work if we are stopping...
      //
      if (LinkState == eLinkState.DESTROYING) return;

      // The dynamic cast picks the overload by the message's runtime type; a type with no matching
      // overload throws a runtime binder exception.
      HandleMessage((dynamic)xm_);
    }

    #region "Module Messages"

    private void HandleMessage(xmRun xm_)
    {

    }

    private void HandleMessage(xmResourceOpen xm_)
    {

    }

    private void HandleMessage(xmResourceClosed xm_)
    {
      
    }

    private void HandleMessage(xmError xm_)
    {
      
    }

    private void HandleMessage(xmDeviceInfoReq xm_)
    {
      //
      // We dont hanlde this
      //
      return;
    }

    private void HandleMessage(xmDeviceListAvailable xm_)
    {
      //
      // We dont hanlde this
      //
      return;
    }

    private void HandleMessage(xmDataAvailable xm_)
    {
      
    }
    #endregion

    #region "Wire Messages"

    private void HandleMessage(xmRoutedWireMessage xm_)
    {
      //
      // This is the send target for processed data streams
      //
      if (xm_.xwmMessage is xwmResults)
      {
        xwmResults msg = (xm_.xwmMessage as xwmResults);
        // Each stored row gets a fresh uid, the local time and the sender's uid, with the whole
        // wire message serialized into the blob.
        xresult result = new xresult()
        {
          uid = Guid.NewGuid(),
          source_device_uid = xm_.xwmMessage.SendingEntityUid,
          timestamp = DateTime.Now,
          blob = msg.Serialize()
        };

        m_emrDb.InsertResult(result);
        return;
      }

      // Routed messages that are neither results nor orders fall through without being stored.
      if (xm_.xwmMessage is xwmOrder)
      {
        xwmOrder msg = (xm_.xwmMessage as xwmOrder);
        xorders order = new xorders()
        {
          uid = Guid.NewGuid(),
          source_device_uid = xm_.xwmMessage.SendingEntityUid,
          timestamp = DateTime.Now,
          blob = msg.Serialize()
        };

        m_emrDb.InsertOrder(order);
        return;
      }
    }

    private void HandleWireMessage(xwmStatus xwm_)
    {
      
    }

    private void HandleWireMessage(xwmOrder xwm_)
    {

    }

    private void HandleWireMessage(xwmResults xwm_)
    {

    }

    private void HandleWireMessage(xwmPrint xwm_)
    {

    }
    #endregion

  }
}
