/*
 * Base for grammar input configuration elements that are loaded dynamically and selected by their
 * name attribute. Each carries that name and an optional version, both read from XML attributes.
 * It also acts as a grammar input provider whose default redirect lookup returns null for every
 * URI, leaving derived classes to supply a real redirect.
 */
namespace Microsoft.Speech.Tools.AppDev.Configuration {
    using System;
    using GrammarProvider;

    /// <summary>
    /// Abstract base class for the grammar input configurator class.
    /// </summary>
    public abstract class GrammarInputConfigBase : DynamicConfiguration, IGrammarInputProvider {
        
        /// <summary>
        /// The constant representing the only attribute for the base grammar input config.
        /// </summary>
        public const string CategoryName = "name";

        /// <summary>
        /// The name of the grammar provider operator.
        /// </summary>
        [Option(XmlFormType.Attribute, CategoryName)]
        public string Name { get; set; }

        /// <summary>
        /// The provider's version.
        /// </summary>
        [Option(XmlFormType.Attribute)]
        public string Version { get; set; }

        /// <summary>
        /// Returns null for all grammar providers. Child classes can implement more complex logic.
        /// </summary>
        public virtual Uri GetRedirectUri(Uri uri) {
            // The given URI is ignored.
            return null;
        }
    }
}
