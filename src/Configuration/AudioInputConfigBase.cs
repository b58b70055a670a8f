/*
 * Base for audio input configurations keyed by the name attribute; by default it supplies no audio
 * stream and gives emulation text either read from a local file or returned unchanged.
 */
using System;
using System.IO;

namespace Microsoft.Speech.Tools.AppDev.Configuration
{
    public abstract class AudioInputConfigBase : DynamicConfiguration, Microsoft.Speech.Tools.AppDev.AudioProvider.IAudioInputProvider
    {
        public const string CategoryName = "name";

        [OptionAttribute(XmlFormType.XmlAttribute, CategoryName)]
        public string Name { get; set; }

        [OptionAttribute(XmlFormType.XmlAttribute)]
        public string Version { get; set; }

        public virtual Microsoft.Speech.Tools.AppDev.AudioProvider.IAudioInput GetAudioInput(Uri uri, string contentType)
        {
            return null;
        }

        public virtual string GetEmulationText(Uri uri)
        {
            if (uri == null)
            {
                throw new ArgumentNullException("uri");
            }

            // Only file URIs are read, whole, as text; any other scheme throws ToolsException.
            if (!uri.IsFile)
            {
                throw new ToolsException("Loading audio from the web is not supported");
            }

            return File.ReadAllText(uri.LocalPath);
        }

        public virtual string GetEmulationText(string originalText)
        {
            return originalText;
        }
    }
}
