using System;
using prineTia.Framework;

namespace prineTia.Translator.AU400e
{
    /// <summary>
    /// Lets the frame handling obtain the current connection and report message completion.
    /// </summary>
    public interface IAuCallBack
    {
        Guid ProvideResourceUid();
        void OnCompleteMessage();
        void OnCompleteMessageSent();
    }
}
