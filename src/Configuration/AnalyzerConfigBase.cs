/*
 * Base for analyzer configurations keyed by the name attribute, with Version as a further
 * attribute; its per-utterance and end-of-analysis hooks do nothing unless a subclass overrides
 * them.
 */
using System;

namespace Microsoft.Speech.Tools.AppDev.Configuration
{
    public abstract class AnalyzerConfigBase : DynamicConfiguration, IAnalysis
    {
        public const string CategoryName = "name";

        [OptionAttribute(XmlFormType.XmlAttribute, CategoryName)]
        public string Name { get; set; }

        [OptionAttribute(XmlFormType.XmlAttribute)]
        public string Version { get; set; }

        public virtual void UtteranceProcessed(Utterance utterance)
        {

        }

        public virtual void AnalysisFinished(AnalyzerResult analyzerResult)
        {

        }
    }
}
