/*
 * Wraps a scenario's utterances and recognizer configuration. The public constructor stores a
 * sequence that GetUtterances returns as given, while the protected one leaves it null for
 * subclasses that override GetUtterances. The base analyzer result is null and Dispose does
 * nothing, so readers holding resources override them.
 */
using System;
using System.Collections.Generic;
using Microsoft.Speech.Tools.AppDev.Configuration;

namespace Microsoft.Speech.Tools.AppDev.Core
{
    public class SpeechDocument : IDisposable
    {
        private IEnumerable<Utterance> defaultUtterances;

        public SpeechDocument(IEnumerable<Utterance> utterances)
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

        public AppDevToolsProvider Configuration { get; set; }

        public IList<AppDevToolsProvider> ConfigurationSet { get; set; }

        public virtual IEnumerable<Utterance> GetUtterances()
        {
            return this.defaultUtterances;
        }

        public virtual AnalyzerResult GetAnalyzerResult()
        {
            return null;
        }

        public virtual void Dispose()
        {
        }
    }
}
