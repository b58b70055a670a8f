/*
 * Groups utterances under an optional XML element, taking the group id from that element's "id"
 * attribute, and keeps the element in step with the list as utterances are added.
 */
using System.Xml.Linq;

namespace Microsoft.Speech.Tools.AppDev.Emma
{
    public class EmmaUtteranceGroup : Microsoft.Speech.Tools.AppDev.Core.UtteranceGroup
    {
        internal EmmaUtteranceGroup(XElement element, bool inIsSequence)
        {
            this.IsSequenceFlag = inIsSequence;
            this.Element = element;
            this.Id = element != null ? (string)element.Attribute("id") : null;
        }

        public override void AddUtterance(Microsoft.Speech.Tools.AppDev.Configuration.Utterance utterance)
        {
            this.Utterances.Add(utterance);
            // Only parentless utterance elements are appended, so none is moved or duplicated;
            // when Element is set, utterances must be EmmaUtterance or the cast yields null.
            if (this.Element != null && (utterance as EmmaUtterance).Element.Parent == null)
            {
                Element.Add((utterance as EmmaUtterance).Element);
            }
        }

        internal XElement Element { get; private set; }
    }
}
