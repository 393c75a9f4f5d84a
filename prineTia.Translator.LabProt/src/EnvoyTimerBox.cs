/*
 * Holds four named timers for the line protocol and raises one event per timer when it expires;
 * the owner subscribes to the events, sets polling_period, then calls Init.
 */
using System;
using prineTia.Framework;

namespace prineTia.Translator.LabProt {
    public enum eEnvoyTimer {
        None,
        ReportRequest,
        Wait4Ack,
        Wait4Report,
        Wait4Response
    }

    public class EnvoyTimerBox : xTimerBox<eEnvoyTimer> {
        public int polling_period;

        public event EventHandler<EventArgs> ReportRequestTimeOut;
        public event EventHandler<EventArgs> Wait4AckTimeOut;
        public event EventHandler<EventArgs> Wait4ReportTimeOut;
        public event EventHandler<EventArgs> Wait4ResponseTimeOut;

        /// <summary>
        /// Each event's current handler list is handed to CreateTimer when this runs, so handlers
        /// and polling_period must be in place first; the other three timers get the fixed values
        /// 5, 10 and 5.
        /// </summary>
        public void Init() {
            CreateTimer(eEnvoyTimer.ReportRequest, polling_period, ReportRequestTimeOut);
            CreateTimer(eEnvoyTimer.Wait4Ack, 5, Wait4AckTimeOut);
            CreateTimer(eEnvoyTimer.Wait4Report, 10, Wait4ReportTimeOut);
            CreateTimer(eEnvoyTimer.Wait4Response, 5, Wait4ResponseTimeOut);
        }
    }
}
