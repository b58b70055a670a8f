/*
 * Holds the insertion, deletion and substitution counts and the rate of one error section, and
 * converts them to and from the WordError result type through static helpers. Subclasses supply
 * the attribute that carries the item count, because Count itself has no Option attribute.
 */
namespace Microsoft.Speech.Tools.AppDev.Configuration.Xml
{
    using System;

    /// <summary>
    /// Class that represents a configuration file for the configuration tool.
    /// request information for a recognition operation.
    /// </summary>
    internal class ErrorConfig : ConfigurationFile
    {
        /// <summary>
        /// Gets or sets the number of  words processed.
        /// </summary>
        internal int Count { get; set; }

        /// <summary>
        /// Gets or sets the number of configured insertions.
        /// </summary>
        [Option(XmlFormType.Attribute)]
        internal int Insertions { get; set; }

        /// <summary>
        /// Gets or sets the number of configured deletions.
        /// </summary>
        [Option(XmlFormType.Attribute)]
        internal int Deletions { get; set; }

        /// <summary>
        /// Gets or sets the number of configured substitutions.
        /// </summary>
        [Option(XmlFormType.Attribute)]
        internal int Substitutions { get; set; }

        /// <summary>
        /// Gets or sets the rate. This may be null.
        /// </summary>
        [Option(XmlFormType.Attribute)]
        internal double? Rate { get; set; }

        /// <summary>
        /// A null config, meaning the section was absent, gives a null WordError, so that result
        /// member stays unset.
        /// </summary>
        internal static WordError OnLoadComplete(ErrorConfig config)
        {
            if (config == null)
            {
                return null;
            }

            return new WordError
                       {
                           WordCount = config.Count,
                           Substitutions = config.Substitutions,
                           Insertions = config.Insertions,
                           Deletions = config.Deletions
                       };
        }

        /// <summary>
        /// The type parameter chooses which subclass, and so which attribute names, the counts are
        /// saved under; the new() constraint lets the method create it.
        /// </summary>
        internal static T OnSave<T>(WordError wordError, bool includeRate) where T : ErrorConfig, new()
        {
            if (wordError == null)
            {
                return null;
            }

            // When includeRate is false, Rate is set to null, so no rate value is passed on.
            var config = new T()
                             {
                                 Count = wordError.WordCount,
                                 Substitutions = wordError.Substitutions,
                                 Insertions = wordError.Insertions,
                                 Deletions = wordError.Deletions,
                                 Rate = includeRate ? wordError.Rate : (double?)null
                             };

            return config;
        }
    }
}
