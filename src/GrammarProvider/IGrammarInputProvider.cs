namespace Microsoft.Speech.Tools.AppDev.GrammarProvider
{
    using System;

    /// <summary>
    /// Defines a means of acquiring a grammar input. This is useful in the context of redirecting a
    /// grammar input.
    /// </summary>
    public interface IGrammarInputProvider
    {
        /// <summary>
        /// Gets the location of the grammar input that should be used in the place of the grammar input
        /// indicated by the given URI.
        /// </summary>
        /// <param name="uri">Grammar input URI.</param>
        /// <returns>The redirection URI.</returns>
        Uri GetRedirectUri(Uri uri);
    }
}
