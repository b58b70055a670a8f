namespace Microsoft.Speech.Tools.AppDev
{
    /// <summary>
    /// The content type of a grammar file.
    /// </summary>
    public enum GrammarContentType
    {
        /// <summary>
        /// No defined type.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Speech recognition grammar specification.
        /// </summary>
        SRGS,

        /// <summary>
        /// Context free grammar.
        /// </summary>
        CFG,

        /// <summary>
        /// Pronunciation lexicon specification.
        /// </summary>
        PLS
    }
}
