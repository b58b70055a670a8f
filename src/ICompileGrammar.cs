namespace Microsoft.Speech.Tools.AppDev
{
    using System.IO;

    /// <summary>
    /// Defines a means of validating and compiling the given grammar content.
    /// </summary>
    public interface ICompileGrammar
    {
        /// <summary>
        /// Validates and compiles the given grammar contents, reporting any errors. Depending
        /// on the type of grammar provided, the cfgStream may be null. The log is used to report
        /// validation errors, while the cfgStream should contain the grammar in a CFG format which
        /// is is used in the compilation process.
        /// </summary>
        /// <param name="sourceStream">Source grammar stream.</param>
        /// <param name="cfgStream">CFG grammar stream.</param>
        /// <param name="contentType">Type of file of sourceStream.</param>
        /// <param name="errorLogger">Logger used to report errors, if any in the source stream.</param>
        void ValidateAndCompileContent(Stream sourceStream, Stream cfgStream, GrammarFormatType contentType, ILineInfoErrorLogger errorLogger);
    }
}
