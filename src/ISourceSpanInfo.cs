/*
 * A span of source text: the URI it comes from and its start and end line and position. Loggers
 * format it as the "file(line,pos): " prefix of a message; numbers of 0 mean no position.
 */
namespace Microsoft.Speech.Tools.AppDev
{
    /// <summary>
    /// Location in a source file that a message or an error refers to.
    /// </summary>
    public interface ISourceSpanInfo
    {
        string SourceUri { get; set; }

        int LineNumber { get; set; }

        int LinePosition { get; set; }

        int EndLineNumber { get; set; }

        int EndLinePosition { get; set; }
    }
}
