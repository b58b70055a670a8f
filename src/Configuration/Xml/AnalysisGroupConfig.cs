namespace Microsoft.Speech.Tools.AppDev.Configuration.Xml
{
    using System;

    /// <summary>
    /// Class that represents a configuration file for the configuration tool.
    /// request information for a recognition operation.
    /// </summary>
    internal class AnalysisGroupConfig : AnalysisBaseConfig
    {
        /// <summary>
        /// Gets or sets the state group name, if specified for the utterance.
        /// </summary>
        [Option(XmlFormType.Attribute)]
        internal string Name { get; set; }

    }
}
