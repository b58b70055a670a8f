/*
 * Accumulates word-level edit counts (insertions, deletions and substitutions) against a word
 * count. UpdateResult adds another object's counts into this one, and Rate gives the number of
 * errors per word.
 */
namespace Microsoft.Speech.Tools.AppDev.Configuration {
    /// <summary>
    /// Word error object.
    /// </summary>
    public class WordError {
        /// <summary>
        /// Gets or sets the number of words in the utterance.
        /// </summary>
        public int WordCount { get; set; }

        /// <summary>
        /// Gets or sets the insertion count.
        /// </summary>
        public int Insertions { get; set; }

        /// <summary>
        /// Gets or sets the deletion count.
        /// </summary>
        public int Deletions { get; set; }

        /// <summary>
        /// Gets or sets the substitution count.
        /// </summary>
        public int Substitutions { get; set; }

        /// <summary>
        /// Gets the decimal rate of result incorrectness.
        /// </summary>
        public double Rate {
            // For example, 10 words with 1 deletion, 1 insertion and 1 substitution give 0.3.
            // Insertions can push the rate above 1. A zero word count gives NaN when there are no
            // errors and infinity when there are some.
            get { return (double)(this.Deletions + this.Insertions + this.Substitutions) / this.WordCount; }
        }

        internal void UpdateResult(WordError wordError) {
            // All four counts are summed, so the combined rate is weighted by word count rather
            // than being an average of rates. For example, 1 error in 2 words plus 0 in 8 gives
            // 0.1, not 0.25.
            this.WordCount += wordError.WordCount;
            this.Deletions += wordError.Deletions;
            this.Insertions += wordError.Insertions;
            this.Substitutions += wordError.Substitutions;
        }
    }
}
