/*
 * Parses a recognition result in EMMA XML and exposes its parts: the root element, the
 * interpretation or one-of element that holds the results, a status attribute, and an error text
 * and recognizer context block from emma:info. Word-list and rule-tree-list elements are found on
 * first access. Both constructors keep RawData as text and run Initialize, which throws when the
 * root has neither an emma:interpretation nor an emma:one-of child. Static helpers read
 * alternates, confidence, tokens and the uninterpreted flag from single elements. InjectMetric and
 * ReplaceUriBasedOnTmNames change the parsed tree in place, and only InjectMetric refreshes
 * RawData.
 */
namespace Microsoft.Speech.Tools.AppDev
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Xml.Linq;


    /// <summary>
    /// Encapsulates a WebReco EMMA. A WebReco EMMA is an EMMA result with additional
    /// elements that expose values that aren't in our base grammar/emma.
    /// </summary>
    public class WebRecoEmma
    {
        public const string StatusAttribute = "status";
        public const string StatusOK = "OK";
        public const string StatusERROR = "ERROR";
        public const string ErrorElement = "error";
        /// <summary>
        /// A complete EMMA document whose only result is one interpretation marked uninterpreted,
        /// so Initialize accepts it and IsInGrammar returns false for it.
        /// </summary>
        public const string NoInterpretationEmma = @"<emma:emma xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:emma=""http://www.w3.org/2003/04/emma"" xsi:schemaLocation=""http://www.w3.org/2003/04/emma http://www.w3.org/TR/2007/CR-emma-20071211/emma.xsd"" version=""1.0"" xmlns:ms=""http://www.microsoft.com/xmlns/webreco""><emma:interpretation emma:uninterpreted=""true"" id=""reco-nbest-list-1"" emma:mode=""voice"" emma:medium=""acoustic"" /></emma:emma>";

        public const string SessionIdElement = "sessionid";
        public const string RequestIdElement = "requestid";
        public const string LogStringElement = "logstring";
        public const string MetricsElement = "metrics";
        public const string RecoLatencyElement = "recoLatency";
        public const string RecognizerContextBlockElement = "recognizercontextblock";

        public static readonly XNamespace EmmaNS = "http://www.w3.org/2003/04/emma";
        public static readonly XNamespace WebRecoNS = "http://www.microsoft.com/xmlns/webreco";
        /// <summary>
        /// Qualifies the name attribute that ReplaceUriBasedOnTmNames reads on grammar elements.
        /// </summary>
        public static readonly XNamespace CaldetixNS = "http://www.caldetix.com/ns/2009/01/emma";

        private string status;
        /// <summary>
        /// The EMMA element
        /// </summary>
        private XElement emmaElement;
        private XElement recognizerContextBlockElement;
        private string error;
        private XElement recoElement;
        private XElement wordListElement;
        private XElement ruleTreeElement;


        /// <summary>
        /// Set from the input at construction and rewritten by InjectMetric;
        /// ReplaceUriBasedOnTmNames changes the tree without refreshing it.
        /// </summary>
        public string RawData { get; private set; }
        /// <summary>
        /// RequestId and SessionId are not filled in by parsing; callers set them.
        /// </summary>
        public string RequestId { get; set; }
        public string SessionId { get; set; }

        /// <summary>
        /// The emma:interpretation or emma:one-of EMMA element.
        /// </summary>
        /// <param name="element">Tthe EMMA element to be parsed.</param>
        /// <returns>The EMMA element that contains the interpretation element or one-of post Refactor64 or the interpretation
        /// element itself pre-Refactor64.</returns>
        internal static XElement GetRecoResultElement(XElement element)
        {
            // Looks for interpretation first, so when the root has both children the
            // interpretation wins.
            XElement recoResultElement = element.Element(EmmaNS + "interpretation");
            if (recoResultElement == null)
            {
                recoResultElement = element.Element(EmmaNS + "one-of");
            }

            return recoResultElement;
        }


        /// <summary>
        /// The wordlist element
        /// </summary>
        /// <param name="element">Emma element.</param>
        /// <returns>Null if element doesn't have "derivation" child element
        /// or the "derivation" element does not contain a "word-list" element.</returns>
        internal static XElement GetWordListElement(XElement element)
        {
            XElement derivation = element.Element(EmmaNS + "derivation");
            if (derivation != null)
            {
                // Considers only one-of children of derivation whose unqualified id attribute
                // equals word-list, and returns the first in document order.
                IEnumerable<XElement> wordLists =
                    derivation.Elements(EmmaNS + "one-of").Where(el => (string)el.Attribute("id") == "word-list");
                if (wordLists.Count() > 0)
                {
                    return wordLists.First();
                }

            }
            return null;
        }

        /// <summary>
        /// The rule tree element
        /// </summary>
        /// <param name="element">Emma element.</param>
        /// <returns>Null if element doesn't have "derivation" child element
        /// or the "derivation" element does not contain a "rule-tree-list" element.</returns>
        internal static XElement GetRuleTreeListElement(XElement element)
        {
            XElement derivation = element.Element(EmmaNS + "derivation");
            if (derivation != null)
            {
                IEnumerable<XElement> ruleTreeLists =
                    derivation.Elements(EmmaNS + "one-of").Where(el => (string)el.Attribute("id") == "rule-tree-list");
                if (ruleTreeLists.Count() > 0)
                {
                    // return the first node in case there are multiple rule tree elements
                    return ruleTreeLists.First();
                }

            }
            return null;
        }

        /// <summary>
        /// Gets alternates
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        public static XElement[] GetAlternates(XElement element)
        {
            if (element == null)
            {
                throw new ArgumentNullException("element");
            }

            // accommodate single response
            if (element.Name == EmmaNS + "interpretation")
            {
                return new XElement[] { element };
            }

            XElement[] results = element.Elements(EmmaNS + "interpretation").ToArray();
            if (element.Name != EmmaNS + "one-of")
            {
                throw new ToolsException("Internal error: Could not get alternates for: " +  element.Attribute("id"));
            }

            return results;
        }

        /// <summary>
        /// Gets the confidence value of the interpretation.
        /// </summary>
        /// <param name="element">A single emma:interpretation element.</param>
        /// <returns>Zero if the interpretation element doesn't have a valid confidence score.</returns>
        public static double GetConfidenceScore(XElement element)
        {
            // Example: a confidence of 0.85 returns 0.85, while 1.5, -0.2, a missing attribute or
            // text that does not parse as an invariant-culture float all return 0.
            string confidence = (string)element.Attribute(EmmaNS + "confidence");
            if (string.IsNullOrEmpty(confidence))
            {
                return 0;
            }
            double result;
            if (!double.TryParse(confidence, NumberStyles.Float,
                  CultureInfo.InvariantCulture, out result) || result < 0 || result > 1)
            {
                result = 0;
            } 
            result = (result > 1 ? 1 : (result < 0 ? 0 : result));
            
            return result;
        }

        /// <summary>
        /// The reco result text.
        /// </summary>
        public static string GetRecoResultText(XElement element)
        {
            // A missing tokens attribute gives an empty string instead of null, so callers can
            // compare or join results without a null check.
            string tokens = (string)element.Attribute(EmmaNS + "tokens");
            if (tokens == null)
            {
                return String.Empty;
            }
            return tokens;
        }

        /// <summary>
        /// Whether or not the input Phrase was in grammar.
        /// </summary>
        public static bool IsInGrammar(XElement element)
        {
            // True unless emma:uninterpreted is "true", ignoring case; a missing attribute or any
            // other value counts as in grammar.
            return !"true".Equals((string)element.Attribute(EmmaNS + "uninterpreted"), StringComparison.OrdinalIgnoreCase);
        }

        #region Additional fields for CaldeTix Web Recognition Response

        public XElement EmmaElement
        {
            get
            {
                return emmaElement;
            }
            private set
            {
                emmaElement = value;
            }
        }

        /// <summary>
        /// EMMA element that represents the interpretation /one-of
        /// </summary>
        public XElement RecoElement
        {
            get
            {
                return recoElement;
            }
        }


        /// <summary>
        /// EMMA element that represents the wordlist
        /// </summary>
        public XElement WordListElement
        {
            get
            {
                // Searched on first access and cached, but a null result is not cached, so EMMA
                // without a word list is searched again on each access.
                if (wordListElement == null)
                {
                    wordListElement = WebRecoEmma.GetWordListElement(EmmaElement);
                }
                return wordListElement;
            }
        }

        public XElement RuleTreeListElement
        {
            get
            {
                // Same lazy lookup and caching as WordListElement.
                if (ruleTreeElement == null)
                {
                    ruleTreeElement = WebRecoEmma.GetRuleTreeListElement(EmmaElement);
                }
                return ruleTreeElement;
            }
        }

        public string Status
        {
            get
            {
                return status;
            }
            set
            {
                status = value;
            }
        }

        public string ErrorText
        {
            get
            {
                return error;
            }
            set
            {
                error = value;
            }
        }

        public string RecognizerContextBlock
        {
            get 
            {
                // Value joins all text inside the element, including the text of nested elements.
                if (this.recognizerContextBlockElement == null)
                {
                    return null;
                }
                else
                {
                    return this.recognizerContextBlockElement.Value;
                }
            }
        }

        /// <summary>
        /// Maps grammar names of the form grammarN to originalUris[N-1] and overwrites the ref
        /// attribute; names without a number, or with an index outside 1 to the array length, are
        /// left alone. Example: with three Uris, grammar2 gets originalUris[1], while grammar0 and
        /// grammar4 are skipped.
        /// </summary>
        public void ReplaceUriBasedOnTmNames(Uri[] originalUris)
        {
            foreach (XElement grammarElement in this.emmaElement.Elements(EmmaNS + "grammar"))
            {
                string grammarName = (string)grammarElement.Attribute(CaldetixNS + "name");
                if (!string.IsNullOrEmpty(grammarName) && grammarName.StartsWith("grammar"))
                {
                    int grammarIndex = -1;
                    if (int.TryParse(grammarName.Substring(7), out grammarIndex))
                    {
                        if (grammarIndex > 0 && grammarIndex <= originalUris.Length)
                        {
                            // SetValue stores the string form of the Uri.
                            grammarElement.Attribute("ref").SetValue(originalUris[grammarIndex - 1]);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Makes sure emma:info exists and has a webreco metrics child, creating either if it is
        /// absent. For recoLatency it adds one attribute to a single shared recoLatency element;
        /// any other option still leaves an empty metrics element. Adding an attribute name the
        /// element already has throws InvalidOperationException from LINQ to XML.
        /// </summary>
        public void InjectMetric(string metricOption, string metricAttribute, string metricValue)
        {
            // create <info> element
            XElement emmaInfoElement = EmmaElement.Element(EmmaNS + "info");
            if (emmaInfoElement == null)
            {
                // passing a pre-refactor-64 EMMA
                emmaInfoElement = new XElement(EmmaNS + "info");
                EmmaElement.Add(emmaInfoElement);
            }
            // create <metrics> element
            XElement metricsElement = emmaInfoElement.Element(WebRecoNS + MetricsElement);
            if (metricsElement == null)
            {
                metricsElement = new XElement(WebRecoNS + MetricsElement);
                emmaInfoElement.Add(metricsElement);
            }
            if (metricOption != null && metricOption == RecoLatencyElement)
            {
                // create <recoLatency /> element
                XElement metricsRecoLatencyElement = metricsElement.Element(WebRecoNS + RecoLatencyElement);
                if (metricsRecoLatencyElement == null)
                {
                    metricsRecoLatencyElement = new XElement(WebRecoNS + RecoLatencyElement);
                    metricsElement.Add(metricsRecoLatencyElement);
                }
                metricsRecoLatencyElement.Add(new XAttribute(metricAttribute, metricValue));
            }
            
            // RawData is rebuilt from the whole document so it includes the injected attributes;
            // ToString reindents, so the text can differ in layout from what was originally passed
            // in.
            this.RawData = emmaElement.Document.ToString();
        }

        #endregion

        #region Constructor and XML parsing methods
        /// <summary>
        /// This constructor serializes doc for RawData, while the string constructor keeps the
        /// caller's text exactly; both check their arguments before parsing.
        /// </summary>
        public WebRecoEmma(XDocument doc, IAppDevToolsLog log)
        {
            if (doc == null)
            {
                throw new ArgumentNullException("doc", "The web reco EMMA cannot be empty or null.");
            }
            if (log == null)
            {
                throw new ArgumentNullException("log", "A log object must be supplied.");
            }
            this.RawData = doc.ToString();
            Initialize(doc, log);
        }

        public WebRecoEmma(string response, IAppDevToolsLog log)
        {
            
            if (string.IsNullOrEmpty(response))
            {
                throw new ArgumentNullException("response", "The web reco EMMA cannot be empty or null.");
            }

            if (log == null)
            {
                throw new ArgumentNullException("log", "A log object must be supplied.");
            }
            this.RawData = response;
            // Malformed text makes XDocument.Parse throw XmlException before Initialize runs.
            XDocument doc = XDocument.Parse(response);
            Initialize(doc, log);
        }

        private void Initialize(XDocument doc, IAppDevToolsLog log)
        {
            // The root's own name is not checked; only its status attribute and its children are
            // examined.
            emmaElement = doc.Root;
            // Status stays null when the root has no webreco status attribute.
            XAttribute statusAttr = EmmaElement.Attribute(WebRecoNS + StatusAttribute);
            if (statusAttr != null)
            {
                this.status = statusAttr.Value;
            }
            recoElement = GetRecoResultElement(EmmaElement);

            if (recoElement == null)
            {
                throw new RecoRequestException("Recognition response did not contain an emma:interpretation or emma:one-of element as a child of the emma:emma element.");
            }

            // The context block is read whatever the status. The error text is read only when the
            // status equals ERROR, ignoring case, so ErrorText stays null for OK results and for
            // results without emma:info.
            XElement info = EmmaElement.Element(EmmaNS + "info");
            if (info != null)
            {
                this.ProcessSerializedState(info);
                if (StatusERROR.Equals(this.Status, StringComparison.OrdinalIgnoreCase))
                {
                    this.ProcessError(info);
                }
            }
        }

        private void ProcessSerializedState(XElement infoElement)
        {
            // Null when absent, which makes RecognizerContextBlock return null.
            recognizerContextBlockElement = infoElement.Element(WebRecoNS + RecognizerContextBlockElement);
        }

        private void ProcessError(XElement infoElement)
        {
            XElement errorElement = infoElement.Element(WebRecoNS + WebRecoEmma.ErrorElement);
            if (errorElement != null)
            {
                this.error = errorElement.Value;
            }
        }

        #endregion

    }
}
