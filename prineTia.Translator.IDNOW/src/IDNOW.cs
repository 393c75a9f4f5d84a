/*
 * Defines an ASTM translator whose overrides do nothing with device queue entries or queries, and
 * return each result's storage as it came in.
 */
using prineTia.Framework;

namespace prineTia.Translator.IDNOW {
    public class IDNOW : xAstmTranslatorBase {
        public IDNOW(xModule module_, xParamDictionary params_, IPluginActivator activator_) : base(module_, params_, activator_) { }

        protected override void ProcessDeviceQueDerived(xAstmQueueEntry msg_) { }

        protected override void ProcessQuery(xAstmQuery query_) { }

        protected override xAstmStorage ProcessResult(xAstmStorage storage_) {
            // Hands back the same storage object, so results pass through unchanged.
            return storage_;
        }
    }
}
