/*
 * Stores a character error section. CharacterCount reads and writes the inherited Count, which has
 * no Option of its own, so the item count that ErrorConfig copies to and from WordCount reaches
 * the file as this attribute.
 */
namespace Microsoft.Speech.Tools.AppDev.Configuration.Xml
{
    using System;

    /// <summary>
    /// Class that represents a configuration file for the configuration tool.
    /// request information for a recognition operation.
    /// </summary>
    internal class CharacterErrorConfig : ErrorConfig
    {
        /// <summary>
        /// Gets or sets the number of characters processed.
        /// </summary>
        [Option(XmlFormType.Attribute, 0)]
        internal int CharacterCount
        {
            get
            {
                return Count;
            }

            set
            {
                Count = value;
            }
        }

    }
}
