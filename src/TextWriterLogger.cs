/*
 * Writes log messages to a TextWriter while counting errors and warnings by severity. Each message
 * raises at most one counter, and only messages at or above VerboseProgress are formatted and
 * written. Write failures are swallowed, so logging does not throw to the caller.
 */
using System;
using System.IO;

namespace Microsoft.Speech.Tools.AppDev
{
    public class TextWriterLogger : AppDevToolsLogger
    {
        
        private TextWriter textWriter;

        //Setting the default to true since we dont want to expose the full path of a file by default.
        private bool logMessageWithFileNameOnly = true;

        /// <summary>
        /// Both counters only grow; nothing in this class resets them.
        /// </summary>
        private int warningCount;

        private int errorCount;

        public TextWriterLogger(TextWriter textWriter)
        {
            if (textWriter == null)
            {
                throw new ArgumentException("textWriter cannot be null");
            }
            this.warningCount = 0;
            this.errorCount = 0;
            this.textWriter = textWriter;
        }

        public int TotalErrorCount
        {
            get { return this.errorCount; }
        }

        public int TotalWarningCount
        {
            get { return this.warningCount; }
        }

        public bool LoggedErrors
        {
            get
            {
                return this.errorCount > 0;
            }
        }

        /// <summary>
        /// Whether to log the whole file path or only the file name (when logging SourceElement)
        /// Default is to log only the file name without the full path
        /// </summary>
        public bool LogMessageWithFileNameOnly
        {
            set 
            {
                this.logMessageWithFileNameOnly = value;
            }
            get 
            {
                return this.logMessageWithFileNameOnly;
            }
        }

        #region ILog members and methods

        public override void LogMessage(string message, LogSeverity level, AppDevToolsLogExtendedInfo extendedInfo)
        {
            // NonCriticalError and above count as errors; levels from WarningLevel1 up to, but not
            // including, NonCriticalError count as warnings.
            if (level >= LogSeverity.NonCriticalError)
            {
                this.errorCount++;
            }
            else if (level >= LogSeverity.WarningLevel1)
            {
                this.warningCount++;
            }

            if (level >= LogSeverity.VerboseProgress)
            {
                try
                {
                    // Any exception from formatting or writing, such as from a closed writer, is
                    // swallowed and the message is lost; the counters have already been updated by
                    // then.
                    this.textWriter.WriteLine(AppDevToolsLogger.FormatMessage(message, level, extendedInfo, this.logMessageWithFileNameOnly));
                }
                catch (Exception)
                {
                }
            }
        }
        #endregion
    }
}
