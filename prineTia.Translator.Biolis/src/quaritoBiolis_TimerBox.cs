/*
 * Registers one query-response timer with the inherited CreateTimer when Init is called.
 */
using System;
using prineTia.Framework;

namespace prineTia.Translator.Biolis
{
    public class quaritoBiolis_TimerBox : xTimerBox<eBiolisTimer>
    {
        public event EventHandler<EventArgs> Wait4QueryResponse;
        public int timeout_Period;

        public void Init()
        {
            // Set timeout_Period and subscribe Wait4QueryResponse first, because their current
            // values are passed here and later subscribers are not included.
            CreateTimer(eBiolisTimer.QueryResponse, timeout_Period, Wait4QueryResponse);
        }

    }



}
