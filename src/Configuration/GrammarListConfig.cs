/*
 * Converts between Grammar XML elements and GrammarResource objects. After load, each Ref is
 * resolved against the base URI and its weight is copied when present, and a mix of weighted and
 * unweighted entries is rejected. Before save, the resources are written back as Grammar elements,
 * with Refs made relative when UseRelativePaths is set and weights written only when they differ.
 */
using System;
using System.Collections.Generic;

namespace Microsoft.Speech.Tools.AppDev.Configuration {
    /// <summary>
    /// Configuration object for a list of grammars. Reads and writes a serialized list of grammars.
    /// </summary>
    internal class GrammarListConfig : ConfigurationFile {
        [Option("Grammar")]
        internal IList<GrammarConfig> GrammarSet { get; set; }

        internal IList<GrammarResource> Data { get; set; }

        protected override void OnLoadComplete(Uri baseUri) {
            base.OnLoadComplete(baseUri);
            Data = new List<GrammarResource>();
            if (GrammarSet != null) {
                bool hasWeight = false;
                // Starts true and turns false at the first entry without a weight. Combined with
                // hasWeight, it detects a mix of weighted and unweighted entries.
                bool allHaveWeight = true;
                foreach (var grammarConfig in GrammarSet) {
                    // A relative Ref is resolved against baseUri; an absolute Ref is kept as is.
                    Uri grammarUri = new Uri(baseUri, grammarConfig.Ref);
                    GrammarResource grammar = new GrammarResource(grammarUri);

                    if (grammarConfig.Weight.HasValue) {
                        hasWeight = true;
                        grammar.GrammarWeight = grammarConfig.Weight.Value;
                    }
                    else {
                        allHaveWeight = false;
                    }
                    Data.Add(grammar);
                }
                // Checked after all entries are read. Either every entry has a weight or none
                // does.
                if (hasWeight && !allHaveWeight) {
                    throw new ToolsException("If one Grammar element contains a Weight attribute then so must all Grammar elements");
                }
            }
        }

        protected override void OnSave(Uri baseUri) {
            base.OnSave(baseUri);
            // No resources means no Grammar elements are written.
            if (Data == null || Data.Count == 0) {
                this.GrammarSet = null;
                return;
            }

            this.GrammarSet = new List<GrammarConfig>();
            // Weights are written only if some entry differs from the first, which keeps saved
            // files within the all-or-none rule checked on load. For example, 1, 1, 1 writes no
            // weights, while 1, 0.5 writes both.
            float firstWeight = Data[0].GrammarWeight;
            bool sameWeights = true;
            for (int i = 1; i < Data.Count; i++) {
                if (Data[i].GrammarWeight != firstWeight) {
                    sameWeights = false;
                    break;
                }
            }

            foreach (var grammar in Data) {
                // When UseRelativePaths is set, the Ref is made relative to baseUri, the reverse
                // of the resolution done on load.
                GrammarConfig grammarConfig = new GrammarConfig {Ref = (this.UseRelativePaths ? baseUri.MakeRelativeUri(grammar.Uri) : grammar.Uri).ToString()};
                if (!sameWeights) {
                    grammarConfig.Weight = grammar.GrammarWeight;
                }
                GrammarSet.Add(grammarConfig);
            }
        }
    }
}
