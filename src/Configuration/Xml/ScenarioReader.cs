/*
 * Reads a scenario file forward-only through one XmlReader. The constructor checks the root
 * element and reads every Configuration element. GetUtterances then yields the utterances lazily,
 * and GetAnalyzerResult loads the analysis section. All of these go through MoveToElement, which
 * only moves forward past the Seed, Configuration, UtteranceSet and Analysis elements in that
 * order, so calls must follow the file order: asking for the analysis first skips the utterance
 * set for good. Configurations with an Id are kept in a map so each utterance can take the request
 * settings it names.
 */
namespace Microsoft.Speech.Tools.AppDev.Configuration.Xml
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Text;
    using System.Xml;
    using Microsoft.Speech.Tools.AppDev.Core;

    /// <summary>
    /// Reads an ScenarioFile.
    /// </summary>
    public class ScenarioReader : SpeechDocument, IDisposable
    {
        /// <summary>
        /// The scenario specific information.
        /// </summary>
        private ScenarioInfo scenarioInfo;        

        /// <summary>
        /// The valid root elements based on the scenario.
        /// </summary>
        private readonly string[] validRootElements;

        /// <summary>
        /// The valid second level elements based on the scenario.
        /// </summary>
        private readonly string[] validSecondLevelElements;

        /// <summary>
        /// The configurations specified the scenario. Only created if a Configuration element is present.
        /// </summary>
        private Dictionary<string, RecoRequestInfo> configurationMap = new Dictionary<string, RecoRequestInfo>();

        /// <summary>
        /// Passed to every nested Open call along with the shared reader.
        /// </summary>
        private string filename;

        private bool loadProvider;

        internal ScenarioReader(string uri, ScenarioInfo scenarioInfo, bool loadProvider = true)
        {
            filename = uri;
            this.scenarioInfo = scenarioInfo;
            this.loadProvider = loadProvider;
            // With XmlResolver set to null, the reader does not fetch external resources named in
            // the file.
            var textReader = new XmlTextReader(uri);
            textReader.XmlResolver = null;
            XmlReader = textReader;

            // Only one root name is valid, so any other root, or a root outside the scenario
            // namespace, raises an exception from MoveToElement.
            validRootElements = new[] { scenarioInfo.ScenarioTag };
            // The order of this array matters: MoveToElement treats an element that comes later in
            // it than the one sought as proof that the sought one is absent.
            validSecondLevelElements = new[]
            {
                this.scenarioInfo.SeedTag,
                this.scenarioInfo.ConfigurationTag,
                this.scenarioInfo.UtterancesTag,
                this.scenarioInfo.AnalysisTag
            };

            // A wrong root or a bad configuration throws out of the constructor, so the reader is
            // closed here; no instance reaches the caller to be disposed.
            try
            {
                if (!MoveToElement(this.scenarioInfo.ScenarioTag, validRootElements))
                {
                    throw new InvalidDataException("Incorrect Scenario file format");
                }

                // Read steps from the root start tag onto its first child node, so later searches run
                // among the second-level elements.
                XmlReader.Read();

                // Configurations come before the utterance set, so they must be read here, before
                // GetUtterances moves past them.
                if (this.scenarioInfo.AllowConfigurationElements)
                {
                    ReadConfiguration();
                }
            }
            catch
            {
                this.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ScenarioReader" /> class. 
        /// </summary>
        /// <param name="uri">URI of the file to open for reading.</param>
        public ScenarioReader(string uri, bool loadProvider = true) : this(uri, new ScenarioInfo(), loadProvider)
        {
        }

        /// <summary>
        /// Counts utterances as they are yielded, so the count is only complete once GetUtterances
        /// has been enumerated to the end.
        /// </summary>
        public int UtteranceCount { get; private set; }

        public override IEnumerable<Utterance> GetUtterances()
        {
            // For example, Utterance, Sequence(Utterance, Utterance), Utterance gives
            // NotInASequence, FirstInSequence, FollowsPreviousUtterance, NotInASequence, and the
            // state returns to NotInASequence at each Sequence end tag.
            SequenceState currentSequenceState = SequenceState.NotInASequence;
            // An empty UtteranceSet yields nothing, and the body only runs once the caller starts
            // enumerating.
            if (MoveToElement(scenarioInfo.UtterancesTag, validSecondLevelElements) && !XmlReader.IsEmptyElement)
            {
                while (XmlReader.Read())
                {
                    if (XmlReader.NodeType == XmlNodeType.Element)
                    {
                        // An empty Sequence element is ignored, so it neither starts a sequence
                        // nor triggers the nesting check.
                        if (scenarioInfo.AllowSequenceElements && CompareElementName(scenarioInfo.SequenceTag) &&
                            !XmlReader.IsEmptyElement)
                        {
                            if (currentSequenceState != SequenceState.NotInASequence)
                            {
                                throw CreateException("Sequence elements cannot be nested");
                            }

                            currentSequenceState = SequenceState.FirstInSequence;
                        }
                        else if (CompareElementName(scenarioInfo.UtteranceTag))
                        {
                            // CreateUtterance reads the utterance at the reader's current position
                            // and resolves its ConfigurationId.
                            var utterance = CreateUtterance();
                            utterance.SequenceState = currentSequenceState;
                            if (currentSequenceState == SequenceState.FirstInSequence)
                            {
                                currentSequenceState = SequenceState.FollowsPreviousUtterance;
                            }

                            UtteranceCount++;
                            // Yielding suspends the method with the reader inside the utterance
                            // set, so any other use of the reader before the next item changes
                            // where reading resumes.
                            yield return utterance;
                        }
                    }
                    else if (XmlReader.NodeType == XmlNodeType.EndElement)
                    {
                        if (CompareElementName(scenarioInfo.SequenceTag))
                        {
                            currentSequenceState = SequenceState.NotInASequence;
                        }
                        else if (CompareElementName(scenarioInfo.UtterancesTag))
                        {
                            // We reached the end of the UtteranceSet element, exit the loop
                            yield break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads any analysis result information associated with the scenario file.  There is
        /// only one such element, and it is unrelated to and not specific to any particular
        /// utterance.  The scenario file does not need to be re-read to obtain this information.
        /// </summary>
        /// <returns>
        /// The analysis information for the scenario.
        /// </returns>
        public override AnalyzerResult GetAnalyzerResult()
        {
            // Because MoveToElement only moves forward, this returns null both when the analysis
            // section is absent and when the reader has already passed it.
            if (!MoveToElement(scenarioInfo.AnalysisTag, validSecondLevelElements))
            {
                return null;
            }

            var configFile = new AnalysisResultConfig();
            // The analysis config reads the section from the shared reader, and its Data combines
            // the default group with the dialog-state groups.
            configFile.Open(XmlReader, filename);
            return configFile.Data;
        }

        /// <summary>
        /// Creates an exception instance to be thrown if a problem is encountered during
        /// reading of a scenario file.
        /// </summary>
        /// <param name="message">The error message describing the problem.</param>
        /// <returns> The newly created exception instance.</returns>
        private Exception CreateException(string message)
        {
            // The start and end positions are both set to the reader's current line and column, so
            // the error points at a single spot.
            var exception = new ToolsException(message);
            exception.SourceUri = XmlReader.BaseURI;
            var lineInfo = XmlReader as IXmlLineInfo;
            if (lineInfo != null && lineInfo.HasLineInfo())
            {
                exception.LineNumber = lineInfo.LineNumber;
                exception.LinePosition = lineInfo.LinePosition;
                exception.EndLineNumber = lineInfo.LineNumber;
                exception.EndLinePosition = lineInfo.LinePosition;
            }

            return exception;
        }

        /// <summary>
        /// Determines whether the current element has the specified name and belongs to
        /// the scenario namespace.
        /// </summary>
        /// <param name="elementName">The name of the element to compare with.</param>
        /// <returns>
        /// <c> true </c> if the current element matches; otherwise, <c> false </c>.
        /// </returns>
        internal bool CompareElementName(string elementName)
        {
            // Both the local name and the namespace must match ordinally, so a same-named element
            // in another namespace, or one differing in case, does not match.
            return String.CompareOrdinal(XmlReader.LocalName, elementName) == 0
                && String.CompareOrdinal(XmlReader.NamespaceURI, scenarioInfo.Namespace) == 0;
        }

        internal bool CompareAttributeName(string attributeName)
        {
            return String.CompareOrdinal(XmlReader.LocalName, attributeName) == 0
                && String.IsNullOrEmpty(scenarioInfo.Namespace);
        }

        /// <summary>
        /// Reads the configurations.
        /// </summary>
        private void ReadConfiguration()
        {
            // ConfigurationSet receives only the configurations that have an Id; the one without
            // an Id becomes Configuration instead.
            ConfigurationSet = new List<AppDevToolsProvider>();
            // The loop ends when MoveToElement reaches an element listed after Configuration, such
            // as UtteranceSet, or the end of the file.
            while (MoveToElement(scenarioInfo.ConfigurationTag, validSecondLevelElements))
            {
                var newConfig = new AppDevToolsProvider();
                newConfig.LoadProvider = loadProvider;
                newConfig.Open(XmlReader, filename);

                // At most one configuration may lack an Id, and that one becomes the global
                // Configuration.
                if (string.IsNullOrEmpty(newConfig.Id))
                {
                    if (Configuration != null)
                    {
                        throw CreateException("Only one Configuration element can be specified without an Id attribute");
                    }

                    Configuration = newConfig;
                }
                else
                {
                    // A configuration with an Id must have a unique Id, no Provider and no
                    // AnalysisOptions; only its RequestInfo goes into the map for utterances to
                    // reference.
                    if (configurationMap.ContainsKey(newConfig.Id))
                    {
                        throw CreateException("Configuration element specified with a duplicate Id attribute");
                    }

                    if (newConfig.Provider != null)
                    {
                        throw CreateException("Specifying a Provider element for non-global Configuration elements is not supported.");
                    }

                    if (newConfig.RequestInfo.AnalysisOptions != null)
                    {
                        throw CreateException("The AnalysisOptions element can only be specified on the global Configuration element");
                    }

                    configurationMap[newConfig.Id] = newConfig.RequestInfo;
                    ConfigurationSet.Add(newConfig);
                }
            }
        }

        /// <summary>
        /// Moves the reader to the specified element, or to the end of element it is
        /// currently in, whichever comes first.
        /// </summary>
        /// <param name="elementName">The name of the element to move to.</param>
        /// <param name="allValidElements">All elements that may exist at this level.</param>
        /// <returns>
        ///   <c>true</c> if the element was moved to; otherwise, <c>false</c>.
        /// </returns>
        private bool MoveToElement(string elementName, string[] allValidElements)
        {
            // IsStartElement first skips whitespace and other non-content nodes, and any node that
            // is not a start tag, such as an end tag, is stepped over by the Read in the loop
            // condition.
            do
            {
                if (XmlReader.IsStartElement())
                {
                    // Make sure we're dealing with an known namespace
                    if (String.CompareOrdinal(XmlReader.NamespaceURI, scenarioInfo.Namespace) != 0)
                    {
                        // Any start tag outside the scenario namespace stops reading with an
                        // exception that lists the valid names.
                        throw CreateInvalidElementException(XmlReader.Name, allValidElements);
                    }

                    // Check if element is a valid element at this level
                    bool isKnownElement = false;
                    bool isEnd = false;
                    // Worked case, seeking UtteranceSet in the list Seed, Configuration,
                    // UtteranceSet, Analysis. At Configuration, the name is valid but not sought,
                    // so that element is skipped and the search goes on. At Analysis, UtteranceSet
                    // is passed in the array before Analysis is found, so isEnd is set and the
                    // method returns false, meaning the sought element is absent.
                    foreach (string element in allValidElements)
                    {
                        bool isMatch = String.CompareOrdinal(elementName, element) == 0;
                        bool elementValid = String.CompareOrdinal(XmlReader.LocalName, element) == 0;

                        // Element matches what we're looking for, so move to it
                        if (elementValid && isMatch)
                        {
                            return true;
                        }
                        else if (elementValid)
                        {
                            isKnownElement = true;
                            break;
                        }
                        else if (isMatch)
                        {
                            isEnd = true;
                        }
                    }

                    // A start tag that matches no name in the array is an error at this level.
                    if (!isKnownElement)
                    {
                        throw CreateException("Invalid element: " + XmlReader.Name);
                    }
                    else if (isEnd)
                    {
                        return false;
                    }

                    // Not the element we're looking for, skip the element and any child elements
                    int depth = XmlReader.IsEmptyElement ? 0 : 1;
                    // depth is the number of open elements, starting at 1 for the element being
                    // skipped, or at 0 for an empty one, which has no end tag. It rises at each
                    // non-empty start tag and falls at each end tag, so reaching 0 means the
                    // skipped element's end tag has been read.
                    while (depth > 0 && XmlReader.Read())
                    {
                        if (XmlReader.NodeType == XmlNodeType.Element && !XmlReader.IsEmptyElement)
                        {
                            depth++;
                        }
                        else if (XmlReader.NodeType == XmlNodeType.EndElement)
                        {
                            depth--;
                        }
                    }
                }
            }
            while (XmlReader.Read());

            return false;
        }

        /// <summary>
        /// Creates an invalid element exception.
        /// </summary>
        /// <param name="elementName">Element to raise exception for.</param>
        /// <param name="allValidElements">All valid elements at this level.</param>
        /// <returns>The instance of the exception.</returns>
        private Exception CreateInvalidElementException(string elementName, string[] allValidElements)
        {
            StringBuilder errmsg = new StringBuilder("Invalid element '").Append(elementName).Append("'. Valid elements at this level are: ");
            foreach (string element in allValidElements)
            {
                errmsg.Append(element).Append(", ");
            }

            // The trailing comma and space are cut off, so with Seed and Configuration the message
            // ends in "Seed, Configuration".
            string errorMessage = errmsg.ToString(0, errmsg.Length - 2);
            return CreateException(errorMessage);
        }

        #region IDisposable members

        [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "Pattern is clear; breaking up would be less clear.")]
        public override void Dispose()
        {
            // The reader is set to null after closing, so a second Dispose does nothing.
            if (XmlReader != null)
            {
                XmlReader.Close();
                XmlReader = null;
            }
        }

        internal XmlReader XmlReader { get; private set; }

        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", MessageId = "utteranceConfig")]
        internal virtual Utterance CreateUtterance()
        {
            var utteranceConfig = new UtteranceConfig();
            utteranceConfig.Open(XmlReader, filename);
            var utterance = utteranceConfig.Data;
            // An utterance with a ConfigurationId takes the RequestInfo of the Configuration with
            // that Id, replacing its own, and an unknown Id throws. Without a ConfigurationId, the
            // utterance keeps the request info it was loaded with.
            if (!String.IsNullOrEmpty(utteranceConfig.ConfigurationId))
            {
                RecoRequestInfo foundInfo;
                if (!configurationMap.TryGetValue(utteranceConfig.ConfigurationId, out foundInfo))
                {
                    throw CreateException("ConfigurationId attribute does not refer to a valid Configuration element.");
                }

                utterance.RequestInfo = foundInfo;
            }

            return utterance;
        }

        #endregion
    }
}
