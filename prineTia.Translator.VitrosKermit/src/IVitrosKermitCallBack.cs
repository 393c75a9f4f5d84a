/*
 * Declares the callbacks a Vitros Kermit component uses to get a resource Guid, hand over a
 * completed PacketBuffer and report how a send ended.
 */
using System;
using prineTia.Framework; 

namespace prineTia.Translator.VitrosKermit
{
    public interface IVitrosKermitCallBack
    {
        Guid ProvideResourceUid(); 
        /// <summary>
        /// K. F. W 
        /// </summary>
        void OnCompleteMessage(PacketBuffer pb_);
        /// <summary>
        /// 将消息发送完成以后的回调函数. 
        /// </summary>
        void OnCompleteMessageSent(bool fHasError, string err, bool fClear); 
    }
}
