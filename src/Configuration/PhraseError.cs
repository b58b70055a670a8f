/*
 * Counts correct and incorrect phrase results. UpdateResult tallies one outcome per call, and Rate
 * divides the incorrect count by the total.
 */
namespace Microsoft.Speech.Tools.AppDev.Configuration {
    /// <summary>
    /// A data object of phrase error rate.
    /// </summary>
    public class PhraseError {
        /// <summary>
        /// Total count of correct and incorrect results.
        /// </summary>
        public int PhraseCount {
            get { return this.Correct + this.Incorrect; }
        }

        /// <summary>
        /// Count of correct results.
        /// </summary>
        public int Correct { get; set; }
        
        /// <summary>
        /// Count of incorrect results.
        /// </summary>
        public int Incorrect { get; set; }

        /// <summary>
        /// Decimal ratio of incorrect results and total count.
        /// </summary>
        /// <value>The rate of incorrect results.</value>
        public double Rate {
            // For example, 3 correct and 1 incorrect give 0.25. With no results both counts are 0,
            // and the floating-point division gives NaN.
            get { return (double)this.Incorrect / this.PhraseCount; }
        }

        internal void UpdateResult(bool isCorrect) {
            if (isCorrect) {
                ++this.Correct;
            }
            else {
                ++this.Incorrect;
            }
        }
    }
}
