/*
 * Passes every log call on to the loggers registered through AddLogger, in the order they were
 * added and on the caller's thread. A logger that throws is skipped, and the rest still receive
 * the message. The inherited LogMessage(Exception, LogSeverity) ends in the string overload here,
 * so each child receives the extracted message text and span, not the exception.
 */
namespace Microsoft.Speech.Tools.AppDev
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Base class for recording log information for the speech platform. 
    /// </summary>
    /// <remarks>
    /// The CompositeLogger ensures that all loggers are called robustly within the same method
    /// to avoid problems where one logger uses events and another waits for them.
    /// </remarks>
    public class CompositeLogger : AppDevToolsLogger
    {
        /// <summary>
        /// Values that are loggers
        /// </summary>
        private List<IAppDevToolsLog> loggers = new List<IAppDevToolsLog>();

        #region Trace-able message API
        /// <summary>
        /// Logs a debug (trace) message from the speech platform.
        /// </summary>
        /// <param name="message">Message to log.</param>
        /// <param name="level">Level of the message, which allows tools to selectively ignore some messages via a mask. Tools might render the messages in different colors based on this enum</param>
        /// <param name="extendedInfo">Source span information about the message.</param>
        public override void LogMessage(string message, LogSeverity level, AppDevToolsLogExtendedInfo extendedInfo)
        {
            // Each child receives the same message, level and extendedInfo object.
            foreach (IAppDevToolsLog logger in loggers)
            {
                try
                {
                    logger.LogMessage(message, level, extendedInfo);
                }
                catch (Exception)
                {
                    // Not much we can do if the logger fails. Continue on as
                    // a ringing phone in a quiet room won't wake the sleeping child
                }
            }
        }

        /// <summary>
        /// Logs the Exception with Stack Trace.
        /// </summary>
        /// <param name="exn">Resource manager exception to log.</param>
        public override void LogExceptionWithStackTrace(Exception exn)
        {
            // A child whose LogExceptionWithStackTrace does nothing, such as the base class
            // default, just returns.
            foreach (IAppDevToolsLog logger in loggers)
            {
                try
                {
                    logger.LogExceptionWithStackTrace(exn);
                }
                catch (Exception)
                {
                    // Not much we can do if the logger fails. Continue on as
                    // a ringing phone in a quiet room won't wake the sleeping child
                }
            }
        }

        /// <summary>
        /// Add Logger to the list.
        /// </summary>
        /// <param name="logger">Logger instance to add to the list.</param>
        public void AddLogger(IAppDevToolsLog logger)
        {
            // Null is ignored. A logger added twice receives every message twice.
            if (logger != null)
            {
                this.loggers.Add(logger);
            }
        }
        #endregion
    }
}
