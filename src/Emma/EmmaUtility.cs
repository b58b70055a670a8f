/*
 * Reads request settings from an utterance's emma:info element into a RecoRequestInfo, and builds
 * errors and log info that point at a position in the XML source. CreateRequestInfo finds the
 * direct emma:info child and, only when it exists, fills three parts: properties (including
 * maxnbest), cookies from the cookie-jar, and named grammar sets. Grammar references in those sets
 * are resolved through a caller-supplied map from grammar id to URI. Parse failures are raised
 * through CreateExceptionAtElement, which adds the element's base URI and its line and column when
 * the tree holds them. Two small helpers give a display file name for an element and test whether
 * its status attribute reads ERROR.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Speech.Tools.AppDev.Configuration;

namespace Microsoft.Speech.Tools.AppDev.Emma
{
    /// <summary>
    /// Static class that includes helper methods for Emma
    /// </summary>
    public static class EmmaUtility
    {
        /// <summary>
        /// Convenience overload that starts from an empty RecoRequestInfo. An element with no
        /// emma:info child gives back that empty object rather than an error.
        /// </summary>
        internal static RecoRequestInfo CreateRequestInfo(XElement element, Dictionary<string, Uri> grammarIdToUri)
        {
            var result = new RecoRequestInfo();
            CreateRequestInfo(result, element, grammarIdToUri);
            return result;
        }

         /// <summary>
         /// Only a direct emma:info child is read; info nested deeper is ignored. grammarIdToUri is
         /// dereferenced only when at least one active-grammar-set element exists, so callers whose
         /// documents have none may pass an empty map.
         /// </summary>
         internal static void CreateRequestInfo(RecoRequestInfo requestInfo, XElement element, Dictionary<string, Uri> grammarIdToUri)
        {
            var infoElement = element.Element(WebRecoEmma.EmmaNS + "info");

            if (infoElement != null)
            {
                GetPropertySet(requestInfo.PropertySet, infoElement);
                GetCookies(requestInfo.CookieJar, infoElement);
                GetGrammarStates(requestInfo.DialogStates, infoElement, grammarIdToUri);
            }
        }

        /// <summary>
        /// Each webreco cookie under cookie-jar becomes one Cookie appended to the jar, in document
        /// order. Name and value are assigned as read, while path, domain and secure are assigned
        /// only when non-empty, so otherwise the Cookie keeps its own defaults.
        /// </summary>
        private static void GetCookies(CookieJar cookieJar, XElement infoElement)
        {
            var cookieJarElement = infoElement.Element(WebRecoEmma.WebRecoNS + "cookie-jar");
            if (cookieJarElement == null)
            {
                return;
            }

            foreach (var cookieElement in cookieJarElement.Elements(WebRecoEmma.WebRecoNS + "cookie"))
            {
                var name = GetCookieAttribute(true, "name", cookieElement);
                var value = GetCookieAttribute(true, "value", cookieElement);
                var path = GetCookieAttribute(false, "path", cookieElement);
                var domain = GetCookieAttribute(false, "domain", cookieElement);
                var secure = GetCookieAttribute(false, "secure", cookieElement);
                var cookie = new Cookie
                {
                    Name = name,
                    Value = value
                };
                if (!String.IsNullOrEmpty(path))
                {
                    cookie.Path = path;
                }

                if (!String.IsNullOrEmpty(domain))
                {
                    cookie.Domain = domain;
                }

                // bool.TryParse accepts 'true' or 'false' in any letter case, so 'True' works.
                // Values such as '1' or 'yes' stop loading with an error positioned at the cookie
                // element.
                if (!String.IsNullOrEmpty(secure))
                {
                    bool securePropertyValue;
                    if (bool.TryParse(secure, out securePropertyValue))
                    {
                        cookie.Secure = securePropertyValue;
                    }
                    else
                    {
                        throw CreateExceptionAtElement(
                            "'secure' attribute must be 'true' or 'false'", cookieElement, null);
                    }
                }

                cookieJar.Cookies.Add(cookie);
            }
        }

        /// <summary>
        /// The explicit string cast of a missing XAttribute yields null, so an absent attribute
        /// comes back as null rather than as an empty string.
        /// </summary>
        private static string GetCookieAttribute(bool isRequired, string attrName, XElement cookieElement)
        {
            var attr = (string)cookieElement.Attribute(attrName);
            if (attr == null && isRequired)
            {
                throw CreateExceptionAtElement(
                    String.Format(
                        CultureInfo.InvariantCulture, "'cookie' element is missing '{0}' attribute.", attrName),
                    cookieElement, null);
            }

            return attr;
        }

        /// <summary>
        /// Works in three passes. Built-in property names are read as attributes, and empty values
        /// are skipped. Each property child is then applied as a name/value pair. Last, maxnbest is
        /// parsed into MaxAlternates. A property child that repeats a built-in name is applied
        /// after the attribute.
        /// </summary>
        private static void GetPropertySet(RecoRequestPropertySet propertySet, XElement infoElement)
        {
            var propertiesElement = infoElement.Element(WebRecoEmma.WebRecoNS + "properties");
            if (propertiesElement == null)
            {
                return;
            }

            foreach (var attrName in RecoRequestPropertySet.BuiltInPropertyNames)
            {
                var attrValue = (string)propertiesElement.Attribute(attrName);
                if (!string.IsNullOrEmpty(attrValue))
                {
                    propertySet.SetProperty(attrName, attrValue);
                }
            }

            // Missing name or value attributes are passed on as null; nothing here checks them.
            foreach (var propertyElement in propertiesElement.Elements(WebRecoEmma.WebRecoNS + "property"))
            {
                var name = (string)propertyElement.Attribute("name");
                var value = (string)propertyElement.Attribute("value");
                propertySet.SetProperty(name, value);
            }

            // int.Parse uses the current culture and rejects values such as '3.0' or ones outside
            // Int32 range. The catch also covers the MaxAlternates setter, so a failure there is
            // rethrown as a positioned error with the original as inner exception.
            var maxAlternates = (string)propertiesElement.Attribute("maxnbest");
            if (!string.IsNullOrEmpty(maxAlternates))
            {
                try
                {
                    var maxAlternatesValue = int.Parse(maxAlternates);
                    propertySet.MaxAlternates = maxAlternatesValue;
                }
                catch (Exception ex)
                {
                    throw CreateExceptionAtElement(
                        String.Format(
                            CultureInfo.InvariantCulture,
                            "Error while parsing 'maxnbest' ({0}) attribute of 'properties' element.",
                            maxAlternates),
                        propertiesElement,
                        ex);
                }
            }
        }

        /// <summary>
        /// Builds one GrammarState per active-grammar-set element, keyed by its id. The id must not
        /// be blank, and the set must hold at least one grammar. Each grammar needs an
        /// emma-namespace grammar-ref that the map resolves to a URI. Failures raise an error
        /// positioned at the offending element.
        /// </summary>
        private static void GetGrammarStates(IDictionary<string, GrammarState> grammarStates, XElement infoElement, Dictionary<string, Uri> grammarIdToUri)
        {
            var grammarSetElements = infoElement.Elements(WebRecoEmma.WebRecoNS + "active-grammar-set");
            foreach (var element in grammarSetElements)
            {
                var grammarSetId = (string)element.Attribute("id");
                if (string.IsNullOrWhiteSpace(grammarSetId))
                {
                    throw CreateExceptionAtElement(
                        "'active-grammars' element is missing 'id' attribute.", element, null);
                }

                var grammarSetState = new GrammarState(grammarSetId);

                var grammarElements = element.Elements(WebRecoEmma.WebRecoNS + "grammar");
                if (grammarElements.Count() == 0)
                {
                    throw CreateExceptionAtElement(
                        String.Format(
                            CultureInfo.InvariantCulture,
                            "The 'active-grammars' element does not contain any 'grammar' elements"),
                        element, null);
                }

                // Two flags detect mixed weighting. isWeightSpecified drops to false at the first
                // grammar without a weight, and isWeightUnspecified drops at the first grammar
                // with one. For weights '0.5' then none, both end false, which is rejected after
                // the loop. A grammar without a weight gets 1.
                bool isWeightSpecified = true, isWeightUnspecified = true;
                foreach (var grammarElement in grammarElements)
                {
                    float weight = EmmaUtterance.DefaultGrammarWeight;
                    var weightAttr = (string)grammarElement.Attribute("weight");
                    if (String.IsNullOrEmpty(weightAttr))
                    {
                        isWeightSpecified = false;
                        weight = EmmaUtterance.DefaultGrammarWeight;
                    }
                    else
                    {
                        isWeightUnspecified = false;
                        try
                        {
                            // Invariant culture makes '.' the decimal separator on every machine,
                            // so '0.5' parses the same everywhere.
                            weight = float.Parse(weightAttr, CultureInfo.InvariantCulture);
                        }
                        catch (Exception ex)
                        {
                            throw CreateExceptionAtElement(
                                String.Format(
                                    CultureInfo.InvariantCulture, "Error while parsing 'weight' attribute on grammar element."),
                                grammarElement,
                                ex);
                        }
                    }

                    var grammarRef = (string)grammarElement.Attribute(WebRecoEmma.EmmaNS + "grammar-ref");
                    if (String.IsNullOrEmpty(grammarRef))
                    {
                        throw CreateExceptionAtElement(
                            String.Format(
                                CultureInfo.InvariantCulture, "'grammar' element does not contain a 'grammar-ref' attribute with the {0} namespace.", WebRecoEmma.EmmaNS.NamespaceName),
                            grammarElement, null);
                    }

                    Uri grammarUri = null;
                    // On a miss, TryGetValue leaves grammarUri null. An id mapped to a null URI is
                    // reported the same way as an unknown id.
                    grammarIdToUri.TryGetValue(grammarRef, out grammarUri);
                    if (grammarUri == null)
                    {
                        throw CreateExceptionAtElement(
                            String.Format(
                                CultureInfo.InvariantCulture, "'grammar' element references a grammar id '{0}' which does not exist.", grammarRef),
                            grammarElement, null);
                    }

                    var grammarResource = new GrammarResource(grammarUri);
                    grammarResource.GrammarWeight = weight;
                     // A weight of exactly 0 makes the grammar inactive but keeps the weight
                     // value. So weight '0' loads as an inactive grammar with GrammarWeight 0.
                     grammarResource.IsActive = weight != 0;
                    grammarSetState.Add(grammarResource);
                }

                // This check runs only after every grammar has been parsed. When it throws, the
                // partly built state is never added, because the Add below is not reached.
                if (!isWeightSpecified && !isWeightUnspecified)
                {
                    throw CreateExceptionAtElement(
                            String.Format(
                                CultureInfo.InvariantCulture, "'weight' attribute must be specified on all children or no children of 'active-grammars' element."),
                            element, null);
                }

                // Sets are stored under their id attribute; a second set with the same id goes to
                // Add with a key already present.
                grammarStates.Add(grammarSetId, grammarSetState);
            }
        }

        /// <summary>
        /// For validation and grammar compiler. Sets information about the XML element in the exception
        /// so that the exception can be returned to the user unmodified.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="element"></param>
        /// <param name="innerException"></param>
        /// <returns></returns>
        internal static Exception CreateExceptionAtElement(string message, XElement element, Exception innerException)
        {
            // The inner exception is passed on only when one is given. The result is typed
            // ToolsException so that the position fields below can be set on it.
            var result = (innerException == null)
                ? new ToolsException(message)
                : new ToolsException(message, innerException);

            // BaseUri is empty unless the tree was loaded with LoadOptions.SetBaseUri, so trees
            // built in memory leave SourceUri unset. element must not be null.
            if (!String.IsNullOrEmpty(element.BaseUri))
            {
                result.SourceUri = element.BaseUri;
            }

            // Line info exists only when the tree was loaded with LoadOptions.SetLineInfo.
            // Elements added later have none, and the exception then carries no line or column.
            var elementXmlLineInfo = element as IXmlLineInfo;
            if (elementXmlLineInfo != null && elementXmlLineInfo.HasLineInfo())
            {
                result.LineNumber = elementXmlLineInfo.LineNumber;
                result.LinePosition = elementXmlLineInfo.LinePosition;
            }

            return result;
        }

        /// <summary>
        /// Creates log extended info that holds the source and position of the XML element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        public static AppDevToolsLogExtendedInfo CreateExtendedInfoAtElement(XElement element)
        {
            // Uses the same position logic as CreateExceptionAtElement but returns log info
            // instead, so a caller can report a location without throwing.
            AppDevToolsLogExtendedInfo result = new AppDevToolsLogExtendedInfo();

            if (!String.IsNullOrEmpty(element.BaseUri))
            {
                result.SourceUri = element.BaseUri;
            }

            var elementXmlLineInfo = element as IXmlLineInfo;
            if (elementXmlLineInfo != null && elementXmlLineInfo.HasLineInfo())
            {
                result.LineNumber = elementXmlLineInfo.LineNumber;
                result.LinePosition = elementXmlLineInfo.LinePosition;
            }

            return result;
        }

        /// <summary>
        /// For grammar compiler. Sets the file name in the exception
        /// so that the exception can be returned to the user unmodified.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="filename"></param>
        /// <param name="innerException"></param>
        /// <returns></returns>
        internal static Exception CreateExceptionAtFile(string message, string filename, Exception innerException)
        {
            // Only the source is set here; no line or column is available from a plain file name.
            var result = (innerException == null)
                ? new ToolsException(message)
                : new ToolsException(message, innerException);

            if (!String.IsNullOrEmpty(filename))
            {
                result.SourceUri = filename;
            }

            return result;
        }

        /// <summary>
        /// Get the file name that contains the element
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        internal static string GetFilePath(XElement element)
        {
             if (!string.IsNullOrEmpty(element.BaseUri))
             {
                 var uri = new Uri(element.BaseUri);
                 if (uri.IsFile)
                 {
                     var fi = new FileInfo(uri.LocalPath);
                     return fi.Name;
                 }

                 return element.BaseUri;
              }

            return String.Empty; 
        }

         /// <summary>
        /// Return true if the XML docuemnt status is ERROR
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        internal static bool GetErrorStatus(XElement element)
        {
            // A null element counts as no error, so callers can pass a missing info element
            // straight in. The comparison ignores case, so 'error' also matches, and a missing
            // status attribute gives false.
            if (element == null)
            {
                return false;
            }

            var statusAttribute = (string)element.Attribute(WebRecoEmma.WebRecoNS + WebRecoEmma.StatusAttribute);
            return WebRecoEmma.StatusERROR.Equals(statusAttribute, StringComparison.OrdinalIgnoreCase);
        }
    }
}
