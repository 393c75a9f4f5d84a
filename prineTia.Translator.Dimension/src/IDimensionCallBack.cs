/*
 * Contract for supplying a resource Guid and receiving completed messages and send results.
 */
using System;
using prineTia.Framework;

namespace prineTia.Translator.Dimension
{
    public interface IDimensionCallBack
    {
        Guid ProvideResourceUid();
        void OnCompleteMessage(prineTia.Framework.PacketBuffer pb_);
        void OnCompleteMessageSent(bool fHasError, string err);
    }
}
