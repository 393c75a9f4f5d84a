using System;
using prineTia.Framework;

namespace prineTia.Translator.LabPro
{
    public enum eEnvoyTimer { None, ReportRequest, Wait4Ack, Wait4Report, Wait4Response };
    public class EnvoyTimerBox : xTimerBox<eEnvoyTimer>
    {
        public int polling_period;
        public event EventHandler<EventArgs> ReportRequestTimeOut;
        public event EventHandler<EventArgs> Wait4AckTimeOut;
        public event EventHandler<EventArgs> Wait4ReportTimeOut;
        public event EventHandler<EventArgs> Wait4ResponseTimeOut;

        /// <summary>
        /// Init must run after handlers are attached, since each timer takes the event's handlers
        /// at creation; with none attached the timer gets null.
        /// </summary>
        public void Init()
        {
            CreateTimer(eEnvoyTimer.ReportRequest, polling_period, ReportRequestTimeOut);  // this is the host query timeout
            // Times are in seconds, like the ack_delay parameter.
            CreateTimer(eEnvoyTimer.Wait4Ack, 5, Wait4AckTimeOut);           // 5 sec timeout - waits an ack after you send an enquiry command: when you don't get an ack back back - timeout, scheudle a host query timeout
            CreateTimer(eEnvoyTimer.Wait4Report, 10, Wait4ReportTimeOut);    // 10 sec timeout - waits to receive a report after sending result, when reports don't start rolling back in, we timeout. closed for the 10 seconds, after toguh schedule the host query timeout          
            CreateTimer(eEnvoyTimer.Wait4Response, 5, Wait4ResponseTimeOut); // section 5.6.5                                                                     
        }
    }
}
