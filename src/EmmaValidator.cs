/*
 * Checks an EMMA document against a set of schemas that are compiled into the assembly as
 * resources. Validate builds a schema set that uses an instance of this class as its resolver.
 * Every schema reference is then mapped by ResolveUri to a "foo:" URI carrying the bare file name,
 * and GetEntity opens the matching manifest resource. Both steps reject any file name outside the
 * allowed list. Each validation event is logged as a warning and makes the result false.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using Microsoft.Speech.Tools.AppDev.Emma;

namespace Microsoft.Speech.Tools.AppDev
{
    /// <summary>
    /// Validates Emma Document against the emma schema with WebReco/TellMe
    /// extensions, resolving the schemas from embedded resources.
    /// </summary>
    internal class EmmaValidator : XmlResolver
    {
        #region Private members
        /// <summary>
        /// The only schema file names that ResolveUri and GetEntity accept; they double as resource
        /// name suffixes.
        /// </summary>
        private string[] validFileNames = new string[]
        {
            "EmmaWithWebRecoExtensions.xsd",
            "WebRecoExtensions.xsd",
            "TellMeExtensions.xsd",
            "emma.xsd"
        };
        #endregion

        #region Constructor
        /// <summary>
        /// Ctor -- inaccessible from outside class.
        /// </summary>
        private EmmaValidator()
        {
            // Private ctor.
        }
        #endregion

        #region Public members
        /// <summary>
        /// Validates the given document against emma schema with
        /// Microsoft extensions added.
        /// </summary>
        /// <param name="doc">Document to validate.</param>
        /// <param name="log">Logging callback for validation warnings.</param>
        /// <returns>Returns true if document is valid, and false otherwise.</returns>
        internal static bool Validate(XDocument doc, IAppDevToolsLog log)
        {
            XmlSchemaSet xmlSchemaChecker = new XmlSchemaSet();
            // Loading the schema set, including its includes and imports, goes through this
            // resolver rather than the file system or network.
            xmlSchemaChecker.XmlResolver = new EmmaValidator();
            // The root schema is registered under the EMMA namespace, and the extension schemas
            // are pulled in from it.
            xmlSchemaChecker.Add(WebRecoEmma.EmmaNS.NamespaceName, "EmmaWithWebRecoExtensions.xsd");
            bool success = true;
            // Because a handler is supplied, schema errors are reported through it instead of
            // being thrown, and validation goes on over the whole document. The final false means
            // the document is not annotated with schema information.
            doc.Validate(xmlSchemaChecker,
                            delegate(object sender, ValidationEventArgs e)
                {
                    AppDevToolsLogExtendedInfo info = null;
                    if (e.Exception != null)
                    {
                        XmlSchemaException xsException = e.Exception;
                        info = new AppDevToolsLogExtendedInfo();
                        info.SourceUri = xsException.SourceUri;
                        info.LineNumber = xsException.LineNumber;
                        info.LinePosition = xsException.LinePosition;
                    }
                    // Errors and warnings alike are logged at WarningLevel1, with source and
                    // position when the event carries a schema exception.
                    log.LogMessage(e.Message, LogSeverity.WarningLevel1, info);
                    // Any event at all, including a schema warning, makes the document count as
                    // invalid.
                    success = false;
                },
                false);
            return success;
        }
        #endregion

        #region Protected members
        /// <summary>
        /// Confirm that we have schemas and resolve them as local embedded resources.
        /// </summary>
        /// <param name="absoluteUri">Absolute uri of the schema resource file.</param>
        /// <param name="role">Schema role.</param>
        /// <param name="ofObjectToReturn">Type of schema resource we expect to be returned.</param>
        /// <returns>Embedded resource.</returns>
        public override object GetEntity(Uri absoluteUri, string role, Type ofObjectToReturn)
        {
            // For the "foo:" URIs built by ResolveUri, the path part is the bare file name such as
            // "emma.xsd".
            string origFileName = absoluteUri.AbsolutePath;

            // Validate, ignore the result, but throw an exception if there is an error.
            ValidateFileName(origFileName);

            // The resource name is the namespace prefix plus the file name. A missing resource
            // yields a null stream.
            Stream entity = typeof(EmmaValidator).Assembly.GetManifestResourceStream("Microsoft.Speech.Tools.AppDev." + origFileName);
            return entity;
        }

        /// <summary>
        /// Credentials are not needed to resolve the embedded schemas.
        /// </summary>
        public override ICredentials Credentials
        {
            // The setter has no effect because nothing is fetched over the network.
            set { }
        }

        /// <summary>
        /// Secretly map to emma.xsd.
        /// </summary>
        /// <param name="baseUri">Base uri.</param>
        /// <param name="relativeUri">Relative uri.</param>
        /// <returns>Absolute uri.</returns>
        public override Uri ResolveUri(Uri baseUri, string relativeUri)
        {
            // The published EMMA schema location referenced by the extension schemas is redirected
            // to the bundled emma.xsd, so no download is attempted.
            if (relativeUri == "http://www.w3.org/TR/2009/REC-emma-20090210/emma.xsd")
            {
                relativeUri = "emma.xsd";
            }

            // Validate, ignore the result, but throw an exception if there is an error.
            ValidateFileName(relativeUri);

            // Resolve the xml to the local embedded resource.
            return new Uri("foo:" + relativeUri);
        }
        #endregion

        /// <summary>
        /// Validate file name.
        /// </summary>
        /// <param name="fileName">File name to validate.</param>
        private void ValidateFileName(string fileName)
        {
            // Verify that is a request for one of the few files we have.
            if (!validFileNames.Contains(fileName))
            {
                // Any other schema reference stops schema loading with an exception naming the
                // file.
                throw EmmaUtility.CreateExceptionAtFile("Unexpected schema.", fileName, null);
            }
        }
    }
}
