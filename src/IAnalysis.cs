namespace Microsoft.Speech.Tools.AppDev
{
    using Microsoft.Speech.Tools.AppDev.Configuration;

    /// <summary>
    /// An analysis interface.
    /// </summary>
    public interface IAnalysis
    {
        /// <summary>
        /// Provides analysis of the recognized results.
        /// </summary>
        /// <param name="utterance">The recognized object.</param>
        void UtteranceProcessed(Utterance utterance);

        /// <summary>
        /// Perform the relevant analysis based on the analyzer results.
        /// </summary>
        /// <param name="analyzerResult">The Analyzer result object.</param>
        void AnalysisFinished(AnalyzerResult analyzerResult);
    }
}
