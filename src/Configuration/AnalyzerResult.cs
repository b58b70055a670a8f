/*
 * Accumulates analysis statistics per group. AnalyzerResult feeds each utterance to a default
 * group and, when the utterance has a dialog state id, to a group for that state created on first
 * use. AnalyzerGroupResult sums word, character, phrase and semantic errors, counts in- and
 * out-of-grammar utterances, tallies out-of-grammar transcripts and fills two confidence-bin
 * tables. Callers run UpdateResult and UpdateOogResult for every utterance, then FinalizeResult
 * once, which turns the bin counts into cumulative rates.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace Microsoft.Speech.Tools.AppDev.Configuration
{
    public class AnalyzerGroupResult
    {
        /// <summary>
        /// Keyed by exact transcript text with the default case-sensitive comparer, so differently
        /// cased phrases are counted apart.
        /// </summary>
        private Dictionary<string, int> outOfGrammarPhraseMap;
        private int minThreshold;
        private int maxThreshold;
        private int thresholdStep;

        /// <summary>
        /// The thresholds are only stored here and passed on to the confidence-bin tables made at
        /// the first single-reco update.
        /// </summary>
        public AnalyzerGroupResult(string name, int minThreshold, int maxThreshold, int thresholdStep)
            : this()
        {
            this.Name = name;
            this.minThreshold = minThreshold;
            this.maxThreshold = maxThreshold;
            this.thresholdStep = thresholdStep;
        }

        /// <summary>
        /// Leaves thresholds at zero, CharacterError and SemanticError null and the bin list empty;
        /// UpdateResult creates these lazily.
        /// </summary>
        public AnalyzerGroupResult()
        {
            this.WordError = new WordError();
            this.PhraseError = new PhraseError();
            this.outOfGrammarPhraseMap = new Dictionary<string, int>();
            this.ConfidenceBinsList = new List<AnalysisConfidenceBins>();
            this.Extensions = new Dictionary<string, XElement>();
        }

        public string Name { get; set; }

        public WordError WordError { get; set; }

        public WordError CharacterError { get; set; }

        public PhraseError PhraseError { get; set; }

        public PhraseError SemanticError { get; set; }

        public Dictionary<string, int> OutOfGrammarPhraseMap
        {
            get
            {
                return this.outOfGrammarPhraseMap;
            }

            set
            {
                this.outOfGrammarPhraseMap = value;
            }
        }

        public int OutOfGrammarPhraseCount
        {
            get
            {
                return this.GetOutOfGrammarPhraseCount();
            }
        }
        public int TotalUtterancesProcessed { get; set; }

        public int InGrammarProcessed { get; set; }

        public int OutOfGrammarProcessed { get; set; }

        public IList<AnalysisConfidenceBins> ConfidenceBinsList { get; set; }

        // Extended data from analyzer implementations.
        public IDictionary<string, XElement> Extensions { get; private set; }

        public void UpdateResult(Utterance utterance, bool multiReco, bool recoHasResult)
        {
            // An utterance counts toward phrase accuracy only when its word alignment has no
            // insertion, deletion or substitution.
            bool includeForPhrase = (utterance.WordError.Insertions == 0 && utterance.WordError.Deletions == 0
                                    && utterance.WordError.Substitutions == 0);

            this.WordError.UpdateResult(utterance.WordError);
            // Include may not be the best name.  Should be, there were the recognizer heard what the user said.
            this.PhraseError.UpdateResult(includeForPhrase);
            // CharacterError is created on the first utterance that carries one, so it stays null
            // if none did.
            if (utterance.CharacterError != null)
            {
                if (this.CharacterError == null)
                {
                    this.CharacterError = new WordError();
                }

                this.CharacterError.UpdateResult(utterance.CharacterError);
            }

            // Counted for multi-reco too, unlike InGrammarProcessed and OutOfGrammarProcessed
            // below, so FinalizeResult's total can be smaller than this.
            this.TotalUtterancesProcessed++;

            if (multiReco)
            {
                // SemanticError/ConfidenceBins roll up not yet defined for multi-reco
                return;
            }

            // Calculate Semantic Scores
            if (this.SemanticError == null)
            {
                this.SemanticError = new PhraseError();
            }

            // Index 0 bins by recognition confidence and index 1 by semantic confidence; both
            // judge correctness by semantics match.
            if (this.ConfidenceBinsList.Count == 0)
            {
                this.ConfidenceBinsList.Add(new AnalysisConfidenceBins(false, minThreshold, maxThreshold, thresholdStep)); // false for recognition
                this.ConfidenceBinsList.Add(new AnalysisConfidenceBins(true, minThreshold, maxThreshold, thresholdStep));
            }

            bool semanticsMatch = utterance.SemanticsMatch.Value;
            double maxConfidence = recoHasResult ? utterance.Actual[0].Alternates[0].Confidence : 0.0;
            bool inGrammar = utterance.InGrammar.Value;

            this.SemanticError.UpdateResult(utterance.SemanticsMatch.Value);

            // Update Analysis BinResults
            foreach (AnalysisConfidenceBins bins in this.ConfidenceBinsList)
            {
                bins.UpdateResult(utterance, recoHasResult, semanticsMatch);
            }

            // These two counts, not TotalUtterancesProcessed, are the denominators FinalizeResult
            // hands to the bins.
            if (inGrammar)
            {
                this.InGrammarProcessed++;
            }
            else
            {
                this.OutOfGrammarProcessed++;
            }
        }

        public void UpdateOogResult(Utterance utterance)
        {
            // Update OutOfGrammarPhrase;
            string expectedPhrase = utterance.Transcript;

            // Only out-of-grammar utterances with a non-blank transcript are tallied.
            if (!utterance.InGrammar.Value && !string.IsNullOrWhiteSpace(expectedPhrase))
            {
                if (!this.outOfGrammarPhraseMap.ContainsKey(expectedPhrase))
                {
                    this.outOfGrammarPhraseMap.Add(expectedPhrase, 1);
                }
                else
                {
                    this.outOfGrammarPhraseMap[expectedPhrase]++;
                }
            }
        }

        /// <summary>
        /// Must follow the last UpdateResult; the bin tables rewrite their counts, so a second call
        /// would accumulate them again.
        /// </summary>
        internal void FinalizeResult()
        {
            int total = this.InGrammarProcessed + this.OutOfGrammarProcessed;
            foreach (AnalysisConfidenceBins bins in this.ConfidenceBinsList)
            {
                bins.FinalizeResult(total, this.InGrammarProcessed, this.OutOfGrammarProcessed);
            }
        }

        /// <summary>
        /// Sums the occurrences of every phrase, not the number of distinct phrases: {"call home":
        /// 2, "help": 1} gives 3.
        /// </summary>
        private int GetOutOfGrammarPhraseCount()
        {
            int totalCount = 0;
            foreach (var phraseCount in this.OutOfGrammarPhraseMap)
            {
                totalCount += phraseCount.Value;
            }
            return totalCount;
        }
    }

    public class AnalyzerResult
    {
        private int minThreshold;
        private int maxThreshold;
        private int thresholdStep;

        /// <summary>
        /// This constructor leaves DefaultGroup null and the thresholds zero, so DefaultGroup must
        /// be set before UpdateResult or UpdateOogResult.
        /// </summary>
        public AnalyzerResult()
        {
            this.DialogStateGroups = new Dictionary<string, AnalyzerGroupResult>();
        }

        public AnalyzerResult(int minThreshold, int maxThreshold, int thresholdStep)
            : this()
        {
            this.minThreshold = minThreshold;
            this.maxThreshold = maxThreshold;
            this.thresholdStep = thresholdStep;

            this.DefaultGroup = new AnalyzerGroupResult(null, minThreshold, maxThreshold, thresholdStep);
        }

        public Dictionary<string, AnalyzerGroupResult> DialogStateGroups { get; private set; }

        public AnalyzerGroupResult DefaultGroup { get; set; }

        /// <summary>
        /// Null or empty ids throw, while a whitespace-only id would get its own group; the update
        /// methods skip whitespace ids before calling this.
        /// </summary>
        public AnalyzerGroupResult GetDialogStateGroup(string dialogStateId)
        {
            if (string.IsNullOrEmpty(dialogStateId))
            {
                throw new ArgumentNullException("dialogStateId");
            }

            AnalyzerGroupResult group;
            if (!this.DialogStateGroups.TryGetValue(dialogStateId, out group))
            {
                group = new AnalyzerGroupResult(dialogStateId, this.minThreshold, this.maxThreshold, this.thresholdStep);
                this.DialogStateGroups.Add(dialogStateId, group);
            }

            return group;
        }

        /// <summary>
        /// Each utterance is counted in the default group and in at most one dialog-state group.
        /// </summary>
        public void UpdateResult(Utterance utterance, bool multiReco, bool recoHasResult)
        {
            this.DefaultGroup.UpdateResult(utterance, multiReco, recoHasResult);

            if (!string.IsNullOrWhiteSpace(utterance.DialogStateId))
            {
                AnalyzerGroupResult dialogStateGroup = this.GetDialogStateGroup(utterance.DialogStateId);
                dialogStateGroup.UpdateResult(utterance, multiReco, recoHasResult);
            }
        }

        public void UpdateOogResult(Utterance utterance)
        {
            this.DefaultGroup.UpdateOogResult(utterance);

            if (!string.IsNullOrWhiteSpace(utterance.DialogStateId))
            {
                AnalyzerGroupResult dialogStateGroup = this.GetDialogStateGroup(utterance.DialogStateId);
                dialogStateGroup.UpdateOogResult(utterance);
            }
        }

        /// <summary>
        /// Finalizes the default group and every dialog-state group; call it once, after the last
        /// update.
        /// </summary>
        public void FinalizeResult()
        {
            this.DefaultGroup.FinalizeResult();

            foreach (var dialogStateGroup in this.DialogStateGroups)
            {
                dialogStateGroup.Value.FinalizeResult();
            }
        }
    }
}
