namespace Microsoft.Speech.Tools.AppDev.AudioProvider
{
    using System.IO;

    /// <summary>
    /// Defines a means of acquiring pre-recorded audio input.
    /// </summary>
    public interface IAudioInput
    {
        /// <summary>
        /// Gets the audio location (Uri or path).
        /// </summary>
        string WaveFilePath { get; }
        
        /// <summary>
        /// Gets the stream with audio.
        /// </summary>
        Stream Stream { get; }
    }
}
