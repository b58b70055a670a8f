/*
 * Collects recognition results in arrival order and exposes them as an enumerable, indexable
 * sequence. AddRecoResult is the only way to add a result, and it raises the series error flag
 * when an added result has an error. Text joins the text of each result with spaces.
 */
namespace Microsoft.Speech.Tools.AppDev.Configuration {
    using System.Collections;
    using System.Collections.Generic;
    using System.Text;
    
    /// <summary>
    /// Represents a series of ASR service method responses.
    /// </summary>
    public class RecoResultSeries : IEnumerable<RecoResult> {
        /// <summary>
        /// The actual recognition results series.
        /// </summary>
        private List<RecoResult> recoResults = new List<RecoResult>();

        /// <summary>
        /// Any web service method result contained in this series has errors.
        /// </summary>
        public bool HasError { get; set; }

        /// <summary>
        /// Gets the text of the selected best alternate from all responses.
        /// </summary>
        /// <value>The text.</value>
        public string Text {
            get {
                // An empty series yields null rather than an empty string.
                if (this.Count == 0) {
                    return null;
                }

                var builder = new StringBuilder();

                foreach (RecoResult recoResult in this) {
                    // A space goes before every result once the builder holds any text. For
                    // example, results with texts hello and world give hello world.
                    if (builder.Length != 0) {
                        builder.Append(" ");
                    }

                    builder.Append(recoResult.Text);
                }

                return builder.ToString();
            }
        }

        /// <summary>
        /// Gets the count of all responses.
        /// </summary>
        public int Count {
            get { return recoResults.Count; }
        }

        /// <summary>
        /// Gets the <see cref="RecoResult"/> at the specified index.
        /// </summary>
        public RecoResult this[int index] {
            get {
                return recoResults[index];
            }
        }

        /// <summary>
        /// Adds the reco result to the series container.
        /// </summary>
        /// <param name="recoResult">The reco result.</param>
        public void AddRecoResult(RecoResult recoResult) {
            recoResults.Add(recoResult);
            // Only ever set to true here, never cleared, so one failed result marks the whole
            // series. The public setter can still change it.
            if (recoResult.HasError) {
                this.HasError = true;
            }
        }

        #region IEnumerable<RecoResult> Members

        public IEnumerator<RecoResult> GetEnumerator() {
            return recoResults.GetEnumerator();
        }

        #region IEnumerable Members

        /// <summary>
        /// The non-generic enumerator delegates to the generic one.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator() {
            return this.GetEnumerator();
        }

        #endregion

        #endregion

    }
}
