/*
 * Writes one recognition alternate, the EmmaPhrase held in Data, to XML. Text and RuleTree are
 * computed from Data on every read, and their setters discard any value. OnSave fills Semantics
 * and Pronunciations from Data just before saving, so Data must be set before the object is saved.
 */
namespace Microsoft.Speech.Tools.AppDev.Configuration.Xml {
    using System;
    using System.Xml.Linq;

    /// <summary>
    /// Configuration object for the choice alternate.
    /// </summary>
    internal class AlternateConfig : ConfigurationFile {
        /// <inheritdoc/>
        protected override void OnSave(Uri baseUri) {
            base.OnSave(baseUri);
            // Semantics are rebuilt from the phrase's interpretation element in the scenario
            // namespace.
            Semantics = ScenarioWriter.CreateXElementForSemantics("Semantics", ScenarioInfo.LatestNamespace, Data.InterpretationElement);
            Pronunciations = ScenarioWriter.GetPronunciation(Data.WordUnits);
        }

        internal EmmaPhrase Data { get; set; }

        /// <summary>
        /// Gets the text of the alternate.
        /// </summary>
        [Option]
        internal string Text {
            get { return Data.Token; }
            // The setter ignores its value, so Text always reflects Data.
            set { }
        }

        [Option]
        internal XElement RuleTree {
            get {
                // A phrase with no rule tree produces no RuleTree element.
                if (Data.RuleTreeElement == null)
                    return null;
                return ScenarioWriter.ConvertRuleTree(Data.RuleTreeElement, ScenarioInfo.LatestNamespace, Data.TopLevelGrammar);
            }
            set { }
        }

        [Option(XmlFormType.Element)]
        internal XElement Semantics { get; set; }

        [Option]
        internal string Pronunciations { get; set; }
    }
}
