/*
 * A configuration object that keeps its XML element as it is instead of having its options read
 * by reflection: Initialize receives the element on load, and Persist gives back the element to
 * write on save.
 */
namespace Microsoft.Speech.Tools.AppDev.Configuration
{
    using System.Xml.Linq;

    /// <summary>
    /// Configuration held as raw XML.
    /// </summary>
    public interface ICustomConfiguration
    {
        void Initialize(XElement rootElement);

        XElement Persist();
    }
}
