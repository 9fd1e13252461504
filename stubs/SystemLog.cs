// Stand-in for the SystemLog logging library: it writes each entry at once to standard error,
// one line of time, source name, priority, category where given, and message.
using System;

namespace SystemLog
{
    /// <summary>
    /// Priority of a log entry.
    /// </summary>
    public enum LogPriority { _All, _Information }

    /// <summary>
    /// Category of a log entry.
    /// </summary>
    public enum LogCategory { _Core }

    /// <summary>
    /// The process-wide logger.
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// How entries are written; a buffered entry is written at once here.
        /// </summary>
        public enum LoggingMode { _Buffered }

        /// <summary>
        /// Names the source that the following entries come from.
        /// </summary>
        public static void Initialize(string sSourceName, string sLogName, LoggingMode eMode)
        {
            mSourceName = sSourceName;
        }

        /// <summary>
        /// Writes one entry.
        /// </summary>
        public static void Write(LogPriority ePriority, string sMessage)
        {
            Console.Error.WriteLine("{0:yyyy-MM-dd HH:mm:ss} {1} {2} {3}", DateTime.Now, mSourceName, ePriority, sMessage);
        }

        /// <summary>
        /// Writes one entry of a category.
        /// </summary>
        public static void Write(LogPriority ePriority, LogCategory eCategory, string sMessage)
        {
            Write(ePriority, eCategory + " " + sMessage);
        }

        static string mSourceName;
    }
}
