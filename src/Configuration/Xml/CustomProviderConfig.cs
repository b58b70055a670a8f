/*
 * Holds a custom provider configuration as a raw XML element. Initialize stores the root element
 * and Persist returns that same element, so the element that is read is the one that is saved.
 * This class cannot build provider objects itself, since CreateInstance always throws.
 */
namespace Microsoft.Speech.Tools.AppDev.Configuration.Xml
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Xml.Linq;

    /// <summary>
    /// A custom configuration provider.
    /// </summary>
    public class CustomProviderConfig : ProviderConfigBase, ICustomConfiguration
    {
        /// <summary>
        /// Gets the content of the custom configuration.
        /// </summary>
        public XElement Content { get; private set; }

        /// <summary>
        /// Initializes from this instance.
        /// </summary>
        /// <param name="rootElement">
        /// The root element.
        /// </param>
        public void Initialize(XElement rootElement)
        {
            // The reference is stored, not a copy, so later changes made to the element through
            // that reference show up in Persist.
            Content = rootElement;
        }

        /// <summary>
        /// Persists this instance.
        /// </summary>
        /// <returns>The element which should be persist when saving.</returns>
        public XElement Persist()
        {
            // Returns null if Initialize was never called.
            return Content;
        }

        /// <summary>
        /// Creates an object instance based on the inputted provider configuration, if the configuration is suitable.
        /// </summary>
        /// <typeparam name="T">The type of the object instance to be constructed.</typeparam>
        /// <param name="providerConfig">The provider configuration to use to construct the object instance.</param>
        /// <param name="log">The log to use when constructing the object instance.</param>
        /// <returns>T which is not implemented.</returns>
        /// <exception cref="System.NotImplementedException">This must be implemented by a derived class.</exception>
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "providerConfig", Justification = "Not implement.")]
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "log", Justification = "Not implement.")]
        public override T CreateInstance<T>(AppDevToolsProvider providerConfig, IAppDevToolsLog log)
        {
            // Every call throws NotImplementedException, whatever the type or arguments.
            throw new NotImplementedException();
        }
    }
}
