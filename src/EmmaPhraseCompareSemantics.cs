/*
 * Compares the semantic meaning of phrases. It extracts a value from a reference phrase with an
 * XPath-based path and tests other phrases by extracting the value from them in the same way. The
 * constructor evaluates the path once on the reference phrase and keeps the result. Equals applies
 * the same path to the other phrase's interpretation element and hands both values to
 * CompareSemantics.Compare.
 */
using System;
using System.Collections;
using System.Xml.Linq;
using System.Xml.XPath;
using Microsoft.Speech.Tools.AppDev.Emma;
using Microsoft.Speech.Tools.AppDev.GrammarTuning; 

namespace Microsoft.Speech.Tools.AppDev
{
    /// <summary>
    /// Compares a phrase against the knowledge base of a recognized phrase, and tags mismatches.
    /// </summary>
    public class EmmaPhraseCompareSemantics : IEquatable<EmmaPhrase>
    {
        /// <summary>
        /// Semantic result of the phrase for the semantic path.
        /// </summary>
        private object semanticResult;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="phrase">Spot in EMMA file where phrase exists.</param>
        /// <param name="semanticPath">Path to compare. Use '.' if all the values for each slot is matched but not the slot names.</param>
        public EmmaPhraseCompareSemantics(EmmaPhrase phrase, string semanticPath)
        {
            this.Phrase = phrase;
            this.SemanticPath = semanticPath;
            // Evaluated once here, so later changes to the reference phrase's XML are not
            // reflected in comparisons.
            this.semanticResult = EmmaPhraseCompareSemantics.ApplySemanticPath(phrase.InterpretationElement, semanticPath);
        }

        /// <summary>
        /// Gets the phrase associated with this semantic comparison.
        /// </summary>
        public EmmaPhrase Phrase { get; private set; }

        /// <summary>
        /// Gets the corresponding xpath for the semantics.
        /// </summary>
        public string SemanticPath { get; private set; }

        /// <summary>
        /// Returns an element or value contained in the xml based on the xpath-based given semantic path.
        /// </summary>
        /// <param name="element">XML element of recognition result.</param>
        /// <param name="semanticPath">Xpath-based path to apply to element.</param>
        /// <returns>Element or value within element that matches the semantic path.</returns>
        public static object ApplySemanticPath(XElement element, string semanticPath)
        {
            // A phrase without an interpretation element yields null, which is then compared like
            // any other result.
            if (element == null)
            {
                return null;
            }

            if (string.IsNullOrEmpty(semanticPath))
            {
                // A null or empty path compares whole interpretation elements.
                return element;
            }

            //
            // Semantic path is not an xpath - get node at child.
            //
            if (".".Equals(semanticPath, StringComparison.OrdinalIgnoreCase))
            {
                // The "." shortcut returns the emma:literal child without running XPath; the
                // result is null when there is no such child.
                return element.Element(WebRecoEmma.EmmaNS + "literal");
            }

            // XPath runs on a parentless copy, so the expression cannot reach the ancestors or
            // siblings of the original element.
            XElement cloneElement = new XElement(element);

            //
            // Apply XPath.
            //
            object result = cloneElement.XPathEvaluate(semanticPath);
            // XPathEvaluate returns either a node sequence or a scalar such as a string, number or
            // boolean.
            IEnumerable nodes = result as IEnumerable;
            // Strings are enumerable, so they are excluded here; otherwise an empty string would
            // be treated as an empty node set.
            if (nodes != null && !(nodes is string) && !nodes.GetEnumerator().MoveNext())
            {
                // An empty node set becomes null, so a path that matches nothing in either phrase
                // compares null with null.
                result = null;
            }

            return result;
        }

        public bool Equals(EmmaPhrase otherPhrase)
        {
            if (ReferenceEquals(null, otherPhrase))
            {
                return false;
            }

            // The other phrase is evaluated on every call, with this instance's path.
            object otherSemanticResult = ApplySemanticPath(otherPhrase.InterpretationElement, this.SemanticPath);
            return CompareSemantics.Compare(semanticResult, otherSemanticResult);
        }

        public override bool Equals(Object otherObject)
        {
            if (ReferenceEquals(null, otherObject))
            {
                // Comparing with null falls back to object equality, which gives false.
                return base.Equals(otherObject);
            }

            EmmaPhrase otherPhrase = otherObject as EmmaPhrase;
            if (otherPhrase != null)
            {
                return Equals(otherPhrase);
            }

            // Any other object, another EmmaPhraseCompareSemantics included, falls back to object
            // equality, so only this instance itself is equal.
            return base.Equals(otherObject);
        }

        public override int GetHashCode()
        {
            if (this.semanticResult != null)
            {
                // Hashes the cached semantic value. Without one, it uses the object's default
                // hash.
                return this.semanticResult.GetHashCode();
            }

            return base.GetHashCode();
        }
    }
}
