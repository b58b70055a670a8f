/*
 * Exposes the inherited Count as an internal WordCount property, tagged as an XML attribute option
 * with default value 0.
 */
namespace Microsoft.Speech.Tools.AppDev.Configuration.Xml
{
    internal class WordErrorConfig : ErrorConfig
    {
        #region Public Properties

        [Option(XmlFormType.Attribute, 0)]
        internal int WordCount
        {
            get
            {
                return this.Count;
            }

            set
            {
                this.Count = value;
            }
        }

        #endregion
    }
}
