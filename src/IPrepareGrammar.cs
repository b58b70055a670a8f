namespace Microsoft.Speech.Tools.AppDev
{
    using System.IO;

    /// <summary>
    /// Defines a means of converting grammar input to CFG format in both in context-free grammar
    /// (cfg) and context-free-postprocessing grammar (cfgpp) formats.
    /// </summary>
    public interface IPrepareGrammar
    {
        /// <summary>
        /// Converts the given grammar input to CFG contents. The grammar contents are written into the
        /// streams.
        /// </summary>
        /// <param name="cfgStream">Stream for the resulting cfg grammar.</param>
        /// <param name="cfgppStream">Stream for the resulting cfgpp grammar.</param>
        void PrepareGrammar(Stream cfgStream, Stream cfgppStream);
    }
}
