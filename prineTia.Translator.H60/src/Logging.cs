/*
 * Logging context named "SoapServer" for both caller and log directory; LogData writes each string
 * to the framework logger at info level and to the console.
 */
using prineTia.Framework;

namespace prineTia.Translator.H60
{
    public class Logging : IProvideLoggerContext
    {
        private Logger m_Log;
        
        public Logging()
        {
            m_Log = new Logger(this);
        }

        public void Initialize()
        {
            m_Log = new Logger(this);
        }

        public void LogData(string data_)
        {
            m_Log.Info(data_);
            System.Console.WriteLine(data_);
        }

        public string CallerName { get { return "SoapServer"; } }
        public string LogDirectory { get { return "SoapServer"; } }
        LL IProvideLoggerContext.MaxLogLevel { get { return (LL)10; } }
    }
}
