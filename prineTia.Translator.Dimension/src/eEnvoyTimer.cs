/*
 * Keys for the four timers that EnvoyTimerBox.Init creates; None gets no timer.
 */
namespace prineTia.Translator.Dimension
{
    public enum eEnvoyTimer
    {
        None,
        ReportRequest,
        Wait4Ack,
        Wait4Report,
        Wait4Response,
    }
}
