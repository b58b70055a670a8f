/*
 * Holds the original and matched transcript text of an utterance and, once SetRecoResult is
 * called, the EMMA recognition result, its semantics element and an error flag. The public setters
 * go through virtual Set methods so subclasses can act on each change.
 */
using System;
using System.Xml.Linq;

namespace Microsoft.Speech.Tools.AppDev.Core
{
    public class Transcript
    {
        protected string OriginalText { get; set; }
        protected string MatchedText { get; set; }
        protected WebRecoEmma EmmaRecoResult { get; set; }
        protected XElement TranscriptSemantics { get; set; }
        protected bool HasErrorFlag { get; set; }

        public Transcript()
        {
        }

        public Transcript(string inOriginal, string inMatched)
        {
            this.OriginalText = inOriginal;
            this.MatchedText = inMatched;
        }

        public string OriginalString
        {
            get
            {
                return this.OriginalText;
            }
            set
            {
                this.SetOriginalString(value);
            }
        }

        public string MatchedString
        {
            get
            {
                return this.MatchedText;
            }
            set
            {
                this.SetMatchedString(value);
            }
        }

        /// <summary>
        /// Null until SetRecoResult has run.
        /// </summary>
        public XElement Semantics
        {
            get { return this.TranscriptSemantics; }
        }

        public virtual void SetRecoResult(WebRecoEmma webRecoEmma)
        {
            // Rejects null before any state changes, so a failed call leaves the previous result,
            // semantics and flag in place.
            if (webRecoEmma == null)
            {
                throw new ArgumentNullException("webRecoEmma", "Web Reco EMMA cannot be null");
            }

            this.EmmaRecoResult = webRecoEmma;
            this.TranscriptSemantics = webRecoEmma.RecoElement;
            // Compared ignoring case, so "Error" also sets the flag; a null Status leaves it
            // false.
            this.HasErrorFlag = "ERROR".Equals(webRecoEmma.Status, StringComparison.OrdinalIgnoreCase);
        }

        protected virtual void SetOriginalString(string newValue)
        {
            this.OriginalText = newValue;
        }

        protected virtual void SetMatchedString(string newValue)
        {
            this.MatchedText = newValue;
        }

    }
}
