/*
 * Enumerations naming message outcomes, receive-line states and send-side output states; they hold
 * no logic, and since no values are assigned, None is zero in each and the rest count up in
 * declared order.
 */
namespace prineTia.Translator.Maglumi800
{
    public enum eMessageStatus
    {
        None,
        Failure,
        Complete,
        AckReceived,
        NakReceived,
        Timeout
    }

    public enum eMaglumiLineState
    {
        None,
        Idle,
        WaitSTX,
        WaitForMessage,
        ProcessingMessage,
        WaitETX,
        WaitEOT,
        WaitACK,
        WaitENQACK,
        WaitEOTACK,
    }

    public enum eOutputState
    {
        None,
        SendSTX,
        SendMessage,
        SendETX,
        SendEOT,
        Error,
        SendENQ
    }
}
