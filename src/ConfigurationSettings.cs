/*
 * Holds one ConfigurationSettings instance, created when the type is initialized. Default returns
 * that same object on every call, so all callers in the process share it.
 */
namespace Microsoft.Speech.Tools.AppDev
{
    /// <summary>
    /// Object for managing configuration settings.
    /// </summary>
    internal class ConfigurationSettings
    {
        /// <summary>
        /// Default instance of ConfigurationSettings
        /// </summary>
        private static ConfigurationSettings defaultInstance = new ConfigurationSettings();

        /// <summary>
        /// Get the Default Instance of the ConfigureSettings.
        /// </summary>
        public static ConfigurationSettings Default
        {
            get
            {
                return ConfigurationSettings.defaultInstance;
            }
        }
    }
}
