/*
 * States of the link: idle, or awaiting ACK or NAK for a sent frame.
 */
namespace prineTia.Translator.AU400e
{
    public enum eauLineStatus
    {
        Idle,
        Wait4AckNak,
    }
}
