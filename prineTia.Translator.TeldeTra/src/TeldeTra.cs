/*
 * Adapts the ASTM translator base to one device by overriding its processing hooks; device queue
 * entries and LIS queries cause no action here, and LIS results pass through unchanged.
 */
using prineTia.Framework;

namespace prineTia.Translator.TeldeTra
{
    public class TeldeTra : xAstmTranslatorBase
    {
        #region Constructor

        public TeldeTra(xModule module_, xParamDictionary params_, IPluginActivator activator_) : base(module_, params_, activator_)
        {
        }

        #endregion

        #region Method

        /// <summary>
        /// 장비의 ASTM 메시지큐를 처리한다.
        /// </summary>
        protected override void ProcessDeviceQueDerived(xAstmQueueEntry msg_)
        {
        }

        /// <summary>
        /// LIS의 질의를 처리한다.
        /// </summary>
        protected override void ProcessQuery(xAstmQuery query_)
        {
        }

        /// <summary>
        /// LIS의 결과를 처리한다.
        /// </summary>
        protected override xAstmStorage ProcessResult(xAstmStorage storage_)
        {
            // The same storage instance comes back, with nothing added or altered.
            return storage_;
        }

        #endregion
    }
}
