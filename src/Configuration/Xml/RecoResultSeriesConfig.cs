/*
 * Maps a series of recognition results, which holds a Type attribute and Result elements, to a
 * RecoResultSeries held in Data. Loading adds each result whose RecoResultConfig produced Data, in
 * file order. Saving wraps each result of Data in a new RecoResultConfig.
 */
namespace Microsoft.Speech.Tools.AppDev.Configuration.Xml
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Xml;

    /// <summary>
    /// Class that represents a configuration file for the configuration tool.
    /// request information for a recognition operation.
    /// </summary>
    internal class RecoResultSeriesConfig : ConfigurationFile
    {
        /// <summary>
        /// Gets or sets the recognition results.
        /// </summary>
        internal RecoResultSeries Data { get; set; }

        /// <summary>
        /// Gets or sets the type of the recognition result series.
        /// </summary>
        [Option(XmlFormType.Attribute)]
        internal string Type { get; set; }

        /// <summary>
        /// Gets or sets the recognition results of the series.
        /// </summary>
        [Option("Result")]
        internal IList<RecoResultConfig> RecoResultSet { get; set; }

        /// <summary>
        /// Called after the load operation has completed.  Reads and validates configuration
        /// information.
        /// </summary>
        /// <param name="baseUri">The base URI of the current speech object.</param>
        protected override void OnLoadComplete(Uri baseUri)
        {
            base.OnLoadComplete(baseUri);
            Data = new RecoResultSeries();
            // A series with no Result elements still gets an empty RecoResultSeries, so Data is
            // not null after load.
            if (RecoResultSet != null)
            {
                foreach (var recoResult in RecoResultSet)
                {
                    // A result whose RawData was missing or failed to parse has null Data and is
                    // dropped, so the series can hold fewer results than the file contains.
                    if (recoResult.Data != null)
                    {
                        Data.AddRecoResult(recoResult.Data);
                    }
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
            // A null Data sets the list to null, so no Result elements are produced.
            if (Data == null)
            {
                RecoResultSet = null;
                return;
            }

            RecoResultSet = new List<RecoResultConfig>();
            // Results are written in the series' enumeration order.
            foreach (var recoResult in Data)
            {
                RecoResultSet.Add(new RecoResultConfig { Data = recoResult });
            }
        }
    }
}
