/*
 * Base of every configuration object: loads its Option properties, public or not and declared on
 * any class of the hierarchy, from an XML element by reflection, and writes them back. Simple
 * values are converted with the invariant culture; a ConfigurationFile property is a child
 * element, a list property repeated child elements, and an XElement property the child element
 * itself. Children are looked up by local name in the namespace of their parent. Each object runs
 * OnLoadComplete after it and its children are read, and OnSave before it is written. A value that
 * cannot be converted or fails a validator attribute raises a ToolsException at its line.
 */
namespace Microsoft.Speech.Tools.AppDev.Configuration
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Xml;
    using System.Xml.Linq;

    /// <summary>
    /// How much source information a loaded document keeps.
    /// </summary>
    public enum XmlParseOptions
    {
        /// <summary>
        /// None loads without base URI or line information, so errors raised while loading carry no
        /// line or position.
        /// </summary>
        None,
        /// <summary>
        /// All keeps the base URI and line information, which CreateException uses to point an
        /// error at the offending attribute or element.
        /// </summary>
        All
    }

    /// <summary>
    /// Configuration object read from and written to XML.
    /// </summary>
    public abstract class ConfigurationFile
    {
        /// <summary>
        /// Gets or sets the name of the root element of a file of this object.
        /// </summary>
        protected string RootElementName { get; set; }

        /// <summary>
        /// Gets the file this object was opened from.
        /// </summary>
        public string SourceUri { get; private set; }

        /// <summary>
        /// Gets or sets whether paths are saved relative to the base URI; children take it over.
        /// </summary>
        public bool UseRelativePaths { get; set; }

        public void Open(string filename, XmlParseOptions options)
        {
            LoadOptions loadOptions = options == XmlParseOptions.All ? LoadOptions.SetBaseUri | LoadOptions.SetLineInfo : LoadOptions.None;
            XElement root = XDocument.Load(filename, loadOptions).Root;
            // Only the local name is compared, so a root in any namespace passes. When
            // RootElementName is empty, any root is accepted.
            if (!string.IsNullOrEmpty(this.RootElementName) && root.Name.LocalName != this.RootElementName)
            {
                // On a fresh object SourceUri is still null here, so the error takes its file from
                // the root's base URI, which exists only when loaded with XmlParseOptions.All.
                throw this.CreateException("Expected the root element <" + this.RootElementName + "> but found <" + root.Name.LocalName + ">.", root, null);
            }

            this.SourceUri = filename;
            this.Load(root, ToBaseUri(filename));
        }

        /// <summary>
        /// Reads the element the reader stands on, and leaves the reader on its end tag.
        /// </summary>
        public void Open(XmlReader reader, string filename)
        {
            XElement element;
            // Disposing the subtree reader is what moves the outer reader onto the element's end
            // tag. This overload always keeps line information, whatever options the other
            // overload is given.
            using (XmlReader subtree = reader.ReadSubtree())
            {
                element = XElement.Load(subtree, LoadOptions.SetBaseUri | LoadOptions.SetLineInfo);
            }

            this.SourceUri = filename;
            this.Load(element, ToBaseUri(filename));
        }

        public void Save(string filename)
        {
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            using (XmlWriter writer = XmlWriter.Create(filename, settings))
            {
                // Children receive the target file's base URI, not the URI the object was opened
                // from.
                this.SaveXml(writer, ToBaseUri(filename));
            }
        }

        /// <summary>
        /// Writes the options into the element the writer has open; with none open, into a new
        /// root element.
        /// </summary>
        public void SaveXml(XmlWriter writer, Uri baseUri)
        {
            // Start means nothing has been written yet. When called from WriteElement, the child's
            // element is already open, so no second root is written.
            bool writeRoot = writer.WriteState == WriteState.Start;
            if (writeRoot)
            {
                writer.WriteStartElement(this.RootElementName ?? this.GetType().Name);
            }

            // OnSave runs before any property is read for writing, so an override can adjust
            // values and have the changes written.
            this.OnSave(baseUri);
            ICustomConfiguration custom = this as ICustomConfiguration;
            XElement content = custom != null ? custom.Persist() : null;
            // A custom object whose Persist gives null falls back to having its Option properties
            // written by reflection.
            if (content != null)
            {
                // Only the persisted element's attributes and child nodes are copied into the open
                // element, and its own name is dropped. Namespace declarations are skipped and
                // left to the writer.
                foreach (XAttribute attribute in content.Attributes().Where(a => !a.IsNamespaceDeclaration))
                {
                    writer.WriteAttributeString(attribute.Name.LocalName, attribute.Name.NamespaceName, attribute.Value);
                }

                foreach (XNode node in content.Nodes())
                {
                    node.WriteTo(writer);
                }
            }
            else
            {
                this.WriteOptions(writer, baseUri);
            }

            if (writeRoot)
            {
                writer.WriteEndElement();
            }
        }

        protected virtual void OnLoadComplete(Uri baseUri)
        {
        }

        protected virtual void OnSave(Uri baseUri)
        {
        }

        /// <summary>
        /// Creates the object for a child element; DynamicConfiguration lets a factory choose it.
        /// </summary>
        internal virtual ConfigurationFile CreateChild(Type type, XElement element)
        {
            // The true argument allows a non-public parameterless constructor. A type without one
            // fails here with a MissingMethodException.
            return (ConfigurationFile)Activator.CreateInstance(type, true);
        }

        internal void Load(XElement element, Uri baseUri)
        {
            // Child objects are loaded inside ReadOption, so every child has run its
            // OnLoadComplete before the parent's Initialize and OnLoadComplete below.
            foreach (var option in GetOptions(this.GetType()))
            {
                this.ReadOption(option.Key, option.Value, element, baseUri);
            }

            ICustomConfiguration custom = this as ICustomConfiguration;
            if (custom != null)
            {
                custom.Initialize(element);
            }

            this.OnLoadComplete(baseUri);
        }

        private static Uri ToBaseUri(string filename)
        {
            Uri uri;
            return Uri.TryCreate(filename, UriKind.Absolute, out uri) ? uri : new Uri(Path.GetFullPath(filename));
        }

        /// <summary>
        /// The Option properties of a type, those of its base classes first.
        /// </summary>
        private static IEnumerable<KeyValuePair<PropertyInfo, OptionAttribute>> GetOptions(Type type)
        {
            // The stack reverses the walk up the hierarchy, so base class options come first.
            // ConfigurationFile itself is excluded, and DeclaredOnly stops a class from yielding
            // its inherited properties again.
            var types = new Stack<Type>();
            for (Type t = type; t != null && t != typeof(ConfigurationFile); t = t.BaseType)
            {
                types.Push(t);
            }

            foreach (Type t in types)
            {
                foreach (PropertyInfo property in t.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    OptionAttribute option = property.GetCustomAttribute<OptionAttribute>();
                    if (option != null)
                    {
                        yield return new KeyValuePair<PropertyInfo, OptionAttribute>(property, option);
                    }
                }
            }
        }

        private static string GetName(PropertyInfo property, OptionAttribute option)
        {
            // For example, Option(XmlFormType.Attribute, "lang") reads attribute lang. With only
            // DisplayName "Language" set, it reads Language; with neither, the property's own
            // name.
            return option.Name ?? option.DisplayName ?? property.Name;
        }

        private static Type GetListItemType(Type type)
        {
            // Only a property declared exactly as IList<T> counts as a list. One declared as
            // List<T> or ICollection<T> is treated as a single value.
            return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IList<>) ? type.GetGenericArguments()[0] : null;
        }

        private void ReadOption(PropertyInfo property, OptionAttribute option, XElement element, Uri baseUri)
        {
            string name = GetName(property, option);
            Type type = property.PropertyType;
            Type itemType = GetListItemType(type);
            // Child elements are matched in the parent's namespace, while attributes below are
            // looked up by plain name in no namespace.
            IEnumerable<XElement> children = element.Elements(element.Name.Namespace + name);
            if (itemType != null)
            {
                // A list option is always replaced by a new List<T>, empty when no child matches.
                // It is therefore never null after loading, and its DefaultValue is never used.
                IList list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(itemType));
                foreach (XElement child in children)
                {
                    list.Add(this.ReadElement(itemType, child, baseUri));
                }

                property.SetValue(this, list);
                return;
            }

            XObject source;
            string text;
            switch (option.FormType)
            {
                case XmlFormType.Attribute:
                case XmlFormType.XmlAttribute:
                    XAttribute attribute = element.Attribute(name);
                    source = attribute;
                    text = attribute != null ? attribute.Value : null;
                    break;
                case XmlFormType.Value:
                    source = element;
                    // XElement.Value joins the text of all descendants, so a Value option on an
                    // element with children also reads their text.
                    text = element.Value;
                    break;
                default:
                    XElement child = children.FirstOrDefault();
                    // Only an XElement or ConfigurationFile property is read as an object; any
                    // other type converts the child's text. A missing child of either kind falls
                    // through to the default handling below.
                    if (child != null && (type == typeof(XElement) || typeof(ConfigurationFile).IsAssignableFrom(type)))
                    {
                        property.SetValue(this, this.ReadElement(type, child, baseUri));
                        return;
                    }

                    source = child;
                    text = child != null ? child.Value : null;
                    break;
            }

            if (text == null)
            {
                // DefaultValue is assigned without conversion, so it must already have the
                // property's type. With no default, the property keeps whatever the constructor
                // gave it.
                if (option.DefaultValue != null)
                {
                    property.SetValue(this, option.DefaultValue);
                }

                return;
            }

            // Validators see the raw text, before trimming and conversion. The first one that
            // fails stops loading with its prompt in the message.
            foreach (IValidator validator in property.GetCustomAttributes().OfType<IValidator>())
            {
                if (!validator.Validate(text))
                {
                    string message = string.Format(CultureInfo.InvariantCulture, "Invalid value '{0}' for '{1}'. {2}.", text, name, validator.PromptMessage);
                    throw this.CreateException(message, source, new ValidationException(message));
                }
            }

            property.SetValue(this, this.ConvertFromString(text, type, name, source));
        }

        private object ReadElement(Type type, XElement element, Uri baseUri)
        {
            if (type == typeof(XElement))
            {
                return element;
            }

            // When CreateChild gives null, the property is set to null and nothing of the element
            // is read.
            ConfigurationFile child = this.CreateChild(type, element);
            if (child != null)
            {
                // Children take over the parent's SourceUri, so errors inside them name the file
                // that was opened.
                child.SourceUri = this.SourceUri;
                child.Load(element, baseUri);
            }

            return child;
        }

        private object ConvertFromString(string text, Type type, string name, XObject source)
        {
            // A Nullable<T> option converts to T, so empty text for an int? property fails
            // conversion rather than giving null.
            Type valueType = Nullable.GetUnderlyingType(type) ?? type;
            try
            {
                if (valueType == typeof(string))
                {
                    return text;
                }

                if (valueType == typeof(bool))
                {
                    // bool.Parse takes true or false in any case, but not 1 or 0. For example,
                    // enabled="1" raises a ToolsException.
                    return bool.Parse(text.Trim());
                }

                if (valueType.IsEnum)
                {
                    // Case is ignored, and Enum.Parse also accepts numeric text: "2" gives the
                    // value 2 even when no member name matches.
                    return Enum.Parse(valueType, text.Trim(), true);
                }

                // Doubles and floats are read the way they are written, so INF and NaN come back.
                if (valueType == typeof(double))
                {
                    return XmlConvert.ToDouble(text.Trim());
                }

                if (valueType == typeof(float))
                {
                    return XmlConvert.ToSingle(text.Trim());
                }

                // Other types go through IConvertible with the invariant culture, so "1.5" reads
                // as one and a half on any machine. A target type that is not IConvertible ends in
                // InvalidCastException.
                return Convert.ChangeType(text.Trim(), valueType, CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is ArgumentException || ex is InvalidCastException)
            {
                // Only these four conversion failures are wrapped with the value's position; any
                // other exception passes through unwrapped.
                throw this.CreateException(
                    string.Format(CultureInfo.InvariantCulture, "Invalid value '{0}' for '{1}': {2}", text, name, ex.Message),
                    source,
                    ex);
            }
        }

        private void WriteOptions(XmlWriter writer, Uri baseUri)
        {
            var options = GetOptions(this.GetType()).ToList();

            // Attributes must come before any content of the element.
            foreach (var option in options.Where(o => o.Value.FormType == XmlFormType.Attribute || o.Value.FormType == XmlFormType.XmlAttribute))
            {
                object value = option.Key.GetValue(this);
                // Null values are left out entirely, so on reload such an option takes its
                // DefaultValue instead.
                if (value != null)
                {
                    writer.WriteAttributeString(GetName(option.Key, option.Value), ConvertToString(value));
                }
            }

            foreach (var option in options.Where(o => o.Value.FormType != XmlFormType.Attribute && o.Value.FormType != XmlFormType.XmlAttribute))
            {
                object value = option.Key.GetValue(this);
                string name = GetName(option.Key, option.Value);
                if (value == null)
                {
                    continue;
                }

                // Each list item becomes its own element named after the option, which is the
                // shape ReadOption reads back.
                if (GetListItemType(option.Key.PropertyType) != null)
                {
                    foreach (object item in (IEnumerable)value)
                    {
                        this.WriteElement(writer, name, item, baseUri);
                    }
                }
                else if (option.Value.FormType == XmlFormType.Value)
                {
                    writer.WriteString(ConvertToString(value));
                }
                else
                {
                    this.WriteElement(writer, name, value, baseUri);
                }
            }
        }

        private void WriteElement(XmlWriter writer, string name, object value, Uri baseUri)
        {
            XElement element = value as XElement;
            ConfigurationFile child = value as ConfigurationFile;
            // An XElement is written under its own name, not the option name, so it reads back
            // only if that element already carries the option's name.
            if (element != null)
            {
                element.WriteTo(writer);
                return;
            }

            writer.WriteStartElement(name);
            if (child != null)
            {
                // The child takes over the parent's UseRelativePaths for this save, overwriting
                // any setting of its own.
                child.UseRelativePaths = this.UseRelativePaths;
                // The child's start element is already open, so its SaveXml writes into it rather
                // than adding a root.
                child.SaveXml(writer, baseUri);
            }
            else if (value != null)
            {
                // A simple value becomes the element's text, and a null list item leaves an empty
                // element.
                writer.WriteString(ConvertToString(value));
            }

            writer.WriteEndElement();
        }

        private static string ConvertToString(object value)
        {
            // bool, double and float use XmlConvert so the text matches what ConvertFromString
            // reads back: lowercase true/false, and INF, -INF and NaN.
            if (value is bool)
            {
                return XmlConvert.ToString((bool)value);
            }

            if (value is double)
            {
                return XmlConvert.ToString((double)value);
            }

            if (value is float)
            {
                return XmlConvert.ToString((float)value);
            }

            // Everything else is written with the invariant culture, so 1.5m is written as 1.5 on
            // any machine and an enum as its member name.
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private Exception CreateException(string message, XObject source, Exception innerException)
        {
            ToolsException result = new ToolsException(message, innerException);
            // The object's SourceUri wins over the node's base URI, which is set only when the
            // node was loaded with SetBaseUri.
            result.SourceUri = this.SourceUri ?? (source != null ? source.BaseUri : null);
            IXmlLineInfo lineInfo = source;
            // Line information exists only for nodes loaded with SetLineInfo. Otherwise the
            // exception keeps 0 for line and position.
            if (lineInfo != null && lineInfo.HasLineInfo())
            {
                // The span is a single point, since start and end both take the node's position.
                result.LineNumber = result.EndLineNumber = lineInfo.LineNumber;
                result.LinePosition = result.EndLinePosition = lineInfo.LinePosition;
            }

            return result;
        }
    }
}
