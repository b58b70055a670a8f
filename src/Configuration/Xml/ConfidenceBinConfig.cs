/*
 * Maps one confidence bin element to a ConfidenceBin held in Data. Each attribute property passes
 * through to the field of the same name on Data, so the loader fills Data directly and saving
 * reads Data back; the class keeps no state of its own. The double values come in all, in-grammar
 * and out-of-grammar forms, and the integer counts are the figures that AnalysisBaseConfig sums
 * into utterance totals.
 */
namespace Microsoft.Speech.Tools.AppDev.Configuration.Xml
{
    using System;
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// Class that represents a confidence bin.
    /// </summary>
    internal class ConfidenceBinConfig : ConfigurationFile
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ConfidenceBinConfig"/> class.
        /// </summary>
        internal ConfidenceBinConfig()
        {
            // Data must exist before the loader sets attributes, since every setter writes into
            // it. ConfidenceBinSetConfig replaces it through an object initializer when it saves
            // an existing bin.
            Data = new ConfidenceBin();
        }

        /// <summary>
        /// Gets or sets the confidence bin result information. 
        /// </summary>
        /// <value>
        /// The confidence bin result information. 
        /// </value>
        internal ConfidenceBin Data { get; set; }

        /// <summary>
        /// Gets or sets confidence threshold value at which the bin result values are
        /// determined.
        /// </summary>
        [Option(XmlFormType.Attribute)]
        private string Threshold
        {
            // Threshold is kept as the attribute text: no parsing or range check happens here, so
            // the string in the file is stored as it is.
            get
            {
                return Data.Threshold;
            }

            set
            {
                Data.Threshold = value;
            }
        }

        /// <summary>
        /// Gets or sets the confidence alarm.
        /// </summary>
        [Option(XmlFormType.Attribute)]
        private double CA_all
        {
            // The doubles are copied as written; nothing here derives one from another or from the
            // counts.
            get
            {
                return Data.CA_all;
            }

            set
            {
                Data.CA_all = value;
            }
        }

        /// <summary>
        /// Gets or sets the false alarm.
        /// </summary>
        [Option(XmlFormType.Attribute)]
        private double FA_all
        {
            get
            {
                return Data.FA_all;
            }

            set
            {
                Data.FA_all = value;
            }
        }

        /// <summary>
        /// Gets or sets the confidence rejection.
        /// </summary>
        [Option(XmlFormType.Attribute)]
        private double CR_all
        {
            get
            {
                return Data.CR_all;
            }

            set
            {
                Data.CR_all = value;
            }
        }

        /// <summary>
        /// Gets or sets false rejection.
        /// </summary>
        [Option(XmlFormType.Attribute)]
        private double FR_all
        {
            get
            {
                return Data.FR_all;
            }

            set
            {
                Data.FR_all = value;
            }
        }

        /// <summary>
        /// Gets or sets the confidence alarm in grammar.
        /// </summary>
        [Option(XmlFormType.Attribute)]
        private double CA_in
        {
            // In-grammar figures come as CA, FA and FR, and out-of-grammar figures as CR and FA,
            // matching the five counts below.
            get
            {
                return Data.CA_in;
            }

            set
            {
                Data.CA_in = value;
            }
        }

        /// <summary>
        /// Gets or sets the false alarm in grammar.
        /// </summary>
        [Option(XmlFormType.Attribute)]
        private double FA_in
        {
            get
            {
                return Data.FA_in;
            }

            set
            {
                Data.FA_in = value;
            }
        }

        /// <summary>
        /// Gets or sets false rejection in grammar.
        /// </summary>
        [Option(XmlFormType.Attribute)]
        private double FR_in
        {
            get
            {
                return Data.FR_in;
            }

            set
            {
                Data.FR_in = value;
            }
        }

        /// <summary>
        /// Gets or sets confidence rejection out of grammar.
        /// </summary>
        [Option(XmlFormType.Attribute)]
        private double CR_out
        {
            get
            {
                return Data.CR_out;
            }

            set
            {
                Data.CR_out = value;
            }
        }

        /// <summary>
        /// Gets or sets false alarm out of grammar.
        /// </summary>
        [Option(XmlFormType.Attribute)]
        private double FA_out
        {
            get
            {
                return Data.FA_out;
            }

            set
            {
                Data.FA_out = value;
            }
        }

        /// <summary>
        /// Gets or sets the number of CA in grammar processed.
        /// </summary>
        [Option(XmlFormType.Attribute)]
        private int CA_in_count
        {
            // CA_in_count is one of the five counts that AnalysisBaseConfig adds into
            // TotalUtterancesProcessed, but only when this bin is the first bin of the first
            // confidence threshold set.
            get
            {
                return Data.CA_in_count;
            }

            set
            {
                Data.CA_in_count = value;
            }
        }

        /// <summary>
        /// Gets or sets the number of FA in grammar processed.
        /// </summary>
        [Option(XmlFormType.Attribute)]
        private int FA_in_count
        {
            // FA_in_count and FR_in_count count toward the total, so the in-grammar figure works
            // out to CA_in_count + FA_in_count + FR_in_count.
            get
            {
                return Data.FA_in_count;
            }

            set
            {
                Data.FA_in_count = value;
            }
        }

        /// <summary>
        /// Gets or sets the number of FR in grammar processed.
        /// </summary>
        [Option(XmlFormType.Attribute)]
        private int FR_in_count
        {
            get
            {
                return Data.FR_in_count;
            }

            set
            {
                Data.FR_in_count = value;
            }
        }

        /// <summary>
        /// Gets or sets the number of CR out of grammar processed.
        /// </summary>
        [Option(XmlFormType.Attribute)]
        private int CR_out_count
        {
            // CR_out_count and FA_out_count together give OutOfGrammarProcessed; for example, 3
            // and 2 give 5 out-of-grammar utterances.
            get
            {
                return Data.CR_out_count;
            }

            set
            {
                Data.CR_out_count = value;
            }
        }

        /// <summary>
        /// Gets or sets the number of FA out grammar processed.
        /// </summary>
        [Option(XmlFormType.Attribute)]
        private int FA_out_count
        {
            // FA_out_count is counted both in the total and in the out-of-grammar figure, so the
            // in-grammar figure leaves it out.
            get
            {
                return Data.FA_out_count;
            }

            set
            {
                Data.FA_out_count = value;
            }
        }
    }
}
