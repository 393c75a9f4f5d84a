/*
 * Loads the settings file named by the one argument, sets logging from its LogLevel and LogFile
 * settings, starts the engine and blocks until Ctrl-C, then stops the engine.
 */
using System;
using System.Threading;
using prineTia.Framework;

namespace prineTia.Engine
{
    public static class Program
    {
        /// <summary>prineTia.Engine.exe SETTINGS: runs the engine with the settings file until stopped (Ctrl-C).</summary>
        public static int Main(string[] args_)
        {
            if (args_.Length != 1)
            {
                Console.Error.WriteLine("usage: prineTia.Engine.exe SETTINGS");
                return 2;
            }
            var config = ConfigDb.Load(args_[0]);
            Logger.Options.MaxLogLevel = config.Settings.ParamEnum<LL>("LogLevel", "Info");
            Logger.Options.FixedLogFile = config.Settings.ParamString("LogFile", null);
            var engine = new xEngine(config);
            var stopped = new ManualResetEvent(false);
            // Setting Cancel keeps the runtime from ending the process, so the main thread wakes
            // and still runs Stop.
            Console.CancelKeyPress += (s_, e_) => { e_.Cancel = true; stopped.Set(); };
            engine.Start();
            stopped.WaitOne();
            engine.Stop();
            return 0;
        }
    }
}
