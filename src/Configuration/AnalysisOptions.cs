/*
 * Analysis settings: flags for character error and word-break alignment, plus optional insertion,
 * deletion and substitution penalties.
 */
namespace Microsoft.Speech.Tools.AppDev.Configuration
{
    public class AnalysisOptions
    {
        public bool CharacterError { get; set; }

        public bool AlignWordBreaks { get; set; }

        public double? InsertionPenalty { get; set; }

        public double? DeletionPenalty { get; set; }

        public double? SubstitutionPenalty { get; set; }
    }
}
