namespace Microsoft.Speech.Tools.AppDev.AudioProvider
{
    using System;
    using System.Collections.Concurrent;

    /// <summary>
    /// Defines a means of acquiring pre-recorded audio input.
    /// </summary>
    public interface IAudioInputProvider
    {
        /// <summary>
        /// Retrieves an audio input object, wrapping the resource indicated by the given URI,
        /// e.g. a local or remote wav file.
        /// </summary>
        /// <param name="uri">Audio input URI.</param>
        /// <param name="contentType">Content type of the audio input.</param>
        /// <returns>An audio input object to hold the audio stream.</returns>
        IAudioInput GetAudioInput(Uri uri, string contentType);

        /// <summary>
        /// Retrieves emulation text for the given URI. Currently only supported by some audio providers.
        /// </summary>
        /// <param name="uri">Uri to retrieve emulation text.</param>
        /// <returns>The emulation text for the Uri.</returns>
        string GetEmulationText(Uri uri);

        /// <summary>
        /// Retrieves emulation text for the given audio. Currently only supported by some audio providers.
        /// </summary>
        /// <param name="originalText">The original text.</param>
        /// <returns>The emulation text for the given audio.</returns>
        string GetEmulationText(string originalText);
    }
}
