/*
 * Holds a source span (a URI plus start and end line and position) and, optionally, an exception,
 * so a logger can print where a message came from. The constructors fill the span from another
 * ISourceSpanInfo, from an exception that itself implements ISourceSpanInfo, or from explicit
 * numbers, and every property can still be set afterwards. AppDevToolsLogger.FormatSourceErrorInfo
 * reads SourceUri, LineNumber and LinePosition to build the "file(line,pos): " prefix. Fields left
 * unset keep their defaults: null for the strings and the exception, and 0 for the numbers, which
 * the formatter treats as no position.
 */
namespace Microsoft.Speech.Tools.AppDev
{
    using System;
    
    /// <summary>
    /// Class which contains details of the source spanning context for errors.
    /// Objects of this type may extend the AppDevToolsException for with information
    /// which aids tools in discovering errors in the source and also when logging
    /// provides a format which allows clicking the relevant error message to select the relevant text.
    /// 
    /// </summary>
    /// <remarks>
    /// For example, to indicate the errors in the srgs file are found at Line 45 position 20.
    /// <code>throw new AppDevToolsInvalidOperationException(new AppDevToolsException("Error parsing Srgs", new AppDevToolsSourceErrorInfo(srgsFileName, 45, 20, 45, 20)));</code>
    /// Note that more than one thing can be passed to the AppDevToolsException, a string for the reason
    /// or one of the three xxxSourceErrorInfo types.
    /// </remarks>
    public class AppDevToolsLogExtendedInfo : ISourceSpanInfo
    {
        /// <summary>
        /// Initializes a new instance of the AppDevToolsLogExtendedInfo class.
        /// </summary>
        public AppDevToolsLogExtendedInfo()
        {
        }

        /// <summary>
        /// Initializes a new instance of the AppDevToolsLogExtendedInfo class.
        /// </summary>
        /// <param name="sourceInfo">Sourec Span where the information is coming from.</param>
        public AppDevToolsLogExtendedInfo(ISourceSpanInfo sourceInfo)
        {
            // A null source gives an empty span, with SourceUri null and all four numbers 0, and
            // the logger's formatter then prints no location at all.
            if (sourceInfo != null)
            {
                this.SourceUri = sourceInfo.SourceUri;
                this.LineNumber = sourceInfo.LineNumber;
                this.LinePosition = sourceInfo.LinePosition;
                this.EndLineNumber = sourceInfo.EndLineNumber;
                this.EndLinePosition = sourceInfo.EndLinePosition;
            }
        }

        /// <summary>
        /// Initializes a new instance of the AppDevToolsLogExtendedInfo class.
        /// using an exception which may carry that information
        /// </summary>
        /// <param name="exception">Exception containing the possible information about the source.</param>
        public AppDevToolsLogExtendedInfo(Exception exception)
        {
            // The exception is kept even when it carries no span. The span is copied only when the
            // exception object itself implements ISourceSpanInfo; inner exceptions are not
            // examined.
            this.Exception = exception;
            ISourceSpanInfo sourceInfo = exception as ISourceSpanInfo;
            if (sourceInfo != null)
            {
                this.SourceUri = sourceInfo.SourceUri;
                this.LineNumber = sourceInfo.LineNumber;
                this.LinePosition = sourceInfo.LinePosition;
                this.EndLineNumber = sourceInfo.EndLineNumber;
                this.EndLinePosition = sourceInfo.EndLinePosition;
            }
        }

        /// <summary>
        /// Initializes a new instance of the AppDevToolsLogExtendedInfo class.
        /// </summary>
        /// <param name="uri"> The URI where the text is defined, possibly file:/// or srgs:///-1-0-1400-0</param>
        /// <param name="lineNo">Line number where the information is coming from.</param>
        /// <param name="linePos">Line position where the information is coming from.</param>
        /// <param name="endLineNo">EndLine number where the information is coming from.</param>
        /// <param name="endLinePos">EndLine position where the information is coming from.</param>
        public AppDevToolsLogExtendedInfo(string uri, int lineNo, int linePos, int endLineNo, int endLinePos)
        {
            // Values are stored without checks, so an end before the start or negative numbers are
            // kept as given. The formatter prints LineNumber and LinePosition only when they are
            // greater than 0.
            this.SourceUri = uri;
            this.LineNumber = lineNo;
            this.LinePosition = linePos;
            this.EndLineNumber = endLineNo;
            this.EndLinePosition = endLinePos;
        }

        /// <summary>
        /// Initializes a new instance of the AppDevToolsLogExtendedInfo class.
        /// </summary>
        /// <param name="uri"> The URI where the text is defined, possibly file:/// or srgs:///-1-0-1400-0</param>
        /// <param name="lineNo">Line number where the information is coming from.</param>
        /// <param name="linePos">Line position where the information is coming from.</param>
        /// <param name="endLineNo">EndLine number where the information is coming from.</param>
        /// <param name="endLinePos">EndLine position where the information is coming from.</param>
        /// <param name="ex">Exception object to report along the possible infomration about the source.</param>
        public AppDevToolsLogExtendedInfo(string uri, int lineNo, int linePos, int endLineNo, int endLinePos, Exception ex)
            : this(uri, lineNo, linePos, endLineNo, endLinePos)
        {
            // The chained constructor has already set the span, so this only adds the exception;
            // passing null leaves Exception null.
            this.Exception = ex;
        }

        /// <summary>
        /// Gets or sets The URI where the text is defined, possibly file:/// or srgs:///-1-0-1400-0
        /// </summary>
        public string SourceUri { get; set; }

        /// <summary>
        /// Gets or sets Line number where the error is reported.
        /// </summary>
        public int LineNumber { get; set; }

        /// <summary>
        /// Gets or sets Line position number.
        /// </summary>
        public int LinePosition { get; set; }

        /// <summary>
        /// Gets or sets EndLineNumber where the error is reported.
        /// </summary>
        public int EndLineNumber { get; set; }

        /// <summary>
        /// Gets or sets Position in EndLine.
        /// </summary>
        public int EndLinePosition { get; set; }

        /// <summary>
        /// Gets or sets Inner exception that has been catched.
        /// </summary>
        public Exception Exception { get; set; }
    }
}
