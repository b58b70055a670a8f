/*
 * Decides whether two recognition results mean the same thing by comparing their XML rather than
 * their text. Compare dispatches on runtime type: elements go to CompareElements, attributes to
 * CompareAttributes, strings, booleans and doubles to Equals, and any other value is walked as a
 * sequence, pairing items by position and recursing through Compare. CompareElements requires
 * equal names, equal non-ignored attributes, pairwise-equal child elements in order and, for a
 * leaf, equal trimmed text. It ignores EMMA-namespace attributes, an un-namespaced id and the WebReco
 * confidence and actualConfidence attributes. Under an EMMA interpretation element it compares
 * only non-EMMA children and EMMA literal children.
 */
namespace Microsoft.Speech.Tools.AppDev.GrammarTuning
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Linq;

    /// <summary>
    /// Provides functions for comparing XML semantics for equality.
    /// </summary>
    public static class CompareSemantics
    {
        /// <summary>
        /// Compares two object instances of arbitrary (but comparable) type.
        /// </summary>
        /// <param name="x">One object to be compared.</param>
        /// <param name="y">The other object to be compared.</param>
        /// <returns>True if the two objects are semantically equal; false otherwise.</returns>
        /// <remarks>
        /// The type comparison is complicated by the fact that plain IEnumerators return primitive data types
        /// such as strings and booleans, but System.Xml.XElement objects must be compared as XML types.
        /// </remarks>
        public static bool Compare(object x, object y)
        {
            // If both object are null, the are equal, but if either is null (unless they both are), they
            // can't be equal.
            if (x == null && y == null)
            {
                return true;
            }
            else if (x == null || y == null || (x.GetType() != y.GetType()))
            {
                // Runtime types must match exactly, so an int 1 and a double 1.0 are unequal, and
                // one null side is never equal to a non-null one.
                return false;
            }

            Type objectType = x.GetType();

            // If the objects are XML elements, do an XML comparison; if they're attributes, do an
            // attribute comparison.
            if (objectType == typeof(XElement))
            {
                // The casts hold because both sides were just found to have the same type.
                return CompareElements((XElement)x, (XElement)y);
            }
            else if (objectType == typeof(XAttribute))
            {
                // Top-level attributes are compared by value only and their names are not checked,
                // so a="1" and b="1" compare equal; attributes inside elements go through
                // CompareElements instead.
                return CompareAttributes((XAttribute)x, (XAttribute)y);
            }

            // If x is a primitive data type, use the standard object Equals comparison
            if ((objectType == typeof(string)) || (objectType == typeof(bool)) || (objectType == typeof(double)))
            {
                // Strings compare ordinally and case-sensitively, so "Yes" and "yes" differ;
                // doubles compare exactly.
                return x.Equals(y);
            }

            // If x is a collection, compare each of its elements with the corresponding element of y (if y
            // is also a collection). Recursive calls will be across the element types.
            IEnumerator xCollection = ((IEnumerable)x).GetEnumerator();
            IEnumerator yCollection = ((IEnumerable)y).GetEnumerator();
            // Items are paired by position and each pair goes back through Compare, so nested
            // sequences of elements work; e.g. [a, b] against [a, b, c] passes both pairs, then
            // the final MoveNext on y finds c and the result is false.
            while (xCollection.MoveNext())
            {
                // If we've run out of yCollection but not xCollection, the collections don't match
                if (!yCollection.MoveNext())
                {
                    return false;
                }

                if (!Compare(xCollection.Current, yCollection.Current))
                {
                    return false;
                }
            }

            // Make sure we've reached the end of both collections, so we know that both have the same
            // number of elements, and that we've compared everything.
            return !yCollection.MoveNext();
        }

        /// <summary>
        /// Performs a semantic comparison of two XML elements.
        /// </summary>
        /// <param name="elementX">One element to be compared.</param>
        /// <param name="elementY">The other element to be compared.</param>
        /// <returns>True if the two elements are semantically equal; false otherwise.</returns>
        private static bool CompareElements(XElement elementX, XElement elementY)
        {
            // If the fundamental names of the elements don't match, they aren't equal
            if (elementX.Name != elementY.Name)
            {
                // XName equality includes the namespace, so the same local name in two namespaces
                // is unequal.
                return false;
            }

            // Compare the elements' attributes. This isn't easy, because we also need to find attributes
            // in element Y that don't exist in element X. At the end, we'll check to make sure each
            // attribute we encountered was actually checked, to determine that no new attributes were
            // added. If there's ever a case where we want to do something different with an attribute,
            // e.g. case-insensitive comparison or ignoring space characters at the beginning of values,
            // we should make that explicit when we add the attributes to the list below, and send them
            // through specialized checks.
            List<XName> processedAttributes = new List<XName>();
            // id is matched only without a namespace, while confidence and actualConfidence are
            // matched only in the WebReco namespace; a confidence attribute in any other namespace
            // is compared like any other attribute.
            XName idName = XName.Get("id");
            XName actualConfidenceName = WebRecoEmma.WebRecoNS + "actualConfidence";
            XName confidenceName = WebRecoEmma.WebRecoNS + "confidence";
            foreach (XAttribute attributeX in elementX.Attributes())
            {
                // The attributes match under either of the following conditions:
                // 1) The attribute is in the EMMA namespace, or its name is "id", "confidence" or "actualConfidence"
                // 2) The attribute values are equal under the normal comparer
                // If neither of these cases is true, the elements are not comparable.
                if ((attributeX.Name.Namespace != WebRecoEmma.EmmaNS) && (attributeX.Name != idName) && (attributeX.Name != confidenceName) && (attributeX.Name != actualConfidenceName) && attributeX.Value != (string)elementY.Attribute(attributeX.Name))
                {
                    // A non-ignored attribute missing from Y reads as a null string, which never
                    // equals X's value, so an attribute present only on X fails here.
                    return false;
                }

                processedAttributes.Add(attributeX.Name);
            }

            // Values were compared in the first pass, so this pass only looks for non-ignored
            // attribute names present on Y but not on X.
            foreach (XAttribute attributeY in elementY.Attributes())
            {
                // As for attributes in X, if attribute Y isn't in the EMMA namespace, doesn't have the
                // name "id", "confidence" or "actualConfidence", and hasn't already been processed, the
                // elements are not comparable.
                if ((attributeY.Name.Namespace != WebRecoEmma.EmmaNS) && (attributeY.Name != idName) && (attributeY.Name != confidenceName) && (attributeY.Name != actualConfidenceName) && !processedAttributes.Contains(attributeY.Name))
                {
                    return false;
                }
            }

            // Compare the elements. The way we compare the elements is actually bit different for EMMA
            // elements, designated by the element name being in the EMMA namespace. Specifically, since
            // the result semantics are wrapped in an interpretation element, we need to compare the
            // children of that element, rather than comparing the elements themselves (since they would
            // otherwise be compared to e.g. <interpretation>True</interpretation>. The GetNonEmmaChildren
            // function retrieves the compare-able children.
            IEnumerator<XElement> childrenX;
            IEnumerator<XElement> childrenY;
            // Only X's name is tested because the names were already found equal.
            if (elementX.Name == WebRecoEmma.EmmaNS + "interpretation")
            {
                childrenX = GetNonEmmaChildren(elementX).GetEnumerator();
                childrenY = GetNonEmmaChildren(elementY).GetEnumerator();
            }
            else
            {
                childrenX = elementX.Elements().GetEnumerator();
                childrenY = elementY.Elements().GetEnumerator();
            }

            // Children are paired by position, so the same children in a different order, e.g.
            // <a/><b/> against <b/><a/>, are unequal.
            bool isLeaf = true;
            while (childrenX.MoveNext())
            {
                isLeaf = false;

                // If we've run out of childrenY but not childrenX, the lists of child elements don't
                // match
                if (!childrenY.MoveNext())
                {
                    return false;
                }

                // Each child of element X must match the corresponding child of element Y
                if (!CompareElements(childrenX.Current, childrenY.Current))
                {
                    return false;
                }
            }

            // Make sure there are no extra children of element Y
            if (childrenY.MoveNext())
            {
                return false;
            }

            // Finally, if the element is a leaf element (no children compared above), compare its
            // own text, trimmed at the ends, so " Boston " equals "Boston"; the text of skipped
            // EMMA children is left out.
            return !isLeaf || GetOwnText(elementX) == GetOwnText(elementY);
        }

        /// <summary>
        /// Joins the element's own text nodes, leaving out the text of its children, trimmed at
        /// the ends.
        /// </summary>
        private static string GetOwnText(XElement element)
        {
            return string.Concat(element.Nodes().OfType<XText>().Select(t => t.Value)).Trim();
        }

        /// <summary>
        /// Keeps every child outside the EMMA namespace, plus EMMA literal elements; other EMMA
        /// children are left out of the comparison.
        /// </summary>
        private static IEnumerable<XElement> GetNonEmmaChildren(XElement element)
        {
            return element.Elements().Where((el) => el.Name.Namespace != WebRecoEmma.EmmaNS || el.Name.LocalName == "literal");
        }

        /// <summary>
        /// Performs a semantic comparison of two XML attributes.
        /// </summary>
        /// <param name="attributeX">One attribute to be compared.</param>
        /// <param name="attributeY">The other attribute to be compared.</param>
        /// <returns>True if the two attributes are equal; false otherwise.</returns>
        private static bool CompareAttributes(XAttribute attributeX, XAttribute attributeY)
        {
            // For attributes, since the attributes match, all we need to match is the values.
            return attributeX.Value == attributeY.Value;
        }
    }
}
