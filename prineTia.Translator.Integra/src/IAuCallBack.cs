/*
 * Callback interface that supplies a resource Guid and receives completed and sent messages.
 */
using System;
using prineTia.Framework;

namespace prineTia.Translator.Integra {
    public interface IAuCallBack {
        Guid ProvideResourceUid();
        void OnCompleteMessage(PacketBuffer pb_);
        void OnCompleteMessageSent();
    }
}
