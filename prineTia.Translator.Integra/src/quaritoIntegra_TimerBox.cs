/*
 * Sets up three timers keyed by eIntegraTimer, each given a duration and one of this class's
 * timeout events when Init runs.
 */
using System;
using prineTia.Framework;

namespace prineTia.Translator.Integra {
    public class quaritoIntegra_TimerBox : xTimerBox<eIntegraTimer> {
        #region Triggered Events
        public event EventHandler<EventArgs> WaitSampleRequestTimeOut;
        public event EventHandler<EventArgs> WaitResultRequestTimeOut;
        public event EventHandler<EventArgs> WaitWatchDogTimeOut;
        #endregion

        /// <summary>
        /// Subscribe to the events before calling Init, since each event's delegate value at this
        /// call is what gets passed.
        /// </summary>
        public void Init() {
            CreateTimer(eIntegraTimer.SampleRequest, 30, WaitSampleRequestTimeOut);
            CreateTimer(eIntegraTimer.ResultRequest, 30, WaitResultRequestTimeOut);
            CreateTimer(eIntegraTimer.WatchDog, 10, WaitWatchDogTimeOut);
        }
    }
}
