/*
 * A configuration whose child elements may stand for objects of classes chosen at run time. For a
 * child element whose name GetFactory answers with a factory, the factory creates the object from
 * the token in the element's category attribute and its Version attribute; other children are
 * created from the declared type of their property.
 */
namespace Microsoft.Speech.Tools.AppDev.Configuration
{
    using System;
    using System.Xml.Linq;

    /// <summary>
    /// Configuration with elements created by category factories.
    /// </summary>
    public abstract class DynamicConfiguration : ConfigurationFile
    {
        /// <summary>
        /// Gets the factory for the child elements of the given name, or null for none.
        /// </summary>
        protected virtual ICategoryFactory<ConfigurationFile> GetFactory(string elementName)
        {
            return null;
        }

        internal override ConfigurationFile CreateChild(Type type, XElement element)
        {
            ICategoryFactory<ConfigurationFile> factory = this.GetFactory(element.Name.LocalName);
            if (factory == null)
            {
                return base.CreateChild(type, element);
            }

            VersionedCategoryToken token = new VersionedCategoryToken(
                (string)element.Attribute(factory.CategoryName),
                (string)element.Attribute("Version"));
            return factory.CreateInstance(token);
        }
    }
}
