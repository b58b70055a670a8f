/*
 * Creates the configuration object for a category item. CategoryName is the attribute of the XML
 * element that holds the item's token; SupportedTokens lists the items the factory can create.
 */
namespace Microsoft.Speech.Tools.AppDev.Configuration
{
    using System.Collections.Generic;

    /// <summary>
    /// Factory of the items of one category.
    /// </summary>
    public interface ICategoryFactory<T>
    {
        string CategoryName { get; }

        IList<VersionedCategoryToken> SupportedTokens { get; }

        T CreateInstance(VersionedCategoryToken token);
    }
}
