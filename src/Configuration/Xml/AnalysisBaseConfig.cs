/*
 * Maps the analysis section of a scenario file to and from an AnalyzerGroupResult held in Data.
 * The loader fills the Option properties first. OnLoadComplete then converts each error section,
 * the out-of-grammar phrases, the confidence-threshold sets and the Extension elements into Data,
 * and derives utterance totals from them. OnSave runs the other way and refills the properties
 * from Data. The word, character and phrase error helpers turn a missing section into a null
 * member, and a null member back into a missing section.
 */
namespace Microsoft.Speech.Tools.AppDev.Configuration.Xml
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Xml.Linq;

    /// <summary>
    /// Class that represents a configuration file for the configuration tool.
    /// request information for a recognition operation.
    /// </summary>
    internal class AnalysisBaseConfig : ConfigurationFile
    {
        /// <summary>
        /// Gets or sets the result of analyzing an utterance, or series of utterances.
        /// </summary>
        /// <value>
        /// The result of analyzing an utterance, or series of utterances.
        /// </value>
        internal AnalyzerGroupResult Data { get; set; }

        /// <summary>
        /// The error section properties are staging values: OnLoadComplete converts them into Data,
        /// and OnSave reassigns them from Data.
        /// </summary>
        [Option]
        private WordErrorConfig WordError { get; set; }

        [Option]
        private CharacterErrorConfig CharacterError { get; set; }

        [Option]
        private PhraseErrorConfig PhraseError { get; set; }

        /// <summary>
        /// SemanticError has the same PhraseErrorConfig shape as PhraseError; only its element name
        /// differs.
        /// </summary>
        [Option]
        private PhraseErrorConfig SemanticError { get; set; }

        [Option]
        private OutOfGrammarConfig OutOfGrammar { get; set; }

        /// <summary>
        /// Each Extension element carries a Name attribute and a child element, and together they
        /// become one entry in Data.Extensions.
        /// </summary>
        [Option(XmlFormType.Element, "Extension")]
        private IList<XElement> ExtensionList { get; set; }

        [Option("ConfidenceThreshold")]
        private IList<ConfidenceBinSetConfig> ConfidenceBinSetList { get; set; }

        /// <summary>
        /// Called after the load operation has completed.  Reads and validates configuration
        /// information.
        /// </summary>
        /// <param name="baseUri">The base URI of the current speech object.</param>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity",
            Justification = "Pattern is clear; breaking up would be less clear.")]
        protected override void OnLoadComplete(Uri baseUri)
        {
            base.OnLoadComplete(baseUri);

            Data = new AnalyzerGroupResult();
            Data.WordError = ErrorConfig.OnLoadComplete(WordError);
            Data.CharacterError = ErrorConfig.OnLoadComplete(CharacterError);
            Data.SemanticError = PhraseErrorConfig.Create(SemanticError);
            Data.PhraseError = PhraseErrorConfig.Create(PhraseError);
            OutOfGrammarConfig.OnLoadComplete(OutOfGrammar, Data);

            Data.ConfidenceBinsList = ConfidenceBinSetConfig.OnLoadComplete(ConfidenceBinSetList);
            // A non-null list always holds at least one set, because
            // ConfidenceBinSetConfig.OnLoadComplete returns null for an empty list, so index 0 is
            // in range here.
            if (Data.ConfidenceBinsList != null)
            {
                // Compute the totals from the first bin of the first confidence threshold set.
                AnalysisConfidenceBins thresholdBins = Data.ConfidenceBinsList[0];
                if (thresholdBins.ConfidenceBins != null && thresholdBins.ConfidenceBins.Count > 0)
                {
                    ConfidenceBin confidenceBin = thresholdBins.ConfidenceBins[0];
                    // For example, CA_in 80, FA_in 5, FR_in 10, CR_out 3 and FA_out 2 give 100
                    // utterances processed, 5 out of grammar and 95 in grammar.
                    Data.TotalUtterancesProcessed = confidenceBin.CA_in_count
                                                  + confidenceBin.CR_out_count
                                                  + confidenceBin.FA_in_count
                                                  + confidenceBin.FA_out_count
                                                  + confidenceBin.FR_in_count;
                    Data.OutOfGrammarProcessed = confidenceBin.CR_out_count + confidenceBin.FA_out_count;
                    Data.InGrammarProcessed = Data.TotalUtterancesProcessed - Data.OutOfGrammarProcessed;
                }
            }

            if (ExtensionList != null && ExtensionList.Count > 0)
            {
                foreach (XElement ext in ExtensionList)
                {
                    // The value is the first child element of the Extension, and First throws if
                    // the element has no child.
                    Data.Extensions.Add((String)ext.Attribute("Name"), ext.Elements().First());
                }
            }
        }

        /// <summary>
        /// Called before the save operation is performed.  Performs any mapping from the
        /// current speech object instance to the serialized data required for saving the
        /// element to disk.
        /// </summary>
        /// <param name="baseUri">The base URI of the current speech object.</param>
        protected override void OnSave(Uri baseUri)
        {
            base.OnSave(baseUri);

            // Word and character errors are written with their rate, while semantic and phrase
            // errors go through PhraseErrorConfig.
            WordError = ErrorConfig.OnSave<WordErrorConfig>(Data.WordError, true);
            CharacterError = ErrorConfig.OnSave<CharacterErrorConfig>(Data.CharacterError, true);
            SemanticError = PhraseErrorConfig.OnSave(Data.SemanticError);
            PhraseError = PhraseErrorConfig.OnSave(Data.PhraseError);
            ConfidenceBinSetList = ConfidenceBinSetConfig.OnSave(Data.ConfidenceBinsList);
            OutOfGrammar = OutOfGrammarConfig.OnSave(Data);

            var extensions = Data.Extensions;
            if (Data.Extensions != null)
            {
                // The names are sorted ordinally, so every save lists the extensions in the same
                // order whatever order the collection holds them in; XName.Get places each
                // Extension in the current scenario namespace.
                ExtensionList = new List<XElement>();
                var sortedExtNameList = new List<string>(extensions.Keys);
                sortedExtNameList.Sort(StringComparer.Ordinal);
                foreach (var extName in sortedExtNameList)
                {
                    ExtensionList.Add(new XElement(XName.Get("Extension", ScenarioInfo.LatestNamespace),
                        new XAttribute("Name", extName),
                        extensions[extName]));
                }
            }
        }
    }
}
