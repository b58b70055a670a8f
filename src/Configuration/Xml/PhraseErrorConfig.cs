/*
 * Converts a phrase or semantic error section, with phrase count, correct, incorrect and rate
 * attributes, to and from a PhraseError. Both directions turn null into null, so a missing section
 * stays missing.
 */
namespace Microsoft.Speech.Tools.AppDev.Configuration.Xml
{
    using System;

    /// <summary>
    /// Class that represents a configuration file for the configuration tool.
    /// request information for a recognition operation.
    /// </summary>
    internal class PhraseErrorConfig : ConfigurationFile
    {
        [Option(XmlFormType.Attribute)]
        private int PhraseCount { get; set; }

        [Option(XmlFormType.Attribute)]
        private int Correct { get; set; }

        [Option(XmlFormType.Attribute)]
        private int Incorrect { get; set; }

        [Option(XmlFormType.Attribute)]
        private double Rate { get; set; }

        /// <summary>
        /// Builds the PhraseError from the correct and incorrect counts.
        /// </summary>
        internal static PhraseError Create(PhraseErrorConfig config)
        {
            if (config == null)
            {
                return null;
            }

            return new PhraseError { Correct = config.Correct, Incorrect = config.Incorrect };
        }

        internal static PhraseErrorConfig OnSave(PhraseError phraseError)
        {
            if (phraseError == null)
            {
                return null;
            }

            // The save side copies all four values from the PhraseError, including its phrase
            // count and rate.
            return new PhraseErrorConfig
                       {
                           PhraseCount = phraseError.PhraseCount,
                           Correct = phraseError.Correct,
                           Incorrect = phraseError.Incorrect,
                           Rate = phraseError.Rate
                       };
        }
    }
}
