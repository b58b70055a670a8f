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
        /// <param name="value">Represents the value of type T</param>
        /// <param name="metadata">Represents the ICategoryItemMetaData</param>
        public CategoryItemMetadataItem(T value, Microsoft.Speech.Tools.ICategoryItemMetadata metadata)
        {
            this.Value = value;
            this.Metadata = metadata;
        }
    }
}
