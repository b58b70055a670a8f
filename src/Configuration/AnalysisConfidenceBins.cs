/*
 * Builds a table of confidence-threshold bins and fills it with acceptance and rejection
 * statistics. UpdateResult drops each utterance into the bin for its top confidence (recognition
 * or semantic, chosen by IsSemantic) and counts it as a correct or false accept or reject.
 * FinalizeResult, called once after all utterances, turns those per-bin counts into cumulative
 * counts and rates, treating each bin's threshold as the acceptance cut-off.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Microsoft.Speech.Tools.AppDev.Configuration
{
    public class AnalysisConfidenceBins
    {
        private int minThreshold;
        private int maxThreshold;
        private int thresholdStep;

        public AnalysisConfidenceBins(bool isSemantic)
        {
            this.IsSemantic = isSemantic;
            this.ConfidenceBins = new List<ConfidenceBin>();
        }

        internal AnalysisConfidenceBins(bool isSemantic, int minThreshold, int maxThreshold, int thresholdStep)
        {
            this.IsSemantic = isSemantic;
            this.minThreshold = minThreshold;
            this.maxThreshold = maxThreshold;
            this.thresholdStep = thresholdStep;

            // Initialize thresholds&bins
            this.ConfidenceBins = new List<ConfidenceBin>();

            // With minThreshold 0, maxThreshold 100 and thresholdStep 5 this makes 21 bins
            // labelled 0.00, 0.05 up to 1.00; thresholdStep must be positive for the loop to end.
            for (int i = minThreshold; i <= maxThreshold; i += thresholdStep)
            {
                ConfidenceBin confidenceBin = new ConfidenceBin();
                var threshold = (double)i / maxThreshold;
                confidenceBin.Threshold = threshold.ToString("0.00", CultureInfo.InvariantCulture);
                this.ConfidenceBins.Add(confidenceBin);
            }
        }

        public bool IsSemantic { get; private set; }

        public IList<ConfidenceBin> ConfidenceBins { get; private set; }

        internal void UpdateResult(Utterance utterance, bool recoHasResult, bool correct)
        {
            // With no result the confidence is 0.0, so the utterance lands in the lowest bin;
            // Actual[0].Alternates[0] is read only when recoHasResult is true.
            double maxConfidence = recoHasResult ? (this.IsSemantic ? utterance.ActualSemanticConfidence.Value : utterance.Actual[0].Alternates[0].Confidence) : 0.0;
            bool inGrammar = utterance.InGrammar.Value;

            // Get ConfidenceBin
            var bin = this.GetConfidenceBin(maxConfidence);

            // In grammar: correct is a correct accept, a wrong result a false accept, no result a
            // false reject. Out of grammar: correct is a correct reject, anything else a false
            // accept.
            if (inGrammar)
            {
                if (correct)
                {
                    bin.CA_in_count++;
                }
                else if (recoHasResult)
                {
                    bin.FA_in_count++;
                }
                else
                {
                    bin.FR_in_count++;
                }
            }
            else
            {
                if (correct)
                {
                    bin.CR_out_count++;
                }
                else
                {
                    bin.FA_out_count++;
                }
            }
        }

        internal void FinalizeResult(int uttCount, int inGrammarCount, int outOfGrammarCount)
        {
            var bins = this.ConfidenceBins;

            var sum_CA = 0;
            var sum_FA_in = 0;
            var sum_FA_out = 0;

            // first complete rev cumsum
            for (int i = bins.Count - 1; i >= 0; i--)
            {
                // first complete rev cumsum
                sum_CA += bins[i].CA_in_count;
                sum_FA_in += bins[i].FA_in_count;
                sum_FA_out += bins[i].FA_out_count;
                bins[i].CA_all = (double)sum_CA / uttCount;
                bins[i].CA_in = (double)sum_CA / inGrammarCount;
                bins[i].FA_all = (double)(sum_FA_in + sum_FA_out) / uttCount;
                bins[i].FA_in = (double)sum_FA_in / inGrammarCount;
                bins[i].FA_out = (double)sum_FA_out / outOfGrammarCount;
                bins[i].Correct = sum_CA;
                bins[i].Incorrect = sum_FA_in + sum_FA_out;
            }

            var sum_FR = 0;
            var sum_CR = 0;
            // then forward cumsum, and convert to rates
            for (int i = 0; i < bins.Count; i++)
            {
                sum_FR += bins[i].FR_in_count;
                sum_CR += bins[i].CR_out_count;
                bins[i].FR_in_count = sum_FR;
                bins[i].CR_out_count = sum_CR;
                bins[i].FR_all = (double)sum_FR / uttCount;
                bins[i].FR_in = (double)sum_FR / inGrammarCount;
                bins[i].CR_all = (double)sum_CR / uttCount;
                bins[i].CR_out = (double)sum_CR / outOfGrammarCount;
                bins[i].Correct += sum_CR;
                bins[i].Incorrect += sum_FR;

                sum_FR += bins[i].FA_in_count + bins[i].CA_in_count;
                sum_CR += bins[i].FA_out_count;
            }

            //
            // Further cumulative sums: we want FR_in, CR_out values inside *before* we compute
            // those remaining stats.  We also need to get the sums again.
            //
            sum_CA = 0;
            sum_FA_in = 0;
            sum_FA_out = 0;

            // first complete rev cumsum
            for (int i = bins.Count - 1; i >= 0; i--)
            {
                // first complete rev cumsum
                sum_CA = sum_CA + bins[i].CA_in_count;
                sum_FA_in = sum_FA_in + bins[i].FA_in_count;
                sum_FA_out = sum_FA_out + bins[i].FA_out_count;
                bins[i].CA_in_count = sum_CA;
                bins[i].FA_in_count = sum_FA_in;
                bins[i].FA_out_count = sum_FA_out;
            }
        }

        private ConfidenceBin GetConfidenceBin(double confidenceScore)
        {
            if (confidenceScore < 0)
            {
                confidenceScore = 0;
            }
            else if (confidenceScore > 1)
            {
                confidenceScore = 1;
            }

            // Clamped to 0..1 first. With min 0, max 100 and step 5, confidence 0.47 gives
            // floor(9.4) = 9, the 0.45 bin, and 1.0 gives 20, the last bin; a confidence below
            // the minimum goes to the first bin.
            int index = Math.Max(0, (int)Math.Floor(((decimal)confidenceScore * maxThreshold - minThreshold) / thresholdStep));
            return this.ConfidenceBins[index];
        }
    }
}
