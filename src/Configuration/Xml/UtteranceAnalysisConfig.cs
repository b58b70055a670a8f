/*
 * Maps an utterance's analysis values to and from an Analysis child of the utterance XML. OnSave
 * copies them from an Utterance into a config object that the ConfigurationFile machinery
 * serializes, and OnLoadComplete copies the loaded values back. Each option property corresponds
 * to an element, a nested error config, or a list of Extension elements.
 */
namespace Microsoft.Speech.Tools.AppDev.Configuration.Xml
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Linq;
    using System.Xml;
    using System.Xml.Linq;


    /// <summary>
    /// XML configuration attributes do not correspond exactly to the values in Utterance.
    /// </summary>
    internal class UtteranceAnalysisConfig : ConfigurationFile
    {
        /// <summary>
        /// Gets or sets what the application developer has indicated that the confidence value should be.
        /// </summary>
        [Option(XmlFormType.Element)]
        public double? ReferenceSemanticConfidence { get; set; }

        /// <summary>
        /// Gets or sets what the engine actually returned as the value for the best semantic (if any provided).
        /// </summary>
        [Option(XmlFormType.Element)]
        public double? ActualSemanticConfidence { get; set; }

        [Option(XmlFormType.Element)]
        internal bool? InGrammar { get; set; }

        [Option(XmlFormType.Element)]
        internal bool? SemanticsMatch { get; set; }

        [Option]
        internal WordErrorConfig WordError { get; set; }

        [Option]
        internal CharacterErrorConfig CharacterError { get; set; }

        /// <summary>
        /// Each entry wraps one extension value in an Extension element that carries its Name
        /// attribute.
        /// </summary>
        [Option(XmlFormType.List, "Extension")]
        private IList<XElement> ExtensionList { get; set; }

        /// <summary>
        /// Copies the loaded values onto the utterance; the error configs are converted through
        /// ErrorConfig.
        /// </summary>
        internal void OnLoadComplete(Utterance utterance)
        {
            utterance.ActualSemanticConfidence = this.ActualSemanticConfidence;
            utterance.ReferenceSemanticConfidence = this.ReferenceSemanticConfidence;
            utterance.InGrammar = this.InGrammar;
            utterance.SemanticsMatch = this.SemanticsMatch;
            utterance.WordError = ErrorConfig.OnLoadComplete(this.WordError);
            utterance.CharacterError = ErrorConfig.OnLoadComplete(this.CharacterError);

            if (this.ExtensionList != null && this.ExtensionList.Count > 0)
            {
                foreach (XElement e in this.ExtensionList)
                {
                    // Each Extension element supplies its Name attribute as the key and its first
                    // child element as the value; First throws if an Extension has no child
                    // element.
                    utterance.Extensions.Add((string)e.Attribute("Name"), e.Elements().First());
                }
            }
        }

        /// <summary>
        /// Returns null, so no Analysis element is written, when none of the six analysis values is
        /// set; extensions alone do not count as data here.
        /// </summary>
        internal static UtteranceAnalysisConfig OnSave(Utterance utterance)
        {
            // Don't serialize this config if it doesn't have data.
            if (!utterance.ReferenceSemanticConfidence.HasValue
                    && !utterance.ActualSemanticConfidence.HasValue
                    && !utterance.InGrammar.HasValue
                    && !utterance.SemanticsMatch.HasValue
                    && utterance.WordError == null
                    && utterance.CharacterError == null)
            {
                return null;
            }

            var uaConf = new UtteranceAnalysisConfig();
            uaConf.ActualSemanticConfidence = utterance.ActualSemanticConfidence;
            uaConf.ReferenceSemanticConfidence = utterance.ReferenceSemanticConfidence;
            uaConf.InGrammar = utterance.InGrammar;
            uaConf.SemanticsMatch = utterance.SemanticsMatch;
            uaConf.WordError = ErrorConfig.OnSave<WordErrorConfig>(utterance.WordError, false);
            uaConf.CharacterError = ErrorConfig.OnSave<CharacterErrorConfig>(utterance.CharacterError, false);

            var extensions = utterance.Extensions;
            if (extensions != null)
            {
                uaConf.ExtensionList = new List<XElement>();

                // Names are sorted ordinally so the Extension order in the file does not depend on
                // dictionary order; for example, B, a and A are written as A, B, a.
                var names = new List<string>(extensions.Keys);
                names.Sort(StringComparer.Ordinal);

                foreach (string name in names)
                {
                    uaConf.ExtensionList.Add(
                        new XElement(
                            XName.Get("Extension", ScenarioInfo.LatestNamespace),
                            new XAttribute("Name", name),
                            extensions[name]));
                }
            }

            return uaConf;
        }
    }
}
