/*
 * Registers one timer for each of the four non-None eVetrosTimer values with the xTimerBox base,
 * and ties each to its own timeout event.
 */
using System;
using System.Timers;
using prineTia.Framework;

namespace prineTia.Translator.VitrosKermit
{
    /// <summary>
    /// 所有计时器放在这里. 统一管理. 
    /// </summary>
    public class VitrosTimerBox : xTimerBox<eVetrosTimer>
    {
        /// <summary>
        /// 轮询的间隔. 
        /// </summary>
        public int polling_period; 
        
        public event EventHandler<EventArgs> ReportRequestTimeOut; 
        public event EventHandler<EventArgs> Wait4AckTimeOut;
        public event EventHandler<EventArgs> Wait4ReportTimeOut;
        public event EventHandler<EventArgs> Wait4ResponseTimeOut;

        /// <summary>
        /// Set polling_period and subscribe the timeout handlers before calling Init: both the
        /// period and each event's current delegate are read when CreateTimer runs, so handlers
        /// added later are not passed.
        /// </summary>
        public void Init()
        {
            this.CreateTimer(eVetrosTimer.ReportRequest, polling_period, ReportRequestTimeOut);
            // Only ReportRequest follows polling_period; Wait4Ack and Wait4Response pass 5 and
            // Wait4Report passes 10, in whatever unit CreateTimer uses.
            this.CreateTimer(eVetrosTimer.Wait4Ack, 5, this.Wait4AckTimeOut);
            this.CreateTimer(eVetrosTimer.Wait4Report, 10, this.Wait4ReportTimeOut);
            this.CreateTimer(eVetrosTimer.Wait4Response, 5, this.Wait4ResponseTimeOut);
        }
    }
}
