/*
 * Exposes the analysis output options held in an AnalysisOptions instance as XML attributes. Every
 * property reads and writes straight through Data, so loading an attribute sets the matching
 * option and saving reads the current option back; the class keeps no values of its own.
 */
namespace Microsoft.Speech.Tools.AppDev.Configuration.Xml
{
    using System;

    /// <summary>
    /// Class that represents a configuration file for the configuration tool.
    /// request information for a recognition operation.
    /// </summary>
    internal class AnalysisOutputConfig : ConfigurationFile
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AnalysisOutputConfig"/> class.
        /// </summary>
        internal AnalysisOutputConfig()
        {
            // Data is created here because every property setter dereferences it, so it must exist
            // before the loader assigns any attribute. Replacing Data later makes the properties
            // read and write the new instance.
            Data = new AnalysisOptions();
        }

        /// <summary>
        /// Gets or sets the analysis output option settings. 
        /// </summary>
        /// <value>
        /// The analysis output option settings. 
        /// </value>
        internal AnalysisOptions Data { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to run the character ErrorAnalysis.
        /// </summary>
        [Option(XmlFormType.Attribute)]
        internal bool CharacterError
        {
            get
            {
                return Data.CharacterError;
            }

            set
            {
                // The value goes straight into Data, so anything holding the same AnalysisOptions
                // instance sees the change.
                Data.CharacterError = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to run the full alignment algorithm
        /// between the expected word breaks and actual word breaks specified in the
        /// recognition result.
        /// </summary>
        [Option(XmlFormType.Attribute)]
        internal bool AlignWordBreaks
        {
            get
            {
                return Data.AlignWordBreaks;
            }

            set
            {
                Data.AlignWordBreaks = value;
            }
        }

        /// <summary>
        /// Gets or sets the insertion penalty used to influence word alignment.
        /// </summary>
        [Option(XmlFormType.Attribute)]
        private double? InsertionPenalty
        {
            // The three penalties are nullable, so an option left unset in AnalysisOptions stays
            // null instead of becoming zero as it passes through here.
            get
            {
                return Data.InsertionPenalty;
            }

            set
            {
                Data.InsertionPenalty = value;
            }
        }

        /// <summary>
        /// Gets or sets the deletion penalty used to influence word alignment.
        /// </summary>
        [Option(XmlFormType.Attribute)]
        private double? DeletionPenalty
        {
            get
            {
                return Data.DeletionPenalty;
            }

            set
            {
                Data.DeletionPenalty = value;
            }
        }

        /// <summary>
        /// Gets or sets the substitution penalty used to influence word alignment.
        /// </summary>
        [Option(XmlFormType.Attribute)]
        private double? SubstitutionPenalty
        {
            get
            {
                return Data.SubstitutionPenalty;
            }

            set
            {
                Data.SubstitutionPenalty = value;
            }
        }
    }
}
