/*
 * Logger that sits in front of another logger: it counts warnings and errors by severity and then
 * forwards every message unchanged.
 */
namespace Microsoft.Speech.Tools.AppDev
{
    using System;

    /// <summary>
    /// Logger that passes through data to other passed eventlogger.  It counts the number of
    /// warnings and errors.
    /// </summary>
    public class PassThroughLogger : AppDevToolsLogger
    {
        /// <summary>
        /// Other logger to pass data to.
        /// </summary>
        private IAppDevToolsLog logger;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="logger">Logger to pass data to.</param>
        public PassThroughLogger(IAppDevToolsLog logger)
        {
            // The inner logger is required, because every message is forwarded to it.
            if (logger == null)
            {
                throw new ArgumentNullException("logger");
            }

            this.logger = logger;
        }

        /// <summary>
        /// Gets count of number of errors.
        /// </summary>
        public int ErrorCount { get; private set; }

        /// <summary>
        /// Gets count of numbers of warnings.
        /// </summary>
        public int WarningCount { get; private set; }

        /// <summary>
        /// Log message output.
        /// </summary>
        /// <param name="message">Message to log.</param>
        /// <param name="level">Severity of message.</param>
        /// <param name="extendedInfo">Additional extended information about message.</param>
        public override void LogMessage(string message, LogSeverity level, AppDevToolsLogExtendedInfo extendedInfo)
        {
            // Severities not listed here are forwarded without being counted.
            switch (level)
            {
                // Warnings:
                case LogSeverity.WarningLevel1:
                case LogSeverity.WarningLevel2:
                case LogSeverity.WarningLevel3:
                case LogSeverity.WarningLevel4:
                    // All four warning levels go into the single WarningCount.
                    ++this.WarningCount;
                    break;

                // Errors:
                case LogSeverity.NonCriticalError:
                case LogSeverity.CriticalError:
                    // NonCriticalError and CriticalError are counted together.
                    ++this.ErrorCount;
                    break;
            }

            // The counts are updated before forwarding, so they include messages that the inner
            // logger then fails to handle.
            this.logger.LogMessage(message, level, extendedInfo);
        }
    }
}
