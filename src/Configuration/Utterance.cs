/*
 * Models one test utterance. It holds the id, transcript, audio and dialog state, the recognition
 * output (Actual), the reference output (Reference), and scores computed from them such as word
 * and character error, semantic confidences and grammar and semantics match. SetRecoResult appends
 * a WebRecoEmma response to one of the two series, creating that series on first use. HasError
 * reports an error on either side, and UnescapeId turns ids containing underscore-hex escapes back
 * into display text.
 */
namespace Microsoft.Speech.Tools.AppDev.Configuration {
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Xml.Linq;

    /// <summary>
    /// Utterance model object.
    /// </summary>
    public class Utterance {
        /// <summary>
        /// Pattern to match escape hex sequences.
        /// </summary>
        private static string pattern = "(?<before>(.*?))_(?<escaped>([0-9A-Fa-f]{4}))(?<after>([^_]*))";

        /// <summary>
        /// Id regex compiled for reuse.
        /// </summary>
        private static Regex regex = new Regex(
            pattern,
            RegexOptions.Compiled | RegexOptions.CultureInvariant);


        /// <summary>
        /// Initializes a new instance of the Utterance class.
        /// </summary>
        public Utterance() {            
            // Both are created here. RequestInfo starts non-null, and Extensions is never null
            // because its setter is private.
            this.RequestInfo = new RecoRequestInfo();
            this.Extensions = new Dictionary<string, XElement>();
        }

        /// <summary>
        /// Created per instance and returned by SourceSpanInfo.
        /// </summary>
        protected readonly ISourceSpanInfo SourceSpan = new AppDevToolsLogExtendedInfo();

        /// <summary>
        /// Revert the <c>Id</c> to the original string for display.
        /// </summary>
        /// <param name="target"> The string to be reverted. </param>
        /// <returns> The string reverted. </returns>
        public static string UnescapeId(string target) {
            // Null, empty and whitespace-only ids are returned unchanged.
            if (String.IsNullOrWhiteSpace(target)) {
                return target;
            }

            // Simple replace need to do if no non-alphanumeric character is escaped.
            int escape = target.IndexOf('_');
            // Without an underscore there can be no escape, so the regex is never run.
            if (escape < 0) {
                return target;
            }

            StringBuilder result = new StringBuilder();
            // Each match takes, lazily, the text before an underscore, the four hex digits after
            // it, and the following run of non-underscore characters. For example, ab_0041cd gives
            // before ab, escaped 0041 turned into A, and after cd, so the result is abAcd.
            var match = regex.Match(target);

            if (match.Success) {
                int end = 0;
                do {
                    result.Append(match.Groups["before"].Value);
                    // The four hex digits are read as a code point. A surrogate value from D800 to
                    // DFFF is no character on its own, so its underscore and digits are kept as text.
                    int code = Convert.ToInt32(match.Groups["escaped"].Value, 16);
                    result.Append(Char.IsSurrogate((char)code) ? "_" + match.Groups["escaped"].Value : Char.ConvertFromUtf32(code));
                    result.Append(match.Groups["after"].Value);
                    end = match.Index + match.Length;
                    match = match.NextMatch();
                } while (match.Success);

                // Text after the last match, such as _ef in ab_0041cd_ef, is kept as it is.
                return result.Append(target, end, target.Length - end).ToString();
            }

            // Reached when the id has underscores but none is followed by four hex digits; the id
            // is returned unchanged.
            return target;
        }

        /// <summary>
        /// Gets or sets the file resource representing the audio utterance. 
        /// </summary>
        public AudioResource Audio { get; set; }

        /// <summary>
        /// Gets or sets the Utterence Transcript
        /// </summary>
        public string Transcript { get; set; }

        /// <summary>
        /// Gets or sets the Utterence Id
        /// </summary>
        public string Id { get; set; }

        public ISourceSpanInfo SourceSpanInfo {
            get { return SourceSpan; }
        }

        /// <summary>
        /// Gets or sets the Utterence speech engine state tag.
        /// </summary>
        public string DialogStateId { get; set; }

        /// <summary>
        /// Gets a value indicating whether the elements in the Utterance class has error. 
        /// </summary>
        public bool HasError {
            get {
                // Either series may still be null before any result is added. A null series counts
                // as having no error.
                return (Actual != null && Actual.HasError) || (Reference != null && Reference.HasError);
            }
        }


        /// <summary>
        /// Gets or sets the <see cref="RecoRequestInfo"/> for this utterance.
        /// </summary>
        public RecoRequestInfo RequestInfo { get; set; }

        /// <summary>
        /// Gets or sets the log file path.
        /// </summary>
        public string LogString { get; set; }

        /// <summary>
        /// Gets or sets the InitialEngineState
        /// </summary>
        public string InitialEngineState { get; set; }

        /// <summary>
        /// Gets or sets the series of recognition results returned by the Web Reco service instance.
        /// </summary>
        public RecoResultSeries Actual { get; set; }

        /// <summary>
        /// Gets or sets the semantics part of the recognition results.
        /// </summary>
        public string RecoResultSemantics { get; set; }

        /// <summary>
        /// Gets the transcript output results from the remote web service.
        /// </summary>
        public RecoResultSeries Reference { get; set; }

        /// <summary>
        /// Gets the semantics part of the PSR transcript results.
        /// </summary>
        public string TranscriptSemantics { get; set; }

        /// <summary>
        /// Gets or sets the semantic weight that should be applied to the Sic error.
        /// </summary>
        public double? Weight { get; set; }

        /// <summary>
        /// Gets or sets the semantic confidence from PSR transcript output.
        /// </summary>
        public double? ReferenceSemanticConfidence { get; set; }

        /// <summary>
        /// Gets or sets the semantic confidence acquired from SR recognition output.
        /// </summary>
        public double? ActualSemanticConfidence { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether recognition results match the grammar or not.
        /// </summary>
        public bool? InGrammar { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether recognition semantics match the transcript.
        /// </summary>
        public bool? SemanticsMatch { get; set; }

        /// <summary>
        /// Gets or sets the <see cref="WordError"/> object that measures the number of word units required to match transcript.
        /// </summary>
        public WordError WordError { get; set; }

        /// <summary>
        /// Gets or sets the <see cref="WordError"/> object that measures the number of character units required to match transcript.
        /// </summary>
        public WordError CharacterError { get; set; }

        /// <summary>
        /// Gets the list extension element by element name.
        /// </summary>
        public IDictionary<string, XElement> Extensions {
            get;
            private set;
        }

        /// <summary>
        /// Gets or sets the sequence state of this utterance.
        /// </summary>
        public SequenceState SequenceState { get; set; }

        /// <summary>
        /// Append more to the recognition result container. 
        /// </summary>
        /// <param name="isTranscript">Which side of data is added.</param>
        /// <param name="webRecoEmma">The response object.</param>
        /// <exception cref="ArgumentNullException"> The given <paramref name="webRecoEmma"/> is null.</exception>
        public virtual void SetRecoResult(bool isTranscript, WebRecoEmma webRecoEmma) {
            // A null response is rejected before any series is created.
            if (webRecoEmma == null) {
                throw new ArgumentNullException("webRecoEmma", "Web Reco EMMA cannot be null");
            }

            // True selects Reference and false selects Actual. The series is created on first use,
            // so results accumulate across calls in arrival order.
            var seriesResult = GetRecoResultSeries(isTranscript);
            seriesResult.AddRecoResult(new RecoResult(webRecoEmma));
        }

        private RecoResultSeries GetRecoResultSeries(bool isTranscript) {
            RecoResultSeries seriesResult;
            if (isTranscript) {
                if (this.Reference == null) {
                    this.Reference = new RecoResultSeries();
                }

                seriesResult = this.Reference;
            }
            else {
                if (this.Actual == null) {
                    this.Actual = new RecoResultSeries();
                }

                seriesResult = this.Actual;
            }

            return seriesResult;
        }
    }
}
