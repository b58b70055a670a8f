namespace Microsoft.Speech.Tools.AppDev
{
    using System;

    /// <summary>
    /// Interface to use across all appdev tools for logging.
    /// </summary>
    public interface IAppDevToolsLog
    {
        /// <summary>
        /// Log a message
        /// </summary>
        /// <param name="message">message string</param>
        /// <param name="level">one of paladin's verbosity levels</param>
        /// <param name="extendedInfo">extended information</param>
        void LogMessage(string message, LogSeverity level, AppDevToolsLogExtendedInfo extendedInfo);

        /// <summary>
        /// Log the exception object
        /// </summary>
        /// <param name="error">exception object to log</param>
        /// <param name="level">one of paladin's verbosity levels</param>
        void LogMessage(Exception error, LogSeverity level);

        /// <summary>
        /// Log exception in its full breadth.
        /// </summary>
        /// <param name="exn">Exception to log.</param>
        void LogExceptionWithStackTrace(Exception exn);
    }
}
