/*
 * Streams a scenario document to an XmlWriter in a fixed call order. BeginSave opens the file and
 * writes the root element with xml:space, an optional Seed and, when the ScenarioInfo allows it,
 * configuration entries. BeginUtterances, one SaveUtterance call per utterance and EndUtterances
 * write the utterance list, grouping utterances into sequence elements. EndSave closes the root
 * element and the file. Tag names and the namespace come from the ScenarioInfo given at
 * construction, and BaseUri, set in BeginSave, lets nested config objects write paths relative to
 * the output file. Static helpers build LINQ to XML elements for rule trees and semantics, join
 * pronunciations and sort out-of-grammar counts.
 */
namespace Microsoft.Speech.Tools.AppDev.Configuration.Xml
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Xml;
    using System.Xml.Linq;

    public class ScenarioWriter
    {
        private string fileName;
        /// <summary>
        /// Every write method uses this writer, so BeginSave must run before them; Close sets it
        /// back to null.
        /// </summary>
        private XmlWriter writer;
        /// <summary>
        /// True while a sequence element is open; SaveUtterance closes it when an utterance does
        /// not follow the previous one, and EndUtterances closes it before ending the utterance
        /// list.
        /// </summary>
        private bool inSequence;
        /// <summary>
        /// Supplies every tag name and the namespace used by this writer, and whether configuration
        /// elements may be written.
        /// </summary>
        private ScenarioInfo scenarioInfo;

        /// <summary>
        /// Uses the default ScenarioInfo tags and namespace.
        /// </summary>
        public ScenarioWriter()
            : this(new ScenarioInfo())
        {
        }

        internal ScenarioWriter(ScenarioInfo scenarioInfo)
        {
            this.scenarioInfo = scenarioInfo;
        }

        // Whether the writer should use relative paths for configuration files or audio files.
        // The default is false - always use absolute paths.
        public bool UseRelativePaths { get; set; }

        // The Seed value to use in the scenario
        public int? Seed { get; set; }

        // When converting from sr4 and srgs files to xml, this allows any binding configuration to be added
        // directly to the scenario xml being written.
        public AppDevToolsProvider Configuration { get; set; }

        // When converting from sr4 and srgs files to xml, this allows any binding configuration that results in
        // additional CFG artifacts to be added directly to the scenario xml being written.
        public IList<AppDevToolsProvider> ConfigurationSet { get; set; }

        // This is needed in order to determine the relative path for a configuration file
        internal Uri BaseUri { get; private set; }

        /// <summary>
        /// Builds a Rule element from the first child of element that is not emma:derived-from,
        /// using the child's unescaped local name as id and adding uri. Nested elements become Rule
        /// elements through ConvertElement, without a uri, while text and other nodes are kept as
        /// they are. Returns null when element is null or has no such child. For example, children
        /// emma:derived-from and City, where City holds text and a Name element, give a Rule with
        /// id City, the uri, the text and a nested Rule with id Name.
        /// </summary>
        public static XElement ConvertRuleTree(XElement element, string outputNamespace, string uri)
        {
            if (element != null)
            {
                IEnumerable<XElement> resultList = from child in element.Elements()
                                                   where child.Name != WebRecoEmma.EmmaNS + "derived-from"
                                                   select new XElement(
                                                               XName.Get("Rule", outputNamespace),
                                                               new XAttribute("id", Utterance.UnescapeId(child.Name.LocalName)),
                                                               new XAttribute("uri", uri),
                                                               from childNode in child.Nodes()
                                                               select (childNode is XElement) ? ConvertElement((XElement)childNode, outputNamespace) : childNode);
                if (resultList.Count() > 0)
                {
                    return resultList.First();
                }
            }

            return null;
        }

        /// <summary>
        /// Save the accumulated utterances to a scenario file.
        /// The utterances will be saved in an AppDev scenario file
        /// to keep track of their audio uri and reference data.
        /// </summary>
        /// <param name="fileName">Name of the output scenario file.</param>
        public void BeginSave(string fileName)
        {
            // The output file is opened below. BaseUri comes from the full path, so relative paths
            // written later resolve against the output file's folder even when fileName is
            // relative.
            this.fileName = fileName;

            // Note BaseUri must be set before calling WriteConfiguration
            this.BaseUri = new Uri(Path.GetFullPath(fileName));

            XmlWriterSettings xmlWriterSettings = new XmlWriterSettings();
            xmlWriterSettings.Indent = true;

            // XmlWriter.Create replaces any existing file at this path.
            this.writer = XmlWriter.Create(this.fileName, xmlWriterSettings);
            this.writer.WriteStartElement(this.scenarioInfo.ScenarioTag, this.scenarioInfo.Namespace);
            // Writes xml:space="preserve" on the root, so readers keep whitespace inside text
            // values.
            this.writer.WriteAttributeString("xml", "space", null, "preserve");
            // Seed is written only when it has a value, because WriteField skips null.
            this.WriteField("Seed", this.Seed);

            // Configuration entries are written before the utterance list; V1ScenarioInfo turns
            // them off.
            if (this.scenarioInfo.AllowConfigurationElements)
            {
                this.WriteConfiguration();
            }
        }

        /// <summary>
        /// Save the analyzer result to a scenario file.
        /// </summary>
        /// <param name="analyzerResult">Analyzer result to save.</param>
        public virtual void WriteAnalyzerResult(AnalyzerResult analyzerResult)
        {
            // The analysis is wrapped in the scenario's analysis tag and saved through
            // AnalysisResultConfig with BaseUri, so the writer must already be open through
            // BeginSave.
            AnalysisResultConfig analysisConfig = new AnalysisResultConfig { Data = analyzerResult };

            this.BeginField(this.scenarioInfo.AnalysisTag);
            analysisConfig.SaveXml(this.writer, this.BaseUri);
            this.EndField();
        }

        public void BeginUtterances()
        {
            // Opens the utterance list. It stays open until EndUtterances, and every SaveUtterance
            // call in between writes inside it.
            this.writer.WriteStartElement(this.scenarioInfo.UtterancesTag, this.scenarioInfo.Namespace);
        }

        /// <summary>
        /// Save the given utterance to a scenario file.
        /// </summary>
        /// <param name="utterance">Utterance to save.</param>
        public virtual void SaveUtterance(Utterance utterance)
        {
            // Any utterance that does not follow the previous one first closes an open sequence.
            // Trace for the states FirstInSequence, FollowsPreviousUtterance, FirstInSequence:
            // open a sequence and write; write inside it; close it, open a new sequence and write.
            if (utterance.SequenceState != SequenceState.FollowsPreviousUtterance && this.inSequence)
            {
                this.EndField();
                this.inSequence = false;
            }

            // An utterance marked FollowsPreviousUtterance while no sequence is open is written
            // directly in the utterance list.
            if (utterance.SequenceState == SequenceState.FirstInSequence)
            {
                // First time through for an utterance that is the start of a sequence of one or more utterances
                this.BeginField(this.scenarioInfo.SequenceTag);
                this.inSequence = true;
            }

            // UseRelativePaths is copied so that UtteranceConfig writes the audio Uri relative to
            // BaseUri when requested.
            UtteranceConfig uttConfig = new UtteranceConfig { UseRelativePaths = this.UseRelativePaths, Data = utterance };

            // The ConfigurationId should be used if it exists since there is no other way to tell a reference to a configuration file.
            if (utterance.RequestInfo != null && !string.IsNullOrEmpty(utterance.RequestInfo.Id))
            {
                uttConfig.ConfigurationId = utterance.RequestInfo.Id;
            }

            // Each utterance gets its own element, nested in the open sequence if there is one.
            this.BeginField(this.scenarioInfo.UtteranceTag);
            uttConfig.SaveXml(this.writer, this.BaseUri);
            this.EndField();
        }

        public void EndUtterances()
        {
            // A sequence still open after the last utterance must be closed first; otherwise the
            // end element below would close the sequence instead of the utterance list.
            if (this.inSequence)
            {
                this.EndField();
                this.inSequence = false;
            }

            // End <Utterances>
            this.EndField();
        }

        /// <summary>
        /// A null or whitespace name writes no element.
        /// </summary>
        public void BeginField(string fieldName)
        {
            if (!string.IsNullOrWhiteSpace(fieldName))
            {
                this.writer.WriteStartElement(fieldName, this.scenarioInfo.Namespace);
            }
        }

        /// <summary>
        /// Closes whichever element is innermost in the writer, so calls must pair with BeginField,
        /// BeginUtterances or the sequence opening in SaveUtterance.
        /// </summary>
        public void EndField()
        {
            this.writer.WriteEndElement();
        }

        public void EndSave()
        {
            // End the scenario element
            this.writer.WriteEndElement();

            this.Close();
        }

        /// <summary>
        /// Can run after EndSave or on its own to abandon a write. Both writer and fileName are
        /// cleared, so a second call does nothing more, and BeginSave must run again before any
        /// further writes.
        /// </summary>
        public void Close()
        {
            if (this.writer != null)
            {
                this.writer.Close();
                this.writer = null;
            }

            this.fileName = null;
        }

        /// <summary>
        /// Creates Element for a Semantic from an interpretation xml element
        /// </summary>
        /// <param name="fieldName">Name of the element to create.</param>
        /// <param name="xmlNamespace">Namespace of the element to create.</param>
        /// <param name="interpElement">Interpretation element to copy the semantics from.</param>
        /// <returns>The created element, or null if there is no interpretation element.</returns>
        internal static XElement CreateXElementForSemantics(string fieldName, string xmlNamespace, XElement interpElement)
        {
            // Copies semantic content from an EMMA interpretation into a new element named
            // fieldName, leaving out EMMA-specific attributes and children.
            if (interpElement == null)
            {
                return null;
            }

            XName xmlName = XName.Get(fieldName, xmlNamespace);

            XElement xe = new XElement(xmlName);

            // An emma:literal child makes the result plain text, and all other attributes and
            // children are then ignored; for example, a literal of yes gives an element that
            // contains only yes.
            XElement literal = interpElement.Element(WebRecoEmma.EmmaNS + "literal");
            if (literal != null)
            {
                xe.Add(literal.Value);
                return xe;
            }

            //
            // Keep track of the namespaces used by the interpretation element, to
            // avoid declaring such namespace multiple times in the generated XML.
            //
            Dictionary<XNamespace, string> declaredNamespaces = new Dictionary<XNamespace, string>();

            // declaredNamespaces maps each namespace to the prefix to declare on the result; the
            // first prefix seen for a namespace is kept.
            foreach (XAttribute attribute in interpElement.Attributes())
            {
                // Namespace declarations are only recorded here, not copied, and are written once
                // at the end.
                if (attribute.IsNamespaceDeclaration)
                {
                    XNamespace ns = XNamespace.Get(attribute.Value);
                    if (!declaredNamespaces.ContainsKey(ns))
                    {
                        declaredNamespaces.Add(ns, attribute.Name.LocalName);
                    }

                    continue;
                }

                XNamespace attributeNamespace = attribute.Name.Namespace;
                if (attributeNamespace == WebRecoEmma.EmmaNS || attributeNamespace == string.Empty)
                {
                    // Skips the emma namespace and attributes without a namespace
                    continue;
                }

                // At this point id can only be a namespaced, non-EMMA attribute, because
                // unqualified and EMMA attributes were already skipped.
                if (attribute.Name.LocalName == "id")
                {
                    // Id is a special emma meaning in this case, it should not be included
                    continue;
                }

                // Copy that attribute to the new xml element, along with its namespaces
                xe.Add(new XAttribute(attribute));

                if (!declaredNamespaces.ContainsKey(attributeNamespace))
                {
                    // GetPrefixOfNamespace returns null when no prefix is in scope; such entries
                    // are skipped when the declarations are written.
                    declaredNamespaces.Add(attributeNamespace, interpElement.GetPrefixOfNamespace(attributeNamespace));
                }
            }

            //
            // copy the child elements, and the namespaces.
            // Ignore EMMA namespace while copying child elements
            //
            foreach (XElement childElement in interpElement.Elements())
            {
                // Only child elements are copied, each as a deep copy, so text directly under the
                // interpretation is not carried over; EMMA children are dropped.
                XNamespace childNamespace = childElement.Name.Namespace;
                if (childNamespace == WebRecoEmma.EmmaNS)
                {
                    // Skip namespace that is emma
                    continue;
                }

                xe.Add(new XElement(childElement));
                if (!declaredNamespaces.ContainsKey(childNamespace))
                {
                    declaredNamespaces.Add(childNamespace, interpElement.GetPrefixOfNamespace(childNamespace));
                }
            }

            //
            // Add the namespace attribute to the root element
            //
            if (!declaredNamespaces.ContainsKey(WebRecoEmma.EmmaNS)
                && !declaredNamespaces.ContainsValue("emma"))

            {
                // The emma and ms prefixes are added only when neither their namespace nor the
                // prefix itself is already mapped, which keeps one prefix from being bound to two
                // namespaces.
                declaredNamespaces.Add(WebRecoEmma.EmmaNS, "emma");
            }

            if (!declaredNamespaces.ContainsKey(WebRecoEmma.WebRecoNS)
                && !declaredNamespaces.ContainsValue("ms"))
            {
                declaredNamespaces.Add(WebRecoEmma.WebRecoNS, "ms");
            }

            foreach (KeyValuePair<XNamespace, string> kvp in declaredNamespaces)
            {
                // Each mapped namespace with a non-empty prefix becomes an xmlns:prefix attribute
                // on the result root, so the copied children and attributes can reuse the
                // prefixes.
                if (!string.IsNullOrEmpty(kvp.Value))
                {
                    xe.Add(new XAttribute("{http://www.w3.org/2000/xmlns/}" + kvp.Value, kvp.Key.NamespaceName));
                }
            }

            return xe;
        }

        /// <summary>
        /// Joins the non-empty pronunciations with single spaces. Null input gives null and an
        /// empty array gives an empty string; for example, pronunciations ah, null and k give "ah
        /// k".
        /// </summary>
        internal static string GetPronunciation(WordUnit[] wordUnits)
        {
            if (wordUnits == null)
            {
                return null;
            }

            StringBuilder sb = new StringBuilder();
            // delim starts empty and becomes a space after the first appended pronunciation, so
            // skipped entries never add leading or doubled spaces.
            string delim = string.Empty;
            foreach (WordUnit wu in wordUnits)
            {
                if (!string.IsNullOrEmpty(wu.Pronunciation))
                {
                    sb.Append(delim);
                    sb.Append(wu.Pronunciation);
                    delim = " ";
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns the out-of-grammar phrases with their counts, highest count first and ties
        /// ordered by ordinal string comparison; for example, b=2, a=2, c=5 gives c, a, b.
        /// </summary>
        internal static List<KeyValuePair<string, int>> CreateOogList(AnalyzerGroupResult groupResult)
        {
            // OOG is stored in a dictionary - just copy it into an ordered list sorted by count then by the phrase.
            List<KeyValuePair<string, int>> oogList = new List<KeyValuePair<string, int>>();

            // Add all of the items in the OOG map to the new ordered list for output:
            foreach (KeyValuePair<string, int> item in groupResult.OutOfGrammarPhraseMap)
            {
                oogList.Add(item);
            }

            // Sort the OOG list based on the count (descending) first then by the string (ordinal)
            oogList.Sort(delegate(KeyValuePair<string, int> x, KeyValuePair<string, int> y)
            {
                // Negating CompareTo reverses the order, so larger counts sort first.
                int result = -1 * x.Value.CompareTo(y.Value);
                if (result == 0)
                {
                    // Ordinal comparison keeps the order independent of the current culture;
                    // uppercase letters sort before lowercase.
                    result = string.CompareOrdinal(x.Key, y.Key);
                }

                return result;
            });

            return oogList;
        }

        /// <summary>
        /// Writes a complete element holding the value as text, or nothing when the value is null.
        /// </summary>
        internal void WriteField(string fieldName, object fieldValue)
        {
            if (fieldValue != null)
            {
                this.writer.WriteStartElement(fieldName, this.scenarioInfo.Namespace);
                this.writer.WriteValue(ConvertToString(fieldValue));
                this.writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Writes an attribute to the current open element
        /// </summary>
        /// <param name="fieldName">Name of the attribute</param>
        /// <param name="fieldValue">value of the attribute</param>
        internal virtual void WriteFieldAttribute(string fieldName, object fieldValue)
        {
            // This overload has no null check: Convert.ToString turns null into an empty string,
            // so an empty attribute is written. Calls with a string argument bind to the overload
            // below instead, which skips null.
            this.writer.WriteAttributeString(fieldName, ConvertToString(fieldValue));
        }

        internal void WriteFieldValue(object fieldValue)
        {
            // Writes text into the element that is currently open, formatted like other field
            // values.
            this.writer.WriteValue(ConvertToString(fieldValue));
        }

        internal virtual void WriteFieldAttribute(string fieldName, string fieldValue)
        {
            if (fieldValue != null)
            {
                this.writer.WriteAttributeString(fieldName, fieldValue);
            }
        }

        internal void WriteElement(XElement element)
        {
            // Copies the element and its content into the output through a reader; false means no
            // default attribute values are added.
            this.writer.WriteNode(element.CreateReader(), false);
        }

        /// <summary>
        /// Recursive helper for ConvertRuleTree: turns an element and every nested element into
        /// Rule elements keyed by the unescaped local name, without the uri attribute, and keeps
        /// other nodes unchanged.
        /// </summary>
        private static XElement ConvertElement(XElement element, string outputNamespace)
        {
            return new XElement(
                        XName.Get("Rule", outputNamespace),
                        new XAttribute("id", Utterance.UnescapeId(element.Name.LocalName)),
                        from childNode in element.Nodes()
                        select (childNode is XElement) ? ConvertElement((XElement)childNode, outputNamespace) : childNode);
        }

        private void WriteConfiguration()
        {
            // A top-level configuration is written first and must have no Id. Each entry in the
            // set needs a non-empty Id that is unique under case-sensitive comparison. Each
            // configuration is wrapped in the configuration tag.
            if (this.Configuration != null)
            {
                if (!string.IsNullOrEmpty(this.Configuration.Id))
                {
                    throw new ToolsException("Top-level Configuration object cannot have an Id");
                }

                this.BeginField(this.scenarioInfo.ConfigurationTag);

                // The writer's UseRelativePaths is set on the caller's provider object before
                // saving, so its paths are written against BaseUri.
                this.Configuration.UseRelativePaths = this.UseRelativePaths;
                this.Configuration.SaveXml(this.writer, this.BaseUri);

                this.EndField();
            }

            if (this.ConfigurationSet != null)
            {
                // Write out an xml file for each binding of a grammar to the language model
                List<string> idListSoFar = new List<string>();
                foreach (AppDevToolsProvider configuration in this.ConfigurationSet)
                {
                    if (string.IsNullOrEmpty(configuration.Id))
                    {
                        throw new ToolsException("Non top-level Configuration objects must have an Id");
                    }

                    // A duplicate Id throws before this entry's element is started; for example,
                    // Ids A, B, A fail on the third entry after A and B were already written.
                    if (idListSoFar.Contains(configuration.Id))
                    {
                        throw new ToolsException("Configuration object has a duplicate Id: " + configuration.Id);
                    }

                    idListSoFar.Add(configuration.Id);

                    this.BeginField(this.scenarioInfo.ConfigurationTag);

                    configuration.UseRelativePaths = this.UseRelativePaths;
                    configuration.SaveXml(this.writer, this.BaseUri);

                    this.EndField();
                }
            }
        }

        private string ConvertToString(object value)
        {
            // Doubles get exactly seven decimal places in the invariant culture, so 0.5 becomes
            // 0.5000000 and 1.23456789 becomes 1.2345679. Other values use Convert.ToString with
            // the invariant culture, so null becomes an empty string.
            if (value is double)
            {
                return ((double)value).ToString("0.0000000", CultureInfo.InvariantCulture);
            }

            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
