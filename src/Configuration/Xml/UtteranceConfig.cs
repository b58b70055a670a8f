/*
 * Serializes one Utterance. Id, Transcript and Weight read and write the wrapped Utterance
 * directly, while audio, result sets and analysis are held in staging properties. OnSave fills the
 * staging properties from the Utterance before writing, and OnLoadComplete turns them back into an
 * AudioResource, the Actual and Reference result series, and the analysis values. ScenarioWriter
 * creates one instance per utterance, sets Data and UseRelativePaths, and adds ConfigurationId.
 */
namespace Microsoft.Speech.Tools.AppDev.Configuration.Xml
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Diagnostics.CodeAnalysis;
    using System.Xml;


    internal class UtteranceConfig : ConfigurationFile
    {
        /// <summary>
        /// Starts with an empty Utterance so that loading has a target; ScenarioWriter replaces it
        /// before saving.
        /// </summary>
        internal UtteranceConfig()
        {
            this.Data = new Utterance();
        }

        internal Utterance Data { get; set; }

        [Option(XmlFormType.Element)]
        internal string Id
        {
            get { return this.Data.Id; }
            set { this.Data.Id = value; }
        }

        /// <summary>
        /// Set by ScenarioWriter from the utterance's request Id; this class does not copy it into
        /// Data on load.
        /// </summary>
        [Option(XmlFormType.Element)]
        internal string ConfigurationId { get; set; }

        // This is stored in the Data as an AudioResource. We keep it around during serialization
        // as a string so that existing XML can be deserialized.
        [Option(XmlFormType.Element)]
        internal string Uri { get; set; }

        [Option(XmlFormType.Element)]
        internal string AudioText { get; set; }

        [Option(XmlFormType.Element)]
        internal string Type { get; set; }

        // Transcript
        [Option(XmlFormType.Element)]
        internal string Transcript
        {
            get { return this.Data.Transcript; }
            set { this.Data.Transcript = value; }
        }

        [Option(XmlFormType.Element)]
        internal double? Weight
        {
            get { return this.Data.Weight; }
            set { this.Data.Weight = value; }
        }

        [Option("ResultSet")]
        internal IList<RecoResultSeriesConfig> ResultSet { get; set; }

        [Option]
        internal UtteranceAnalysisConfig Analysis { get; set; }

        protected override void OnLoadComplete(Uri baseUri)
        {
            base.OnLoadComplete(baseUri);

            // If there's an Uri, convert to AudioResource.
            if (!string.IsNullOrEmpty(this.Uri))
            {
                // The stored Uri is resolved against baseUri, so a relative value such as
                // audio/a.wav points into the scenario file's folder, while an absolute Uri is
                // kept. Type becomes the content type.
                this.Data.Audio = new AudioResource(new Uri(baseUri, this.Uri), this.Type);
            }
            else if (this.AudioText != null)
            {
                // Without an Uri, written text audio becomes a text AudioResource again.
                this.Data.Audio = new AudioResource(this.AudioText);
            }

            // If there's a result set, then convert it into the Utterance's Actual and Reference properties.
            if (this.ResultSet != null)
            {
                foreach (RecoResultSeriesConfig resultSeriesConfig in this.ResultSet)
                {
                    // Type is compared case-insensitively, so actual and ACTUAL both match. Each
                    // kind may appear at most once, and any other value, or none, throws.
                    switch ((resultSeriesConfig.Type ?? string.Empty).ToUpperInvariant())
                    {
                        case "ACTUAL":
                            if (this.Data.Actual != null)
                            {
                                throw new ToolsException("More than one 'ResultSet' element found with Type='actual'");
                            }

                            this.Data.Actual = resultSeriesConfig.Data;
                            break;
                        case "REFERENCE":
                            if (this.Data.Reference != null)
                            {
                                throw new ToolsException("More than one 'ResultSet' element found with Type='reference'");
                            }

                            this.Data.Reference = resultSeriesConfig.Data;
                            break;
                        default:
                            throw new ToolsException("Valid values for the 'Type' attribte of the 'ResultSet' element are 'actual' and 'reference'");
                    }
                }
            }

            // Analysis is applied after the result sets are assigned.
            if (this.Analysis != null)
            {
                this.Analysis.OnLoadComplete(this.Data);
            }
        }

        protected override void OnSave(Uri baseUri)
        {
            base.OnSave(baseUri);

            // Prepare data for UtteranceConfig serialization
            AudioResource audio = this.Data.Audio;
            // The staging values are reset first, so nothing from an earlier save or load remains
            // when the utterance has no audio.
            this.AudioText = null;
            this.Type = this.Uri = null;
            if (audio != null)
            {
                // With UseRelativePaths the audio Uri is made relative to the scenario file's Uri;
                // for example, scenario dir/scn.xml and audio dir/audio/a.wav give audio/a.wav.
                // Otherwise the absolute Uri is written.
                this.Uri = audio.Uri != null ?
                    (this.UseRelativePaths ? baseUri.MakeRelativeUri(audio.Uri) : audio.Uri).ToString() :
                    null;
                this.Type = audio.ContentType;
                this.AudioText = audio.Text;
            }

            // ResultSet is rebuilt on every save: actual first, then reference, each only when
            // present.
            this.ResultSet = new List<RecoResultSeriesConfig>();
            this.AddResultConfig("actual", this.Data.Actual);
            this.AddResultConfig("reference", this.Data.Reference);

            // Null when the utterance has no analysis values, which leaves out the Analysis
            // element.
            this.Analysis = UtteranceAnalysisConfig.OnSave(this.Data);
        }

        private void AddResultConfig(string type, RecoResultSeries recoResultSeries)
        {
            if (recoResultSeries == null)
            {
                return;
            }

            RecoResultSeriesConfig conf = new RecoResultSeriesConfig
            {
                Data = recoResultSeries,
                Type = type
            };

            this.ResultSet.Add(conf);
        }
    }
}
