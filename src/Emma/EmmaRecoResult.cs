/*
 * Connects one reco-result element inside an EMMA element to the RecoResult model and to the
 * document's derivation bookkeeping. On construction it reads the alternates and takes a reference
 * on each derivation the result points to. Replacing the result releases those references, swaps
 * the XML and keeps the new document's derivation section. RemoveDerivation then hands that
 * section to the caller, which EmmaDocument.Save uses to rebuild its derivation section.
 */
namespace Microsoft.Speech.Tools.AppDev.Emma
{
    using System.Collections.Generic;
    using System.Xml.Linq;
    using AppDev.Configuration;

    /// <summary>
    /// A class for reading and writing the Reco-result object
    /// within the online section of the EMMA schema.
    /// </summary>
    internal class EmmaRecoResult : RecoResult
    {
        /// <summary>
        /// XML element for this RecoResult.
        /// </summary>
        private XElement element;
        /// <summary>
        /// If the resulting EMMA documents needs a new derivation element, it's stored in this member.
        /// </summary>
        private XElement newDerivationElement;
        /// <summary>
        /// List of EmmaDerivations referenced by this EmmaRecoResult.
        /// </summary>
        private List<EmmaDerivation> derivations;
        /// <summary>
        /// Prefix of the ids of this result's elements in the EMMA document.
        /// </summary>
        private string prefix;

        /// <summary>
        /// Initializes a new instance of the <see cref="EmmaRecoResult"/> class.
        /// </summary>
        /// <param name="document">Document creating this object.</param>
        /// <param name="element">XML element associated with this RecoResult.</param>
        /// <param name="prefix">Prefix of the ids of this result's elements.</param>
        /// <param name="hasError">Whether there is an error in this RecoResult or not.</param>
        internal EmmaRecoResult(EmmaDocument document, XElement element, string prefix, bool hasError)
        {
            this.element = element;
            this.prefix = prefix;

            // Set Alternates if there's a reco-result within this element
            this.RecoResultElement = WebRecoEmma.GetRecoResultElement(element);
            // Without a reco-result element there are no alternates, and derivations stays null.
            if (this.RecoResultElement != null)
            {
                // Alternates are read with this object's prefix, and the derivations referenced
                // afterwards are counted with no derivation excluded.
                this.Alternates = EmmaPhrase.GetAlternates(document, this.RecoResultElement, this.prefix);

                // Keep track of derivations
                this.derivations = document.GetReferencedDerivations(null, this.RecoResultElement);
            }

            this.HasError = hasError;
        }

        /// <summary>
        /// Removes the derivation element for this EmmaRecoResult and
        /// returns it to the caller who will be responsible for serializing it.
        /// </summary>
        /// <returns>XML element representing the emma:derivation element of this RecoResult.</returns>
        internal XElement RemoveDerivation()
        {
            // Hands the pending derivation over once; clearing the field makes a second call
            // return null until SetRecoResult runs again.
            XElement derivation = this.newDerivationElement;
            this.newDerivationElement = null;

            return derivation;
        }

        /// <summary>
        /// Sets a new EmmaRecoResult within this EmmaRecoResult the specified EmmaRecoResult.
        /// </summary>
        /// <param name="webRecoEmma">WebRecoEmma object containing the new EMMA document to use as the new EmmaRecoResult.</param>
        internal void SetRecoResult(WebRecoEmma webRecoEmma)
        {
            XElement newDocumentRoot = webRecoEmma.EmmaElement;
            if (this.RecoResultElement != null)
            {
                // The old element's derivation references are released before it is detached,
                // balancing the counts taken in the constructor; derivations then stays null, so
                // the replacement's references are not counted here.
                if (this.derivations != null)
                {
                    // Release the derivation references since we removed the element
                    foreach (EmmaDerivation derivation in this.derivations)
                    {
                        derivation.Release();
                    }
                }

                this.derivations = null;
                this.RecoResultElement.Remove();
            }

            // And regenerate it.
            this.SetRecoResult(webRecoEmma, this.prefix);
            if (this.RecoResultElement != null)
            {
                // The rebuilt element, if any, is attached under this object's own element.
                this.element.Add(this.RecoResultElement);
            }

            // May be null when the new document has no derivation section, in which case Save adds
            // nothing for this result.
            this.newDerivationElement = newDocumentRoot.Element(WebRecoEmma.EmmaNS + "derivation");
        }
    }
}
