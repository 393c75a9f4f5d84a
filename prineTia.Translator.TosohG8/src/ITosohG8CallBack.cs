using System;
using prineTia.Framework;

namespace prineTia.Translator.TosohG8
{
    /// <summary>What the G8 line handler calls back on: its resource and the messages it completes.</summary>
    public interface ITosohG8CallBack
    {
        Guid ProvideResourceUid();
        void OnCompleteMessageSent();
        void OnCompleteMessageReceived(xAstmStorage storage_);
        void OnMessageError(string error_);
    }

    /// <summary>The states of the G8 line: a frame STX..ETX and its checksum (BCC), frames up to EOT, and the host's upload awaiting ACK/NAK.</summary>
    public enum eTosohG8LineState
    {
        Idle,
        WaitETX,
        WaitBCC,
        WaitEOT,
        AckNak,
        Done,
        Naked,
        InStart,
        In,
    }

    public enum eG8FrameType
    {
    }
}
