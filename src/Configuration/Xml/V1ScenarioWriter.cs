/*
 * Writes utterances and analysis results as scenario XML through the inherited field-writing
 * helpers, using the element and attribute names the matching reader dispatches on. SaveUtterance
 * emits one utterance element with audio, transcript and recognition fields. It takes semantics,
 * rule tree, pronunciation and confidence from the first alternate of the first result on each
 * side. WriteAnalyzerResult emits an Analysis element holding the default group, followed by one
 * named Group element per dialog state. Every BeginField is paired with an EndField in the same
 * method, so element nesting follows the call order.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;

namespace Microsoft.Speech.Tools.AppDev.Configuration.Xml
{
    public class V1ScenarioWriter : ScenarioWriter
    {
        #region Fields

        /// <summary>
        /// Shared across writers and handed to the base constructor; it supplies the utterance tag
        /// name.
        /// </summary>
        private static V1ScenarioInfo scenarioInfo = new V1ScenarioInfo();

        #endregion

        #region Constructors and Destructors

        public V1ScenarioWriter()
            : base(scenarioInfo)
        {
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Fields are written in a fixed order, and audio fields only when present. The id
        /// attribute comes right after BeginField, before any child field.
        /// </summary>
        public override void SaveUtterance(Utterance utterance)
        {
            this.BeginField(scenarioInfo.UtteranceTag);
            this.WriteFieldAttribute("id", utterance.Id);

            if (utterance.Audio != null)
            {
                if (utterance.Audio.Uri != null)
                {
                    // The audio URI is written relative to BaseUri. The reader resolves a relative
                    // value against the scenario file's directory.
                    this.WriteField(V1ScenarioInfo.AudioUri, this.BaseUri.MakeRelativeUri(utterance.Audio.Uri).ToString());
                }
                if (!string.IsNullOrEmpty(utterance.Audio.Text))
                {
                    this.WriteField("AudioText", utterance.Audio.Text);
                }
                if (!String.IsNullOrEmpty(utterance.Audio.ContentType))
                {
                    this.WriteField("AudioType", utterance.Audio.ContentType);
                }
            }

            this.WriteField(V1ScenarioInfo.TranscriptText, utterance.Transcript);

            // Transcript-side details appear only when the reference has a first alternate, but
            // the transcript text is written regardless.
            EmmaPhrase emmaPhrase = this.GetFirstPhrase(utterance.Reference);
            if (emmaPhrase != null)
            {
                this.WriteSemantics(V1ScenarioInfo.TranscriptSemantics, emmaPhrase);
                this.WriteRuleTree("TranscriptRuleTree", emmaPhrase);
                this.WritePronunciation("TranscriptPronunciation", emmaPhrase);
                this.WriteField(V1ScenarioInfo.TranscriptConfidence, emmaPhrase.Confidence);
                this.WriteField(V1ScenarioInfo.TranscriptSemanticConfidence, utterance.ReferenceSemanticConfidence);
            }

            emmaPhrase = this.GetFirstPhrase(utterance.Actual);
            if (emmaPhrase != null)
            {
                // The recognition text comes from the result series; the other values come from
                // its first alternate.
                this.WriteField(V1ScenarioInfo.RecoResultTextTag, utterance.Actual.Text);
                this.WriteSemantics(V1ScenarioInfo.RecoResultSemantics, emmaPhrase);
                this.WriteRuleTree("RecoResultRuleTree", emmaPhrase);
                this.WritePronunciation("RecoResultPronunciation", emmaPhrase);
                this.WriteField(V1ScenarioInfo.RecoResultConfidence, emmaPhrase.Confidence);
                this.WriteField(V1ScenarioInfo.RecoResultSemanticConfidence, utterance.ActualSemanticConfidence);
            }
            else if (utterance.Actual != null)
            {
                // A recognition series with no usable alternate still gets zero confidences, but
                // no text or semantics. A null series gets neither.
                this.WriteField(V1ScenarioInfo.RecoResultConfidence, 0.0);
                this.WriteField(V1ScenarioInfo.RecoResultSemanticConfidence, 0.0);
            }

            this.WriteField(V1ScenarioInfo.InGrammar, utterance.InGrammar);
            this.WriteField(V1ScenarioInfo.SemanticsMatch, utterance.SemanticsMatch);
            this.WriteField(V1ScenarioInfo.Weight, utterance.Weight);
            // Utterance-level word errors are written without the rate attribute.
            this.WriteWordError(utterance.WordError, false);
            this.EndField();
        }

        /// <summary>
        /// Returns null when the series is null or empty, or when its first result has no
        /// alternates. Later results and alternates are never written.
        /// </summary>
        private EmmaPhrase GetFirstPhrase(RecoResultSeries recoResultSeries)
        {
            if (recoResultSeries != null && recoResultSeries.Count > 0)
            {
                RecoResult recoResult = recoResultSeries[0];
                var emmaPhrases = recoResult.Alternates;
                if (emmaPhrases != null && emmaPhrases.Length > 0)
                {
                    return emmaPhrases[0];
                }
            }

            return null;
        }

        private void WriteSemantics(string fieldName, EmmaPhrase emmaPhrase)
        {
            // The semantics element is built from the phrase's interpretation element and, like
            // the rule tree, skipped when there is none.
            XElement xElement = CreateXElementForSemantics(fieldName, "", emmaPhrase.InterpretationElement);
            if (xElement != null)
            {
                this.WriteElement(xElement);
            }
        }

        private void WriteRuleTree(string fieldName, EmmaPhrase emmaPhrase)
        {
            // The rule tree is written only when conversion yields an element. Pronunciation below
            // follows the same skip-on-null rule.
            XElement ruleTreeElement = ConvertRuleTree(emmaPhrase.RuleTreeElement, "", emmaPhrase.TopLevelGrammar);
            if (ruleTreeElement != null)
            {
                XElement element = new XElement(fieldName, ruleTreeElement);
                this.WriteElement(element);
            }
        }

        private void WritePronunciation(string fieldName, EmmaPhrase emmaPhrase)
        {
            string pronunciations = GetPronunciation(emmaPhrase.WordUnits);
            if (pronunciations != null)
            {
                this.WriteField(fieldName, pronunciations);
            }
        }

        /// <summary>
        /// Writes an analyzer result instance.
        /// </summary>
        public override void WriteAnalyzerResult(AnalyzerResult analyzerResult)
        {
            this.BeginField("Analysis");

            this.WriteAnalyzerGroupResult(analyzerResult.DefaultGroup);

            // Each dialog state group is wrapped in a Group element named by its key, after the
            // default group.
            foreach (var entry in analyzerResult.DialogStateGroups)
            {
                var analyzerGroupResult = entry.Value;

                this.BeginField("Group");

                this.WriteFieldAttribute("name", entry.Key);

                this.WriteAnalyzerGroupResult(analyzerGroupResult);

                this.EndField();
            }

            this.EndField();
        }

        /// <summary>
        /// A null WordError writes nothing. Analysis groups pass includeRate true and utterances
        /// pass false.
        /// </summary>
        internal void WriteWordError(WordError wordError, bool includeRate)
        {
            if (wordError == null)
            {
                return;
            }

            this.BeginField(V1ScenarioInfo.WordErrorTag);
            this.WriteFieldAttribute("wordCount", wordError.WordCount);
            this.WriteFieldAttribute("insertions", wordError.Insertions);
            this.WriteFieldAttribute("deletions", wordError.Deletions);
            this.WriteFieldAttribute("substitutions", wordError.Substitutions);
            if (includeRate)
            {
                this.WriteFieldAttribute("rate", wordError.Rate);
            }
            this.EndField();
        }

        private void WriteAnalysisConfidenceBins(AnalysisConfidenceBins bins)
        {
            this.BeginField(V1ScenarioInfo.ConfidenceThresholdTag);
            // The reader treats any value other than semantic, in any letter case, as phrase bins.
            this.WriteFieldAttribute("type", bins.IsSemantic ? "semantic" : "phrase");
            foreach (var bin in bins.ConfidenceBins)
            {
                WriteConfidenceBin(bin);
            }
            this.EndField();
        }

        private void WriteConfidenceBin(ConfidenceBin confidenceBin)
        {
            this.BeginField(V1ScenarioInfo.ConfidenceBinTag);
            this.WriteFieldAttribute("threshold", confidenceBin.Threshold);
            this.WriteFieldAttribute("CA_all", confidenceBin.CA_all);
            this.WriteFieldAttribute("FA_all", confidenceBin.FA_all);
            this.WriteFieldAttribute("CR_all", confidenceBin.CR_all);
            this.WriteFieldAttribute("FR_all", confidenceBin.FR_all);
            this.WriteFieldAttribute("CA_in", confidenceBin.CA_in);
            this.WriteFieldAttribute("FA_in", confidenceBin.FA_in);
            this.WriteFieldAttribute("FR_in", confidenceBin.FR_in);
            this.WriteFieldAttribute("CR_out", confidenceBin.CR_out);
            this.WriteFieldAttribute("FA_out", confidenceBin.FA_out);
            // The five count attributes are written but have no entry in the reader's bin map, so
            // they are not read back.
            this.WriteFieldAttribute("CA_in_count", confidenceBin.CA_in_count);
            this.WriteFieldAttribute("FA_in_count", confidenceBin.FA_in_count);
            this.WriteFieldAttribute("FR_in_count", confidenceBin.FR_in_count);
            this.WriteFieldAttribute("CR_out_count", confidenceBin.CR_out_count);
            this.WriteFieldAttribute("FA_out_count", confidenceBin.FA_out_count);
            this.EndField();
        }

        /// <summary>
        /// Group content order is: word error with rate, phrase error, semantic error,
        /// out-of-grammar list, extensions, then each confidence threshold set.
        /// </summary>
        internal void WriteAnalyzerGroupResult(AnalyzerGroupResult groupResult)
        {
            this.WriteWordError(groupResult.WordError, true);
            this.WritePhraseError(V1ScenarioInfo.PhraseErrorTag, groupResult.PhraseError);
            this.WritePhraseError(V1ScenarioInfo.SemanticErrorTag, groupResult.SemanticError);
            this.WriteOutOfGrammar(groupResult);
            this.WriteExtensions(groupResult.Extensions);
            foreach (var bins in groupResult.ConfidenceBinsList)
            {
                this.WriteAnalysisConfidenceBins(bins);
            }
        }

        internal void WritePhraseError(string elementName, PhraseError phraseError)
        {
            if (phraseError != null)
            {
                this.BeginField(elementName);                                
                // phraseCount and rate are derived here. For example, 3 correct and 1 incorrect
                // give phraseCount 4 and rate 0.25. A null PhraseError writes nothing.
                int phraseCount = phraseError.Correct + phraseError.Incorrect;
                this.WriteFieldAttribute("phraseCount", phraseCount);
                this.WriteFieldAttribute("correct", phraseError.Correct);
                this.WriteFieldAttribute("incorrect", phraseError.Incorrect);
                double errorRate = (double)phraseError.Incorrect / phraseCount;
                this.WriteFieldAttribute("rate", errorRate);
                this.EndField();
            }
        }

        private void WriteOutOfGrammar(AnalyzerGroupResult groupResult)
        {
            // OutOfGrammar is always written, even with no phrases, carrying the group's total.
            this.BeginField(V1ScenarioInfo.OutOfGrammarTag);
            this.WriteFieldAttribute("total", groupResult.OutOfGrammarPhraseCount);

            var orderedPhraseCounts = CreateOogList(groupResult);
            
            // Each phrase becomes a Phrase element with count as its only attribute and the phrase
            // as text, matching the reader's first-attribute check.
            foreach (var pair in orderedPhraseCounts)
            {
                this.BeginField(V1ScenarioInfo.PhraseTag);
                this.WriteFieldAttribute("count", pair.Value);
                this.WriteFieldValue(pair.Key);
                this.EndField();
            }

            this.EndField();
        }

        private void WriteExtensions(IDictionary<string, XElement> extensions)
        {
            if (extensions == null)
            {
                return;
            }

            var sortedKeys = new List<string>(extensions.Keys);
            // Ordinal sorting makes extension order independent of the dictionary's enumeration
            // order.
            sortedKeys.Sort(StringComparer.Ordinal);

            foreach (string key in sortedKeys)
            {
                BeginField("Extension");
                WriteFieldAttribute("Name", key);
                WriteElement(extensions[key]);
                EndField();
            }
        }

        #endregion
    }
}
