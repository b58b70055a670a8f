/*
 * Supplies the element names, XML namespace and format switches that ScenarioReader uses to parse
 * a scenario file. Every member except the constant is virtual, so a subclass can describe another
 * file format; the base values describe the latest format.
 */
namespace Microsoft.Speech.Tools.AppDev.Configuration.Xml
{
    /// <summary>
    /// Provides information about what tags and XML namespace the current format uses
    /// when reading the information from a scenario file.
    /// </summary>
    internal class ScenarioInfo
    {
        /// <summary>
        /// XML namespace of the latest scenario file format.
        /// </summary>
        internal const string LatestNamespace = "http://schemas.vendor.example/speech/2011/01/tools/scenario";

        /// <summary>
        /// ScenarioReader builds its root and second-level element lists from these tags, and it
        /// expects the second-level elements in the order Seed, Configuration, UtteranceSet,
        /// Analysis.
        /// </summary>
        internal virtual string ScenarioTag { get { return "Scenario"; } }

        internal virtual string SeedTag { get { return "Seed"; } }

        internal virtual string ConfigurationTag { get { return "Configuration"; } }

        internal virtual string UtterancesTag { get { return "UtteranceSet"; } }

        internal virtual string SequenceTag { get { return "Sequence"; } }

        internal virtual string UtteranceTag { get { return "Utterance"; } }

        internal virtual string AnalysisTag { get { return "Analysis"; } }

        /// <summary>
        /// Gets the XML namespace URI.
        /// </summary>
        internal virtual string Namespace { get { return LatestNamespace; } }

        /// <summary>
        /// Gets a value indicating whether the 'Sequence' element is included in this XML format.
        /// </summary>
        internal virtual bool AllowSequenceElements { get { return true; } }

        /// <summary>
        /// Gets a value indicating whether the 'Configuration' element is included in this XML format.
        /// </summary>
        internal virtual bool AllowConfigurationElements { get { return true; } }
    }
}
