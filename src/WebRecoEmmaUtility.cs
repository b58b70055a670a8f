/*
 * Builds and reads EMMA recognition result documents. The two Compose overloads produce an emma
 * root with emma and ms namespace prefixes, an ms status of OK, and a one-of list holding a single
 * interpretation whose tokens are the given text at confidence 1.0. ComposeForFalseReco builds the
 * same shape but marks the interpretation as uninterpreted voice input with no tokens. Both wrap
 * the document in a WebRecoEmma together with the caller's log. WordUnit.GetWordUnits reads in the
 * other direction, turning the lattice arcs of an interpretation into words with text, lexical
 * form and pronunciation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Speech.Tools.AppDev
{
    public static class WebRecoEmmaUtility
    {
        public static WebRecoEmma Compose(string recoResultText, XElement extension, IAppDevToolsLog log)
        {
            // The extension element becomes the root's last child; when it is null LINQ to XML
            // ignores it, so the result then holds only the one-of list. The ids reco-nbest-list
            // and reco-nbest-1 are fixed, so each composed document has exactly one n-best entry.
            var demoEmma = new XDocument(new XElement(WebRecoEmma.EmmaNS + "emma",
                                        new XAttribute("version", "1.0"),
                                        new XAttribute(XNamespace.Xmlns + "emma",
                                        WebRecoEmma.EmmaNS.NamespaceName),
                                        new XAttribute(XNamespace.Xmlns + "ms",
                                        WebRecoEmma.WebRecoNS.NamespaceName),
                                        new XAttribute(WebRecoEmma.WebRecoNS + WebRecoEmma.StatusAttribute, WebRecoEmma.StatusOK),
                                        new XElement(WebRecoEmma.EmmaNS + "one-of",
                                            new XAttribute("id", "reco-nbest-list"),
                                            new XAttribute("disjunction-type", "understanding"),
                                                 new XElement(WebRecoEmma.EmmaNS + "interpretation",
                                                new XAttribute("id", "reco-nbest-1"),
                                                new XAttribute(WebRecoEmma.EmmaNS + "tokens", recoResultText),
                                                new XAttribute(WebRecoEmma.EmmaNS + "confidence", "1.0"))),
                                        extension));

            return new WebRecoEmma(demoEmma, log);
        }

        public static WebRecoEmma Compose(string recoResultText, IAppDevToolsLog log)
        {
            // Delegates with a null extension, so no extra element follows the one-of list.
            return Compose(recoResultText, null, log);
        }

        public static WebRecoEmma ComposeForFalseReco(XElement extension, IAppDevToolsLog log)
        {
            // Uses the same root, namespaces, status and one-of ids as Compose, so readers find
            // the single interpretation the same way. Only the interpretation attributes differ:
            // it carries emma:uninterpreted true instead of tokens and confidence.
            var demoEmma = new XDocument(new XElement(WebRecoEmma.EmmaNS + "emma",
                                        new XAttribute("version", "1.0"),
                                        new XAttribute(XNamespace.Xmlns + "emma",
                                        WebRecoEmma.EmmaNS.NamespaceName),
                                        new XAttribute(XNamespace.Xmlns + "ms",
                                        WebRecoEmma.WebRecoNS.NamespaceName),
                                        new XAttribute(WebRecoEmma.WebRecoNS + WebRecoEmma.StatusAttribute, WebRecoEmma.StatusOK),
                                        new XElement(WebRecoEmma.EmmaNS + "one-of",
                                            new XAttribute("id", "reco-nbest-list"),
                                            new XAttribute("disjunction-type", "understanding"),
                                                 new XElement(WebRecoEmma.EmmaNS + "interpretation",
                                                new XAttribute("id", "reco-nbest-1"),
                                                new XAttribute(WebRecoEmma.EmmaNS + "mode", "voice"),
                                                new XAttribute(WebRecoEmma.EmmaNS + "medium", "acoustic"),
                                                new XAttribute(WebRecoEmma.EmmaNS + "uninterpreted", "true"))),
                                        extension));

            return new WebRecoEmma(demoEmma, log);
        }
    }

    /// <summary>
    /// Word with disambiguated "text", "lexicalForm", and "pronunciation".
    /// </summary>
    public class WordUnit
    {
        // Get all available WordUnit objects
        public static WordUnit[] GetWordUnits(XElement wordListElement)
        {
            // Only an emma:interpretation is accepted; it is also expected to hold an emma:lattice
            // child whose emma:arc children are the words, taken in document order.
            if (wordListElement.Name != WebRecoEmma.EmmaNS + "interpretation")
            {
                throw new ArgumentException("Expected emma:interpretation element");
            }
            // disambiguation is indicated as "emma:mode" attribute
            // we are only interested in the nodes that does not have "emma:mode" attribute
            var wordUnitElements = from el in wordListElement.Element(
                    WebRecoEmma.EmmaNS + "lattice").Elements(WebRecoEmma.EmmaNS + "arc")
                                   where el.Attribute(WebRecoEmma.EmmaNS + "mode") == null
                                   select el;

            List<WordUnit> wordUnitList = new List<WordUnit>();

            // word element: <arc><info><sapiPhraseElement>...</sapiPhraseElement></info>text</arc>
            foreach (XElement wordElement in wordUnitElements)
            {
                // initialize pronunciation and lexical form by word
                string text = wordElement.Value;
                // The lexical form falls back to the arc's text and the pronunciation to an empty
                // string. Value joins all descendant text of the arc, info included. Example: an
                // arc with text two and an ms:sapiPhraseElement carrying ms:lexicalForm 2 but no
                // ms:pronunciation gives WordUnit(two, 2, empty).
                string lexicalForm = text;
                string pronunciation = string.Empty;

                XElement infoElement = wordElement.Element(WebRecoEmma.EmmaNS + "info");

                // if there is any pron or lf information, will pick that instead
                if (infoElement != null)
                {
                    XElement sapiWordElement = infoElement.Element(WebRecoEmma.WebRecoNS + "sapiPhraseElement");

                    // Each attribute is read on its own, so an element with only one of the two
                    // replaces just that value.
                    if (sapiWordElement != null)
                    {
                        XAttribute sapiWordLFAttr = sapiWordElement.Attribute(WebRecoEmma.WebRecoNS + "lexicalForm");

                        if (sapiWordLFAttr != null)
                        {
                            lexicalForm = sapiWordLFAttr.Value;
                        }
                        XAttribute sapiWordPronAttr = sapiWordElement.Attribute(WebRecoEmma.WebRecoNS + "pronunciation");
                        if (sapiWordPronAttr != null)
                        {
                            pronunciation = sapiWordPronAttr.Value;
                        }
                    }
                }
                wordUnitList.Add(new WordUnit(text, lexicalForm, pronunciation));
            }
            // The result keeps lattice order and is an empty array when there are no arcs or every
            // arc carries emma:mode.
            return wordUnitList.ToArray();
        }

        public WordUnit(string text, string lexicalForm, string pronunciation)
        {
            Text = text;
            LexicalForm = lexicalForm;
            Pronunciation = pronunciation;
        }

        /// <summary>
        /// Setters are internal, so only code in this assembly can change a word after
        /// construction.
        /// </summary>
        public string Text { get; internal set; }
        public string LexicalForm { get; internal set; }
        public string Pronunciation { get; internal set; }
    }
}
