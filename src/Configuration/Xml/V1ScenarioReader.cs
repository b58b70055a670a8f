/*
 * Reads a scenario XML stream forward-only through the inherited XmlReader. Each utterance element
 * becomes an Utterance, and the Analysis element becomes an AnalyzerResult. The constructor fills
 * four name-keyed maps of small delegates, one entry per known child element or attribute. The
 * reading loops look up each element or attribute name in these maps and pass over anything
 * without an entry. CreateUtterance must begin each utterance, because it replaces the two phrase
 * objects that the utterance field delegates write into; it completes both once the utterance end
 * tag is reached.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml.Linq;

namespace Microsoft.Speech.Tools.AppDev.Configuration.Xml
{
    using System.Xml;

    public class V1ScenarioReader : ScenarioReader
    {
        #region Fields

        /// <summary>
        /// Shared by every reader instance. It supplies the utterance and analysis tag names and is
        /// handed to the base constructor.
        /// </summary>
        private static V1ScenarioInfo scenarioInfo = new V1ScenarioInfo();
        /// <summary>
        /// Recognition-side phrase for the utterance being read. CreateUtterance replaces it for
        /// each utterance and the field delegates fill it, so those delegates depend on
        /// CreateUtterance having run first.
        /// </summary>
        private V1EmmaPhrase actualEmmaPhrase;

        /// <summary>
        /// Directory of the scenario file, used to resolve relative AudioUri values.
        /// </summary>
        private string baseDirectory;
        /// <summary>
        /// Transcript-side counterpart of actualEmmaPhrase, with the same per-utterance lifetime.
        /// </summary>
        private V1EmmaPhrase referenceEmmaPhrase;

        /// <summary>
        /// Maps an utterance child element's local name to the delegate that reads it. String keys
        /// are matched ordinally and case-sensitively.
        /// </summary>
        private readonly ConcurrentDictionary<string, ReadUtteranceField> utteranceFieldReadersMap =
                    new ConcurrentDictionary<string, ReadUtteranceField>();

        /// <summary>
        /// Attribute readers for WordError elements, used for both utterance-level and
        /// analysis-level word errors.
        /// </summary>
        private readonly ConcurrentDictionary<string, ReadWordErrorAttribute> wordErrorAttributeReaderMap =
                    new ConcurrentDictionary<string, ReadWordErrorAttribute>();

        /// <summary>
        /// Attribute readers shared by PhraseError and SemanticError elements, which both carry
        /// correct and incorrect attributes.
        /// </summary>
        private readonly ConcurrentDictionary<string, ReadPhraseErrorAttribute> phraseErrorAttributeReaderMap =
                    new ConcurrentDictionary<string, ReadPhraseErrorAttribute>();

        /// <summary>
        /// Attribute readers for Bin elements inside ConfidenceThreshold.
        /// </summary>
        private readonly ConcurrentDictionary<string, ReadConfidenceBinAttribute> confidenceBinAttributeReaderMap =
                    new ConcurrentDictionary<string, ReadConfidenceBinAttribute>();

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// The maps are filled here, before any read, because every reading loop only dispatches
        /// names found in them.
        /// </summary>
        internal V1ScenarioReader(string uri)
            : base(uri, scenarioInfo, true)
        {
            this.baseDirectory = Path.GetDirectoryName(uri);
            Initialize();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Scans forward to the first Analysis element, then dispatches every element read after it
        /// until the input is exhausted. Returns null when no Analysis element exists or it is
        /// self-closing. Otherwise the elements before the first Group element fill the DefaultGroup,
        /// and each Group element starts a dialog-state group under its name.
        /// </summary>
        public override AnalyzerResult GetAnalyzerResult()
        {
            AnalyzerGroupResult defaultGroupResult = null;
            bool analysisFound = false;

            while (XmlReader.Read())
            {
                if (XmlReader.NodeType == XmlNodeType.Element && this.CompareElementName(scenarioInfo.AnalysisTag))
                {
                    // A self-closing Analysis element has no content, so it is treated as not
                    // found.
                    analysisFound = !XmlReader.IsEmptyElement;
                    break;
                }
            }

            if (!analysisFound)
            {
                return null;
            }

            defaultGroupResult = new AnalyzerGroupResult();
            var analyzerResult = new AnalyzerResult { DefaultGroup = defaultGroupResult };
            AnalyzerGroupResult groupResult = defaultGroupResult;

            while (XmlReader.Read())
            {
                if (XmlReader.NodeType == XmlNodeType.Element)
                {
                    if (this.CompareElementName("Group"))
                    {
                        // A Group element starts the dialog-state group of its name, which the
                        // elements after it fill.
                        string name = XmlReader.GetAttribute("name");
                        groupResult = new AnalyzerGroupResult { Name = name };
                        analyzerResult.DialogStateGroups.Add(name, groupResult);
                    }
                    else if (this.CompareElementName(V1ScenarioInfo.WordErrorTag))
                    {
                        // Attributes go straight into the group's existing WordError. The rate
                        // attribute the writer adds has no map entry and is ignored.
                        this.ReadWordErrorElement(groupResult.WordError);
                    }
                    else if (this.CompareElementName(V1ScenarioInfo.PhraseErrorTag))
                    {
                        // Only correct and incorrect are read back. The phraseCount and rate
                        // attributes the writer emits are ignored, since both follow from those
                        // two values.
                        while (XmlReader.MoveToNextAttribute())
                        {
                            string attributeName = XmlReader.LocalName;
                            ReadPhraseErrorAttribute phraseErrorAttReader;
                            if (this.phraseErrorAttributeReaderMap.TryGetValue(attributeName, out phraseErrorAttReader))
                            {
                                phraseErrorAttReader(groupResult.PhraseError);
                            }
                        }
                    }
                    else if (this.CompareElementName(V1ScenarioInfo.SemanticErrorTag))
                    {
                        while (XmlReader.MoveToNextAttribute())
                        {
                            string attributeName = XmlReader.LocalName;
                            ReadPhraseErrorAttribute phraseErrorAttReader;
                            if (this.phraseErrorAttributeReaderMap.TryGetValue(attributeName, out phraseErrorAttReader))
                            {
                                // SemanticError is created only when a known attribute appears, so
                                // a SemanticError element without correct or incorrect leaves it
                                // null.
                                if (groupResult.SemanticError == null)
                                {
                                    groupResult.SemanticError = new PhraseError();
                                }
                                phraseErrorAttReader(groupResult.SemanticError);
                            }
                        }
                    }
                    else if (this.CompareElementName(V1ScenarioInfo.OutOfGrammarTag) && !XmlReader.IsEmptyElement)
                    {
                        while (XmlReader.Read())
                        {
                            if (XmlReader.NodeType == XmlNodeType.Element)
                            {
                                // Only the first attribute is examined, so count must come first,
                                // as the writer emits it. The phrase text is expected as the very
                                // next node.
                                if (this.CompareElementName(V1ScenarioInfo.PhraseTag) && XmlReader.MoveToNextAttribute())
                                {
                                    string attributeName = XmlReader.LocalName;

                                    if (string.CompareOrdinal("count", attributeName) == 0)
                                    {
                                        int count = this.ReadIntFromAttribute(attributeName);

                                        if (XmlReader.Read())
                                        {
                                            if (XmlReader.NodeType == XmlNodeType.Text)
                                            {
                                                // A repeated phrase text overwrites the earlier
                                                // count rather than adding to it.
                                                groupResult.OutOfGrammarPhraseMap[XmlReader.Value] = count;
                                            }
                                        }
                                    }
                                }
                            }
                            else if (XmlReader.NodeType == XmlNodeType.EndElement && this.CompareElementName(V1ScenarioInfo.OutOfGrammarTag))
                            {
                                // Leaving at the OutOfGrammar end tag lets the outer loop resume
                                // with the following elements.
                                break;
                            }
                        }
                    }
                    else if (this.CompareElementName(V1ScenarioInfo.ConfidenceThresholdTag))
                    {
                        // Only the first attribute's value is checked. "semantic" in any letter
                        // case marks semantic bins; any other value, or no attribute, means phrase
                        // bins. A self-closing set has no end tag and is added as it is, empty.
                        bool isEmpty = XmlReader.IsEmptyElement;
                        bool isSemantic = false;
                        if (XmlReader.MoveToNextAttribute())
                        {
                            string attrValue = XmlReader.Value;
                            if (String.Compare(attrValue, "semantic", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                isSemantic = true;
                            }
                        }
                        var confidenceBins = new AnalysisConfidenceBins(isSemantic);
                        if (isEmpty)
                        {
                            groupResult.ConfidenceBinsList.Add(confidenceBins);
                        }

                        while (!isEmpty && XmlReader.Read())
                        {
                            if (XmlReader.NodeType == XmlNodeType.Element)
                            {
                                if (this.CompareElementName(V1ScenarioInfo.ConfidenceBinTag))
                                {
                                    var confidenceBin = new ConfidenceBin();
                                    // Unknown attributes, such as the *_count ones the writer
                                    // emits, are skipped. A known attribute absent from the
                                    // element leaves that ConfidenceBin value at its default.
                                    while (XmlReader.MoveToNextAttribute())
                                    {
                                        string attributeName = XmlReader.LocalName;
                                        ReadConfidenceBinAttribute binAttReader;
                                        if (this.confidenceBinAttributeReaderMap.TryGetValue(
                                                        attributeName,
                                                        out binAttReader))
                                        {
                                            binAttReader(confidenceBin);
                                        }
                                    }
                                    confidenceBins.ConfidenceBins.Add(confidenceBin);
                                }
                            }
                            else if (XmlReader.NodeType == XmlNodeType.EndElement &&
                                     this.CompareElementName(V1ScenarioInfo.ConfidenceThresholdTag))
                            {
                                // A set of bins is added only on reaching its ConfidenceThreshold
                                // end tag, so sets keep document order.
                                groupResult.ConfidenceBinsList.Add(confidenceBins);
                                break;
                            }
                        }
                    }
                }
            }

            return analyzerResult;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Fills all three map groups. GetOrAdd keeps the first delegate stored for a key, so
        /// calling this again changes nothing.
        /// </summary>
        private void Initialize()
        {
            this.InitializeUtteranceFieldReaderMap();
            this.InitializeWordPhraseErrorAttributeReaderMap();
            this.InitializeConfidenceBinAttributeReaderMap();
        }

        private void InitializeUtteranceFieldReaderMap()
        {
            // Each delegate starts on its element's start tag and advances the shared reader. The
            // Read helpers stop at the first text node or at the named end tag.
            this.utteranceFieldReadersMap.GetOrAdd(
                V1ScenarioInfo.RecoResultTextTag,
                delegate(Utterance utterance) { this.actualEmmaPhrase.Token = this.ReadString(V1ScenarioInfo.RecoResultTextTag); });
            this.utteranceFieldReadersMap.GetOrAdd(
                V1ScenarioInfo.TranscriptText,
                delegate(Utterance utterance) { 
                    // The transcript text becomes both the reference phrase token and the
                    // utterance's Transcript.
                    this.referenceEmmaPhrase.Token = this.ReadString(V1ScenarioInfo.TranscriptText);
                    utterance.Transcript = this.referenceEmmaPhrase.Token;  
                });
            this.utteranceFieldReadersMap.GetOrAdd(
                V1ScenarioInfo.RecoResultConfidence,
                delegate(Utterance utterance)
                {
                    // A missing or unparsable confidence yields null, which GetValueOrDefault
                    // stores as 0.0. For example, "0.85" gives 0.85, while "0,85" fails the
                    // invariant parse and gives 0.0.
                    this.actualEmmaPhrase.RecoResultConfidence = this.ReadDouble(V1ScenarioInfo.RecoResultConfidence).GetValueOrDefault();
                });
            this.utteranceFieldReadersMap.GetOrAdd(
                V1ScenarioInfo.TranscriptConfidence,
                delegate(Utterance utterance)
                {
                    this.referenceEmmaPhrase.RecoResultConfidence = this.ReadDouble(V1ScenarioInfo.TranscriptConfidence).GetValueOrDefault();
                });
            this.utteranceFieldReadersMap.GetOrAdd(
                V1ScenarioInfo.SemanticsMatch,
                delegate(Utterance utterance) { utterance.SemanticsMatch = this.ReadBoolean(V1ScenarioInfo.SemanticsMatch); });
            this.utteranceFieldReadersMap.GetOrAdd(
                V1ScenarioInfo.InGrammar,
                delegate(Utterance utterance) { utterance.InGrammar = this.ReadBoolean(V1ScenarioInfo.InGrammar); });
            this.utteranceFieldReadersMap.GetOrAdd(
                V1ScenarioInfo.Weight,
                delegate(Utterance utterance) { utterance.Weight = this.ReadDouble(V1ScenarioInfo.Weight); });
            this.utteranceFieldReadersMap.GetOrAdd(
                V1ScenarioInfo.AudioUri,
                delegate(Utterance utterance) { utterance.Audio = this.GetAudioResource(this.ReadString(V1ScenarioInfo.AudioUri)); });
            this.utteranceFieldReadersMap.GetOrAdd(
                V1ScenarioInfo.RecoResultSemantics,
                delegate(Utterance utterance)
                {
                    // The whole element is loaded, children included, so the semantics keep their
                    // XML structure rather than being reduced to text. The subtree reader leaves
                    // the reader on the element's end tag, so the next field is not skipped.
                    using (XmlReader subtree = XmlReader.ReadSubtree())
                    {
                        this.actualEmmaPhrase.SemanticElement = XElement.Load(subtree);
                    }

                });
            this.utteranceFieldReadersMap.GetOrAdd(
                V1ScenarioInfo.TranscriptSemantics,
                delegate(Utterance utterance)
                {
                    using (XmlReader subtree = XmlReader.ReadSubtree())
                    {
                        this.referenceEmmaPhrase.SemanticElement = XElement.Load(subtree);
                    }
                });
            this.utteranceFieldReadersMap.GetOrAdd(
              V1ScenarioInfo.TranscriptSemanticConfidence,
              delegate(Utterance utterance)
              {
                  // The semantic confidence goes both to the phrase and to the utterance,
                  // defaulting to 0.0 like the other confidences.
                  this.referenceEmmaPhrase.SemanticConfidence = this.ReadDouble(V1ScenarioInfo.TranscriptSemanticConfidence).GetValueOrDefault();
                  utterance.ReferenceSemanticConfidence = this.referenceEmmaPhrase.SemanticConfidence;
              });
            this.utteranceFieldReadersMap.GetOrAdd(
             V1ScenarioInfo.RecoResultSemanticConfidence,
             delegate(Utterance utterance)
             {
                 this.actualEmmaPhrase.SemanticConfidence = this.ReadDouble(V1ScenarioInfo.RecoResultSemanticConfidence).GetValueOrDefault();
                 utterance.ActualSemanticConfidence = this.actualEmmaPhrase.SemanticConfidence;
             });
            this.utteranceFieldReadersMap.GetOrAdd(
                V1ScenarioInfo.WordError,
                delegate(Utterance utterance)
                {
                    // Each WordError element gets a fresh WordError, so a repeated element
                    // replaces the earlier one.
                    utterance.WordError = new WordError();
                    this.ReadWordErrorElement(utterance.WordError);
                });
        }

        /// <summary>
        /// Every value goes through ReadIntFromAttribute, so a non-integer value becomes -1 instead
        /// of throwing.
        /// </summary>
        private void InitializeWordPhraseErrorAttributeReaderMap()
        {
            this.wordErrorAttributeReaderMap.GetOrAdd(
                "wordCount",
                (WordError wordError) => { wordError.WordCount = this.ReadIntFromAttribute("wordCount"); });
            this.wordErrorAttributeReaderMap.GetOrAdd(
                "insertions",
                (WordError wordError) => { wordError.Insertions = this.ReadIntFromAttribute("insertions"); });
            this.wordErrorAttributeReaderMap.GetOrAdd(
                "deletions",
                (WordError wordError) => { wordError.Deletions = this.ReadIntFromAttribute("deletions"); });
            this.wordErrorAttributeReaderMap.GetOrAdd(
                "substitutions",
                (WordError wordError) => { wordError.Substitutions = this.ReadIntFromAttribute("substitutions"); });

            this.phraseErrorAttributeReaderMap.GetOrAdd(
                "correct",
                (PhraseError phraseError) => { phraseError.Correct = this.ReadIntFromAttribute("correct"); });
            this.phraseErrorAttributeReaderMap.GetOrAdd(
                "incorrect",
                (PhraseError phraseError) => { phraseError.Incorrect = this.ReadIntFromAttribute("incorrect"); });
        }

        private void InitializeConfidenceBinAttributeReaderMap()
        {
            // threshold is kept as the raw string. Every other bin value is parsed as a double,
            // with -1 on failure.
            this.confidenceBinAttributeReaderMap.GetOrAdd(
                "threshold",
                (ConfidenceBin bin) => { bin.Threshold = this.ReadStringFromAttribute("threshold"); });
            this.confidenceBinAttributeReaderMap.GetOrAdd(
                "CA_all",
                (ConfidenceBin bin) => { bin.CA_all = this.ReadDoubleFromAttribute("CA_all"); });
            this.confidenceBinAttributeReaderMap.GetOrAdd(
                "FA_all",
                (ConfidenceBin bin) => { bin.FA_all = this.ReadDoubleFromAttribute("FA_all"); });
            this.confidenceBinAttributeReaderMap.GetOrAdd(
                "CR_all",
                (ConfidenceBin bin) => { bin.CR_all = this.ReadDoubleFromAttribute("CR_all"); });
            this.confidenceBinAttributeReaderMap.GetOrAdd(
                "FR_all",
                (ConfidenceBin bin) => { bin.FR_all = this.ReadDoubleFromAttribute("FR_all"); });
            this.confidenceBinAttributeReaderMap.GetOrAdd(
                "CA_in",
                (ConfidenceBin bin) => { bin.CA_in = this.ReadDoubleFromAttribute("CA_in"); });
            this.confidenceBinAttributeReaderMap.GetOrAdd(
                "FA_in",
                (ConfidenceBin bin) => { bin.FA_in = this.ReadDoubleFromAttribute("FA_in"); });
            this.confidenceBinAttributeReaderMap.GetOrAdd(
                "FR_in",
                (ConfidenceBin bin) => { bin.FR_in = this.ReadDoubleFromAttribute("FR_in"); });
            this.confidenceBinAttributeReaderMap.GetOrAdd(
                "CR_out",
                (ConfidenceBin bin) => { bin.CR_out = this.ReadDoubleFromAttribute("CR_out"); });
            this.confidenceBinAttributeReaderMap.GetOrAdd(
                "FA_out",
                (ConfidenceBin bin) => { bin.FA_out = this.ReadDoubleFromAttribute("FA_out"); });
        }

        /// <summary>
        /// Returns null for a string that is not a well-formed URI of either kind. A relative
        /// string is joined to the scenario file's directory; for example, "audio/u1.wav" beside a
        /// file in directory D becomes a Uri for Path.Combine(D, "audio/u1.wav"). An absolute
        /// string is used as is.
        /// </summary>
        private AudioResource GetAudioResource(string parsedUri)
        {
            AudioResource retVal = null;

            if (!Uri.IsWellFormedUriString(parsedUri, UriKind.RelativeOrAbsolute))
            {
                return null;
            }

            bool isRelative = Uri.IsWellFormedUriString(parsedUri, UriKind.Relative);

            if (isRelative)
            {
                retVal = new AudioResource(new Uri(Path.Combine(this.baseDirectory, parsedUri)), null);
            }
            else
            {
                retVal = new AudioResource(new Uri(parsedUri), null);
            }

            return retVal;
        }

        /// <summary>
        /// Expects the reader on an utterance start element. Records where the utterance begins and
        /// takes its id attribute. Then dispatches each child element by name until the utterance
        /// end tag, and finally completes both phrases against the utterance.
        /// </summary>
        internal override Utterance CreateUtterance()
        {
            Utterance utterance = new Utterance();
            // Fresh phrases for each utterance keep values read for a previous utterance out of
            // this one.
            this.actualEmmaPhrase = new V1EmmaPhrase();
            this.referenceEmmaPhrase = new V1EmmaPhrase();

            XmlReader reader = XmlReader;

            // save the source information of where this utterance begins.
            utterance.SourceSpanInfo.SourceUri = reader.BaseURI;

            IXmlLineInfo lineInfo = reader as IXmlLineInfo;
            // Line information exists only when the reader implements IXmlLineInfo. The end
            // position is set equal to the start here.
            if (lineInfo != null && lineInfo.HasLineInfo())
            {
                utterance.SourceSpanInfo.LineNumber = lineInfo.LineNumber;
                utterance.SourceSpanInfo.LinePosition = lineInfo.LinePosition;
                utterance.SourceSpanInfo.EndLineNumber = lineInfo.LineNumber;
                utterance.SourceSpanInfo.EndLinePosition = lineInfo.LinePosition;
            }

            if (reader.HasAttributes)
            {
                while (reader.MoveToNextAttribute())
                {
                    if (String.CompareOrdinal(reader.LocalName, "id") == 0)
                    {
                        utterance.Id = reader.Value;
                    }
                }

                // Moves back from the attributes to the element. IsEmptyElement reports false
                // while positioned on an attribute, so without this step an empty utterance
                // element would be read as if it had content.
                reader.MoveToElement();
            }

            if (!reader.IsEmptyElement)
            {
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        string utteranceField = reader.LocalName;

                        ReadUtteranceField utteranceFieldReader;
                        // Child elements without a map entry, such as AudioText, AudioType or the
                        // rule tree and pronunciation fields the writer emits, are not dispatched;
                        // the loop walks past their content node by node.
                        if (this.utteranceFieldReadersMap.TryGetValue(utteranceField, out utteranceFieldReader))
                        {
                            utteranceFieldReader(utterance);
                        }
                    }
                    else if (reader.NodeType == XmlNodeType.EndElement && this.CompareElementName(scenarioInfo.UtteranceTag))
                    {
                        // Stops at the end tag named by the shared V1ScenarioInfo's utterance tag.
                        break;
                    }
                }
            }

            // Both phrases are completed even for an empty utterance element. false is passed for
            // the recognition side and true for the transcript side.
            this.actualEmmaPhrase.OnLoadComplete(utterance, false);
            this.referenceEmmaPhrase.OnLoadComplete(utterance, true);

            return utterance;
        }

        /// <summary>
        /// Applies every attribute of the current WordError element through the word error map,
        /// leaving the reader on the last attribute.
        /// </summary>
        private void ReadWordErrorElement(WordError wordError)
        {
            while (XmlReader.MoveToNextAttribute())
            {
                string wordErrorAttribute = XmlReader.LocalName;

                ReadWordErrorAttribute wordErrorAttReader;
                if (this.wordErrorAttributeReaderMap.TryGetValue(wordErrorAttribute, out wordErrorAttReader))
                {
                    wordErrorAttReader(wordError);
                }
            }
        }

        /// <summary>
        /// Joins the current element's attributes as name="value" pairs, each followed by a space
        /// (for example a="1" b="2" ), and stores the text as transcript or recognition semantics.
        /// </summary>
        private void ReadSemanticsAsString(Utterance utterance, bool isTranscript)
        {
            StringBuilder buffer = new StringBuilder();

            while (XmlReader.MoveToNextAttribute())
            {
                buffer.AppendFormat("{0}=\"{1}\" ", XmlReader.LocalName, XmlReader.Value);
            }

            if (isTranscript)
            {
                utterance.TranscriptSemantics = buffer.ToString();
            }
            else
            {
                utterance.RecoResultSemantics = buffer.ToString();
            }
        }

        /// <summary>
        /// Returns the current attribute's value as an invariant-culture integer, but only when the
        /// reader is on the named attribute. For example, "12" gives 12, while a name mismatch,
        /// "3.5" or an empty value gives -1.
        /// </summary>
        private int ReadIntFromAttribute(string attributeName)
        {
            int retVal;            

            if (this.CompareAttributeName(attributeName)
                && Int32.TryParse(XmlReader.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out retVal))
            {
                return retVal;
            }

            return -1;
        }

        /// <summary>
        /// Double counterpart of ReadIntFromAttribute, with -1 on mismatch or parse failure. For
        /// example, "0.25" gives 0.25 and "1e-3" gives 0.001, since NumberStyles.Float allows
        /// exponents.
        /// </summary>
        private double ReadDoubleFromAttribute(string attributeName)
        {
            double retVal;

            if (this.CompareAttributeName(attributeName)
                && Double.TryParse(XmlReader.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out retVal))
            {
                return retVal;
            }

            return -1;
        }

        /// <summary>
        /// Returns an empty string when the reader is not on the named attribute.
        /// </summary>
        private String ReadStringFromAttribute(string attributeName)
        {
            if (this.CompareAttributeName(attributeName))
            {
                return XmlReader.Value;
            }

            return String.Empty;
        }

        /// <summary>
        /// Walks forward to the first text node before the named end tag. Text that fails to parse
        /// is skipped and reading continues; reaching the end tag gives null. A self-closing field
        /// has no text and no end tag, so it gives null without reading on into the next field.
        /// </summary>
        private double? ReadDouble(string fieldName)
        {
            double retVal;
            while (!XmlReader.IsEmptyElement && XmlReader.Read())
            {
                if (XmlReader.NodeType == XmlNodeType.Text)
                {
                    if (Double.TryParse(XmlReader.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out retVal))
                    {
                        return retVal;
                    }
                }
                else if (XmlReader.NodeType == XmlNodeType.EndElement && this.CompareElementName(fieldName))
                {
                    break;
                }
            }

            return null;
        }

        /// <summary>
        /// Same walk as ReadDouble, using Boolean.TryParse.
        /// </summary>
        private bool? ReadBoolean(string fieldName)
        {
            bool retVal;
            while (!XmlReader.IsEmptyElement && XmlReader.Read())
            {
                if (XmlReader.NodeType == XmlNodeType.Text)
                {
                    if (Boolean.TryParse(XmlReader.Value, out retVal))
                    {
                        return retVal;
                    }
                }
                else if (XmlReader.NodeType == XmlNodeType.EndElement && this.CompareElementName(fieldName))
                {
                    break;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the first text node's value untrimmed and leaves the reader on it, or null when
        /// the named end tag comes first or the field is self-closing. CDATA sections have their
        /// own node type and are not matched.
        /// </summary>
        private string ReadString(string fieldName)
        {
            while (!XmlReader.IsEmptyElement && XmlReader.Read())
            {
                if (XmlReader.NodeType == XmlNodeType.Text)
                {
                    return XmlReader.Value;
                }
                if (XmlReader.NodeType == XmlNodeType.EndElement && this.CompareElementName(fieldName))
                {
                    break;
                }
            }

            return null;
        }

        /// <summary>
        /// Semantics with no attributes and no child elements count as a plain string and become
        /// one emma literal, carrying the text and the confidence in invariant culture. For
        /// example, &lt;S&gt;pizza&lt;/S&gt; with 0.9 gives a literal of pizza with confidence 0.9.
        /// Otherwise the attributes and child nodes are copied under interpElement and the
        /// confidence is not written.
        /// </summary>
        internal static void AddSemanticsToInterpretationElement(XElement interpElement, XElement semanticXml, double semanticConfidence)
        {         
            //// if semanticXml has no attributes and child, it means it's only a plain string and we need to construct a literal node 
            if (!semanticXml.HasAttributes && !semanticXml.HasElements)
            {
                interpElement.Add(new XElement(WebRecoEmma.EmmaNS + "literal", 
                    new XAttribute(WebRecoEmma.WebRecoNS + "confidence", semanticConfidence.ToString(CultureInfo.InvariantCulture)),
                    new XAttribute(WebRecoEmma.WebRecoNS + "dataType", "string"),
                    new XAttribute(WebRecoEmma.WebRecoNS + "valueType", "string"),
                    semanticXml.Value));
            }
            else //// otherwise, put the entire xml under the interpretation element
            {
                // XElement.Add throws when interpElement already has an attribute of the same
                // name.
                foreach (XAttribute att in semanticXml.Attributes())
                {
                    interpElement.Add(att);
                }
                foreach (XNode node in semanticXml.Nodes())
                {
                    interpElement.Add(node);
                }       
            }
        }
        #endregion

        #region Delegates

        /// <summary>
        /// Each delegate type reads one attribute or element into the object passed in. The map
        /// entries are lambdas that capture this reader instance.
        /// </summary>
        private delegate void ReadConfidenceBinAttribute(ConfidenceBin bin);

        private delegate void ReadPhraseErrorAttribute(PhraseError phraseError);

        /// <summary>
        /// Utterance field readers may write to the utterance itself or only to the current
        /// phrases.
        /// </summary>
        private delegate void ReadUtteranceField(Utterance utterance);

        private delegate void ReadWordErrorAttribute(WordError wordError);

        #endregion
    }
}
