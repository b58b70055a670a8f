namespace Microsoft.Speech.Tools.AppDev.Configuration {
    using Microsoft.Speech.Tools.AppDev.Factory;

    /// <summary>
    /// Abstract class as a base and contract of configuration elements that have the type attribute to be a provider.
    /// Any grammar transform, analyzer, test suite etc that are supposed to accept a type attribute need to implement this
    /// class.
    /// For example, the AbnfTransform for transforming the ABNF grammar to a W3C-compliant SRGS XML grammar. The config
    /// class AbnfConfig implements this class.
    /// </summary>
    public abstract class ProviderConfigBase : DynamicConfiguration, IProviderFactory {
        /// <summary>
        /// Attribute name for string with provider type in this element or custom data.
        /// </summary>
        public const string ProviderCategoryName = "type";

        /// <summary>
        /// The name of the grammar provider operator.
        /// </summary>
        [Option(XmlFormType.Attribute, ProviderCategoryName)]
        public string ProviderType { get; set; }

        /// <summary>
        /// The provider's version.
        /// </summary>
        [Option(XmlFormType.Attribute)]
        public string Version { get; set; }

        /// <summary>
        /// Config element to create concrete <see cref="IAppDevToolsProvider"/> instances.
        /// Should be loadable from xml configuration file element with a type attribute.
        /// </summary>
        /// <param name="providerConfig">provider configuration object to use, must not be null.</param>
        /// <param name="log">log to remember provider errors to.</param>
        /// <returns><tt>null</tt> when the provider could not be created.</returns>
        public abstract T CreateInstance<T>(AppDevToolsProvider providerConfig, IAppDevToolsLog log) where T : class;
    }
}
