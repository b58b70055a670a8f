/*
 * Reference-counted wrapper around one EMMA derivation element, whose XML element can be removed
 * once nothing refers to it.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Threading;

namespace Microsoft.Speech.Tools.AppDev.Emma
{
    /// <summary>
    /// An EMMA derivation element.
    /// </summary>
    public class EmmaDerivation
    {
        private XElement element;
        private List<EmmaDerivation> referencedDerivations;
        private int refCount;

        internal EmmaDerivation(XElement element, Dictionary<string, EmmaDerivation> idToDerivationMap)
        {
            this.element = element;

            // Maps every id in the element's subtree, the element itself included, to this
            // wrapper; Dictionary.Add throws on an id already present.
            foreach (XElement el in element.DescendantsAndSelf())
            {
                string key = (string) el.Attribute("id");
                if (!String.IsNullOrEmpty(key))
                {
                    idToDerivationMap.Add(key, this);
                }
            }
        }

        internal void GetReferencedDerivations(EmmaDocument document)
        {
            referencedDerivations = document.GetReferencedDerivations(this, element);
        }

        internal void RemoveIfUnused()
        {
            // Removes the element from its tree only if no AddRef is outstanding.
            if (refCount == 0)
            {
                element.Remove();
            }
        }

        internal void AddRef()
        {
            Interlocked.Increment(ref refCount);
        }

        internal void Release()
        {
            // At zero, the referenced derivations are released in turn, so a chain is freed
            // transitively; GetReferencedDerivations must have run first, since this loop walks
            // its list.
            if (Interlocked.Decrement(ref refCount) == 0)
            {
                foreach (EmmaDerivation derivation in referencedDerivations)
                {
                    derivation.Release();
                }
                referencedDerivations = null;
            }
        }
    }
}
