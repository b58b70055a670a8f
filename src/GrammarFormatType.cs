namespace Microsoft.Speech.Tools.AppDev
{
    using System;

    /// <summary>
    /// Defines the type of grammar file format supported by the SDK tools.
    /// </summary>
    public enum GrammarFormatType
    {
        /// <summary>
        /// An XML based grammar format. For details please refer to the 
        /// "Speech Recognition Grammar Specification Version 1.0" at
        /// http://www.w3.org/TR/speech-grammar/
        /// </summary>
        SRGS,

        /// <summary>
        /// The format as made popular by the toolkit developed by
        /// Carnegie Mellon Universty. For details please refer to
        /// "Language Modeling" section at
        /// http://www.speech.cs.cmu.edu/SLM_info.html
        /// </summary>
        ARPA
    }
}
