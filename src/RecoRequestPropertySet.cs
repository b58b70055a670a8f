/*
 * Holds the settings of a recognition request as a string-to-string dictionary, plus a separate
 * nullable count of alternates that lives outside the dictionary. Typed properties such as
 * SessionId or Metrics read and write fixed keys in the same dictionary that GetProperty and
 * SetProperty expose, so both routes see the same values. ApplyPropertySet layers another set on
 * top: matching keys are overwritten and the rest are kept. The equality operators and the hash
 * code compare the alternates count together with every key and value.
 */
using System;
using System.Collections.Generic;

namespace Microsoft.Speech.Tools.AppDev 
{
    /// <summary>
    /// Property set for SP reco requests
    /// </summary>
    public class RecoRequestPropertySet 
    {
        /// <summary>
        /// Time out in milliseconds.
        /// </summary>
        public const string SpPropTimeout = "timeout";
        
        /// <summary>
        /// Complete time out in milliseconds.
        /// </summary>
        public const string SpPropCompleteTimeout = "completetimeout";

        /// <summary>
        /// Incomplete time out in milliseconds.
        /// </summary>
        public const string SpPropIncompleteTimeout = "incompletetimeout";

        /// <summary>
        /// Confidence level.
        /// </summary>
        public const string SpPropConfidenceLevel = "confidencelevel";

        /// <summary>
        /// Sensitivity.
        /// </summary>
        public const string SpPropSensitivity = "sensitivity";

        /// <summary>
        /// Speed Vs Accuracy.
        /// </summary>
        public const string SpPropSpeedvsAccuracy = "speedvsaccuracy";

        /// <summary>
        /// Engine property.
        /// </summary>
        public const string SpPropEngineProperty = "engineproperty";

        /// <summary>
        /// Request timeout.
        /// </summary>
        public const string SpPropRequestTimeout = "requesttimeout";

        // Session Id - which will be searchable in application logs afterwards
        public const string SpPropSessionId = "sessionid";
        // Request Id - which will be searchable in application logs afterwards
        public const string SpPropRequestId = "requestid";
        // LogString - string that will be added as log info before request is sent to speech recognition cluster
        public const string SpPropLogString = "logstring";

        /// <summary>
        /// Recognizer Attributes required to load the recognizer
        /// </summary>
        public const string SpPropEngineRequiredAttributes = "enginerequiredattributes";

        /// <summary>
        /// Engine token name of the recognizer
        /// </summary>
        public const string SpPropEngineTokenName = "enginetokenname";

        /// <summary>
        /// Recognizer Attributes optionally required for loading the recognizer
        /// </summary>
        public const string SpPropEngineOptionalAttributes = "engineoptionalattributes";
        
        /// <summary>
        /// Simulation Mode
        /// </summary>
        public const string SpEmulationOption = "simulationmode";
        
        /// <summary>
        /// Simulation mode possible options
        /// </summary>
        public static readonly string[] SpEmulationOptions = { SpEmulate, SpSimulateOnce, SpGrammarConfusion };

        /// <summary>
        /// Several keys in this group, such as RecognizerMode, RecognizerId and Metrics, are mixed
        /// case. The dictionary compares keys case-sensitively, so lookups must use exactly these
        /// spellings.
        /// </summary>
        public const string SpRecognizerMode = "RecognizerMode";

        public const string SpRecognizerModeSingle = "single";

        public const string SpRecognizerModeMultiple = "multiple";


        /// <summary>
        /// These three values repeat the entries of SpEmulationOptions as single constants.
        /// </summary>
        public const string SpEmulate = "emulate";

        public const string SpSimulateOnce = "simulateonce";

        public const string SpGrammarConfusion = "grammarconfusion";

        public const string SpRecognizerId = "RecognizerId";

        /// <summary>
        /// MaxAlternates neither reads nor writes this key; it keeps its value in
        /// MaxAlternatesNullable, outside the dictionary.
        /// </summary>
        public const string SpPropMaxNBest = "maxnbest";

        /// <summary>
        /// The value is a semicolon-separated list of metric names; SpRecoRequest.HasMetric splits
        /// it and looks for an exact entry such as SpMetricsRecoLatency.
        /// </summary>
        public const string SpPropMetrics = "Metrics";

        public const string SpMetricsRecoLatency = "recoLatency";

        /// <summary>
        /// Lists ten of the key constants; the session, request, log string, token name and metrics
        /// keys are not among them.
        /// </summary>
        internal static readonly string[] BuiltInPropertyNames = { 
                SpPropTimeout,
                SpPropCompleteTimeout,
                SpPropIncompleteTimeout,
                SpPropConfidenceLevel,
                SpPropSensitivity,
                SpPropSpeedvsAccuracy,
                SpPropEngineProperty,
                SpPropRequestTimeout,
                SpPropEngineRequiredAttributes,
                SpPropEngineOptionalAttributes
            };


        /// <summary>
        /// Returned by MaxAlternates while MaxAlternatesNullable has no value.
        /// </summary>
        private const int DefaultMaxAlternates = 1;

        /// <summary>
        /// Backing store for every string setting, keyed with the default case-sensitive string
        /// comparer; a key stored with a null value still counts toward Count and appears in
        /// GetPropertyNames.
        /// </summary>
        private Dictionary<string, string> properties = new Dictionary<string,string>();

        public string RequiredAttributes
        {
            get 
            {
                string value;
                // TryGetValue leaves value null when the key is missing, so an unset setting reads
                // as null instead of throwing; the other typed getters below behave the same way.
                properties.TryGetValue(SpPropEngineRequiredAttributes, out value);
                return value;
            }
            set 
            { 
                // Assigning null stores a null entry rather than removing the key, so the key
                // still appears in GetPropertyNames and counts in equality checks.
                properties[SpPropEngineRequiredAttributes] = value;
            }
        }

        public string EngineTokenName
        {
            get
            {
                string value;
                properties.TryGetValue(SpPropEngineTokenName, out value);
                return value;
            }
            set
            {
                properties[SpPropEngineTokenName] = value;
            }
        }

        public string OptionalAttributes
        {
            get 
            {
                string value;
                properties.TryGetValue(SpPropEngineOptionalAttributes, out value);
                return value; 
            }
            set 
            {
                properties[SpPropEngineOptionalAttributes] = value;
            }
        }

        // Session Id - which will be searchable in application logs afterwards
        public string SessionId            
        {
            get
            {
                string value;
                properties.TryGetValue(SpPropSessionId, out value);
                return value;
            }

            set
            {
                properties[SpPropSessionId] = value;
            }
        }

        // Request Id - which will be searchable in application logs afterwards
        public string RequestId   
        {
            get
            {
                string value;
                properties.TryGetValue(SpPropRequestId, out value);
                return value;
            }

            set
            {
                properties[SpPropRequestId] = value;
            }
        }

        // LogString - string that will be added as log info before request is sent to speech recognition cluster
        public string LogString   
        {
            get
            {
                string value;
                properties.TryGetValue(SpPropLogString, out value);
                return value;
            }

            set
            {
                properties[SpPropLogString] = value;
            }
        }

        /// <summary>
        /// If unset, the default value is 1.
        /// </summary>
        public int MaxAlternates
        {
            // Example: with MaxAlternatesNullable null this returns 1; after MaxAlternates = 5 it
            // returns 5 and MaxAlternatesNullable also reads 5.
            get { return MaxAlternatesNullable.GetValueOrDefault(DefaultMaxAlternates); }
            set { MaxAlternatesNullable = value; }
        }

        public string Metrics
        {
            get
            {
                string value;
                properties.TryGetValue(SpPropMetrics, out value);
                return value;
            }

            set
            {
                properties[SpPropMetrics] = value;
            }
        }
 
        /// <summary>
        /// Returns the dictionary's live key collection, not a copy, so the set must not be changed
        /// while a caller is enumerating it.
        /// </summary>
        public ICollection<string> GetPropertyNames()
        {
            return properties.Keys;
        }

        public string GetProperty(string propertyName)
        {
            // Both null and the empty string are rejected with ArgumentNullException; a missing
            // key returns null.
            if (string.IsNullOrEmpty(propertyName))
            {
                throw new ArgumentNullException("propertyName");
            }
            string value;
            properties.TryGetValue(propertyName, out value);
            return value;
        }

        public void SetProperty(string propertyName, string value)
        {
            if (string.IsNullOrEmpty(propertyName))
            {
                throw new ArgumentNullException("propertyName");
            }
            // Overwrites any earlier value stored under the same key.
            properties[propertyName] = value;
        }

        public void ResetProperty(string propertyName)
        {
            if (string.IsNullOrEmpty(propertyName))
            {
                throw new ArgumentNullException("propertyName");
            }
            // Removing a key that is not present does nothing.
            properties.Remove(propertyName);
        }

        /// <summary>
        /// Null means unset. This is the value copied by ApplyPropertySet and compared by the
        /// equality operators, so an explicit 1 and an unset count are not equal even though
        /// MaxAlternates reads 1 for both.
        /// </summary>
        public int? MaxAlternatesNullable
        {
            get; set;
        }

        /// <summary>
        /// A null source changes nothing, and a set alternates count in the source replaces ours.
        /// Each source key overwrites the same key here, while keys that only this set has survive.
        /// </summary>
        internal void ApplyPropertySet(RecoRequestPropertySet propertySet)
        {
            if (propertySet == null)
            {
                return;
            }
            if (propertySet.MaxAlternatesNullable.HasValue)
            {
                MaxAlternates = propertySet.MaxAlternatesNullable.Value;
            }
            foreach (string propertyName in propertySet.GetPropertyNames())
            {
                SetProperty(propertyName, propertySet.GetProperty(propertyName));
            }
        }

        /// <summary>
        /// Reference-equal or both-null arguments are equal at once, and a single null is unequal.
        /// Otherwise the sets need matching alternates counts (two unset counts match), the same
        /// number of keys, and for each key in r1 the same key in r2 with an ordinally equal value.
        /// </summary>
        public static bool operator ==(RecoRequestPropertySet r1, RecoRequestPropertySet r2)
        {
            if (object.ReferenceEquals(r1, r2))
            {
                return true;
            }
            if (object.ReferenceEquals(r1, null) || object.ReferenceEquals(r2, null) || r1.MaxAlternatesNullable != r2.MaxAlternatesNullable
                || r1.properties.Count != r2.properties.Count)
            {
                return false;
            }
            foreach (var pair in r1.properties)
            {
                string value;
                if (!r2.properties.TryGetValue(pair.Key, out value) || !string.Equals(pair.Value, value, StringComparison.Ordinal))
                {
                    return false;
                }
            }
            return true;
        }

        public static bool operator !=(RecoRequestPropertySet r1, RecoRequestPropertySet r2)
        {
            return !(r1 == r2);
        }

        public override bool Equals(object obj)
        {
            return this == (obj as RecoRequestPropertySet);
        }

        public override int GetHashCode()
        {
            // Starts from the alternates count, or 99999 when unset. For each entry it adds the
            // key hash times 31 XORed with the value hash (0 for a null value), so the order of
            // the entries does not change the result, just as it does not for equality.
            int hashCode = MaxAlternatesNullable.HasValue ? MaxAlternatesNullable.Value : 99999;
            foreach (var pair in this.properties)
            {
                hashCode += (pair.Key.GetHashCode() * 31) ^ (pair.Value == null ? 0 : pair.Value.GetHashCode());
            }
            return hashCode;
        }
    }
}
