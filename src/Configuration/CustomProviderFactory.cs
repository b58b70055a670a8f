/*
 * Category factory that ignores the requested token and returns a new Xml.CustomProviderConfig on
 * every request. It only records the category name it was built with, and it cannot enumerate the
 * tokens it supports, so callers that list or validate tokens cannot use it.
 */
namespace Microsoft.Speech.Tools.AppDev.Configuration {
    /// <summary>
    /// Factory that creates custom provider configuration objects for a category.
    /// </summary>
    public class CustomProviderFactory : ICategoryFactory<ConfigurationFile> {
        /// <summary>
        /// Initializes a new instance of the <see cref="CustomProviderFactory"/> class with a category name.
        /// </summary>
        /// <param name="categoryName">The category name.</param>
        public CustomProviderFactory(string categoryName) {
            this.categoryName = categoryName;
        }

        private string categoryName;
        /// <summary>
        /// Primary token name of all instances produced by this factory.
        /// </summary>
        public string CategoryName {
            get { return this.categoryName; }
        }

        /// <summary>
        /// Gets the composite tokens that contain all supported instances of T.
        /// </summary>
        public System.Collections.Generic.IList<VersionedCategoryToken> SupportedTokens {
            // Listing tokens always throws NotSupportedException.
            get { throw new System.NotSupportedException(); }
        }

        /// <summary>
        /// Creates an instance of T with an ID and version. The composition container uses the data to find a specific part locator to manage the creation.
        /// </summary>
        /// <param name="token">The token of the instance to create.</param>
        /// <returns>A new custom provider configuration.</returns>
        public ConfigurationFile CreateInstance(VersionedCategoryToken token) {
            // The token's name and version are never checked; every call returns a new, empty
            // configuration.
            return new Xml.CustomProviderConfig();
        }
    }
}
