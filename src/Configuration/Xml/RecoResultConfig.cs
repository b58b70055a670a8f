/*
 * Maps one recognition result element to a RecoResult held in Data. On load, Data is rebuilt only
 * from the text of the RawData element, parsed as a WebRecoEmma, and the Alternate list is
 * discarded. On save, RawData and the Alternate elements are regenerated from Data.
 */
namespace Microsoft.Speech.Tools.AppDev.Configuration.Xml
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Xml;
    using System.Xml.Linq;

    /// <summary>
    /// Class that represents a configuration file for the configuration tool.
    /// request information for a recognition operation.
    /// </summary>
    internal class RecoResultConfig : ConfigurationFile
    {
        /// <summary>
        /// Gets or sets the recognition results.
        /// </summary>
        internal RecoResult Data { get; set; }

        /// <summary>
        /// Gets or sets the recognition result alternates.
        /// </summary>
        [Option("Alternate")]
        internal IList<AlternateConfig> AlternateList { get; set; }

        /// <summary>
        /// Gets or sets the raw recognition data.
        /// </summary>
        [Option(XmlFormType.Element)]
        [SuppressMessage("Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays", Justification = "Type declared as external type.")]
        internal XElement RawData { get; set; }

        /// <summary>
        /// Called after the load operation has completed.  Reads and validates configuration
        /// information.
        /// </summary>
        /// <param name="baseUri">The base URI of the current speech object.</param>
        protected override void OnLoadComplete(Uri baseUri)
        {
            base.OnLoadComplete(baseUri);

            // Data starts as null, so a missing, empty or unparsable RawData leaves no result, and
            // RecoResultSeriesConfig then skips this entry.
            Data = null;
            if (RawData != null && !String.IsNullOrEmpty(RawData.Value))
            {
                try
                {
                    // Any exception from parsing is caught, which leaves Data null, so one bad
                    // result does not stop the rest of the file from loading.
                    Data = new RecoResult(new WebRecoEmma(RawData.Value, new VoidLogger()));
                }
                catch
                {
                }
            }

            // Alternates are not kept from the file; on save they come from Data.
            AlternateList = null;
        }

        /// <summary>
        /// Called before the save operation is performed.  Performs any mapping from the
        /// the current speech object instance to the serialized data required for saving
        /// the element to disk.
        /// </summary>
        /// <param name="baseUri">The base URI of the current speech object.</param>
        protected override void OnSave(Uri baseUri)
        {
            base.OnSave(baseUri);

            // The raw text goes into a CDATA section in the current scenario namespace, so any
            // markup inside it is written as text. Data must not be null here.
            RawData = Data.RawData == null ? null : new XElement(XName.Get("RawData", ScenarioInfo.LatestNamespace), new XCData(Data.RawData));

            AlternateList = new List<AlternateConfig>();
            if (Data.Alternates != null)
            {
                foreach (var emmaPhrase in Data.Alternates)
                {
                    AlternateList.Add(new AlternateConfig { Data = emmaPhrase });
                }
            }
        }
    }
}
