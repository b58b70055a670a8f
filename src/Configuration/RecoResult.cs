/*
 * Holds one recognition response: the source WebRecoEmma with its status, raw XML and session and
 * request ids, plus the alternate phrases extracted from it. It can also wrap a single EmmaPhrase,
 * in which case only the alternates and the result element are set, or start empty and be filled
 * in later. Text reports the token of the first alternate.
 */
namespace Microsoft.Speech.Tools.AppDev.Configuration {
    using Microsoft.Speech.Tools.AppDev.GrammarProvider;
    using System.Linq;
    using System.Xml.Linq;

    /// <summary>
    /// A container of a recognition phrase and its contents.
    /// </summary>
    public class RecoResult {
        /// <summary>
        /// Initializes a new instance of the <see cref="RecoResult"/> class.
        /// </summary>
        /// <param name="webRecoEmma">The web reco EMMA.</param>
        public RecoResult(WebRecoEmma webRecoEmma) {
            // An empty prefix is passed on to alternate extraction.
            this.SetRecoResult(webRecoEmma, string.Empty);
        }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="RecoResult"/> class.
        /// </summary>
        /// <param name="emmaPhrase">The emma phrase.</param>
        public RecoResult(EmmaPhrase emmaPhrase) {
            // This path leaves EmmaRecoResult, RawData and both ids null, and HasError false.
            this.Alternates = new[] { emmaPhrase };
            this.RecoResultElement = emmaPhrase.InterpretationElement;
        }

        /// <summary>
        /// Leaves every member unset; Text returns null until Alternates is assigned.
        /// </summary>
        public RecoResult() {
        }

        internal void SetRecoResult(WebRecoEmma webRecoEmma, string prefix) {
            this.EmmaRecoResult = webRecoEmma;
            // Only a status equal to ERROR, ignoring case, counts as an error; any other status,
            // including null, does not.
            this.HasError = WebRecoEmma.StatusERROR.Equals(webRecoEmma.Status, System.StringComparison.OrdinalIgnoreCase);
            this.RecoResultElement = webRecoEmma.RecoElement;
            this.RawData = webRecoEmma.RawData;
            this.SessionId = webRecoEmma.SessionId;
            this.RequestId = webRecoEmma.RequestId;
            // Alternates are read from EmmaRecoResult, which is why that property is assigned
            // first.
            this.Alternates = EmmaPhrase.GetAlternates(this.EmmaRecoResult, prefix);
        }

        /// <summary>
        /// Gets a value indicating whether this <see cref="RecoResult"/> has error.
        /// </summary>
        public bool HasError {
            get;
            protected set;
        }

        /// <summary>
        /// Gets the identifier of the web reco service request.
        /// </summary>
        public string RequestId {
            get;
            private set;
        }

        /// <summary>
        /// Gets the web reco service session identifier.
        /// </summary>
        public string SessionId {
            get;
            private set;
        }

        /// <summary>
        /// Gets or sets the reco result element.
        /// </summary>
        internal XElement RecoResultElement {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the Emma <see cref="WebRecoEmma"/> recognition result.
        /// </summary>
        internal WebRecoEmma EmmaRecoResult {
            get;
            set;
        }

        /// <summary>
        /// Gets the recognition alternates.
        /// </summary>
        public EmmaPhrase[] Alternates {
            get;
            internal set;
        }

        /// <summary>
        /// Gets the raw Xml response string.
        /// </summary>
        public string RawData {
            get;
            internal set;
        }

        public string Text {
            get {
                // Null when there are no alternates; otherwise the first alternate's token.
                if (Alternates == null || Alternates.Count() == 0) {
                    return null;
                }

                return Alternates[0].Token;
            }
        }
    }
}
