namespace Microsoft.Speech.Tools.AppDev.Factory
{
    using Microsoft.Speech.Tools.AppDev.Configuration;

    /// <summary>
    /// Interface to define an interface for creating an instance(object) of an object using reflection
    /// </summary>
    public interface IProviderFactory
    {
        /// <summary>
        /// Create a new instance of a type given an assembly and type and casts it to a generic type T.
        /// </summary>
        /// <typeparam name="T">Generic type T</typeparam>
        /// <param name="providerConfig">Provider containing assemblyname and classname.</param>
        /// <param name="log">Logger to log debug information.</param>
        /// <returns>An instance of generic type T.</returns>
        T CreateInstance<T>(AppDevToolsProvider providerConfig, IAppDevToolsLog log) where T : class;
    }
}
