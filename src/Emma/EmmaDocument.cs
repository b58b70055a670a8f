/*
 * Wraps an EMMA XML tree, turns it into an editable tree of utterance groups, and writes it back.
 * The loading constructor first validates the file. It then indexes every element with an id,
 * reads the grammar table and the derivation section, and walks the group and sequence elements
 * recursively into UtteranceGroup objects whose leaves are EmmaUtterance instances. Two
 * dictionaries map grammar ids and URIs, and AddGrammar keeps them in step with the grammar
 * elements. Save gathers the derivation elements held by the utterances into one emma:derivation
 * section, then validates and writes the file under the writer lock that ClearEngineStates also
 * takes.
 */
namespace Microsoft.Speech.Tools.AppDev.Emma
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Xml;
    using System.Xml.Linq;

    using AppDev.Configuration;
    using AppDev.Core;

    /// <summary>
    /// Wrapper class to allow loading and saving of EMMA documents.
    /// </summary>
    public class EmmaDocument : SpeechDocument
    {
        /// <summary>
        /// Root emma element in the EMMA document that was loaded.
        /// </summary>
        private XElement emmaElement;
        /// <summary>
        /// The last grammar element encountered during processing.
        /// </summary>
        private XElement lastGrammarElement;
        /// <summary>
        /// Element that holds derived items.
        /// </summary>
        private XElement derivationElement;
        /// <summary>
        /// Mapping of XML element IDs to XML elements.
        /// </summary>
        private Dictionary<string, XElement> elementIdMap;
        /// <summary>
        /// Base URI for the EMMA document that was loaded from file.
        /// </summary>
        private Uri baseUri;
        /// <summary>
        /// Root of utterance groups.
        /// </summary>
        private UtteranceGroup rootUtteranceGroup;

        /// <summary>
        /// Grammar IDs and their corresponding URIs.
        /// </summary>
        internal readonly Dictionary<string, Uri> GrammarIdToUri = new Dictionary<string, Uri>();
        /// <summary>
        /// Mapping of grammar URI to grammar ID.
        /// </summary>
        private Dictionary<string, string> grammarUriToId = new Dictionary<string, string>();
        /// <summary>
        /// List of derivations.
        /// </summary>
        private List<EmmaDerivation> derivations = new List<EmmaDerivation>();
        /// <summary>
        /// Mapping from derivation ID to EmmaDerivation object.
        /// </summary>
        private Dictionary<string, EmmaDerivation> idToDerivationMap = new Dictionary<string, EmmaDerivation>();
        /// <summary>
        /// Mapping from Utterance ID to EmmaUtterance object.
        /// </summary>
        private Dictionary<string, Utterance> utteranceIdMap = new Dictionary<string, Utterance>();

        /// <summary>
        /// Lock for thread safety.
        /// </summary>
        private ReaderWriterLock readerWriterLock = new ReaderWriterLock();

        /// <summary>
        /// Initializes a new instance of the <see cref="EmmaDocument"/> class.
        /// Creates an empty EMMA document.
        /// </summary>
        public EmmaDocument()
        {
            // Starts with only the root emma element declaring the EMMA and ms namespace prefixes;
            // the base URI, id map and root group stay null here.
            XDocument emmaDocument = new XDocument(
                new XElement(
                    WebRecoEmma.EmmaNS + "emma",
                    new XAttribute("version", "1.0"),
                    new XAttribute(XNamespace.Xmlns + "emma", WebRecoEmma.EmmaNS),
                    new XAttribute(XNamespace.Xmlns + "ms", WebRecoEmma.WebRecoNS)));

            emmaElement = emmaDocument.Root;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EmmaDocument"/> class.
        /// Loads and parses the EMMA document from a file.
        /// </summary>
        /// <param name="filename">Name of the EMMA document file.</param>
        /// <param name="log">Logging object.</param>
        public EmmaDocument(string filename, IAppDevToolsLog log)
        {
            // The absolute path of the file becomes the base against which GetUriFromString
            // resolves relative grammar refs.
            this.baseUri = new Uri(Path.GetFullPath(filename));

            // Line info is kept so that errors built with GetLineInfo can point at an element's
            // line and column.
            XDocument xmlDocument = XDocument.Load(filename, LoadOptions.SetBaseUri | LoadOptions.SetLineInfo);
            this.emmaElement = xmlDocument.Root;

            // Schema validation runs before anything is parsed, with the log handed to the
            // validator; if it fails, construction stops with an exception tied to the file.
            if (!EmmaValidator.Validate(xmlDocument, log))
            {
                throw EmmaUtility.CreateExceptionAtFile("Validation failed.", filename, null);
            }

            // Every descendant with an unqualified id attribute, at any depth, is indexed for
            // GetElementFromId.
            IEnumerable<XElement> idElements = from el in this.emmaElement.Descendants()
                                               where el.Attribute("id") != null
                                               select el;

            this.elementIdMap = new Dictionary<string, XElement>();
            foreach (XElement el in idElements)
            {
                // Dictionary.Add throws if two elements carry the same id.
                this.elementIdMap.Add((string)el.Attribute("id"), el);
            }

            // Get references to the grammars.
            this.GetGrammars();

            // RequestInfo is filled from the root element together with the grammar map, so
            // GetGrammars must run before this call.
            this.Configuration = new AppDevToolsProvider();
            EmmaUtility.CreateRequestInfo(this.Configuration.RequestInfo, this.emmaElement, this.GrammarIdToUri);

            // Derivations are read before the group tree is walked, because reco results built
            // during that walk may look up derivations by id through GetReferencedDerivations.
            this.GetDerivations();

            // Traverse the document to build up our data strutures.
            IEnumerable<XElement> utteranceChildren = from el in this.emmaElement.Elements()
                                                      where
                                                          el.Name == WebRecoEmma.EmmaNS + "group"
                                                          || el.Name == WebRecoEmma.EmmaNS + "sequence"
                                                      select el;
            // The root may hold at most one group or sequence child; for example, two sibling
            // top-level group elements fail here.
            if (utteranceChildren.Count() > 1)
            {
                throw EmmaUtility.CreateExceptionAtFile(
                    "Top level 'emma' element cannot contain more than one 'group' or 'sequence' element.", filename, null);
            }

            // With no group or sequence, the emma element itself is the single utterance, held by
            // an implicit root group that has no element and is not a sequence; utteranceIdMap
            // stays empty, which Save's single-utterance branch does not need.
            if (utteranceChildren.Count() == 0)
            {
                this.rootUtteranceGroup = new EmmaUtteranceGroup(null, false);
                this.rootUtteranceGroup.AddUtterance(new EmmaUtterance(this, this.emmaElement));
            }
            else
            {
                // rootUtteranceGroup is still null at this point, so ParseGroupElement creates the
                // root group and returns it through the ref argument.
                UtteranceGroup utteranceGroup = rootUtteranceGroup;
                this.ParseGroupElement(utteranceChildren.First(), ref utteranceGroup);
                this.rootUtteranceGroup = utteranceGroup;
            }
        }

        /// <summary>
        /// Gets all the Utterance objects of the document.
        /// </summary>
        /// <returns>Enumeration of <see cref="Utterance"/> objects of the document.</returns>
        public override IEnumerable<Utterance> GetUtterances()
        {
            // Enumeration is lazy, so each utterance's sequence state is set only when the
            // enumeration reaches it.
            return CreateUtteranceEnumerator(this.rootUtteranceGroup);
        }

        /// <summary>
        /// Walks a group depth first: its own utterances in index order, then each subgroup's
        /// utterances in turn. For a sequence group of three utterances the states come out
        /// Beginning, Continuing, Continuing; utterances of a plain group get None, and each
        /// subgroup starts its own count. A new document that has no root group yet has none.
        /// </summary>
        private static IEnumerable<Utterance> CreateUtteranceEnumerator(UtteranceGroup emmaUtteranceGroup)
        {
            if (emmaUtteranceGroup == null)
            {
                yield break;
            }

            bool isFirstInSequence = true;
            for (int i = 0; i < emmaUtteranceGroup.Count; ++i)
            {
                EmmaUtterance utterance = (EmmaUtterance)emmaUtteranceGroup[i];

                // Communicate to the UI whether this element is a 1) Single/Group not in a sequence, 2) The start of a sequence, 3) A continuation of a sequence.
                utterance.SequenceState = emmaUtteranceGroup.IsSequence ? (isFirstInSequence ? SequenceState.FirstInSequence : SequenceState.FollowsPreviousUtterance) : SequenceState.NotInASequence;

                isFirstInSequence = false;
                yield return utterance;
            }

            foreach (UtteranceGroup subGroup in emmaUtteranceGroup.SubGroups)
            {
                foreach(Utterance utterance in CreateUtteranceEnumerator(subGroup))
                {
                    yield return utterance;
                }
            }
        }

        /// <summary>
        /// Clears all the EngineState elements by removing all the XML elements underneath it.
        /// </summary>
        public void ClearEngineStates()
        {
            // The writer lock keeps other readers and writers out while engine states are cleared
            // for every utterance, subgroups included.
            using (WriterLock())
            {
                IEnumerable<Utterance> utterances = CreateUtteranceEnumerator(Utterances);
                foreach (EmmaUtterance utterance in utterances)
                {
                    utterance.ClearEngineState();
                }
            }
        }

        /// <summary>
        /// Saves the EMMA document to the XML file.
        /// </summary>
        /// <param name="filename">Name of XML file.</param>
        /// <param name="log">Logging object.</param>
        public void Save(string filename, IAppDevToolsLog log)
        {
            // Runs under the writer lock because it rearranges the XML tree: derivations are
            // pruned, regathered and moved before the file is written.
            using (WriterLock())
            {
                // Each loaded derivation may drop its element when nothing refers to it any more;
                // the list is then emptied, and only the loading constructor fills it.
                foreach (EmmaDerivation derivation in this.derivations)
                {
                    derivation.RemoveIfUnused();
                }

                this.derivations.Clear();


                // Preserve the structure of derivation elements
                if (this.rootUtteranceGroup != null && this.rootUtteranceGroup.SubGroups.Count == 0 && this.rootUtteranceGroup.Count == 1)
                {
                    // This is the case of a single entry with no <group> or <sequence>
                    // elements. Preserve the structure.
                    this.AddDerivation((EmmaUtterance)this.rootUtteranceGroup[0]);
                }
                else
                {
                    // More complicated structure, flatten the derivation elements as
                    // in document order.
                    IEnumerable<string> toSave =
                        from el in this.emmaElement.Descendants()
                        where el.Attribute("id") != null
                        select (string)el.Attribute("id");

                    // Ids come in document order, and only those of parsed utterances are used, so
                    // derivation children are appended in the order their utterances appear.
                    foreach (string id in toSave)
                    {
                        Utterance utterance;
                        if (this.utteranceIdMap.TryGetValue(id, out utterance))
                        {
                            this.AddDerivation(utterance);
                        }
                    }
                }

                // Still null when the document had no derivation section and no utterance supplied
                // one.
                if (this.derivationElement != null)
                {
                    if (this.derivationElement.HasElements)
                    {
                        // Move the derivation element to the end of the document
                        // if anything follows it.
                        if (this.derivationElement.NextNode != null)
                        {
                            // Removing and re-adding places the section as the last child of emma.
                            this.derivationElement.Remove();
                            this.emmaElement.Add(this.derivationElement);
                        }
                    }
                    else
                    {
                        // An empty section is dropped and the field cleared, so AddDerivation
                        // creates a fresh one if a later save needs it.
                        this.derivationElement.Remove();
                        this.derivationElement = null;
                    }
                }

                // Validate before we save
                if (!EmmaValidator.Validate(emmaElement.Document, log))
                {
                    // A failed check is only logged as a non-critical error; the file is still
                    // written below.
                    log.LogMessage(
                        string.Format(CultureInfo.InvariantCulture, "Output file did not validate"),
                        LogSeverity.NonCriticalError,
                        new AppDevToolsLogExtendedInfo(filename, 0, 0, 0, 0));
                }

                this.emmaElement.Save(filename);
            }
        }

        /// <summary>
        /// Creates an <see cref="UtteranceGroup"/> object for the specified parent utterance group.
        /// </summary>
        /// <param name="id">Utterance group ID.</param>
        /// <param name="parentGroup">Parent utterance group. If null, the group becomes the root group.</param>
        /// <param name="isSequence">Whether this group is a sequence or not.</param>
        /// <returns>Created <see cref="UtteranceGroup"/> object.</returns>
        public UtteranceGroup CreateGroup(string id, UtteranceGroup parentGroup, bool isSequence)
        {
            // Only one group may sit at the root. A root that came from a real group or sequence
            // element blocks a second one, while the implicit root built for bare utterances,
            // whose Element is null, may be replaced.
            if (parentGroup == null && this.rootUtteranceGroup != null && ((EmmaUtteranceGroup)this.rootUtteranceGroup).Element != null)
            {
                throw EmmaUtility.CreateExceptionAtElement(
                    "Cannot have more than one group at the root level",
                    ((EmmaUtteranceGroup)this.rootUtteranceGroup).Element,
                    null);
            }

            // The element name follows isSequence; for example, true gives emma:sequence carrying
            // the given id.
            XElement addedElement = new XElement(
                WebRecoEmma.EmmaNS + (isSequence ? "sequence" : "group"),
                new XAttribute("id", id));

            UtteranceGroup emmaUtteranceGroup = new EmmaUtteranceGroup(addedElement, isSequence);

            if (parentGroup == null)
            {
                if (this.rootUtteranceGroup != null)
                {
                    // We are creating a sequence at the root of the document so reparent
                    // all the existing utterances to the new sequence element and group.
                    for (int i = 0; i < this.rootUtteranceGroup.Count; i++)
                    {
                        EmmaUtterance utterance = (EmmaUtterance)this.rootUtteranceGroup[i];
                        utterance.Reparent(addedElement);
                        emmaUtteranceGroup.AddUtterance(utterance);
                        // A bare emma utterance gets its group id only now; Save finds it by that id.
                        this.utteranceIdMap[(string)utterance.Element.Attribute("id")] = utterance;
                    }
                }

                // The new group replaces the root object, and its element is appended as the last
                // child of emma.
                this.rootUtteranceGroup = emmaUtteranceGroup;
                this.emmaElement.Add(addedElement);
            }
            else
            {
                // Both the object tree and the XML tree are updated, so the parent's Element must
                // be non-null.
                parentGroup.AddSubGroup(emmaUtteranceGroup);
                ((EmmaUtteranceGroup)parentGroup).Element.Add(addedElement);
            }

            return emmaUtteranceGroup;
        }

        /// <summary>
        /// Creates an <see cref="EmmaUtterance"/> object for the specified utterance group.
        /// </summary>
        /// <param name="id">Utterance ID.</param>
        /// <param name="parentGroup">Parent utterance group. This must be specified.</param>
        /// <returns>Created <see cref="EmmaUtterance"/> object.</returns>
        public EmmaUtterance CreateUtterance(string id, UtteranceGroup parentGroup)
        {
            // Unlike CreateGroup, a null parent is rejected here, so a root group must exist
            // first.
            if (parentGroup == null)
            {
                throw new ArgumentNullException("parentGroup");
            }

            // Each utterance is represented by an emma:group element carrying the given id.
            XElement addedElement = new XElement(WebRecoEmma.EmmaNS + "group", new XAttribute("id", id));
            EmmaUtterance utterance = new EmmaUtterance(this, addedElement);

            parentGroup.AddUtterance(utterance);
            // Save finds the utterance through this map to write its derivations.
            this.utteranceIdMap.Add(id, utterance);

            return utterance;
        }

        /// <summary>
        /// Gets the grammars, if specified.
        /// </summary>
        private void GetGrammars()
        {
            // Only direct emma:grammar children of the root count.
            IEnumerable<XElement> grammars = this.emmaElement.Elements(WebRecoEmma.EmmaNS + "grammar");
            foreach (XElement grammarElement in grammars)
            {
                string id = (string)grammarElement.Attribute("id");
                string value = (string)grammarElement.Attribute("ref");
                Uri uri;

                // Any failure is rethrown with the grammar element's position attached, such as a
                // ref that cannot form a URI or a repeated grammar id that Dictionary.Add rejects.
                try
                {
                    uri = this.GetUriFromString(value);
                    this.GrammarIdToUri.Add(id, uri);
                    // The reverse map uses the indexer, so when two grammars share a URI the later
                    // id wins.
                    this.grammarUriToId[uri.ToString()] = id;
                }
                catch (Exception error)
                {
                    throw EmmaUtility.CreateExceptionAtElement(
                        string.Format(CultureInfo.InvariantCulture, "Error while parsing 'ref' attribute of 'grammar' element."),
                        grammarElement,
                        error);
                }

                // Tracks the last grammar in document order so that AddGrammar can insert new
                // grammars right after it.
                this.lastGrammarElement = grammarElement;
            }
        }

        /// <summary>
        /// Gets the derivations, if the derivations element exists.
        /// </summary>
        private void GetDerivations()
        {
            // Only the first emma:derivation child is read; without one the method returns and
            // derivationElement stays null.
            this.derivationElement = emmaElement.Element(WebRecoEmma.EmmaNS + "derivation");
            if (this.derivationElement == null)
            {
                return;
            }
            
            foreach (XElement childElement in this.derivationElement.Elements())
            {
                // Each child is wrapped together with the shared id-to-derivation map.
                derivations.Add(new EmmaDerivation(childElement, this.idToDerivationMap));
            }

            // References are resolved in a second pass, once every child has been wrapped.
            foreach (EmmaDerivation derivation in derivations)
            {
                derivation.GetReferencedDerivations(this);
            }
        }

        /// <summary>
        /// Gets a list of derivations referenced in the specified entity.
        /// </summary>
        /// <param name="rootDerivation">Derivation from which to exclude from the list of derivations checked.</param>
        /// <param name="element">Element from which to check.</param>
        /// <returns>List of referenced derivations.</returns>
        internal List<EmmaDerivation> GetReferencedDerivations(EmmaDerivation rootDerivation, XElement element)
        {
            // Collects the resource attribute of every emma:derived-from at any depth under
            // element; a missing attribute comes through as null.
            IEnumerable<string> derivedFrom = from el in element.Descendants(WebRecoEmma.EmmaNS + "derived-from")
                                              select (string)el.Attribute("resource");
            List<EmmaDerivation> referencedDerivations = new List<EmmaDerivation>();

            foreach (string uri in derivedFrom)
            {
                EmmaDerivation derivation;
                // Only same-document references count: resource="#d1" looks up "d1". An empty
                // value, an external URI or a reference back to rootDerivation is ignored.
                if (!string.IsNullOrEmpty(uri) && uri.StartsWith("#") &&
                    this.idToDerivationMap.TryGetValue(uri.Substring(1), out derivation) && derivation != rootDerivation)
                {
                    // Each match bumps the derivation's reference count once per derived-from, so
                    // one derivation can be listed and counted more than once.
                    derivation.AddRef();
                    referencedDerivations.Add(derivation);
                }
            }

            return referencedDerivations;
        }

        /// <summary>
        /// Gets the element corresponding to the id.
        /// </summary>
        /// <param name="id">Id of the element</param>
        /// <returns>The element if the id was found, null otherwise.</returns>
        internal XElement GetElementFromId(string id)
        {
            // Returns null for an unknown id instead of throwing.
            XElement element;
            this.elementIdMap.TryGetValue(id, out element);
            return element;
        }

        /// <summary>
        /// Add the derivation element for the specified Utterance.
        /// </summary>
        /// <param name="utterance">Utterance to process.</param>
        private void AddDerivation(Utterance utterance)
        {
            // Takes the utterance's own derivation first, then the transcript's if there is a
            // transcript, so their children land in that order.
            EmmaUtterance emmaUtterance = (EmmaUtterance)utterance;
            this.AddDerivation(emmaUtterance.RemoveDerivation());
            if (emmaUtterance.Transcript != null)
            {
                this.AddDerivation(emmaUtterance.RemoveTranscriptDerivation());
            }
        }

        /// <summary>
        /// Adds a derivation element.
        /// </summary>
        /// <param name="utteranceDerivation">Derivation to add.</param>
        private void AddDerivation(XElement utteranceDerivation)
        {
            // Null means the utterance has no new derivation to contribute.
            if (utteranceDerivation != null)
            {
                // The section is created on demand and appended at the end of emma.
                if (this.derivationElement == null)
                {
                    this.derivationElement = new XElement(WebRecoEmma.EmmaNS + "derivation");
                    this.emmaElement.Add(this.derivationElement);
                }

                // Only the children are moved over, not their wrapper; because they still belong
                // to another tree, LINQ to XML adds copies of them.
                this.derivationElement.Add(utteranceDerivation.Elements());
            }
        }

        /// <summary>
        /// Parses an EMMA group element.
        /// </summary>
        /// <param name="groupElement">Group element to parse.</param>
        /// <param name="container">Utterance group that this group belongs to.</param>
        private void ParseGroupElement(XElement groupElement, ref UtteranceGroup container)
        {
            // Only group and sequence children decide the shape here; other children are ignored
            // by this method.
            IEnumerable<XElement> groups = from el in groupElement.Elements()
                                           where
                                               el.Name == WebRecoEmma.EmmaNS + "group"
                                               || el.Name == WebRecoEmma.EmmaNS + "sequence"
                                           select el;
            // An element with nested groups becomes an UtteranceGroup; for example,
            // <sequence><group id="a"/><group id="b"/></sequence> yields one sequence group
            // holding utterances a and b. A sequence with no group or sequence children matches
            // neither branch and is skipped.
            if (groups.Count() > 0)
            {
                // Process sub-groups
                bool isSequence = groupElement.Name.LocalName == "sequence";
                UtteranceGroup subGroup = new EmmaUtteranceGroup(groupElement, isSequence);

                // At the top-level call the new group becomes the root and is handed back through
                // container.
                if (container == null)
                {
                    container = subGroup;
                }
                else
                {
                    container.AddSubGroup(subGroup);
                }

                foreach (XElement el in groups)
                {
                    // Each nested element is parsed with this group as its container, so leaves
                    // become its utterances and nested containers become its subgroups.
                    this.ParseGroupElement(el, ref subGroup);
                }

            }
            else if (groupElement.Name.LocalName == "group")
            {
                // Process utterance
                if (container == null)
                {
                    // A leaf group met at the root gets an implicit root group that has no
                    // element.
                    container = new EmmaUtteranceGroup(null, false);
                }

                Utterance utterance = new EmmaUtterance(this, groupElement);
                container.AddUtterance(utterance);
                // Dictionary.Add throws if two utterances share an id; Save uses this map to find
                // utterances by id.
                this.utteranceIdMap.Add(utterance.Id, utterance);
            }
        }

        /// <summary>
        /// Gets the line information on a specific element.
        /// </summary>
        /// <param name="element">The element to retrieve information on.</param>
        /// <returns>A string containing line information.</returns>
        internal static string GetLineInfo(XElement element)
        {
            IXmlLineInfo lineInfo = element as IXmlLineInfo;
            if (lineInfo != null && lineInfo.HasLineInfo())
            {
                return string.Format(CultureInfo.InvariantCulture, " at line {0} char {1}", lineInfo.LineNumber, lineInfo.LinePosition);
            }

            return string.Empty;
        }
        
        /// <summary>
        /// Gets the URI associated with the grammar id from the emma/grammar element.
        /// </summary>
        /// <param name="grammarId">Id of the grammar to retrieve.</param>
        /// <returns>The grammar URI.</returns>
        internal Uri GrammarUriFromId(string grammarId)
        {
            Uri value;
            // Null when the id is unknown.
            this.GrammarIdToUri.TryGetValue(grammarId, out value);
            return value;
        }

        /// <summary>
        /// Gets the ID associated with the grammar URI.
        /// </summary>
        /// <param name="grammarUri">URI to check.</param>
        /// <returns>ID associated with the specified grammar URI, if it exists. Otherwise, null.</returns>
        internal string GrammarIdFromUri(Uri grammarUri)
        {
            string id;
            // The lookup uses the URI's string form, the same key that GetGrammars and AddGrammar
            // store.
            this.grammarUriToId.TryGetValue(grammarUri.ToString(), out id);
            return id;
        }

        /// <summary>
        /// Add an EMMA grammar element.
        /// </summary>
        /// <param name="id">ID for this grammar.</param>
        /// <param name="grammarUri">URI of the grammar.</param>
        internal void AddGrammar(string id, Uri grammarUri)
        {
            // Both maps use Dictionary.Add, so an id or URI already present throws.
            this.grammarUriToId.Add(grammarUri.ToString(), id);
            this.GrammarIdToUri.Add(id, grammarUri);

            XElement grammarElement = new XElement(
                                        WebRecoEmma.EmmaNS + "grammar",
                                        new XAttribute("id", id),
                                        new XAttribute("ref", grammarUri.ToString()));

            // Keeps all grammar elements together at the start of emma: the new one goes after the
            // last grammar, or becomes the first child when there is none.
            if (this.lastGrammarElement != null)
            {
                this.lastGrammarElement.AddAfterSelf(grammarElement);
            }
            else
            {
                this.emmaElement.AddFirst(grammarElement);
            }

            this.lastGrammarElement = grammarElement;
        }

        /// <summary>
        /// Gets the ID for the specified grammar URI.
        /// </summary>
        /// <param name="grammarUri">Grammar URI.</param>
        /// <returns>The ID for the specified grammar.</returns>
        internal string AddGrammar(Uri grammarUri)
        {
            string id;
            // A URI already registered returns its existing id without adding anything.
            if (this.grammarUriToId.TryGetValue(grammarUri.ToString(), out id))
            {
                return id;
            }

            int index = 0;

            // Picks the first free name of the form "grammar" plus a number; with grammar0 and
            // grammar1 taken, the loop tries both and settles on grammar2.
            do
            {
                id = "grammar" + index++;
            }
            while (this.GrammarIdToUri.ContainsKey(id));

            this.AddGrammar(id, grammarUri);

            return id;
        }

        /// <summary>
        /// Gets the Uri from an EMMA ref string.
        /// </summary>
        /// <param name="relativeOrAbsoluteUri">Relative or absolute URI, as the EMMA spec allows.</param>
        /// <returns>Absolute URI taking relative URI as relative to "this" document.</returns>
        internal Uri GetUriFromString(string relativeOrAbsoluteUri)
        {
            return new Uri(this.baseUri, relativeOrAbsoluteUri);
        }

        /// <summary>
        /// Acquires the lock for read access.
        /// </summary>
        /// <returns>Return tracker to release lock later.</returns>
        internal IDisposable ReaderLock()
        {
            // The lock is taken in the ReadLock constructor, which waits with no timeout; dispose
            // the result, typically in a using block, to release it.
            return new ReadLock(this.readerWriterLock);
        }

        /// <summary>
        /// Acquires the lock for read and write access.
        /// </summary>
        /// <returns>Return tracker to release lock later.</returns>
        internal IDisposable WriterLock()
        {
            // Gives exclusive access; Save and ClearEngineStates take this lock.
            return new WriteLock(this.readerWriterLock);
        }

        /// <summary>
        /// Acquires in the constructor and releases in Dispose; ReaderWriterLock ties locks to
        /// threads, so disposal must happen on the thread that acquired the lock.
        /// </summary>
        internal class ReadLock : IDisposable
        {
            ReaderWriterLock readerWriterLock;
                
            // Constructor
            internal ReadLock(ReaderWriterLock readerWriterLock)
            {
                this.readerWriterLock = readerWriterLock;
                readerWriterLock.AcquireReaderLock(System.Threading.Timeout.Infinite);
            }

            /// <summary>
            /// Explicit implementation, so Dispose is reachable only through IDisposable, as in a
            /// using block.
            /// </summary>
            void IDisposable.Dispose()
            {
                readerWriterLock.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Same pattern as ReadLock, but with the exclusive writer lock.
        /// </summary>
        internal class WriteLock : IDisposable
        {
            ReaderWriterLock readerWriterLock;
            
            internal WriteLock(ReaderWriterLock readerWriterLock)
            {
                this.readerWriterLock = readerWriterLock;
                readerWriterLock.AcquireWriterLock(System.Threading.Timeout.Infinite);
            }

            public void Dispose()
            {
                readerWriterLock.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// Returns the root group, which may be an implicit group without an element, or null for a
        /// new empty document.
        /// </summary>
        public UtteranceGroup Utterances
        {
            get 
            {
                return this.rootUtteranceGroup;
            }
        }

        internal XElement EmmaElement
        {
            get
            {
                return emmaElement;
            }
        }
    }
}
