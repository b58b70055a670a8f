/*
 * Maps the recognition settings of a configuration element onto a RecoRequestPropertySet, which is
 * the only store. Each attribute property reads and writes a fixed lowercase key in that set, and
 * assigning null removes the key. On load, custom Property child elements are copied into the set.
 * On save, every key outside the set's built-in names is written back out as a custom Property.
 * Equality compares MaxNBest and every stored key/value pair.
 */
namespace Microsoft.Speech.Tools.AppDev.Configuration {
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Web Speech API <see cref="PropertySet"/> configuration element.
    /// </summary>
    public class PropertySet : ConfigurationFile {
        /// <summary>
        /// Initializes a new instance of the <see cref="PropertySet" /> class.
        /// </summary>
        public PropertySet()
            : this(new RecoRequestPropertySet()) {           
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PropertySet" /> class.
        /// </summary>
        public PropertySet(RecoRequestPropertySet propertySet) {
            // A set is required because every property accessor dereferences it.
            if (propertySet == null) {
                throw new ArgumentNullException("propertySet");
            }
            this.RecoRequestPropertySet = propertySet;
        }

        /// <summary>
        /// The set passed to the constructor is kept by reference, so changes made through this
        /// object and through the caller's reference act on the same data.
        /// </summary>
        public RecoRequestPropertySet RecoRequestPropertySet { get; private set; }

        /// <summary>
        /// Gets or sets the required engine attributes.
        /// </summary>
        [Option(XmlFormType.Attribute, "EngineRequiredAttributes")]
        public string RequiredAttributes {
            // Getters return whatever the set holds for the key. Setters go through Set, so
            // assigning null removes the key instead of storing null.
            get { return this.Get("enginerequiredattributes"); }
            set { this.Set("enginerequiredattributes", value); }
        }

        /// <summary>
        /// Gets or sets the engine token name.
        /// </summary>
        [Option(XmlFormType.Attribute, "EngineTokenName")]
        public string EngineTokenName {
            get { return this.Get("enginetokenname"); }
            set { this.Set("enginetokenname", value); }
        }

        /// <summary>
        /// Gets or sets the optional engine attributes.
        /// </summary>
        [Option(XmlFormType.Attribute, "EngineOptionalAttributes")]
        public string OptionalAttributes {
            get { return this.Get("engineoptionalattributes"); }
            set { this.Set("engineoptionalattributes", value); }
        }

        /// <summary>
        /// Gets or sets the time to wait before issuing time out when speech is not detected soon enough after the start of the recognition.
        /// </summary>
        [Option(XmlFormType.Attribute)]
        [Css2TimeValidatorAttribute]
        public string Timeout { 
            // The time value is stored as the given string; this accessor does no format checking
            // of its own.
            get { return this.Get("timeout"); }
            set { this.Set("timeout", value); }
        }

        /// <summary>
        /// Gets or sets the amount of silence for utterance timeout after a complete phrase has been recognized.
        /// </summary>
        [Option(XmlFormType.Attribute)]
        [Css2TimeValidatorAttribute]
        public string CompleteTimeout {
            get { return this.Get("completetimeout"); }
            set { this.Set("completetimeout", value); }
        }

        /// <summary>
        /// Gets or sets the amount of silence for utterance timeout after an incomplete phrase has been recognized.
        /// </summary>
        [Option(XmlFormType.Attribute)]
        [Css2TimeValidatorAttribute]
        public string IncompleteTimeout {
            get { return this.Get("incompletetimeout"); }
            set { this.Set("incompletetimeout", value); }
        }

        /// <summary>
        /// Gets or sets the confidence level required for an acceptable recognition result.
        /// </summary>
        [Option(XmlFormType.Attribute)]
        [PercentValidatorAttribute]
        public string ConfidenceLevel { 
            // Percent-style settings are strings holding a fraction such as 0.5, which
            // PercentValidatorAttribute checks against the 0 to 1 bounds.
            get { return this.Get("confidencelevel"); }
            set { this.Set("confidencelevel", value); }
        }

        /// <summary>
        /// Gets or sets the sensitivity to quiet audio of the recognition engine.
        /// </summary>
        [Option(XmlFormType.Attribute)]
        [PercentValidatorAttribute]
        public string Sensitivity { 
            get { return this.Get("sensitivity"); }
            set { this.Set("sensitivity", value); }
        }

        /// <summary>
        /// Gets or sets the bias towards speed or precision.
        /// </summary>
        [Option(XmlFormType.Attribute)]
        [PercentValidatorAttribute]
        public string SpeedVsAccuracy {
            get { return this.Get("speedvsaccuracy"); }
            set { this.Set("speedvsaccuracy", value); }
        }

        /// <summary>
        /// Gets or sets the default recognition engine property.
        /// </summary>
        [Option(XmlFormType.Attribute)]
        public string EngineProperty { 
            get { return this.Get("engineproperty"); }
            set { this.Set("engineproperty", value); }
        }

        /// <summary>
        /// Gets or sets the maximum time to wait for the response from the server.
        /// </summary>
        [Option(XmlFormType.Attribute)]
        [Css2TimeValidatorAttribute]
        public string RequestTimeout {
            get { return this.Get("requesttimeout"); }
            set { this.Set("requesttimeout", value); }
        }

        /// <summary>
        /// Gets or sets the maximum number of recognition choices to return.
        /// </summary>
        [Option(XmlFormType.Attribute)]
        internal int? MaxNBest {
            // MaxNBest and Metrics bypass the key/value store and use dedicated members of the
            // set. That is why Equals and GetHashCode handle MaxNBest separately.
            get { return this.RecoRequestPropertySet.MaxAlternatesNullable; }
            set { this.RecoRequestPropertySet.MaxAlternatesNullable = value; }
        }

        /// <summary>
        /// Gets or sets a comma-separated list of CLR names of the requested performance counters.
        /// </summary>
        [Option(XmlFormType.Attribute)]
        internal string Metrics {
            get { return this.RecoRequestPropertySet.Metrics; }
            set { this.RecoRequestPropertySet.Metrics = value; }
        }

        /// <summary>
        /// Gets the list of custom properties.
        /// </summary>
        [Option(DisplayName="Property")]
        public IList<Property> CustomProperties { get; set; }
        #region ConfigurationFileBase

        /// <see cref="ConfigurationFile.OnLoadComplete"/>
        protected override void OnLoadComplete(Uri baseUri) {
            // Runs after loading, when CustomProperties holds the parsed Property elements. Each
            // one is written into the set by name, and a later duplicate name overwrites an
            // earlier one.
            foreach (var property in this.CustomProperties) {
                this.RecoRequestPropertySet.SetProperty(property.Name, property.Value);
            }
        }

        /// <see cref="ConfigurationFile.OnSave"/>
        protected override void OnSave(Uri baseUri) {
            // Rebuilt from scratch on each save, so the list mirrors the current set rather than
            // what was loaded.
            this.CustomProperties = new List<Property>();
            
            foreach (var propertyName in this.RecoRequestPropertySet.GetPropertyNames()) {
                // Built-in names are skipped because their values are saved through the attribute
                // properties above.
                if (!RecoRequestPropertySet.BuiltInPropertyNames.Contains(propertyName)) {
                    this.CustomProperties.Add(new Property {
                        Name = propertyName,
                        Value = this.RecoRequestPropertySet.GetProperty(propertyName)
                    });
                }                
            }
        }

        #endregion

        #region Equality

        /// <summary>
        /// Operands that are the same reference, including two nulls, are equal, and exactly one
        /// null is unequal; otherwise Equals decides. The casts to object keep the null checks from
        /// calling this operator again.
        /// </summary>
        public static bool operator ==(PropertySet ps1, PropertySet ps2) {
            if (object.ReferenceEquals(ps1, ps2)) {
                return true;
            }

            if ((object)ps1 == null || (object)ps2 == null) {
                return false;
            }

            return ps1.Equals(ps2);
        }

        public static bool operator !=(PropertySet ps1, PropertySet ps2) {
            return !(ps1 == ps2);
        }

        /// <summary>
        /// Two sets are equal when MaxNBest matches, both sets hold the same number of keys, and
        /// every key of this set has the same value in the other.
        /// </summary>
        public override bool Equals(object obj) {
            PropertySet other = obj as PropertySet;
            if (other != null &&
                other.MaxNBest == this.MaxNBest &&
                other.RecoRequestPropertySet.GetPropertyNames().Count == this.RecoRequestPropertySet.GetPropertyNames().Count) {
                // same number of properties
                foreach (var propertyName in this.RecoRequestPropertySet.GetPropertyNames()) {
                    var value = this.RecoRequestPropertySet.GetProperty(propertyName);
                    var otherValue = other.RecoRequestPropertySet.GetProperty(propertyName);
                    // String inequality compares contents, so equal values held in different
                    // string instances still match. A key missing from the other set does not
                    // match a null value stored under it here.
                    if (value != otherValue || !other.RecoRequestPropertySet.GetPropertyNames().Contains(propertyName)) {
                        return false;
                    }
                }

                return true;
            }

            return false;
        }

        public override int GetHashCode() {
            // Combining name and value hashes with XOR ignores key order, just as Equals does. For
            // example, a=1 then b=2 and b=2 then a=1 hash alike. A null MaxNBest or value
            // contributes 0.
            int hash = this.MaxNBest.GetHashCode();
            foreach (var propertyName in this.RecoRequestPropertySet.GetPropertyNames()) {
                hash ^= propertyName.GetHashCode();
                hash ^= this.RecoRequestPropertySet.GetProperty(propertyName)?.GetHashCode() ?? 0;
            }

            return hash;
        }

        #endregion Equality

        private string Get(string propertyName) {
            return this.RecoRequestPropertySet.GetProperty(propertyName);
        }

        /// <summary>
        /// Null means unset: the key is removed, so it no longer counts in Equals or GetHashCode.
        /// </summary>
        private void Set(string propertyName, string value) {
            if (value == null) {
                this.RecoRequestPropertySet.ResetProperty(propertyName);
            }
            else {
    			this.RecoRequestPropertySet.SetProperty(propertyName, value);
    		}
        }
    }
}
