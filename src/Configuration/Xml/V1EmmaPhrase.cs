/*
 * Converts one V1 result or transcript, held as loose text, semantics and confidences, into the
 * current RecoResultSeries model on an Utterance. OnLoadComplete decides whether anything is
 * created, whether it goes into Actual or Reference, and whether the result is empty or built from
 * this phrase with its semantics rewritten as an EMMA interpretation.
 */
namespace Microsoft.Speech.Tools.AppDev.Configuration.Xml
{
    using System;
    using System.Linq;
    using System.Xml;
    using System.Xml.Linq;


    /// <summary>
    /// Simulate emma:token element which is not present in V1 AppDev
    /// scenario files. We can include this information from a containing
    /// emma:one-of though we do not do that currently.
    /// </summary>
    internal class V1EmmaPhrase : EmmaPhrase
    {
        /// <summary>
        /// OnLoadComplete uses these V1 values and then clears them.
        /// </summary>
        internal XElement SemanticElement { get; set; }

        internal double? SemanticConfidence { get; set; }

        internal double? RecoResultConfidence { get; set; }

        /// <summary>
        /// Create an SRGS or EMMA object from the given EMMA XML.
        /// </summary>
        /// <param name="utterance">Utterance</param>
        /// <param name="isTranscript">True if this is the 'transcript'</param>
        internal void OnLoadComplete(Utterance utterance, bool isTranscript)
        {
            // Only convert EMMA XML to an SRGS result when the text and/or semantics
            // are specified in the XML, or the confidence on the result is 
            // specified.  This avoids creating an empty RecoResultSeries object which 
            // is sometimes treated as an 'actual' result that is not present.
            string text = isTranscript ? null : this.Token;
            // For a transcript the Token is ignored, so only semantics or a confidence can create
            // a Reference.
            if (text == null && 
                SemanticElement == null && 
                SemanticConfidence == null &&
                RecoResultConfidence == null)
            {
                return;
            }

            // Create a result series and assign it to the utterance
            RecoResultSeries resultSeries = new RecoResultSeries();
            // The series is attached before its content is decided; for example, Token yes with
            // RecoResultConfidence 0.8 and no semantics gives an Actual series holding one
            // RecoResult with Confidence 0.8.
            if (isTranscript)
            {
                utterance.Reference = resultSeries;
            }
            else
            {
                utterance.Actual = resultSeries;
            }

            // Semantics may be output even for an OOG.
            // The resulting XML file is not usable without keeping track of this.
            // Semantics without text or confidences are still converted below.
            if (string.IsNullOrWhiteSpace(text) && 
                SemanticElement == null &&
                SemanticConfidence == null &&
                (SemanticConfidence ?? 0) == 0 &&
                (RecoResultConfidence ?? 0) == 0)
            {
                resultSeries.AddRecoResult(new RecoResult());
                return;
            }

            // Convert the old 'semantic' format to the new format.
            if (SemanticElement != null)
            {
                XElement interpretation = new XElement(WebRecoEmma.EmmaNS + "interpretation");
                // A missing semantic confidence is passed as 0.0.
                V1ScenarioReader.AddSemanticsToInterpretationElement(
                    interpretation, SemanticElement,
                    (SemanticConfidence != null) ? SemanticConfidence.Value : 0.0);

                this.InterpretationElement = interpretation;
            }

            // Transfer the 'reco result confidence'
            this.Confidence = (RecoResultConfidence != null) ? RecoResultConfidence.Value : 0.0;
            // The V1 fields are cleared after their values have been moved into
            // InterpretationElement and Confidence.
            SemanticElement = null;
            RecoResultConfidence = SemanticConfidence = null;

            // Generate the SRGS result
            resultSeries.AddRecoResult(new RecoResult(this));
        }
    }
}
