/*
 * Builds an EmmaDocument, passing along the logger given at construction, when a file's root
 * element is emma in the EMMA namespace; for any other root it returns null.
 */
namespace Microsoft.Speech.Tools.AppDev.Emma
{
    using System;

    using AppDev.Core;

    /// <summary>
    /// Creates new EmmaDocument objects.
    /// </summary>
    public class EmmaDocumentFactory : SpeechDocumentFactory
    {
        /// <summary>
        /// Object to use for logging.
        /// </summary>
        private IAppDevToolsLog logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="EmmaDocumentFactory"/> class.
        /// </summary>
        /// <param name="logger">Logger to be used.</param>
        public EmmaDocumentFactory(IAppDevToolsLog logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Creates an EMMA SpeechDocument to read the specified file.
        /// </summary>
        /// <param name="rootElementName">Name of the root element in the document.</param>
        /// <param name="rootElementNamespace">Namespace for the element name.</param>
        /// <param name="uri">The file to read.</param>
        /// <param name="loadProvider">If we are initializing our tools to to read the file, false otherwise.</param>
        /// <returns>An EmmaDocument</returns>
        protected override SpeechDocument CreateReader(
            string rootElementName, string rootElementNamespace, string uri, bool loadProvider)
        {
            // Name and namespace must both match exactly under ordinal comparison; for example, a
            // root named Emma is not accepted.
            if (rootElementName.Equals("emma", StringComparison.Ordinal) &&
                rootElementNamespace.Equals(WebRecoEmma.EmmaNS.NamespaceName, StringComparison.Ordinal))
            {
                return new EmmaDocument(uri, logger);
            }

            return null;
        }
    }
}
