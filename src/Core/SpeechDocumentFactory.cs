/*
 * Picks a scenario reader for a file by peeking at its root element. CreateReader(uri, ...) reads
 * only up to the first start element, then asks each registered factory in turn and returns the
 * first non-null document. The built-in factory is registered first, so factories added later are
 * consulted only for roots it declines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Microsoft.Speech.Tools.AppDev.Configuration.Xml;

namespace Microsoft.Speech.Tools.AppDev.Core
{
    public class SpeechDocumentFactory
    {
        private static IList<SpeechDocumentFactory> factories = CreateDefaultFactories();

        private static IList<SpeechDocumentFactory> CreateDefaultFactories()
        {
            List<SpeechDocumentFactory> list = new List<SpeechDocumentFactory>();
            list.Add(new SpeechDocumentFactory());
            return list;
        }

        public static void AddFactory(SpeechDocumentFactory factory)
        {
            // Appended after the built-in factory in a static list that every caller shares.
            factories.Add(factory);
        }

        public static SpeechDocument CreateReader(string uri, bool loadProvider = true)
        {
            string rootElementName = null;
            string rootElementNamespace = null;
            using (XmlTextReader reader = new XmlTextReader(uri))
            {
                // Reading stops at the first start element, so the rest of the file is not parsed
                // here; DTDs are skipped.
                reader.DtdProcessing = DtdProcessing.Ignore;
                while (reader.Read())
                {
                    if (reader.IsStartElement())
                    {
                        rootElementName = reader.LocalName;
                        rootElementNamespace = reader.NamespaceURI;
                        break;
                    }
                }
            }

            // Reached when the file has no element at all; a root with no namespace gives an empty
            // namespace string, not null.
            if (rootElementName == null || rootElementNamespace == null)
            {
                throw new InvalidDataException("Incorrect Scenario file format");
            }

            foreach (SpeechDocumentFactory factory in factories)
            {
                SpeechDocument doc = factory.CreateReader(rootElementName, rootElementNamespace, uri, loadProvider);
                if (doc != null)
                {
                    return doc;
                }
            }

            throw new InvalidDataException("Incorrect Scenario file format");
        }

        protected virtual SpeechDocument CreateReader(string rootElementName, string rootElementNamespace, string uri, bool loadProvider)
        {
            // Only a root named exactly Scenario (ordinal, case-sensitive) is handled. No
            // namespace gets the V1 reader, which takes no loadProvider, and the versioned schema
            // namespace gets ScenarioReader; any other root returns null so the next factory can
            // try.
            if (string.Compare(rootElementName, "Scenario", StringComparison.Ordinal) == 0)
            {
                if (string.IsNullOrEmpty(rootElementNamespace))
                {
                    return new V1ScenarioReader(uri);
                }
                else if (string.Compare(rootElementNamespace, ScenarioInfo.LatestNamespace, StringComparison.Ordinal) == 0)
                {
                    return new ScenarioReader(uri, loadProvider);
                }
            }

            return null;
        }
    }
}
