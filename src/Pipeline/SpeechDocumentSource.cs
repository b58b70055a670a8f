/*
 * Source stage that is its own configuration: it inherits the utterance OutPipe and
 * CancellationToken and adds a second pipe for analyzer results. Execute walks the given documents
 * in order, adds each document's utterances and then its analyzer result, if it has one, and
 * completes both pipes at the end whatever the outcome.
 */
using Microsoft.Speech.Tools.AppDev.Configuration;
using Microsoft.Speech.Tools.AppDev.Core;
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Microsoft.Speech.Tools.AppDev.Pipeline
{
    /// <summary>
    /// A source engine that takes a set of SpeechDocument objects and enumerates 
    /// over their utterances collections and potentially over EMMA analyzer information.
    /// </summary>
    public class SpeechDocumentSource : SourceStageConfig<Utterance>
    {
        /// <summary>
        /// Gets the configuration for the analyzer results read from the documents
        /// </summary>
        public SourceStageConfig<AnalyzerResult> Result { get; private set; }

        /// <summary>
        /// Kept as passed; an empty params list makes Execute complete both pipes with nothing in
        /// them and return true.
        /// </summary>
        private SpeechDocument[] inputFiles;

        /// Creates a new Source stage. Uses a set of <see cref="SpeechDocument" />  objects as its source
        /// of utterances.
        public SpeechDocumentSource(params SpeechDocument[] inputFiles)
        {
            // Both pipes are bounded by PipeCapacity, so Add blocks while a consumer falls behind,
            // until there is room or the pipe's token is cancelled.
            OutPipe = new BlockingCollection<Utterance>(AppDevToolsEnvironment.PipeCapacity);
            this.inputFiles = inputFiles;
            this.Result = new SourceStageConfig<AnalyzerResult>();
            this.Result.OutPipe = new BlockingCollection<AnalyzerResult>(AppDevToolsEnvironment.PipeCapacity);
        }

        /// Execute the stage
        public bool Execute(IAppDevToolsLog log)
        {
            if (log == null)
            {
                throw new ArgumentNullException("log");
            }

            bool success = false;

            try
            {
                foreach(SpeechDocument speechDocument in this.inputFiles)
                {
                    if (CancellationToken.IsCancellationRequested)
                    {
                        return false;
                    }

                    foreach (Utterance utterance in speechDocument.GetUtterances())
                    {
                        if (CancellationToken.IsCancellationRequested)
                        {
                            return false;
                        }
                        OutPipe.Add(utterance, CancellationToken);
                    }

                    // Documents without an analyzer result add nothing, so the result pipe can
                    // hold fewer items than there are documents.
                    AnalyzerResult analyzerResult = speechDocument.GetAnalyzerResult();
                    if (analyzerResult != null)
                    {
                        this.Result.OutPipe.Add(analyzerResult, this.Result.CancellationToken);
                    }
                }

                success = true;
            }
            catch (Exception e)
            {
                log.LogMessage(e, LogSeverity.CriticalError);
            }
            finally
            {
                // Completing both pipes, even after an error or cancel, lets consumers'
                // enumerations end.
                this.OutPipe.CompleteAdding();
                this.Result.OutPipe.CompleteAdding();
            }

            return success;
        }
    }
}
