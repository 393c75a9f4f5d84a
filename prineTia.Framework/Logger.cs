/*
 * Formats log lines and filters them by level. Each Logger reads its caller name and maximum level
 * from the context it was given, and every level method funnels into one private Write. Write
 * sends the line to standard error and, when the shared static Options names a file, appends it
 * there too. One static lock orders output from all Logger instances.
 */
using System;
using System.IO;
using System.Text;

namespace prineTia.Framework
{
    /// <summary>Log levels, most severe first; a logger writes every level up to its context's MaxLogLevel.</summary>
    public enum LL
    {
        /// <summary>
        /// Filtering compares enum values, so order matters: a message is written when its level is
        /// at or below MaxLogLevel. With MaxLogLevel None, every message, Error included, is
        /// dropped.
        /// </summary>
        None,
        Error,
        Warning,
        Info,
        Debug1,
        Debug2,
        Debug3,
        Debug4,
        Binary,
    }

    public interface IProvideLoggerContext
    {
        string CallerName { get; }
        string LogDirectory { get; }
        LL MaxLogLevel { get; }
    }

    public interface ILogger
    {
        void Error(string format_, params object[] args_);
        void Warning(string format_, params object[] args_);
        void Info(string format_, params object[] args_);
        void Debug(string format_, params object[] args_);
        void Debug1(string format_, params object[] args_);
        void Debug2(string format_, params object[] args_);
        void Debug3(string format_, params object[] args_);
        void Debug4(string format_, params object[] args_);
        void BinaryDump(string title_, byte[] data_);
    }

    public class LoggerOptions
    {
        /// <summary>When set, every logger also appends to this file.</summary>
        public string FixedLogFile;
        public LL MaxLogLevel = LL.Info;
    }

    /// <summary>Writes timestamped lines to standard error and, if set, to Options.FixedLogFile.</summary>
    public class Logger : ILogger
    {
        /// <summary>
        /// Static and shared by every Logger, so setting FixedLogFile redirects the file output of
        /// all of them at once.
        /// </summary>
        public static LoggerOptions Options = new LoggerOptions();
        private static readonly object s_lock = new object();
        private readonly IProvideLoggerContext m_ctx;

        public Logger(IProvideLoggerContext ctx_)
        {
            m_ctx = ctx_;
        }

        private void Write(LL level_, string format_, object[] args_)
        {
            if (level_ > m_ctx.MaxLogLevel)
                return;
            // With no arguments the text is used as it is, so braces in a plain message need no
            // doubling and are not read as placeholders.
            string text = (args_ == null || args_.Length == 0) ? format_ : string.Format(format_, args_);
            // The level name is left-aligned in seven characters, so Info becomes "Info" followed
            // by three spaces and the caller names line up.
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level_,-7} [{m_ctx.CallerName}] {text}";
            // The lock is static, so lines from different loggers and threads do not interleave
            // between the console and the file.
            lock (s_lock)
            {
                Console.Error.WriteLine(line);
                if (!string.IsNullOrEmpty(Options.FixedLogFile))
                    File.AppendAllText(Options.FixedLogFile, line + Environment.NewLine);
            }
        }

        public void Error(string format_, params object[] args_) => Write(LL.Error, format_, args_);
        public void Warning(string format_, params object[] args_) => Write(LL.Warning, format_, args_);
        public void Info(string format_, params object[] args_) => Write(LL.Info, format_, args_);
        /// <summary>
        /// Debug is an alias for Debug1.
        /// </summary>
        public void Debug(string format_, params object[] args_) => Write(LL.Debug1, format_, args_);
        public void Debug1(string format_, params object[] args_) => Write(LL.Debug1, format_, args_);
        public void Debug2(string format_, params object[] args_) => Write(LL.Debug2, format_, args_);
        public void Debug3(string format_, params object[] args_) => Write(LL.Debug3, format_, args_);
        public void Debug4(string format_, params object[] args_) => Write(LL.Debug4, format_, args_);

        public void BinaryDump(string title_, byte[] data_)
        {
            if (LL.Binary > m_ctx.MaxLogLevel || data_ == null)
                return;
            // Bytes follow the title as space-separated two-digit upper-case hex: title "rx" with
            // bytes 10 and 255 gives "rx 0A FF". Passing null args keeps the dump from being read
            // as a format string.
            var sb = new StringBuilder(title_);
            foreach (byte b in data_)
                sb.Append(' ').Append(b.ToString("X2"));
            Write(LL.Binary, sb.ToString(), null);
        }
    }
}
