/*
 * Wraps a System.Net.Cookie as an XML-loadable configuration element. Each attribute-mapped
 * property reads and writes the wrapped cookie directly, so the ClrCookie handed to a
 * CookieContainer reflects whatever was loaded. ToString renders a request-style cookie string:
 * name=value, then the $Path and $Domain pairs, then a $Secure flag. Each value's characters are
 * validated, and values that contain separator characters are quoted.
 */
namespace Microsoft.Speech.Tools.AppDev.Configuration {
    using System;
    using System.Linq;
    using System.Net;
    using System.Text;

    /// <summary>
    /// Rest Web Service <see cref="Cookie"/> configuration element.
    /// </summary>
    public sealed class Cookie : ConfigurationFile {
        #region Fields

        /// <summary>
        /// Separator characters: an unquoted value containing any of these is wrapped in double
        /// quotes by AddNameValuePair.
        /// </summary>
        private static readonly char[] tspecials = new char[] { '(', ')', '<', '>', '@', ',', ';', ':', '\\', '"',
                                                              '/', '[', ']', '?', '=', '{', '}', ' ', '\t' };
        /// <summary>
        /// Backing store for every public property. It is never replaced, so ClrCookie returns the
        /// same instance that the properties modified.
        /// </summary>
        private System.Net.Cookie cookie = new System.Net.Cookie();

        #endregion
        #region Public Properties

        /// <summary>
        /// Gets or sets the name of the cookie.
        /// </summary>
        [Option(XmlFormType.Attribute, "name")]
        public string Name {
            get {
                return this.cookie.Name; 
            }
            set { 
                // The assignment is skipped only when both the current name and the new value are
                // null or empty, so loading an element without a name attribute leaves the wrapped
                // cookie's name untouched. Once a name is set, a new value is passed on even if it
                // is empty.
                if (!string.IsNullOrEmpty(this.cookie.Name) || !string.IsNullOrEmpty(value))  {
                    this.cookie.Name = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the value of the cookie.
        /// </summary>
        [Option(XmlFormType.Attribute, "value")]
        public string Value { 
            get {
                return this.cookie.Value; 
            }
            set { 
                this.cookie.Value = value;
            }
        }

        /// <summary>
        /// Gets or sets the domain to which the cookie will be applicable.
        /// </summary>
        [Option(XmlFormType.Attribute, "domain")]
        public string Domain {
            get { 
                return this.cookie.Domain;
            }
            set { 
                this.cookie.Domain = value; 
            }
        }

        /// <summary>
        /// Gets or sets the path to which the cookie will be applicable.
        /// </summary>

        [Option(XmlFormType.Attribute, "path")]
        public string Path {
            get { 
                return this.cookie.Path;
            }
            set { 
                this.cookie.Path = value; 
            }
        }

        /// <summary>
        /// Gets or sets the flag which determines whether the cookie is
        /// secure or not. Secure cookies are transmitted only in https/ssl
        /// communication.
        /// </summary>

        [Option(XmlFormType.Attribute, "secure")]
        public bool Secure {
            get { 
                return this.cookie.Secure;
            }
            set { 
                this.cookie.Secure = value; 
            }
        }

        #endregion
        #region Internal Properties

        /// <summary>
        /// Gets the underlying cookie type in the CLR.
        /// </summary>

        internal System.Net.Cookie ClrCookie {
            get { 
                return this.cookie;
            }
        }

        #endregion
        #region Public Methods

        /// <summary>
        /// <see cref="Object.ToString"/>
        /// </summary>

        public override string ToString() {
            var sb = new StringBuilder();

            // Pairs are appended in a fixed order and any pair with a null or empty value is left
            // out. For example, Name a, Value b and Path /x give a=b; $Path=/x.
            this.AddNameValuePair(sb, this.Name, this.Value);
            this.AddNameValuePair(sb, "$Path", this.Path);
            this.AddNameValuePair(sb, "$Domain", this.Domain);

            if (this.Secure) {
                sb.Append("; $Secure");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Appends name=value to sb, separated from earlier pairs by a semicolon and a space. Does
        /// nothing when the value is null or empty.
        /// </summary>
        private void AddNameValuePair(StringBuilder sb, string name, string value) {
            if (string.IsNullOrEmpty(value)) {
                return;
            }

            bool requiresQuoting = false;

            // A value already wrapped in quotes (at least two characters, with a quote first and
            // last) has only its inner characters checked and is written as is, with no extra
            // quotes.
            if (value.Length > 1 && value[0] == '\"' && value[value.Length - 1] == '\"') {
                for (int i = 1; i < value.Length - 1; i++) {
                    char ch = value[i];
                    ValidateQdText(value, i, ch);
                }
            }
            else {
                // An unquoted value is checked character by character and marked for quoting if
                // any separator appears. For example, a b contains a space and is written inside
                // double quotes.
                for (int i = 0; i < value.Length; i++) {
                    char ch = value[i];
                    ValidateQdText(value, i, ch);
                    requiresQuoting |= tspecials.Contains(ch);
                }
            }

            if (sb.Length > 0) {
                sb.Append("; ");
            }

            sb.Append(name).Append('=');

            if (requiresQuoting) {
                sb.Append('\"');
            }

            sb.Append(value);

            if (requiresQuoting) {
                sb.Append('\"');
            }
        }

        private static void ValidateQdText(string value, int position, char c) {
            // Rejects a double quote, control characters below space, 127 and anything above 255.
            // Throws ToolsException naming the position and the whole value.
            if (c == '\"' || c < ' ' || c == 127 || c > 255) {
                throw new ToolsException(string.Format("Invalid character in cookie value at position {0}: {1}", position, value));
            }
        }

        #endregion
    }
}
