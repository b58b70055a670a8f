/*
 * Maps one ConfidenceThreshold element, which holds a Type attribute and a list of Bin elements,
 * to an AnalysisConfidenceBins held in Data. The instance OnLoadComplete and OnSave convert
 * between the Bins list and Data. The static OnLoadComplete and OnSave convert whole lists of sets
 * for AnalysisBaseConfig. The Type text is kept only as the isSemantic flag, which is set before
 * Data is built on load and copied from Data before saving.
 */
namespace Microsoft.Speech.Tools.AppDev.Configuration.Xml
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// Class that represents a collection of confidence bins.
    /// </summary>
    internal class ConfidenceBinSetConfig : ConfigurationFile
    {
        /// <summary>
        /// Backs Type, and is true only for the text semantic, in any letter case.
        /// </summary>
        private bool isSemantic;

        /// <summary>
        /// Gets or sets the confidence bin result information. 
        /// </summary>
        /// <value>
        /// The confidence bin result information. 
        /// </value>
        internal AnalysisConfidenceBins Data { get; set; }

        /// <summary>
        /// Gets or sets the type of the confidence bin set, either "phrase" or "semantic".
        /// </summary>
        [Option(XmlFormType.Attribute)]
        private string Type
        {
            get
            {
                // Always written in lower case: a file reading Semantic is saved as semantic, and
                // any other text, such as an unknown word, is saved as phrase.
                return isSemantic ? "semantic" : "phrase";
            }

            set
            {
                // A null value compares unequal, so it selects phrase.
                this.isSemantic = string.Compare("semantic", value, StringComparison.OrdinalIgnoreCase) == 0;
            }
        }

        /// <summary>
        /// Gets or sets the confidence bin results.
        /// </summary>
        [Option("Bin")]
        private IList<ConfidenceBinConfig> Bins { get; set; }

        /// <summary>
        /// Converts from serialized format to non-serialized format.
        /// </summary>
        /// <param name="confidenceBinSetList">The list of bins in serialized format.</param>
        /// <returns> The list of bins in non-serialized format.</returns>
        internal static IList<AnalysisConfidenceBins> OnLoadComplete(IList<ConfidenceBinSetConfig> confidenceBinSetList)
        {
            // An empty list also yields null, so a caller can treat a non-null result as having at
            // least one set, as AnalysisBaseConfig does when it reads element 0.
            if (confidenceBinSetList == null || confidenceBinSetList.Count == 0)
            {
                return null;
            }

            var analysisConfigConfidenceList = new List<AnalysisConfidenceBins>();
            foreach (var binSetConfig in confidenceBinSetList)
            {
                analysisConfigConfidenceList.Add(binSetConfig.Data);
            }

            return analysisConfigConfidenceList;
        }

        /// <summary>
        /// Converts from non-serialized format to serialized format.
        /// </summary>
        /// <param name="confidenceBinSetList">The list of confidence bins.</param>
        /// <returns>The list of serialized format confidence bins.</returns>
        internal static IList<ConfidenceBinSetConfig> OnSave(IList<AnalysisConfidenceBins> confidenceBinSetList)
        {
            if (confidenceBinSetList == null || confidenceBinSetList.Count == 0)
            {
                return null;
            }

            var analysisConfigConfidenceList = new List<ConfidenceBinSetConfig>();
            foreach (var analysisConfidenceBins in confidenceBinSetList)
            {
                analysisConfigConfidenceList.Add(new ConfidenceBinSetConfig { Data = analysisConfidenceBins });
            }

            return analysisConfigConfidenceList;
        }

        /// <summary>
        /// Called after the load operation has completed.  Reads and validates configuration
        /// information.
        /// </summary>
        /// <param name="baseUri">The base URI of the current speech object.</param>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Pattern is clear; breaking up would be less clear.")]
        protected override void OnLoadComplete(Uri baseUri)
        {
            base.OnLoadComplete(baseUri);

            // Data is built after the base load, so isSemantic already reflects the Type
            // attribute.
            Data = new AnalysisConfidenceBins(isSemantic);
            // A set with no Bin elements still gets an empty Data, and AnalysisBaseConfig then
            // skips computing the totals.
            if (Bins != null)
            {
                foreach (var bin in Bins)
                {
                    Data.ConfidenceBins.Add(bin.Data);
                }
            }
        }

        /// <summary>
        /// Called before the save operation is performed.  Performs any mapping from the
        /// current speech object instance to the serialized data required for saving the
        /// element to disk.
        /// </summary>
        /// <param name="baseUri">The base URI of the current speech object.</param>
        protected override void OnSave(Uri baseUri)
        {
            base.OnSave(baseUri);
            // isSemantic is refreshed from Data so that the Type getter writes the flag of the set
            // being saved.
            isSemantic = Data.IsSemantic;
            // Bins is rebuilt on every save with one ConfidenceBinConfig per bin, in order, so
            // Data.ConfidenceBins must not be null.
            Bins = new List<ConfidenceBinConfig>();
            foreach (var bin in Data.ConfidenceBins)
            {
                Bins.Add(new ConfidenceBinConfig { Data = bin });
            }
        }
    }
}
