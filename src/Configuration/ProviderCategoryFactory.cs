/*
 * Category factory that checks a requested provider token before passing creation to its
 * ComposableCategoryFactory base. A token without a version is treated as version 1.0. The token
 * must match one of SupportedTokens and must not be among DuplicatedTokens; otherwise a
 * ToolsException names the element, the attribute and the available or duplicate providers. The
 * element name given to the constructor is used only in those messages.
 */
namespace Microsoft.Speech.Tools.AppDev.Configuration {
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition.Hosting;
    using System.Globalization;
    using System.Linq;
    using System.Text;
    using Microsoft.Speech.AppDevTools.Configuration;

    /// <summary>
    /// Represents a factory for the analyzer modules, which are sealed and cannot be GrammarProviderBase or derive from some abstract base class.
    /// </summary>
    public class ProviderCategoryFactory<T> : ComposableCategoryFactory<ConfigurationFile, T> where T : ConfigurationFile {
        /// <summary>
        /// Initializes a new instance of ProviderCategoryFactory class.
        /// </summary>
        /// <param name="elementName">The name of the XML element that triggered this factory.</param>
        /// <param name="categoryName">The element's name attribute that contains the provider type.</param>
        public ProviderCategoryFactory(string elementName, string categoryName)
            : base(categoryName) {
            this.ElementName = elementName;
        }

        /// <summary>
        /// The name of the XML element that triggered this factory.
        /// </summary>
        public string ElementName { get; private set; }

        /// <summary>
        /// Format the providers' descriptions.
        /// </summary>
        public static string FormatSupportedTokens(IList<VersionedCategoryToken> supportedTokens) {
            // The prefix is empty for the first token and a comma afterwards, so no separator
            // leads or trails. For example, tokens A 1.0 and B 2.0 give (A, 1.0), (B, 2.0).
            string separator = string.Empty;
            var sb = new StringBuilder();

            foreach (var token in supportedTokens) {
                sb.Append(string.Format(
                    CultureInfo.InvariantCulture, "{0}({1}, {2})",
                    separator,
                    token.Name,
                    token.Version));
                separator = ", ";
            }

            return sb.ToString();
        }


        /// <summary>
        /// Finds the items of the category among the MEF exports of type T, with their token and
        /// version as metadata, in the assemblies of the standard provider and extension folders.
        /// </summary>
        protected override void InitializeCompositionContainer() {
            var catalog = new AggregateCatalog();
            var folders = new[] {
                AppDevToolsEnvironment.GetFolderPath(AppDevToolsEnvironment.SpecialFolder.StandardProviders),
                AppDevToolsEnvironment.GetFolderPath(AppDevToolsEnvironment.SpecialFolder.CommonExtensions)
            };
            foreach (string folder in folders.Where(f => !string.IsNullOrEmpty(f)).Distinct()) {
                catalog.Catalogs.Add(new MultiSearchDirectoryCatalog(folder));
            }

            var container = new CompositionContainer(catalog);
            this.ItemsInCategory = container.GetExports<T, Microsoft.Speech.Tools.ICategoryItemMetadata>()
                .Select(export => new CategoryItemMetadataItem<T>(export.Value, export.Metadata))
                .ToList();
        }

        /// <see cref="ComposableCategoryFactory{Tbase, T}.CreateInstance"/>
        public override ConfigurationFile CreateInstance(VersionedCategoryToken token) {
            // A missing version defaults to 1.0 here. The revised token, not the caller's, is the
            // one used for matching and creation.
            VersionedCategoryToken revisedToken = new VersionedCategoryToken(
                token.Name,
                string.IsNullOrEmpty(token.Version) ? "1.0" : token.Version);

            // A token is supported only if CompareTo returns 0 against at least one entry in
            // SupportedTokens.
            if (!SupportedTokens.Any(p => p.CompareTo(revisedToken) == 0)) {
                throw new ToolsException(
                    string.Format(
                    CultureInfo.InvariantCulture,
                    "Cannot find the provider '{0}' specified in the recognizer configuration. Unrecognized value '{0}' with version '{1}' for attribute '{2}' referenced by the xml <{3}> element.  Available provider types include {4}.",
                    token.Name,
                        token.Version,
                        CategoryName,
                        ElementName,
                        ProviderCategoryFactory<T>.FormatSupportedTokens(SupportedTokens)));
            }

            // Tokens listed in DuplicatedTokens are rejected even though they passed the supported
            // check above.
            if (DuplicatedTokens.Any(p => p.CompareTo(revisedToken) == 0)) {
                throw new ToolsException(
                    string.Format(
                    CultureInfo.InvariantCulture,
                    "Cannot instantiate the provider '{0}' specified in the recognizer configuration. Duplicate value '{0}' with version '{1}' for attribute '{2}' referenced by the xml <{3}> element.  Duplicate provider types found {4}.",
                    token.Name,
                        token.Version,
                        CategoryName,
                    ElementName,
                    ProviderCategoryFactory<T>.FormatSupportedTokens(this.DuplicatedTokens)));
            }

            // Only a token that passed both checks reaches the base factory.
            return base.CreateInstance(revisedToken);
        }
    }
}
