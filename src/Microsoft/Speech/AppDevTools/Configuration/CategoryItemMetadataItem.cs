/*
 * Pairs a value of any type with the ICategoryItemMetadata that describes it. The constructor
 * stores both as given, nulls included, and both properties can still be set afterwards. The
 * caller fixes the value's type through the generic parameter.
 */
namespace Microsoft.Speech.AppDevTools.Configuration
{
    using System.ComponentModel.Composition.Primitives;

    /// <summary>
    /// Class for Category Item Metadata Item
    /// </summary>
    /// <typeparam name="T">Represents the type</typeparam>
    public class CategoryItemMetadataItem<T>
    {
        /// <summary>
        /// Represents the item with the value of type T
        /// </summary>
        public T Value { get; set; }

        /// <summary>
        /// Gets or sets the metadata to be associated with the Category Item.
        /// </summary>
        public Microsoft.Speech.Tools.ICategoryItemMetadata Metadata { get; set; }

        /// <summary>
        /// Initializes a new instance of the CategoryItemMetadataItem class.
        /// </summary>
        /// <param name="t1">Represents the value of type T</param>
        /// <param name="iCategory">Represents the ICategoryItemMetaData</param>
        public CategoryItemMetadataItem(T t1, Microsoft.Speech.Tools.ICategoryItemMetadata iCategory)
        {
            this.Value = t1;
            this.Metadata = iCategory;
        }
    }
}
