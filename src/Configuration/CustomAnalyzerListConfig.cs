/*
 * Lets a configuration file list the analysis modules to create. Each Analysis element is turned
 * into an AnalyzerConfigBase by the shared static ProviderFactory, which GetFactory hands out only
 * for that element name. The module is chosen by the element's name attribute.
 * GetAllAvailableModules uses the same factory to build one configuration for every supported
 * token.
 */
namespace Microsoft.Speech.Tools.AppDev.Configuration {
    using System.Collections.Generic;
    using System.Globalization;

    /// <summary>
    /// Provides an ability to customize which analysis modules are created.
    /// </summary>
    public sealed class CustomAnalyzerListConfig : DynamicConfiguration {
        #region Constants and Fields

        private const string AnalysisElementName = "Analysis";

        #endregion

        /// <summary>
        /// Runs before any instance or static member is used, so the factory is always set.
        /// AnalysisModule is the element name shown in the factory's error messages, and name is
        /// the attribute that selects the module.
        /// </summary>
        static CustomAnalyzerListConfig() {
            ProviderFactory = new ProviderCategoryFactory<AnalyzerConfigBase>("AnalysisModule", AnalyzerConfigBase.CategoryName);
        }

        /// <summary>
        /// Gets or sets the list of \Analysis elements which specify the analysis module to be created.
        /// </summary>

        [Option(AnalysisElementName)]
        public IList<AnalyzerConfigBase> AnalyzerSet { get; set; }

        /// <summary>
        /// Static, so replacing it through the internal setter affects every instance and
        /// GetAllAvailableModules.
        /// </summary>
        internal static ICategoryFactory<ConfigurationFile> ProviderFactory { get; set; }

        /// <summary>
        /// Gets all the supported analysis modules available to the AppDev Tools.
        /// </summary>

        public static IList<AnalyzerConfigBase> GetAllAvailableModules() {
            var analyzerModules = new List<AnalyzerConfigBase>();
            foreach (var token in ProviderFactory.SupportedTokens) {
                var module = ProviderFactory.CreateInstance(token) as AnalyzerConfigBase;
                // A token whose instance is not an AnalyzerConfigBase stops the whole listing with
                // ToolsException instead of being skipped.
                if (module == null) {
                    throw new ToolsException(
                        string.Format(
                            CultureInfo.InvariantCulture,
                            "Failed to create analysis module for name = {0} & version = {1}",
                            token.Name,
                            token.Version));
                }

                analyzerModules.Add(module);
            }

            return analyzerModules;
        }

        /// <summary>
        /// <see cref="DynamicConfiguration.GetFactory"/>
        /// </summary>
        protected override ICategoryFactory<ConfigurationFile> GetFactory(string elementName) {
            // Exact, case-sensitive match; any other element name gets null.
            if (CustomAnalyzerListConfig.AnalysisElementName.Equals(elementName, System.StringComparison.InvariantCulture)) {
                return CustomAnalyzerListConfig.ProviderFactory;
            }

            return null;
        }
    }
}
