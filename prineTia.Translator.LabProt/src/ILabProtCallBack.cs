/*
 * Lets a line handler get the resource to write to and report finished inbound or outbound
 * messages.
 */
using System;
using prineTia.Framework;

namespace prineTia.Translator.LabProt {
    public interface ILabProtCallBack {
        Guid ProvideResourceUid();

        void OnCompleteMessageReceived(PacketBuffer pb_);
        void OnCompleteMessageSent(bool fHasError, string err);
    }
}
