/*
 * The tools' own error, carrying the source span it was raised at. When it wraps an exception that
 * has a span of its own (another ISourceSpanInfo or an XmlException), that span is taken over, so
 * a wrapper made with only a file name still points at the line and position of the cause.
 */
namespace Microsoft.Speech.Tools.AppDev
{
    using System;
    using System.Xml;

    /// <summary>
    /// Exception raised by the tools, with the location of the offending source.
    /// </summary>
    [Serializable]
    public class ToolsException : Exception, ISourceSpanInfo
    {
        public ToolsException(string message)
            : base(message)
        {
        }

        public ToolsException(string message, Exception innerException)
            : base(message, innerException)
        {
            ISourceSpanInfo span = innerException as ISourceSpanInfo;
            XmlException xmlException = innerException as XmlException;
            if (span != null)
            {
                this.SourceUri = span.SourceUri;
                this.LineNumber = span.LineNumber;
                this.LinePosition = span.LinePosition;
                this.EndLineNumber = span.EndLineNumber;
                this.EndLinePosition = span.EndLinePosition;
            }
            else if (xmlException != null)
            {
                this.SourceUri = xmlException.SourceUri;
                this.LineNumber = this.EndLineNumber = xmlException.LineNumber;
                this.LinePosition = this.EndLinePosition = xmlException.LinePosition;
            }
        }

        public string SourceUri { get; set; }

        public int LineNumber { get; set; }

        public int LinePosition { get; set; }

        public int EndLineNumber { get; set; }

        public int EndLinePosition { get; set; }
    }
}
