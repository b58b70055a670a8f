/*
 * Describes the V1 scenario layout: tag names for results, errors, confidence bins and utterance
 * fields, the V1 namespace, and the Utterances list tag. Sequence and configuration elements are
 * switched off, so ScenarioWriter.BeginSave writes no configuration entries for this layout.
 */
namespace Microsoft.Speech.Tools.AppDev.Configuration.Xml
{
    using System.Xml;

    internal class V1ScenarioInfo : ScenarioInfo
    {
        /// <summary>
        /// Returned by Namespace, so every element that ScenarioWriter writes with this info uses
        /// it.
        /// </summary>
        internal const string V1Namespace = "";
        internal const string ResultTag = "Result";
        internal const string WordErrorTag = "WordError";
        internal const string PhraseErrorTag = "PhraseError";
        internal const string SemanticErrorTag = "SemanticError";
        internal const string OutOfGrammarTag = "OutOfGrammar";
        internal const string PhraseTag = "Phrase";
        internal const string ConfidenceThresholdTag = "ConfidenceThreshold";
        internal const string ConfidenceBinTag = "Bin";
        internal const string RecoResultTextTag = "RecoResultText";
        internal const string TranscriptText = "TranscriptText";
        internal const string RecoResultConfidence = "RecoResultConfidence";
        internal const string TranscriptConfidence = "TranscriptConfidence";
        internal const string SemanticsMatch = "SemanticsMatch";
        internal const string InGrammar = "InGrammar";
        internal const string Weight = "Weight";
        internal const string AudioUri = "AudioUri";
        internal const string RecoResultSemantics = "RecoResultSemantics";
        internal const string TranscriptSemantics = "TranscriptSemantics";
        internal const string TranscriptSemanticConfidence = "TranscriptSemanticConfidence";
        internal const string RecoResultSemanticConfidence = "RecoResultSemanticConfidence";
        internal const string WordError = "WordError";

        internal override string UtterancesTag
        {
            get { return "Utterances"; }
        }

        internal override string Namespace
        {
            get { return V1Namespace; }
        }

        /// <summary>
        /// Reports that the V1 layout has no sequence elements; ScenarioWriter itself does not read
        /// this flag.
        /// </summary>
        internal override bool AllowSequenceElements
        {
            get { return false; }
        }

        /// <summary>
        /// Because this returns false, BeginSave skips WriteConfiguration for V1 output.
        /// </summary>
        internal override bool AllowConfigurationElements
        {
            get { return false; }
        }
    }
}
