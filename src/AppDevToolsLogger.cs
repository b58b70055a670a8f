/*
 * Base class for loggers. Subclasses supply the one abstract LogMessage(string, LogSeverity,
 * AppDevToolsLogExtendedInfo), and the virtual exception overload turns any exception into that
 * call. An exception goes from LogMessage(Exception) through span extraction into the abstract
 * overload, where each concrete logger decides how to write it. FormatMessage and
 * FormatSourceErrorInfo build the shared text layout "source(line,pos): Error: message", whose
 * severity label and span prefix can be found by pattern matching. RemovePeriods is a standalone
 * string helper.
 */
namespace Microsoft.Speech.Tools.AppDev
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Text;
    using System.Xml;

    /// <summary>
    /// Base class for recording log information for the speech platform.
    /// </summary>
    public abstract class AppDevToolsLogger : IAppDevToolsLog
    {
        #region Trace-able message API

        /// <summary>
        /// Logs a message from the speech platform.
        /// </summary>
        /// <param name="message">Message to log.</param>
        /// <param name="level">Amount of detail specified by this message.</param>
        /// <param name="extendedInfo">Source span information about the message.</param>
        public abstract void LogMessage(string message, LogSeverity level, AppDevToolsLogExtendedInfo extendedInfo);

        /// <summary>
        /// Logs a message from the base exception.
        /// </summary>
        /// <param name="error">The exception the message should be retrieved from.</param>
        /// <param name="level">Amount of detail specified by this message.</param>
        public virtual void LogMessage(Exception error, LogSeverity level)
        {
            // Explode the aggregate exception (possibly appearing from tasks) so that we see all the errors in there.
            if (error is AggregateException)
            {
                AggregateException aggregateException = (AggregateException)error;
                aggregateException.Flatten();

                // Handle calls the callback once for each direct inner exception, and each one is
                // passed back into this method. An inner AggregateException is therefore expanded
                // by recursion, and every leaf exception is logged separately. Returning true
                // marks each one as handled, so Handle throws nothing afterwards.
                aggregateException.Handle(
                    (exn) =>
                    {
                        this.LogMessage(exn, level);
                        return true;
                    });
            }
            else
            {
                // Stays null for exceptions that carry no span, and FormatSourceErrorInfo then
                // produces an empty prefix.
                AppDevToolsLogExtendedInfo extendedInfo = null;
                if (error is ISourceSpanInfo)
                {
                    // ISourceSpanInfo is checked first, so an XmlException subtype that also
                    // implements it keeps its own full span.
                    extendedInfo = new AppDevToolsLogExtendedInfo((ISourceSpanInfo)error);
                }
                else if (error is XmlException)
                {
                    // We need to convert the XmlException into the right ISourceErrorInfo
                    XmlException xmlError = (XmlException)error;
                    extendedInfo = new AppDevToolsLogExtendedInfo(xmlError.SourceUri, xmlError.LineNumber, xmlError.LinePosition, xmlError.LineNumber, xmlError.LinePosition);
                }

                // Only the exception's Message is passed on; the stack trace and inner exceptions
                // are not part of the logged text.
                this.LogMessage(error.Message, level, extendedInfo);
            }
        }

        /// <summary>
        /// Formats a message in the recommended format for serviceability.
        /// </summary>
        /// <param name="message">Message to log.</param>
        /// <param name="level">Amount of detail specified by this message.</param>
        /// <param name="extendedInfo">Source span information about the message.</param>
        /// <param name="formatMessageWithFilenameOnly">True for formatting message with file name only. False to ignore this setting.</param>
        /// <returns>A message formatted for logging.</returns>
        public static string FormatMessage(string message, LogSeverity level, AppDevToolsLogExtendedInfo extendedInfo, bool formatMessageWithFilenameOnly)
        {
            // If a message text is null or an empty string we want to report that there was an internal error.
            if (string.IsNullOrEmpty(message))
            {
                // Null or empty text returns here, so this constant gets no source prefix and no
                // severity label.
                return "Internal Logging Error";
            }

            StringBuilder sb = new StringBuilder();

            // Required format so that information can be found by patterns in rules dlls
            sb.Append(FormatSourceErrorInfo(extendedInfo, formatMessageWithFilenameOnly));
            if (level >= LogSeverity.NonCriticalError)
            {
                // This is the main pattern to use in regular expressions and rules
                sb.Append("Error: ");
            }
            else if (level >= LogSeverity.WarningLevel1)
            {
                sb.Append("Warning: ");
            }
            else
            {
                sb.Append("Info: ");
            }

            if (!string.IsNullOrEmpty(message))
            {
                sb.Append(message);
            }
            else
            {
                sb.Append("Internal Error");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Creates the recommended format for the extended source information (span) in the information.
        /// </summary>
        /// <param name="extendedInfo">Source span information about the message.</param>
        /// <param name="formatMessageWithFilenameOnly">True for formatting message with file name only. False to ignore this setting.</param>
        /// <returns>Formatted string containing the source information about the log message.</returns>
        protected static string FormatSourceErrorInfo(ISourceSpanInfo extendedInfo, bool formatMessageWithFilenameOnly)
        {
            StringBuilder sb = new StringBuilder();

            if (extendedInfo != null)
            {
                if (!string.IsNullOrEmpty(extendedInfo.SourceUri))
                {
                    // If for some reason formatting fails, we will fall back to the default of the whole URI
                    string safeSourceUri;

                    string uriPath = extendedInfo.SourceUri;

                    // Without filename-only formatting, the URI string is written exactly as
                    // given, scheme included.
                    if (!formatMessageWithFilenameOnly)
                    {
                        safeSourceUri = uriPath;
                    }
                    else
                    {
                        try
                        {
                            Uri sourceUri = new Uri(extendedInfo.SourceUri);

                            if (sourceUri.IsFile)
                            {
                                uriPath = sourceUri.AbsolutePath;
                            }
                        }
                        catch
                        {
                            /* Failed to build formatted path, fallback to default formatting */
                        }

                        safeSourceUri = uriPath;
                        //// Strip the directory from the path,
                        //// The requirement is to provide just the file name and no complete path.

                        try
                        {
                            // FileInfo.Name keeps only the last path segment, so /c:/g/a.grxml
                            // becomes a.grxml. If FileInfo rejects the string, for example because
                            // it holds characters that are invalid in a path, the whole path from
                            // the previous step is written instead.
                            FileInfo fileInfo = new FileInfo(uriPath);
                            safeSourceUri = fileInfo.Name;
                        }
                        catch
                        {
                            /* Failed to find only filename, use entire path */
                        }
                    }

                    sb.Append(safeSourceUri);
                }

                if (extendedInfo.LineNumber > 0)
                {
                    sb.Append("(").Append(extendedInfo.LineNumber);
                    if (extendedInfo.LinePosition > 0)
                    {
                        sb.Append(",").Append(extendedInfo.LinePosition);
                    }

                    sb.Append(")");
                }

                // The ": " separator is added only when a URI or a position was written, so a span
                // with neither gives an empty string rather than a bare colon.
                if (sb.Length > 0)
                {
                    sb.Append(": ");
                }
            }

            return sb.ToString();
        }

        #endregion

        #region public probably unused API

        /// <summary>
        /// Logs the Exception with Stack Trace.
        /// </summary>
        /// <param name="exn">Resource manager exception to log.</param>
        public virtual void LogExceptionWithStackTrace(Exception exn)
        {
        }

        /// <summary>
        /// Removes one or more period chars from end of specified string.
        /// </summary>
        /// <param name="text">Any text.</param>
        /// <returns>Page supplied text with period removed.</returns>
        public static string RemovePeriods(string text)
        {
            // Null passes through unchanged.
            if (text == null)
            {
                return null;
            }
            
            int valueEnd = text.Length;
            // Removes trailing periods one at a time from the end: "Done..." becomes "Done",
            // "a.b." becomes "a.b", and "..." becomes an empty string.
            while (valueEnd > 0 && text[valueEnd - 1] == '.')
            {
                valueEnd--;
            }

            return text.Substring(0, valueEnd);
        }
        #endregion
    }
}
