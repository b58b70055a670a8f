/*
 * Works out whether a grammar file is SRGS, CFG or PLS. DetectContentType first tries the file
 * extension and, only if that gives Unknown, reads the file. Content detection loads the file as
 * XML and maps the root element's namespace. A file that fails to parse as XML is taken to be CFG.
 * TryDetectContentType turns every failure into Unknown and false. Two lookup tables are built on
 * first use under a lock and are only read after that.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace Microsoft.Speech.Tools.AppDev
{
    // Utility class used for grammar content type detection.
   public sealed class GrammarTypeDetector
    {
        /// <summary>
        /// Lock object guarding the one-time creation of both lookup tables.
        /// </summary>
        static object syncObj = new object();
        /// <summary>
        /// Keys are upper-case extensions including the dot, for example ".GRXML".
        /// </summary>
        static Dictionary<string, GrammarContentType> fileExtensionMappings;
        /// <summary>
        /// Keys are exact root namespace URIs; the match is case-sensitive.
        /// </summary>
        static Dictionary<string, GrammarContentType> rootNameSpaceMappings;

        public static GrammarContentType DetectBasedOnFileExtension(FileInfo fileInfo)
        {
            if (fileInfo == null)
            {
                throw new ArgumentNullException("fileInfo");
            }

            // Every public path calls this first, so the tables exist before any lookup.
            Initialize();

            string fileExtension = fileInfo.Extension;
            // A file without an extension cannot be classified by name.
            if (string.IsNullOrEmpty(fileExtension))
            {
                return GrammarContentType.Unknown;
            }

            // Upper-casing with the invariant culture makes the lookup case-insensitive, so
            // ".grxml" and ".Grxml" both map to SRGS.
            fileExtension = fileExtension.ToUpper(CultureInfo.InvariantCulture);

            if (fileExtensionMappings.ContainsKey(fileExtension))
            {
                return fileExtensionMappings[fileExtension];
            }

            return GrammarContentType.Unknown;
        }

        public static GrammarContentType DetectBasedOnFileContent(FileInfo fileInfo)
        {
            if (fileInfo == null)
            {
                throw new ArgumentNullException("fileInfo");
            }

            Initialize();

            // Try to load the file as an XML file.
            try
            {
                // Reads and parses the whole file. An XmlException means it is not XML, and the
                // file is reported as CFG. Other errors, such as a missing file, propagate to the
                // caller.
                XElement xmlElement = XElement.Load(fileInfo.FullName);
                string rootNameSpaceName = xmlElement.Name.NamespaceName;

                // A well-formed XML file whose root has no namespace throws rather than returning
                // Unknown.
                if (string.IsNullOrEmpty(rootNameSpaceName))
                {
                    throw new NotSupportedException(
                        string.Format(
                            CultureInfo.InvariantCulture,
                            "Empty namespace not supported: {0}",
                            fileInfo.FullName));
                }

                // Only the root element's namespace is checked; nothing else in the document is
                // examined.
                if (rootNameSpaceMappings.ContainsKey(rootNameSpaceName))
                {
                    return rootNameSpaceMappings[rootNameSpaceName];
                }

                // We assume an XML file always contains a namespace.
                throw new NotSupportedException(
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "XML file format not supported: {0}",
                        fileInfo.FullName));
            }
            catch(XmlException)
            {
                // CFG - not a XML (Actually we could do another check to make sure
                // they cfg is readable to a grammar builder).
                return GrammarContentType.CFG;
            }
        }

        public static GrammarContentType DetectContentType(FileInfo fileInfo)
        {
            // A recognized extension wins, and the file is never opened in that case.
            GrammarContentType detectedType =  DetectBasedOnFileExtension(fileInfo);

            if (detectedType != GrammarContentType.Unknown)
            {
                return detectedType;
            }

            // Reached for unknown or missing extensions; this path can throw NotSupportedException
            // or I/O errors.
            return DetectBasedOnFileContent(fileInfo);
        }

        public static bool TryDetectContentType(FileInfo fileInfo, out GrammarContentType contentType)
        {
            try
            {
                // Also catches the ArgumentNullException for a null fileInfo.
                contentType = DetectContentType(fileInfo);
                return true;
            }
            catch
            {
                // Catch any exceptions.
                contentType = GrammarContentType.Unknown;
                // Unknown together with false means detection failed, whatever the reason.
                return false;
            }
        }

        private static void Initialize()
        {
            // The lock is taken on every call, but the tables are filled only once.
            lock(syncObj)
            {
                // Each table is checked separately, so both end up built even on the first call.
                if (fileExtensionMappings == null)
                {
                    fileExtensionMappings = new Dictionary<string, GrammarContentType>();

                    fileExtensionMappings.Add(".GRXML", GrammarContentType.SRGS);
                    fileExtensionMappings.Add(".CFG", GrammarContentType.CFG);
                    fileExtensionMappings.Add(".PLS", GrammarContentType.PLS);
                }

                if (rootNameSpaceMappings == null)
                {
                    rootNameSpaceMappings = new Dictionary<string, GrammarContentType>();

                    // There are several SRGS and PLS namespaces. We add what we see commonly here.
                    rootNameSpaceMappings.Add("http://www.w3.org/2001/06/grammar", GrammarContentType.SRGS);
                    rootNameSpaceMappings.Add("http://www.w3.org/2005/01/pronunciation-lexicon", GrammarContentType.PLS);
                }
            }
        }
    }
}
