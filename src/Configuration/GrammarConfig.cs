/*
 * XML form of one grammar entry: a Ref attribute holding the grammar location and an optional
 * Weight attribute.
 */
namespace Microsoft.Speech.Tools.AppDev.Configuration {
    /// <summary>
    /// Configuration object for a grammar.
    /// </summary>
    internal class GrammarConfig : ConfigurationFile {
        [Option(XmlFormType.Attribute)]
        internal string Ref { get; set; }

        [Option(XmlFormType.Attribute)]
        internal float? Weight { get; set; }
    }
}
