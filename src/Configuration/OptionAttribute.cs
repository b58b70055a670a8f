/*
 * Marks a property of a ConfigurationFile as stored in XML and says how. Attribute and
 * XmlAttribute store it as an attribute of the element, Element as a child element (the default),
 * List as repeated child elements, Value as the element's own text. The name defaults to
 * DisplayName, then to the property's name. DefaultValue is taken when a file leaves the option
 * out.
 */
namespace Microsoft.Speech.Tools.AppDev.Configuration
{
    using System;

    /// <summary>
    /// How an option is written in XML.
    /// </summary>
    public enum XmlFormType
    {
        Attribute,
        Element,
        List,
        Value,
        XmlAttribute
    }

    /// <summary>
    /// Declares a configuration option.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class OptionAttribute : Attribute
    {
        public OptionAttribute()
            : this(XmlFormType.Element)
        {
        }

        public OptionAttribute(string name)
            : this(XmlFormType.Element, name)
        {
        }

        public OptionAttribute(XmlFormType formType)
        {
            this.FormType = formType;
        }

        public OptionAttribute(XmlFormType formType, string name)
            : this(formType)
        {
            this.Name = name;
        }

        public OptionAttribute(XmlFormType formType, object defaultValue)
            : this(formType)
        {
            this.DefaultValue = defaultValue;
        }

        public XmlFormType FormType { get; private set; }

        public string Name { get; private set; }

        public object DefaultValue { get; private set; }

        public string DisplayName { get; set; }
    }
}
