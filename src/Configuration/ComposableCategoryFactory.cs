/*
 * Maps category tokens of name and version to implementation types for one category. A subclass
 * fills ItemsInCategory from InitializeCompositionContainer, which the constructor calls.
 * SupportedTokens and DuplicatedTokens are derived from that list on first read and cached, and
 * CreateInstance builds a new object for the first item whose name and version match.
 */
using System;
using System.Collections.Generic;
using Microsoft.Speech.AppDevTools.Configuration;

namespace Microsoft.Speech.Tools.AppDev.Configuration
{
    public abstract class ComposableCategoryFactory<Tbase, T> : ICategoryFactory<Tbase>
        where T : Tbase
    {
        private IList<VersionedCategoryToken> readOnlySupportedTokens;
        private IList<VersionedCategoryToken> readOnlyDuplicatedTokens;

        public ComposableCategoryFactory(string categoryName)
        {
            if (string.IsNullOrEmpty(categoryName))
            {
                throw new ArgumentNullException("categoryName");
            }

            this.CategoryName = categoryName;
            // A virtual call from the constructor: the override runs before the subclass's own
            // constructor body, so it can rely only on field initializers and CategoryName.
            this.InitializeCompositionContainer();
        }

        protected abstract void InitializeCompositionContainer();

        public string CategoryName { get; private set; }

        public IList<VersionedCategoryToken> SupportedTokens
        {
            get
            {
                // Cached on first read, so ItemsInCategory must be filled before then; later
                // changes are not seen.
                if (this.readOnlySupportedTokens == null)
                {
                    List<VersionedCategoryToken> supportedTokens = new List<VersionedCategoryToken>();
                    if (this.ItemsInCategory != null)
                    {
                        foreach (var item in this.ItemsInCategory)
                        {
                            supportedTokens.Add(new VersionedCategoryToken(item.Metadata.Token, item.Metadata.Version));
                        }
                    }

                    this.readOnlySupportedTokens = supportedTokens.AsReadOnly();
                }
                return this.readOnlySupportedTokens;
            }
        }

        public IList<VersionedCategoryToken> DuplicatedTokens
        {
            get
            {
                if (this.readOnlyDuplicatedTokens == null)
                {
                    List<VersionedCategoryToken> duplicatedTokens = new List<VersionedCategoryToken>();
                    SortedSet<VersionedCategoryToken> registry = new SortedSet<VersionedCategoryToken>();

                    // The SortedSet compares tokens with the token type's default comparer; each
                    // repeat after the first is listed, so A, B, A, A yields A, A.
                    foreach (var token in this.SupportedTokens)
                    {
                        if (registry.Contains(token))
                        {
                            duplicatedTokens.Add(token);
                        }
                        else
                        {
                            registry.Add(token);
                        }
                    }

                    this.readOnlyDuplicatedTokens = duplicatedTokens.AsReadOnly();
                }

                return this.readOnlyDuplicatedTokens;
            }
        }

        protected IEnumerable<CategoryItemMetadataItem<T>> ItemsInCategory { get; set; }

        protected IEnumerable<Lazy<CategoryItemMetadataItem<T>>> ItemsInCategory2 { get; set; }

        public virtual Tbase CreateInstance(VersionedCategoryToken token)
        {
            if (this.ItemsInCategory != null)
            {
                // A missing version means "1.0"; name and version match ignoring case, and the
                // first match wins.
                string inputVersion = string.IsNullOrEmpty(token.Version) ? "1.0" : token.Version;
                foreach (var item in this.ItemsInCategory)
                {
                    if (string.Compare(item.Metadata.Token, token.Name, StringComparison.OrdinalIgnoreCase) == 0
                        && string.Compare(item.Metadata.Version, inputVersion, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        // Builds a new object of the item's runtime type through its parameterless
                        // constructor rather than returning the shared item; no match or no items
                        // gives default(Tbase).
                        return (Tbase)Activator.CreateInstance(item.Value.GetType());
                    }
                }
            }

            return default(Tbase);
        }
    }
}
