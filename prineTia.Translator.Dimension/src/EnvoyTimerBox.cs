/*
 * Creates four timers, each keyed by an eEnvoyTimer value and tied to its own timeout event: one
 * uses polling_period, the others use fixed lengths.
 */
using System;
using prineTia.Framework;

namespace prineTia.Translator.Dimension
{
    public class EnvoyTimerBox : xTimerBox<eEnvoyTimer>
    {
        public int polling_period;

        public event EventHandler<EventArgs> ReportRequestTimeOut;
        public event EventHandler<EventArgs> Wait4AckTimeOut;
        public event EventHandler<EventArgs> Wait4ReportTimeOut;
        public event EventHandler<EventArgs> Wait4ResponseTimeOut;

        /// <summary>
        /// Set polling_period and add event handlers before calling this, because each event's
        /// delegate is passed as it stands here.
        /// </summary>
        public void Init()
        {
            CreateTimer(eEnvoyTimer.ReportRequest, polling_period, ReportRequestTimeOut);
            CreateTimer(eEnvoyTimer.Wait4Ack, 5, Wait4AckTimeOut);
            CreateTimer(eEnvoyTimer.Wait4Report, 10, Wait4ReportTimeOut);
            CreateTimer(eEnvoyTimer.Wait4Response, 5, Wait4ResponseTimeOut);
        }
    }
}
