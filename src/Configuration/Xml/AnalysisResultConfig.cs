/*
 * Reads and writes the whole analysis section. The top-level results form the default group, and
 * each Group child element adds a named dialog-state group. The inherited load builds the default
 * group in base.Data, which is then wrapped in an AnalyzerResult. On save, the default group is
 * pushed back into base.Data before the inherited save runs.
 */
namespace Microsoft.Speech.Tools.AppDev.Configuration.Xml
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Class that represents a configuration file for the configuration tool.
    /// request information for a recognition operation.
    /// </summary>
    internal class AnalysisResultConfig : AnalysisBaseConfig
    {
        /// <summary>
        /// Gets or sets the result of analyzing a collection of utterances.
        /// </summary>
        /// <value>
        /// The result of analyzing a collection of utterances.
        /// </value>
        internal new AnalyzerResult Data { get; set; }

        /// <summary>
        /// Gets or sets errors and confidence information grouped by dialog state tags.
        /// </summary>
        /// <value>
        /// A mapping of dialog state tags to utterance analysis result information.
        /// </value>
        [Option("Group")]
        private IList<AnalysisGroupConfig> Groups { get; set; }

        /// <summary>
        /// Called after the load operation has completed.  Reads and validates configuration
        /// information.
        /// </summary>
        /// <param name="baseUri">The base URI of the current speech object.</param>
        protected override void OnLoadComplete(Uri baseUri)
        {
            base.OnLoadComplete(baseUri);

            Data = new AnalyzerResult();
            Data.DefaultGroup = base.Data;
            if (Groups != null)
            {
                foreach (var group in Groups)
                {
                    // Each group name becomes a key, and group.Data was built by the same
                    // inherited load running on the AnalysisGroupConfig.
                    Data.DialogStateGroups.Add(group.Name, group.Data);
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
            // This assignment must come first, because the inherited OnSave builds every top-level
            // element from base.Data.
            base.Data = Data.DefaultGroup;
            base.OnSave(baseUri);

            Groups = new List<AnalysisGroupConfig>();
            var sortedGroupNames = new List<string>(Data.DialogStateGroups.Keys);
            // Groups are saved in name order using the default string comparer, so the order in
            // the file does not depend on the collection's order.
            sortedGroupNames.Sort();
            foreach (var name in sortedGroupNames)
            {
                Groups.Add(new AnalysisGroupConfig() { Name = name, Data = Data.DialogStateGroups[name] });
            }
        }

    }
}
