/*
 * Converts the out-of-grammar section, which holds a Total attribute and Phrase elements that each
 * carry text and a count, to and from the phrase map on an AnalyzerGroupResult. Loading always
 * assigns a map, which is empty when the section or its phrases are missing. Saving returns null
 * when there is no group or no map.
 */
namespace Microsoft.Speech.Tools.AppDev.Configuration.Xml
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;

    /// <summary>
    /// Class that represents a configuration file for the configuration tool.
    /// request information for a recognition operation.
    /// </summary>
    internal class OutOfGrammarConfig : ConfigurationFile
    {
        /// <summary>
        /// Gets or sets the total number of phrases.
        /// </summary>
        [Option(XmlFormType.Attribute)]
        private int Total { get; set; }

        [Option("Phrase")]
        private IList<OutOfGrammarPhraseConfig> Phrases { get; set; }

        [SuppressMessage("Microsoft.Usage", "CA2301:EmbeddableTypesInContainersRule", MessageId = "2#", Justification = "Not serialized in Managed Code.")]
        internal static void OnLoadComplete(OutOfGrammarConfig outOfGrammarConfig, AnalyzerGroupResult analyzerGroupResult)
        {
            var oogMap = new Dictionary<String, int>();
            if ((outOfGrammarConfig != null) && (outOfGrammarConfig.Phrases != null))
            {
                foreach (var outOfGrammarPhrase in outOfGrammarConfig.Phrases)
                {
                    // Dictionary.Add throws ArgumentException if two Phrase elements have the same
                    // text, so each phrase text can appear only once in the file.
                    oogMap.Add(outOfGrammarPhrase.Text, outOfGrammarPhrase.Count);
                }
            }

            analyzerGroupResult.OutOfGrammarPhraseMap = oogMap;
        }

        internal static OutOfGrammarConfig OnSave(AnalyzerGroupResult groupResult)
        {
            if ((groupResult == null) || (groupResult.OutOfGrammarPhraseMap == null))
            {
                return null;
            }

            // Total comes from the group's phrase count, and the phrase order comes from
            // ScenarioWriter.CreateOogList, not from the map's own order.
            var outOfGrammarConfig = new OutOfGrammarConfig { Total = groupResult.OutOfGrammarPhraseCount, Phrases = new List<OutOfGrammarPhraseConfig>() };
            var orderedOogMap = ScenarioWriter.CreateOogList(groupResult);

            foreach (var mapPair in orderedOogMap)
            {
                outOfGrammarConfig.Phrases.Add(new OutOfGrammarPhraseConfig
                {
                    Count = mapPair.Value,
                    Text = mapPair.Key
                });
            }

            return outOfGrammarConfig;
        }
    }
}
