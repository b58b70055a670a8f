namespace Microsoft.Speech.Tools.AppDev.Configuration {
    /// <summary>
    /// Recognition property pair.
    /// </summary>
    public class Property : ConfigurationFile {
        /// <summary>
        /// Gets or sets the name of the property.
        /// </summary>
        [Option(XmlFormType.Attribute)]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the value of the property.
        /// </summary>
        [Option(XmlFormType.Attribute)]
        public string Value { get; set; }
    }
}
