namespace Microsoft.Speech.Tools.AppDev
{
    /// <summary>
    /// Logger used to log errors for a given line and column number.
    /// </summary>
    public interface ILineInfoErrorLogger
    {
        /// <summary>
        /// Logs an error message for the network with the given text defined for a line and column.
        /// </summary>
        /// <param name="lineNumber">The starting line number where the error occured.</param>
        /// <param name="columnNumber">The starting column where the error occured.</param>
        /// <param name="endLineNumber">The ending line number where the error occured.</param>
        /// <param name="endColumnNumber">The ending column number where the error occured.</param>
        /// <param name="errorCode">Well defined error code.</param>
        /// <param name="description">Message describing the error.</param>
        void LogMessage(int lineNumber, int columnNumber, int endLineNumber, int endColumnNumber, int errorCode, string description);
    }
}
