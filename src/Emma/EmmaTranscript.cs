/*
 * Binds a transcript element to the Transcript model: the ms:original and ms:matched-string
 * children hold the text, and the same element also carries the recognition result. Setting either
 * string updates both the property and the matching child element. Setting a new recognition
 * result replaces the nested result and rewrites the status attribute and error element.
 * RemoveDerivation passes the pending derivation from that result up to the document's save.
 */
namespace Microsoft.Speech.Tools.AppDev.Emma
{
    using System;
    using System.Globalization;
    using System.Xml.Linq;
    using AppDev.Core;

    /// <summary>
    /// Object holding a Transcript and its RecoResult.
    /// It's the object an EmmaUtterance contains.
    /// </summary>
    public class EmmaTranscript : Transcript
    {
        /// <summary>
        /// XML element to hold transcript information.
        /// </summary>
        private XElement element;
        /// <summary>
        /// Prefix of the ids of the transcript result's elements within the EMMA document.
        /// </summary>
        private string prefix;

        /// <summary>
        /// Gets the recognition result within this transcript.
        /// </summary>
        internal EmmaRecoResult RecoResult { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="EmmaTranscript"/> class.
        /// </summary>
        /// <param name="document">EmmaDocument creating this EmmaTranscript.</param>
        /// <param name="element">EMMA XML element containing transcript information.</param>
        /// <param name="prefix">Prefix of the ids of the transcript result's elements.</param>
        /// <param name="creatingNewEmptyElement">Whether we're creating a new empty XML element or not.</param>
        internal EmmaTranscript(EmmaDocument document, XElement element, string prefix, bool creatingNewEmptyElement)
        {
            this.element = element;
            this.prefix = prefix;

            // ms:original is required on an existing element; only a newly created empty element
            // may lack it.
            XElement originalElement = element.Element(WebRecoEmma.WebRecoNS + "original");
            if (originalElement != null)
            {
                this.OriginalText = originalElement.Value;
            }
            else if (!creatingNewEmptyElement)
            {
                throw EmmaUtility.CreateExceptionAtElement(
                    string.Format(CultureInfo.InvariantCulture, "Transcript element does not have an child element named 'original' with the namespace '{0}'", WebRecoEmma.WebRecoNS),
                    element,
                    null);
            }

            // matched-string is optional; without it, MatchedText keeps its default.
            XElement matchedElement = element.Element(WebRecoEmma.WebRecoNS + "matched-string");
            if (matchedElement != null)
            {
                this.MatchedText = matchedElement.Value;
            }

            // The recognition result lives in the transcript element itself, and its error flag is
            // read from that element.
            this.RecoResult = new EmmaRecoResult(document, this.element, this.prefix, EmmaUtility.GetErrorStatus(element));
            this.TranscriptSemantics = WebRecoEmma.GetRecoResultElement(element);
        }

        /// <summary>
        /// Sets the recognition result within this EMMA transcript to the specified <see cref="WebRecoEmma"/> object.
        /// </summary>
        /// <param name="webRecoEmma">New recognition result to use in this object.</param>
        public override void SetRecoResult(WebRecoEmma webRecoEmma)
        {
            // The nested result is swapped first; then the status attribute and error element are
            // set on the transcript element from the same object.
            this.RecoResult.SetRecoResult(webRecoEmma);

            this.element.SetAttributeValue(WebRecoEmma.WebRecoNS + WebRecoEmma.StatusAttribute, webRecoEmma.Status);
            EmmaUtterance.SetErrorElement(this.element, webRecoEmma.ErrorText);
        }

        /// <summary>
        /// Sets the original string to the specified value.
        /// </summary>
        /// <param name="newValue">New original string value.</param>
        protected override void SetOriginalString(string newValue)
        {
            // The property is changed before the XML, and both receive the same value.
            this.OriginalText = newValue;
            this.ReplaceText("original", newValue);
        }

        /// <summary>
        /// Sets the matched string to the specified value.
        /// </summary>
        /// <param name="newValue">New matched string value.</param>
        protected override void SetMatchedString(string newValue)
        {
            this.MatchedText = newValue;
            this.ReplaceText("matched-string", newValue);
        }

        /// <summary>
        /// Helper to check for the existence of and replace the text
        /// in a named inner element.
        /// </summary>
        /// <param name="elementName">Name of the element to check.</param>
        /// <param name="innerText">New value for the inner text.</param>
        private void ReplaceText(string elementName, string innerText)
        {
            // Four cases: a missing element with text is created at the end, a missing element
            // with empty text is left alone, a present element with empty text is removed, and a
            // present element with text has its content replaced, e.g. setting "yes" over "no"
            // leaves one child holding "yes".
            XElement innerElement = this.element.Element(WebRecoEmma.WebRecoNS + elementName);
            if (innerElement == null)
            {
                if (!string.IsNullOrEmpty(innerText))
                {
                    // Create one if there isn't one and there's an inner text.
                    innerElement = new XElement(WebRecoEmma.WebRecoNS + elementName, new XText(innerText));
                    this.element.Add(innerElement);
                }
            }
            else if (string.IsNullOrEmpty(innerText))
            {
                // Remove it if the inner text is empty.
                innerElement.Remove();
            }
            else
            {
                // Replace its content with the new value if there's an inner text.
                innerElement.ReplaceAll(new XText(innerText));
            }
        }

        /// <summary>
        /// Removes the derivation element from the nested recognition result element (if any).
        /// </summary>
        /// <returns>Derivation element.</returns>
        internal XElement RemoveDerivation()
        {
            // Delegates to the recognition result, so each replaced result's derivation is handed
            // over only once.
            return this.RecoResult.RemoveDerivation();
        }
    }
}
