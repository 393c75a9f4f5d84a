/*
 * Registers two timers on the xTimerBox base, keyed by eMaglumiTimer, each tied to its own timeout
 * event.
 */
using System;
using prineTia.Framework;

namespace prineTia.Translator.Maglumi800
{
    public enum eMaglumiTimer
    {
        None,
        Wait4Ack,
        Wait4Response
    }

    public class MaglumiTimerBox : xTimerBox<eMaglumiTimer>
    {
        public event EventHandler<EventArgs> Wait4AckTimeOut;
        public event EventHandler<EventArgs> Wait4ResponseTimeOut;

        public int polling_period;

        /// <summary>
        /// Subscribe timeout handlers before calling this: CreateTimer receives each event's
        /// delegate as it stands then, so later subscriptions are not part of it.
        /// </summary>
        public void Init()
        {
            CreateTimer(eMaglumiTimer.Wait4Ack, 10, this.Wait4AckTimeOut);
            CreateTimer(eMaglumiTimer.Wait4Response, 10, this.Wait4ResponseTimeOut);
        }
    }
}
