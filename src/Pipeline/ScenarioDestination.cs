/*
 * Final stage that drains utterances from an input pipe into an output file through a
 * ScenarioWriter, then writes at most one analyzer result from an optional second pipe. The writer
 * is driven in a fixed order: BeginSave, BeginUtterances, SaveUtterance for each item,
 * EndUtterances, WriteAnalyzerResult, EndSave, and Close on every path once BeginSave has
 * succeeded. If the utterance token is cancelled before any utterance was written, the file is
 * deleted.
 */
using System;
using System.Collections.Concurrent;
using Microsoft.Speech.Tools.AppDev.Core;
using Microsoft.Speech.Tools.AppDev.Configuration;
using Microsoft.Speech.Tools.AppDev.Configuration.Xml;
using System.Globalization;
using System.IO;

namespace Microsoft.Speech.Tools.AppDev.Pipeline
{
    /// <summary>
    /// A final destination, this output engine takes utterances and writes them to an XML output file
    /// </summary>
    public class ScenarioDestination
    {
        /// <summary>
        /// Gets or sets the output filename where the utterances will be written
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// Configuration for the utterances to be analyzed
        /// </summary>
        public DestinationStageConfig<Utterance> Utterances { get; private set; }

        /// <summary>
        /// Configuration for the output of the AnalyzerResult for the complete utterance list
        /// </summary>
        public DestinationStageConfig<AnalyzerResult> AnalysisResult { get; private set; }

        /// <summary>
        /// Shared by every Execute call on this instance; a V1ScenarioWriter is used when none is
        /// supplied.
        /// </summary>
        private ScenarioWriter writer;

        /// <summary>
        /// Initializes a new instance of the <see cref="ScenarioDestination" /> class.
        /// </summary>
        /// <param name="writer">Specify the <see cref="ScenarioWriter" /> to use.  If null, defaults
        /// to a <see cref="V1ScenarioWriter" />.</param>
        public ScenarioDestination(ScenarioWriter writer = null)
        {
            this.writer = writer != null ? writer : new V1ScenarioWriter();
            Utterances = new DestinationStageConfig<Utterance>();
            AnalysisResult = new DestinationStageConfig<AnalyzerResult>();
        }

        /// <summary>
        /// An invalid configuration returns false without logging; AnalysisResult.InPipe may be
        /// null and is then skipped.
        /// </summary>
        private bool ValidateConfig()
        {
            if (Utterances.InPipe == null)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(FileName))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Pipeline stage. Execute the stage. Writes the input utterances to the designated
        /// output file.
        /// </summary>
        /// <param name="log">Where status and error output should be logged</param>
        /// <returns><c>false</c> if an error occurred during execution</returns>
        public virtual bool Execute(IAppDevToolsLog log)
        {
            if (log == null)
            {
                throw new ArgumentNullException("log");
            }

            // Check for config errors outside of the try-catch-finallly cleanup where we
            // might destroy the validity of the output file on what should have 
            // been a precondition failure
            if (!this.ValidateConfig())
            {
                return false;
            }

            ScenarioWriter writer = this.writer;
            try
            {
                // A failure here returns before the try/finally below, so Close and the delete
                // logic never run on a file that was not opened.
                writer.BeginSave(this.FileName);
            }
            catch(Exception e)
            {
                AppDevToolsLogExtendedInfo info = new AppDevToolsLogExtendedInfo(e);
                info.SourceUri = this.FileName;
                log.LogMessage(
                    String.Format(CultureInfo.InvariantCulture, "Problem creating output file: {0}", e.Message),
                    LogSeverity.CriticalError,
                    info);
                return false;
            }

            bool success = false;
            bool utteranceSaved = false;

            try
            {
                writer.BeginUtterances();
                // Blocks until an item arrives or the producer calls CompleteAdding. If the token
                // is cancelled while waiting, the enumerable throws OperationCanceledException,
                // which the catch below logs as a critical error.
                foreach (var utterance in Utterances.InPipe.GetConsumingEnumerable(Utterances.CancellationToken))
                {
                    // Cancellation seen after an item was taken drops that item, and the finally
                    // block still closes the writer.
                    if (Utterances.CancellationToken.IsCancellationRequested)
                    {
                        // if no utterance has been written yet, the file is
                        // deleted by the finally{} block below
                        return false;
                    }
                    else if (utterance != null)
                    {
                        writer.SaveUtterance(utterance);
                        // Set after the first written utterance; from then on a cancelled run
                        // keeps the partial file instead of deleting it.
                        utteranceSaved = true;
                    }
                }

                writer.EndUtterances();

                // Read only after the utterance pipe is finished, so the result follows all
                // utterances in the file.
                if (this.AnalysisResult.InPipe != null)
                {
                    int count = 0;
                    foreach(var result in this.AnalysisResult.InPipe.GetConsumingEnumerable(
                                                                            AnalysisResult.CancellationToken))
                    {
                        // Only the first result is written; any later ones are still taken from
                        // the pipe and each one is logged at VerboseInfo.
                        if (count == 0)
                        {
                            writer.WriteAnalyzerResult(result);
                        }
                        else
                        {
                            // We handle the first AR, but say so only if we see more than one AR
                            AppDevToolsLogExtendedInfo info = new AppDevToolsLogExtendedInfo()
                                    {
                                        SourceUri = FileName
                                    };
                            log.LogMessage(
                                "Internal error: multiple AnalyzerResults returned",
                                LogSeverity.VerboseInfo,
                                info);
                        }

                        count++;
                    }
                }

                writer.EndSave();
                // Reached only if every writer call succeeded and neither enumeration was
                // cancelled.
                success = true;
            }
            catch(Exception e)
            {
                log.LogMessage(e, LogSeverity.CriticalError);
            }
            finally
            {
                // Close runs on success, on a caught exception and on the early return alike.
                writer.Close();
                // Deletes the file only when the run was cancelled before any utterance was saved,
                // for example when another stage fails while this one waits for its first item.
                // Every other outcome, including a logged exception, keeps the file; the summary
                // line is logged only when the whole file was written.
                if (this.Utterances.CancellationToken.IsCancellationRequested && (!utteranceSaved))
                {
                    try
                    {
                        File.Delete(this.FileName);
                    }
                    catch(Exception e)
                    {
                        log.LogMessage(e, LogSeverity.CriticalError);
                    }
                }
                else if (success)
                {
                    log.LogMessage(
                        String.Format(
                            CultureInfo.InvariantCulture,
                            "Successfully output details to \"{0}\"",
                            FileName),
                        LogSeverity.Summary, null);
                }
            }

            return success;
        }
    }
}
