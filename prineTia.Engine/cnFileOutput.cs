using System;
using System.IO;
using prineTia.Framework;

namespace prineTia.Engine
{
    /// <summary>
    /// The file output connector: each packet its translator writes becomes one file in folder
    /// (a connector param, relative to the settings file), named by the packet's params file_name
    /// and file_ext (the packet's uid when no name is given). A file of that name already there is
    /// not overwritten: the write fails (xmTransportError) and the translator sends it again later.
    /// </summary>
    public class cnFileOutput : xConnectorBase
    {
        private Guid m_ResourceUid = Guid.Empty;

        public cnFileOutput(xModule module_, xParamDictionary params_, IPluginActivator activator_)
            : base(module_, params_, activator_)
        {
        }

        private string Folder => Path.Combine(Path.GetDirectoryName(ConfigDb.Instance.SettingsFile), m_params.ParamString("folder", "out"));

        protected override void InitializeConnector()
        {
        }

        protected override void DestroyConnector()
        {
        }

        public override void ReceiveMessage(xmIMessage xm_)
        {
            HandleMessage((dynamic)xm_);
        }

        private void HandleMessage(xmOpenResource xm_)
        {
            try
            {
                Directory.CreateDirectory(Folder);
            }
            catch (Exception e_)
            {
                PostToParent(new xmTransportError(ModuleUid, Guid.Empty, eTransportError.PathNotFound, e_.Message));
                return;
            }
            if (m_ResourceUid == Guid.Empty)
                m_ResourceUid = Guid.NewGuid();
            PostToParent(new xmResourceOpen(ModuleUid, m_ResourceUid));
        }

        private void HandleMessage(xmCloseResource xm_)
        {
            if (xm_.ResourceUid != m_ResourceUid)
                return;
            m_ResourceUid = Guid.Empty;
            PostToParent(new xmResourceClosed(ModuleUid, xm_.ResourceUid));
        }

        private void HandleMessage(xmSendData xm_)
        {
            string name = xm_.Params.ParamString("file_name", null);
            string ext = xm_.Params.ParamString("file_ext", null) ?? string.Empty;
            if (string.IsNullOrEmpty(name))
                name = xm_.PacketUid.ToString("N");
            if (ext.Length > 0 && !ext.StartsWith("."))
                ext = "." + ext;
            string path = Path.Combine(Folder, name + ext);
            try
            {
                var data = xm_.Data.GetRangeCopy(0, xm_.Data.Length);
                using (var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write))
                    file.Write(data, 0, data.Length);
            }
            catch (Exception e_)
            {
                PostToParent(new xmTransportError(ModuleUid, xm_.ResourceUid, eTransportError.WriteError, path + ": " + e_.Message));
                return;
            }
            m_log.Debug1("Wrote {0}", path);
            PostToParent(new xmPacketSent(ModuleUid, xm_.ResourceUid, xm_.PacketUid));
        }
    }
}
