/*
 * Wraps one utterance element of a loaded EMMA document, exposing its recognition results,
 * transcript, audio, request settings and engine state as Utterance properties and writing changes
 * back into the XML. The constructor reads everything once: it records the source position,
 * derives id prefixes from the element's id, loads the audio result, then request info and
 * grammars, engine state, audio, transcript and log string from the emma:info child. Setters take
 * the owning document's writer lock, create emma:info on demand and add, rewrite or remove the
 * matching webreco child. SetRecoResult also prefixes ids inside each incoming result, so several
 * results can live in one document without their ids colliding.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Speech.Tools.AppDev.Configuration;

namespace Microsoft.Speech.Tools.AppDev.Emma
{
    public class EmmaUtterance : Utterance
    {
        internal const float DefaultGrammarWeight = 1.0F;

        /// <summary>
        /// EMMA attributes whose values may be local '#id' references. UpdateIds prefixes these so
        /// that they still point at the elements it renamed.
        /// </summary>
        private static readonly XName[] emmaRefAttributes = new[]
        {
            WebRecoEmma.EmmaNS + "time-ref-uri",
            WebRecoEmma.EmmaNS + "endpoint-pair-ref",
            WebRecoEmma.EmmaNS + "endpoint-info-ref",
            WebRecoEmma.EmmaNS + "model-ref"
        };

        private EmmaDocument document = null;
        private XElement infoElement = null;
        /// <summary>
        /// Always constructed, but its RecoResultElement is null when the utterance holds no result
        /// element.
        /// </summary>
        private EmmaRecoResult audioRecoResult = null;
        /// <summary>
        /// Null until a webreco transcript element is read in GetTranscript or created by
        /// EnsureTranscriptElement.
        /// </summary>
        private EmmaTranscript transcriptObject = null;
        private string audioRecoResultPrefix;
        private string transcriptRecoResultPrefix;

        /// <summary>
        /// SetGrammars takes this lock before the document writer lock. GetGrammars takes only this
        /// lock around the list fill.
        /// </summary>
        private readonly object grammarListLock = new object();

        internal EmmaUtterance(EmmaDocument document, XElement element)
        {
            this.document = document;
            this.Element = element;
            this.SourceSpanInfo.SourceUri = this.Element.BaseUri;
            var lineInfo = this.Element as IXmlLineInfo;
            if (lineInfo != null && lineInfo.HasLineInfo())
            {
                this.SourceSpanInfo.LineNumber = lineInfo.LineNumber;
                this.SourceSpanInfo.LinePosition = lineInfo.LinePosition;
                // The end is set equal to the start, because only the position of the start tag is
                // known.
                this.SourceSpanInfo.EndLineNumber = lineInfo.LineNumber;
                this.SourceSpanInfo.EndLinePosition = lineInfo.LinePosition;
            }
            this.Id = (string)element.Attribute("id");
            // Prefixes for rewriting result ids. An id of 'u7' gives 'u7-' for audio results and
            // 'u7-transcript-' for transcript results. With no id, the audio prefix is empty and
            // the transcript prefix is just 'transcript-'.
            this.audioRecoResultPrefix = String.IsNullOrEmpty(this.Id) ? String.Empty : this.Id + "-";
            this.transcriptRecoResultPrefix = this.audioRecoResultPrefix + "transcript-";
            // May be null. Each Get* step checks for this, and setters create the element through
            // EnsureInfoElement.
            this.infoElement = element.Element(WebRecoEmma.EmmaNS + "info");

            // Created even when the element holds no result. The error flag comes from the info
            // status, and a missing info counts as no error.
            this.audioRecoResult = new EmmaRecoResult(document, element, this.audioRecoResultPrefix, EmmaUtility.GetErrorStatus(infoElement));

            // If there is no RecoResult element, we will not create a result series.
            if (audioRecoResult.RecoResultElement != null)
            {
                // Actual is assigned only when a result element exists; otherwise it keeps
                // whatever value the base class gives it.
                this.Actual = new RecoResultSeries();
                this.Actual.AddRecoResult(audioRecoResult);
                this.Actual.HasError = EmmaUtility.GetErrorStatus(infoElement);
            }

            // Request info is loaded first. Its GetGrammars call fills RequestInfo.ActiveGrammars
            // and resolves grammar ids against the document's grammar table as it stands at this
            // point, so an id that is not yet known there raises an error.
            GetRequestInfo();
            GetEngineState();
            GetAudio();
            GetTranscript();
            GetLogString();
        }

        /// <summary>
        /// Reparent replaces this when a bare emma root is wrapped in a new group.
        /// </summary>
        internal XElement Element
        {
            get;
            private set;
        }

        /// <summary>
        /// SetTranscript is the way to set a non-empty transcript in the document. 
        /// There is no need to call Add on the collection object.
        /// 
        /// This creates Emma transcript element.
        /// </summary>
        /// <param name="text"></param>
        public void SetTranscript(string text)
        {
            using (document.WriterLock())
            {
                // Clearing a transcript that was never created does nothing. An empty text on an
                // existing transcript is written through rather than removing the element.
                if (transcriptObject == null && String.IsNullOrEmpty(text))
                {
                    return;
                }
                else
                {
                    EnsureTranscriptElement();
                    transcriptObject.OriginalString = text;
                    Transcript = text;
                }
            }
        }
        #region Utterance methods

        /// <summary>
        /// Replaces RequestInfo with a fresh object built from the element, so the grammar list
        /// that GetGrammars then fills starts out empty.
        /// </summary>
        private void GetRequestInfo()
        {
            RequestInfo = EmmaUtility.CreateRequestInfo(Element, document.GrammarIdToUri);
            GetGrammars();
        }

        /// <summary>
        /// Writes a property set into the webreco properties element in the layout GetPropertySet
        /// reads: built-in names as attributes, other names as property children, and
        /// MaxAlternates, when set, as maxnbest. A null set or one with no property names counts as
        /// clearing, which also drops maxnbest, even if the set held only MaxAlternates.
        /// </summary>
        internal void SetPropertySet(RecoRequestPropertySet newValue)
        {
            ICollection<string> propertyNames = null;
            if (newValue != null)
            {
                propertyNames = newValue.GetPropertyNames();
                if (propertyNames.Count == 0)
                {
                    newValue = null;
                    propertyNames = null;
                }
            }

            using (document.WriterLock())
            {
                // Clearing when there is no info returns before EnsureInfoElement, so no empty
                // info element is created just to clear.
                if (newValue == null && infoElement == null)
                {
                    return;
                }

                EnsureInfoElement();
                var propertiesElement = infoElement.Element(WebRecoEmma.WebRecoNS + "properties");
                if (propertiesElement == null)
                {
                    if (newValue == null)
                    {
                        return;
                    }
                    propertiesElement = new XElement(WebRecoEmma.WebRecoNS + "properties");
                    infoElement.Add(propertiesElement);
                }
                else
                {
                    if (newValue == null)
                    {
                        propertiesElement.Remove();
                        return;
                    }
                    // RemoveAll drops both attributes and children, so no property from the
                    // previous set survives.
                    propertiesElement.RemoveAll();
                }

                foreach (var name in propertyNames)
                {
                    if (RecoRequestPropertySet.BuiltInPropertyNames.Contains(name))
                    {
                        propertiesElement.Add(new XAttribute(name, newValue.GetProperty(name)));
                    }
                    else
                    {
                        propertiesElement.Add(new XElement(WebRecoEmma.WebRecoNS + "property", new XAttribute("name", name), new XAttribute("value", newValue.GetProperty(name))));
                    }
                }

                if (newValue.MaxAlternatesNullable != null)
                {
                    propertiesElement.Add(new XAttribute("maxnbest", newValue.MaxAlternatesNullable.Value));
                }
            }
        }

        /// <summary>
        /// Gives null when info or the child is missing. An element that is present but empty gives
        /// an empty string.
        /// </summary>
        private string GetInnerText(string elementName)
        {
            if (infoElement == null)
            {
                return null;
            }
            using (document.ReaderLock())
            {
                var element = infoElement.Element(WebRecoEmma.WebRecoNS + elementName);
                if (element != null)
                {
                    return element.Value;
                }
            }
            return null;
        }
        /// <summary>
        /// Creates the webreco child under info if needed; setting Value replaces whatever content
        /// the element had with a single text node.
        /// </summary>
        private void SetInnerText(string elementName, string innerText)
        {
            using (document.WriterLock())
            {
                EnsureInfoElement();
                var element = infoElement.Element(WebRecoEmma.WebRecoNS + elementName);
                if (element == null)
                {
                    element = new XElement(WebRecoEmma.WebRecoNS + elementName);
                    infoElement.Add(element);
                }
                element.Value = innerText;
            }
        }

        /// <summary>
        /// Later setters rely on infoElement being non-null after this call. AddFirst puts the new
        /// info ahead of any result content already in the utterance.
        /// </summary>
        private void EnsureInfoElement()
        {
            if (infoElement == null)
            {
                infoElement = new XElement(WebRecoEmma.EmmaNS + "info");
                Element.AddFirst(infoElement);
            }
        }
        /// <summary>
        /// Returns at once when the transcript object already exists. Otherwise it finds or adds a
        /// webreco transcript under info and wraps it in a new EmmaTranscript with the transcript
        /// prefix. The last argument is true here, while GetTranscript passes false.
        /// </summary>
        private void EnsureTranscriptElement()
        {
            if (this.transcriptObject != null)
            {
                return;
            }

            EnsureInfoElement();
            XElement transcriptElement = infoElement.Element(WebRecoEmma.WebRecoNS + "transcript");
            if (transcriptElement == null)
            {
                transcriptElement = new XElement(WebRecoEmma.WebRecoNS + "transcript");
                infoElement.Add(transcriptElement);
            }
            this.transcriptObject = new EmmaTranscript(this.document, transcriptElement, transcriptRecoResultPrefix, true);
        }
        /// <summary>
        /// Reads the element text only when no state is held yet and info exists; a missing element
        /// leaves the property null.
        /// </summary>
        private void GetEngineState()
        {
            if (InitialEngineState != null || infoElement == null)
            {
                return;
            }
            var engineStateElement = infoElement.Element(WebRecoEmma.WebRecoNS + "initial-engine-state");
            if (engineStateElement == null)
            {
                return;
            }
            InitialEngineState = engineStateElement.Value;
        }

        /// <summary>
        /// The property is updated before the lock is taken. The element content is then replaced
        /// with one XText node, whose special characters such as '&amp;' are escaped on save;
        /// SetRecoResult relies on this when it rewrites the state.
        /// </summary>
        internal void SetEngineState(string engineState)
        {
            InitialEngineState = engineState;
            using (document.WriterLock())
            {
                EnsureInfoElement();
                var initialEngineStateElement = infoElement.Element(WebRecoEmma.WebRecoNS + "initial-engine-state");
                if (initialEngineStateElement == null)
                {
                    initialEngineStateElement = new XElement(WebRecoEmma.WebRecoNS + "initial-engine-state");
                    infoElement.Add(initialEngineStateElement);
                }
                initialEngineStateElement.RemoveAll();
                initialEngineStateElement.Add(new XText(engineState));
            }
        }
        /// <summary>
        /// Does nothing when no state is held or there is no info. The property is cleared only
        /// when the element was found and removed.
        /// </summary>
        internal void ClearEngineState()
        {
            if (InitialEngineState == null || infoElement == null)
            {
                return;
            }
            using (document.WriterLock())
            {
                var initialEngineStateElement = infoElement.Element(WebRecoEmma.WebRecoNS + "initial-engine-state");
                if (initialEngineStateElement == null)
                {
                    return;
                }
                initialEngineStateElement.Remove();
                InitialEngineState = null;
            }
        }

        /// <summary>
        /// Looks the ref up in the document's global DialogStates. An unknown ref adds no grammars
        /// and leaves DialogStateId unchanged, without an error.
        /// </summary>
        private void GetGrammarsFromGrammarStates(XElement grammarsRefElement, IList<GrammarResource> grammars)
        {
            var refValue = (string)grammarsRefElement.Attribute("ref");
            if (string.IsNullOrWhiteSpace(refValue))
            {
                throw EmmaUtility.CreateExceptionAtElement(
                 "'active-grammar-set-ref' element is missing 'ref' attribute.", grammarsRefElement, null);
            }

            GrammarState grammarState = null;
            if (document.GlobalRequestInfo.DialogStates.TryGetValue(refValue, out grammarState))
            {
                DialogStateId = grammarState.Id;
                foreach (var g in grammarState.ActiveGrammars)
                {
                    grammars.Add(g);
                }
            }
        }

        /// <summary>
        /// Fills RequestInfo.ActiveGrammars from info, returning early when the list already has
        /// entries or info is missing. Inline active-grammars takes precedence; only without it is
        /// active-grammar-set-ref used. Having neither throws at the utterance element. Inline
        /// grammars follow the same weight and grammar-ref rules as EmmaUtility.GetGrammarStates,
        /// but ids are resolved through document.GrammarUriFromId.
        /// </summary>
        private void GetGrammars()
        {
            lock (grammarListLock)
            {
                if (RequestInfo.ActiveGrammars.Count > 0 || infoElement == null)
                {
                    return;
                }
                // Same all-or-none weight tracking as in EmmaUtility.GetGrammarStates; a grammar
                // without a weight gets 1.
                bool isWeightSpecified = true, isWeightUnspecified = true;

                var grammars = RequestInfo.ActiveGrammars;
                var grammarsElement = infoElement.Element(WebRecoEmma.WebRecoNS + "active-grammars");
                if (grammarsElement == null)
                {
                    var grammarsRefElement = infoElement.Element(WebRecoEmma.WebRecoNS + "active-grammar-set-ref");
                    if (grammarsRefElement== null)
                    {
                        throw EmmaUtility.CreateExceptionAtElement("The 'info' element must contain either an 'active-grammars' or and 'active-grammar-set-ref' element", this.Element, null);
                    }

                    GetGrammarsFromGrammarStates(grammarsRefElement, grammars);
                    return;
                }

                var grammarElements = grammarsElement.Elements(WebRecoEmma.WebRecoNS + "grammar");
                if (grammarElements.Count() == 0)
                {
                    throw EmmaUtility.CreateExceptionAtElement(
                        String.Format(
                            CultureInfo.InvariantCulture,
                            "The 'active-grammars' element does not contain any 'grammar' elements"),
                        grammarsElement, null);
                }
              
                foreach (var grammarElement in grammarElements)
                {
                    float weight = DefaultGrammarWeight;
                    var weightAttr = (string)grammarElement.Attribute("weight");
                    if (String.IsNullOrEmpty(weightAttr))
                    {
                        isWeightSpecified = false;
                        weight = DefaultGrammarWeight;
                    }
                    else
                    {
                        isWeightUnspecified = false;
                        try
                        {
                            weight = float.Parse(weightAttr, CultureInfo.InvariantCulture);
                        }
                        catch (Exception ex)
                        {
                            throw EmmaUtility.CreateExceptionAtElement(
                                String.Format(
                                    CultureInfo.InvariantCulture, "Error while parsing 'weight' attribute on grammar element."),
                                grammarElement,
                                ex);
                        }
                    }

                    var grammarRef = (string)grammarElement.Attribute(WebRecoEmma.EmmaNS + "grammar-ref");
                    if (String.IsNullOrEmpty(grammarRef))
                    {
                        throw EmmaUtility.CreateExceptionAtElement(
                            String.Format(
                                CultureInfo.InvariantCulture, "'grammar' element does not contain a 'grammar-ref' attribute with the {0} namespace.", WebRecoEmma.EmmaNS.NamespaceName),
                            grammarElement, null);
                    }

                    var grammarUri = document.GrammarUriFromId(grammarRef); 
                    if (grammarUri == null)
                    {
                        throw EmmaUtility.CreateExceptionAtElement(
                            String.Format(
                                CultureInfo.InvariantCulture, "'grammar' element references a grammar id '{0}' which does not exist.", grammarRef),
                            grammarElement, null);
                    }

                    var grammarResource = new GrammarResource(grammarUri);
                    grammarResource.GrammarWeight = weight;
                       grammarResource.IsActive = weight != 0;
                    grammars.Add(grammarResource);
                }

                // Grammars are added to RequestInfo.ActiveGrammars inside the loop, so when this
                // throws, the list already holds them.
                if (!isWeightSpecified && !isWeightUnspecified)
                {
                    throw EmmaUtility.CreateExceptionAtElement(
                            String.Format(
                                CultureInfo.InvariantCulture, "'weight' attribute must be specified on all children or no children of 'active-grammars' element."),
                            grammarsElement, null);
                }
            }
        }
       
        /// <summary>
        /// Replaces RequestInfo.ActiveGrammars and the active-grammars XML with newList. A null or
        /// empty list clears: the element is removed and the list emptied, and nothing is created
        /// when there was no info. Weight attributes are written unless every effective weight is
        /// 1, matching the loader's all-or-none rule. Weights 1 and 1 write none, and these
        /// reload as 1. Weights 1 and 0.5, or 0.5 and 0.5, write both.
        /// </summary>
        public void SetGrammars(IList<GrammarResource> newList)
        {
            bool isCollectionEmpty = ((newList == null) || (newList.Count == 0));

            lock (grammarListLock)
            {
                using (document.WriterLock())
                {
                    if (infoElement == null && isCollectionEmpty)
                    {
                        return;
                    }
                    EnsureInfoElement();
                    IList<GrammarResource> list = RequestInfo.ActiveGrammars;
                    list.Clear();
                    var grammarsElement = infoElement.Element(WebRecoEmma.WebRecoNS + "active-grammars");
                    if (grammarsElement == null)
                    {
                        if (isCollectionEmpty)
                        {
                            return;
                        }
                        grammarsElement = new XElement(WebRecoEmma.WebRecoNS + "active-grammars");
                        infoElement.Add(grammarsElement);
                    }
                    else
                    {
                        if (isCollectionEmpty)
                        {
                            grammarsElement.Remove();
                            return;
                        }
                        grammarsElement.RemoveAll();
                    }

                    // Each item's effective weight is compared with the first item's. An inactive
                    // grammar counts as 0, so an active weight-1 grammar next to an inactive one
                    // is mixed, and both get weights, 1 and 0.
                    float weight = GetWeight(newList[0]);
                    bool isAllWeightSame = true;
                    for (int i = 1; i < newList.Count; i++)
                    {

                        if (weight != GetWeight(newList[i]))
                        {
                            isAllWeightSame = false;
                            break;
                        }
                    }

                    foreach (var item in newList)
                    {
                        list.Add(item);
                        var grammarElement = new XElement(WebRecoEmma.WebRecoNS + "grammar");
                        if (!isAllWeightSame || weight != DefaultGrammarWeight)
                        {
                            grammarElement.Add(new XAttribute("weight", GetWeight(item)));
                        }
                        // The value returned by document.AddGrammar for the item's URI becomes the
                        // grammar-ref. GetGrammars later resolves that ref through
                        // GrammarUriFromId.
                        grammarElement.Add(new XAttribute(WebRecoEmma.EmmaNS + "grammar-ref", document.AddGrammar(item.Uri)));

                        grammarsElement.Add(grammarElement);
                    }
                }
            }
        }

        /// <summary>
        /// An inactive grammar is written with weight 0, which the loader turns back into IsActive
        /// false.
        /// </summary>
        private static float GetWeight(GrammarResource gr)
        {
            if (gr.IsActive)
                return gr.GrammarWeight;
            else
                return 0.0f;
        }

        /// <summary>
        /// Reads webreco audio only when Audio is unset and info exists. Type 'text/plain' with no
        /// ref loads the element text. Any other case needs a ref that document.GetUriFromString
        /// accepts, which gives a URI plus the type. For example, 'audio/wav' with ref 'a.wav'
        /// loads a URI, while 'audio/wav' without a ref throws. A missing type never matches
        /// 'text/plain'.
        /// </summary>
        private void GetAudio()
        {
            if (Audio == null && infoElement != null)
            {
                using (document.ReaderLock())
                {
                    var audioElement = infoElement.Element(WebRecoEmma.WebRecoNS + "audio");
                    if (audioElement != null)
                    {
                        var contentType = (string)audioElement.Attribute("type");
                        var refValue = (string)audioElement.Attribute("ref");
                        if ((String.Compare(contentType, "text/plain", StringComparison.InvariantCultureIgnoreCase) == 0)
                            && String.IsNullOrEmpty(refValue))
                        {
                            Audio = new AudioResource(audioElement.Value); 
                            return;
                        }
                        
                        if (String.IsNullOrEmpty(refValue))
                        {
                            throw EmmaUtility.CreateExceptionAtElement(String.Format(
                             CultureInfo.InvariantCulture, "'audio' element does not contain a 'ref' attribute and does not have a type 'text/plain'."), audioElement, null);
                        }
                        Uri uriAudio = null;
                        try
                        {
                            uriAudio = document.GetUriFromString(refValue); // validates uri string
                        }
                        catch (Exception ex)
                        {
                            throw EmmaUtility.CreateExceptionAtElement(String.Format(
                                       CultureInfo.InvariantCulture, "Error while parsing 'ref' attribute of 'audio' element."),
                                audioElement, ex);
                        }
                        Audio = new AudioResource(uriAudio, contentType);
                    }
                }
            }
        }

        public void SetAudio(AudioResource newValue)
        {
            using (document.WriterLock())
            {
                // Audio is assigned before the XML is touched, so the property changes even when
                // no element ends up written.
                this.Audio = newValue;

                if (Audio == null && infoElement == null)
                {
                    return;
                }
                EnsureInfoElement();
                var audioElement = infoElement.Element(WebRecoEmma.WebRecoNS + "audio");
                if (audioElement == null)
                {
                    if (Audio == null)
                    {
                        return;
                    }
                    audioElement = new XElement(WebRecoEmma.WebRecoNS + "audio");
                    infoElement.Add(audioElement);
                }
                else
                {
                    if (Audio == null)
                    {
                        audioElement.Remove();
                        return;
                    }
                    // The element is emptied and then rebuilt with type, ref and text, each only
                    // when present. This is the form GetAudio reads back.
                    audioElement.RemoveAll();
                }
                if (!String.IsNullOrEmpty(Audio.ContentType))
                {
                    audioElement.Add(new XAttribute("type", Audio.ContentType));
                }
                if (Audio.Uri != null)
                {
                    audioElement.Add(new XAttribute("ref", Audio.Uri));
                }
                if (!String.IsNullOrEmpty(Audio.Text))
                {
                    audioElement.Add(new XText(Audio.Text));
                }
            }
        }

        public override void SetRecoResult(bool isTranscript, WebRecoEmma webRecoEmma)
        {
            // The base class handles the result before any XML changes are made here.
            base.SetRecoResult(isTranscript, webRecoEmma);
            using (document.WriterLock())
            {
                XElement recoXml = webRecoEmma.EmmaElement;
                // Ids in the incoming EMMA are rewritten in place before it is handed on, so the
                // transcript object or the audio result receives the prefixed ids.
                this.UpdateIds(isTranscript ? this.transcriptRecoResultPrefix : this.audioRecoResultPrefix, recoXml);
                if (isTranscript)
                {
                    EnsureTranscriptElement();
                    transcriptObject.SetRecoResult(webRecoEmma);
                    return;
                }
                
                audioRecoResult.SetRecoResult(webRecoEmma);
                EnsureInfoElement();
                infoElement.SetAttributeValue(WebRecoEmma.WebRecoNS + WebRecoEmma.StatusAttribute, webRecoEmma.Status);
                SetErrorElement(infoElement, webRecoEmma.ErrorText);

                // Make sure the engine state is always valid XML, for example when it
                // contains ampersands.
                if (!string.IsNullOrWhiteSpace(InitialEngineState))
                {
                    // The engine state is rewritten through SetEngineState, which stores it as an
                    // escaped text node.
                    SetEngineState(InitialEngineState);
                }

                // Both calls throw on an empty value. An audio result lacking either id therefore
                // fails here, after status, error and engine state are already written.
                SetSessionId(webRecoEmma.SessionId);
                SetRequestId(webRecoEmma.RequestId);
            }

        }

        /// <summary>
        /// Makes result ids unique within the document. First, each top-level emma:grammar's local
        /// id is mapped to a document grammar id: a URI already registered keeps its id, and
        /// otherwise prefix plus id is registered. Then every descendant id is prefixed,
        /// grammar-ref values are mapped, and local '#' references are prefixed. With prefix 'u7-':
        /// a new grammar 'g1' becomes 'u7-g1', id 'i1' becomes 'u7-i1', and '#i1' becomes '#u7-i1'.
        /// </summary>
        private void UpdateIds(string idPrefix, XElement recoXml)
        {
            Dictionary<string, string> newGrammarIdFromOldId = new Dictionary<string, string>();

            foreach (var grammar in recoXml.Elements(WebRecoEmma.EmmaNS + "grammar"))
            {
                var grammarId = (string)grammar.Attribute("id");
                // The Uri constructor throws when ref is missing or not an absolute URI.
                var grammarUri = new Uri((string)grammar.Attribute("ref"));
                var grammarNewId = document.GrammarIdFromUri(grammarUri);
                if (grammarNewId == null)
                {
                    grammarNewId = idPrefix + grammarId;
                    document.AddGrammar(grammarNewId, grammarUri);
                }
                // A local grammar id that repeats makes Dictionary.Add throw ArgumentException.
                newGrammarIdFromOldId.Add(grammarId, grammarNewId);
            }

            // Descendants leaves out recoXml itself but includes the emma:grammar elements, so
            // their id attributes are prefixed too. A grammar-ref not found in the table makes the
            // indexer throw KeyNotFoundException.
            foreach (var element in recoXml.Descendants())
            {
                var idValue = (string)element.Attribute("id");
                if (!String.IsNullOrEmpty(idValue))
                {
                    element.SetAttributeValue("id", idPrefix + idValue);
                }

                var refValue = (string)element.Attribute(WebRecoEmma.EmmaNS + "grammar-ref");
                if (!String.IsNullOrEmpty(refValue))
                {
                    element.SetAttributeValue(WebRecoEmma.EmmaNS + "grammar-ref",
                        newGrammarIdFromOldId[refValue]);
                }
            }

            foreach (var derivation in recoXml.Descendants(WebRecoEmma.EmmaNS + "derived-from"))
            {
                UpdateIdRef(idPrefix, derivation, "resource");
            }

            foreach (var element in recoXml.Descendants())
            {
                foreach (var attrName in emmaRefAttributes)
                {
                    UpdateIdRef(idPrefix, element, attrName);
                }
            }
        }

        /// <summary>
        /// Only references starting with '#' are rewritten; other URIs are left as they are. For
        /// example, '#a' with prefix 'p-' becomes '#p-a'.
        /// </summary>
        private static void UpdateIdRef(string idPrefix, XElement element, XName attrName)
        {
            var refValue = (string)element.Attribute(attrName);
            if (!String.IsNullOrEmpty(refValue) && refValue[0] == '#')
            {
                var newValue = "#" + idPrefix + refValue.Substring(1);
                element.SetAttributeValue(attrName, newValue);
            }
        }

        internal XElement RemoveDerivation()
        {
            return audioRecoResult.RemoveDerivation();
        }

        internal XElement RemoveTranscriptDerivation()
        {
            return transcriptObject.RemoveDerivation();
        }
        /// <summary>
        /// Syncs the first webreco error child with errorText. Empty text removes an existing
        /// element. Non-empty text replaces that element's value, or adds a new element when there
        /// is none.
        /// </summary>
        internal static void SetErrorElement(XElement element, string errorText)
        {
            var errorElement = element.Element(WebRecoEmma.WebRecoNS + WebRecoEmma.ErrorElement);
            if (errorElement != null)
            {
                if (String.IsNullOrEmpty(errorText))
                {
                    errorElement.Remove();
                }
                else
                {
                    errorElement.Value = errorText;
                }
                return;
            }
            if (!String.IsNullOrEmpty(errorText))
            {
                errorElement = new XElement(WebRecoEmma.WebRecoNS + WebRecoEmma.ErrorElement, errorText);
                element.Add(errorElement);
            }
        }

        /// <summary>
        /// Moves the utterance under parentElement.
        /// </summary>
        internal void Reparent(XElement parentElement)
        {
            // Every Emma document has to contain emma:emma top level element. 
            // If an utterance does not have a group element, there'll be an
            // emma:emma element with multiple other emma element
            // This provides multiple, transcript and audio reco results
            // To do this, a group element is added and all sub-elements such as info or recoResult
            // are bundled together in a group element.
            if (Element.Name.LocalName == "emma")
            {
                // The new group has a fixed id and stays detached until the final Add. Only info
                // and the audio result element move into it; other children of the old emma root
                // stay where they were.
                Element = new XElement(WebRecoEmma.EmmaNS + "group", new XAttribute("id", "nameless_utterance"));
                if (infoElement != null)
                {
                    // Each node is removed before it is added. Adding a node that still has a
                    // parent makes LINQ to XML add a copy, and the fields would then point at the
                    // wrong node.
                    infoElement.Remove();
                    Element.Add(infoElement);
                }

                if (audioRecoResult.RecoResultElement != null)
                {
                    audioRecoResult.RecoResultElement.Remove();
                    Element.Add(audioRecoResult.RecoResultElement);
                }
            }
            else
            {
                // Detaching first means the Add below attaches this same element rather than a
                // copy.
                Element.Remove();
            }
            parentElement.Add(Element);
        }

        #endregion

        #region Audio and Transcript recoResult

        /// <summary>
        /// An empty value throws ArgumentNullException; a valid one is stored as text of webreco
        /// sessionid under info.
        /// </summary>
        private void SetSessionId(string newValue)
        {
            if (String.IsNullOrEmpty(newValue))
            {
                throw new ArgumentNullException("newValue", "SessionId cannot be empty.");
            }
            SetInnerText(WebRecoEmma.SessionIdElement, newValue);
        }

        private void SetRequestId(string newValue)
        {
            if (String.IsNullOrEmpty(newValue))
            {
                throw new ArgumentNullException("newValue", "RequestId cannot be empty.");
            }
            SetInnerText(WebRecoEmma.RequestIdElement, newValue);
        }
        private void GetLogString()
        {

            // Filled only when no log string is set yet; it stays null when info or webreco
            // logstring is missing.
            if (this.LogString == null)
            {
                this.LogString = GetInnerText(WebRecoEmma.LogStringElement);
            }
        }

        #endregion

        #region Transcript 

        /// <summary>
        /// Loads an existing webreco transcript: Transcript comes from its original string. When
        /// the transcript holds a result element, that result becomes the Reference series, in
        /// parallel with Actual for audio.
        /// </summary>
        private void GetTranscript()
        {
            if (infoElement != null)
            {
                var element = infoElement.Element(WebRecoEmma.WebRecoNS + "transcript");
                if (element != null)
                {
                    transcriptObject = new EmmaTranscript(document, element, transcriptRecoResultPrefix, false);
                    Transcript = transcriptObject.OriginalString;
                    if (transcriptObject.RecoResult.RecoResultElement != null)
                    {
                        this.Reference = new RecoResultSeries();
                        this.Reference.AddRecoResult(transcriptObject.RecoResult);
                    }
                }
            }
        }

        #endregion
    }
}
