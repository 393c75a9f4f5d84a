/*
 * Subclasses the ASTM translator base with empty hooks, so device queue entries and queries are
 * ignored and results pass through unchanged.
 */
using prineTia.Framework;
namespace prineTia.Translator.SelneDor
{
    public class SelneDor : xAstmTranslatorBase
    {
        /// <summary>
        /// The constructor only forwards its arguments to the base class.
        /// </summary>
        public SelneDor(xModule module_, xParamDictionary params_, IPluginActivator activator_) : base(module_, params_, activator_)
        {
        }

        protected override void ProcessDeviceQueDerived(xAstmQueueEntry msg_)
        {
        }

        protected override void ProcessQuery(xAstmQuery query_)
        {
        }

        protected override xAstmStorage ProcessResult(xAstmStorage storage_)
        {
            // Returns the same storage object it received, unmodified.
            return storage_;
        }
    }
}
