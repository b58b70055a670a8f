/*
 * Wraps a scenario's utterances and recognizer configuration. The public constructor stores a
 * sequence that GetUtterances returns as given, while the protected one leaves it null for
 * subclasses that override GetUtterances. The base analyzer result is null and Dispose does
 * nothing, so readers holding resources override them.
 */
using System;
using System.Collections.Generic;

namespace Microsoft.Speech.Tools.AppDev.Core
{
    public class SpeechDocument : IDisposable
    {
        private IEnumerable<Microsoft.Speech.Tools.AppDev.Configuration.Utterance> defaultUtterances;

        public SpeechDocument(IEnumerable<Microsoft.Speech.Tools.AppDev.Configuration.Utterance> utterances)
        {
            this.defaultUtterances = utterances;
        }

        protected SpeechDocument()
        {
        }

        public RecoRequestInfo GlobalRequestInfo
        {
            get
            {
                // With no Configuration there is no global request info, so callers must handle
                // null.
                if (this.Configuration == null)
                {
                    return null;
                }

                return this.Configuration.RequestInfo;
            }
        }

        public Microsoft.Speech.Tools.AppDev.Configuration.AppDevToolsProvider Configuration { get; set; }

        public IList<Tools.AppDev.Configuration.AppDevToolsProvider> ConfigurationSet { get; set; }

        public virtual IEnumerable<Microsoft.Speech.Tools.AppDev.Configuration.Utterance> GetUtterances()
        {
            return this.defaultUtterances;
        }

        public virtual Microsoft.Speech.Tools.AppDev.Configuration.AnalyzerResult GetAnalyzerResult()
        {
            return null;
        }

        public virtual void Dispose()
        {
        }
    }
}
