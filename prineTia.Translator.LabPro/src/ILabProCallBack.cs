/*
 * Callbacks the LabPro line code uses to get the resource id and to report finished transfers.
 */
using System;

namespace prineTia.Translator.LabPro
{
    public interface ILabProCallBack
    {
        System.Guid ProvideResourceUid();
        void OnCompleteMessageReceived(prineTia.Framework.PacketBuffer pb_);
        void OnCompleteMessageSent(bool fHasError, string err);
    }
}
