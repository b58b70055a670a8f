/*
 * Holds one piece of pre-recorded audio, given either as a location string (path or URI) or as a
 * stream. Each constructor sets only one of the two, so the other property stays null; both
 * setters are private, so the values stay as set at construction.
 */
namespace Microsoft.Speech.Tools.AppDev.AudioProvider
{
    using System.IO;

    /// <summary>
    /// Defines a means of acquiring pre-recorded audio input.
    /// </summary>
    public class AudioInput : IAudioInput
    {
        /// <summary>
        /// Initializes a new instance of the AudioInput class.
        /// </summary>
        /// <param name="waveFilePath">Location (path/uri) of the wave file.</param>
        public AudioInput(string waveFilePath)
        {
            this.WaveFilePath = waveFilePath;
        }

        /// <summary>
        /// Initializes a new instance of the AudioInput class.
        /// </summary>
        /// <param name="stream">Audio stream.</param>
        public AudioInput(Stream stream)
        {
            this.Stream = stream;
        }

        /// <summary>
        /// Gets the audio location (Uri or path).
        /// </summary>
        public string WaveFilePath { get; private set; }

        /// <summary>
        /// Gets the stream with audio.
        /// </summary>
        public Stream Stream { get; private set; }
    }
}
