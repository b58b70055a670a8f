/*
 * Maps one out-of-grammar phrase element: its count is an attribute, and the phrase text is the
 * element's own value.
 */
namespace Microsoft.Speech.Tools.AppDev.Configuration.Xml
{
    /// <summary>
    /// Class that represents a configuration file for the configuration tool.
    /// request information for a recognition operation.
    /// </summary>
    internal class OutOfGrammarPhraseConfig : ConfigurationFile
    {
        [Option(XmlFormType.Attribute)]
        internal int Count { get; set; }

        [Option(XmlFormType.Value)]
        internal string Text
        { get; set; }
    }
}
