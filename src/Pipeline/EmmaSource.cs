/*
 * Loads utterances from EMMA result files and feeds them into a pipeline. EmmaSourceConfig names
 * the files as paths or wildcards in In and provides the OutPipe and the cancellation token.
 * Execute validates the config, expands each pattern to files in one directory, opens each file as
 * an EmmaDocument and pushes its utterances into OutPipe through ProcessGroup. A failure in one
 * file is logged and the next file is tried. OutPipe, when set, is marked complete on every exit
 * so consumers of the pipe can finish.
 */
namespace Microsoft.Speech.Tools.AppDev.Pipeline
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Threading;
    using Microsoft.Speech.Tools.AppDev.Configuration;
    using Microsoft.Speech.Tools.AppDev.Emma;

    /// <summary>
    /// Stage configuration for Emma Source stage. An Emma source stage "In" a list of 
    /// file names/wildcards and reads the Emma document and pushes each 
    /// utterance as TOutput (Utterance) to the OutPipe property of the BaseStageConfig object.
    /// </summary>
    public class EmmaSourceConfig : SourceStageConfig<Utterance>
    {
        /// <summary>
        /// Gets or sets list of file names/wildcards to source.
        /// </summary>
        public IList<string> In { get; set; }
    }

    /// <summary>
    /// Pipeline stage that source emma utterance from list of emma doc given
    /// in pattern matching rules.
    /// </summary>
    public class EmmaSource
    {
        /// <summary>
        /// Gets or sets logging interface.
        /// </summary>
        private IAppDevToolsLog Log { get; set; }

        /// <summary>
        /// Gets or sets configuration containing pipeline provider, 
        /// utterances and logging interface
        /// </summary>
        private EmmaSourceConfig Config { get; set; }

        /// <summary>
        /// Validates the configuration values from app.config
        /// </summary>
        /// <param name="config">Emma source configuration settings</param>
        /// <param name="log">Logging interface</param>
        /// <returns>True if Emma source configuration has no errors, otherwise false.</returns>
        private bool ValidateConfig(EmmaSourceConfig config, IAppDevToolsLog log)
        {
            // Both checks log a critical error and stop at the first failure, so a config missing
            // both reports only OutPipe.
            if (config.OutPipe == null)
            {
                log.LogMessage("OutPipe is required", LogSeverity.CriticalError, null);
                return false;
            }

            if (config.In == null)
            {
                log.LogMessage("In is required", LogSeverity.CriticalError, null);
                return false;
            }

            return true;
        }

        /// <summary>
        /// The main execution of the Emma Source stage.
        ///
        /// This method parses the list of emma document given in pattern matching rules and look
        /// for the utterance elements and pushes it to the BaseStageConfig.OutPipe.
        /// </summary>
        /// <param name="config">Emma source configuration settings</param>
        /// <param name="log">Logging interface</param>
        /// <returns>True if Emma source successfully parse the emma document, otherwise false.</returns>
        public bool Execute(EmmaSourceConfig config, IAppDevToolsLog log)
        {
            // Null arguments throw, while an invalid config is only logged and reported by
            // returning false.
            if (log == null)
            {
                throw new ArgumentNullException("log");
            }

            if (config == null)
            {
                throw new ArgumentNullException("config");
            }

            if (!this.ValidateConfig(config, log))
            {
                if (config.OutPipe != null)
                {
                    config.OutPipe.CompleteAdding();
                }

                return false;
            }

            // set configuration and log
            this.Config = config;
            this.Log = log;

            // total counts input items: one per matched file plus one per pattern that matched
            // nothing. processed counts files read without an exception.
            int total = 0;
            int processed = 0;
            bool success = false;

            try
            {
                List<string> fileNameList = new List<string>();

                foreach (string fileNamePattern in this.Config.In)
                {
                    // Cancellation returns false; the finally block still completes OutPipe and
                    // logs the summary.
                    if (Config.CancellationToken.IsCancellationRequested)
                    {
                        return false;
                    }

                    // Example: data\*.xml searches the full path of data for *.xml, while a bare
                    // *.xml has no directory part and searches the current directory. Wildcards
                    // work only in the file name, and subdirectories are not searched.
                    string directory = Path.GetDirectoryName(fileNamePattern);
                    directory = Path.GetFullPath(string.IsNullOrEmpty(directory) ? "." : directory);
                    string fileName = Path.GetFileName(fileNamePattern);

                    string[] fileNames = Directory.GetFiles(directory, fileName, SearchOption.TopDirectoryOnly);
                    if (fileNames.Length == 0)
                    {
                        Log.LogMessage(
                            string.Format(CultureInfo.InvariantCulture, "{0}: cannot open file", fileNamePattern),
                            LogSeverity.CriticalError,
                            null);
                      
                        // A pattern that matched nothing counts toward total but never toward
                        // processed. Example: one pattern matching 3 files plus one matching none
                        // gives total 4 and, if all three load, Processed 3/4.
                        total++;
                    }
                    else
                    {
                        fileNameList.AddRange(fileNames);
                    }
                }

                total += fileNameList.Count;

                foreach (string fileName in fileNameList)
                {
                    if (Config.CancellationToken.IsCancellationRequested)
                    {
                        return false;
                    }

                    // Declared outside the try and passed by ref, so the finally message reports
                    // how many utterances were pushed even when a document fails partway.
                    int utteranceCount = 0;
                    try
                    {
                        EmmaDocument emmaDocument = new EmmaDocument(fileName, Log);
                        // process emma document
                        ProcessGroup(emmaDocument, ref utteranceCount);
                        // A cancel seen inside ProcessGroup leaves the file partly pushed, so it
                        // does not count as processed.
                        if (Config.CancellationToken.IsCancellationRequested)
                        {
                            return false;
                        }

                        processed++;
                    }
                    catch (Exception ex)
                    {
                        // Errors are handled per file: the message is logged, processed stays
                        // unchanged and the loop goes on with the next file.
                        Log.LogMessage(fileName + ": " + ex.Message, LogSeverity.CriticalError, null);
                    }
                    finally
                    {
                        Log.LogMessage(
                            string.Format(
                                CultureInfo.InvariantCulture,
                                "{0}: {1} utterances read",
                                fileName,
                                utteranceCount),
                            LogSeverity.Progress,
                            null);
                    }
                }
                // A cancel that made the last file's Add throw still ends the run as failed.
                success = !Config.CancellationToken.IsCancellationRequested;
            }
            catch (Exception ex)
            {

                // Reached for errors outside a single file's processing, such as a directory that
                // cannot be listed; success then stays false.
                Log.LogMessage(ex, LogSeverity.CriticalError);
            }
            finally
            {
                // Completing OutPipe here tells consumers no more utterances will come, whatever
                // the outcome.
                this.Config.OutPipe.CompleteAdding();
                Log.LogMessage(
                    string.Format(CultureInfo.InvariantCulture, "Processed {0}/{1} input files", processed, total),
                    LogSeverity.Summary,
                    null);
            }

            return success;
        }

        /// <summary>
        /// Pushes the utterances of an emma document to the output pipe
        /// </summary>
        private void ProcessGroup(EmmaDocument doc, ref int utteranceCount)
        {
            foreach (Utterance utterance in doc.GetUtterances())
            {
                // Cancellation stops silently here; Execute notices it when this returns and
                // returns false.
                if (Config.CancellationToken.IsCancellationRequested)
                {
                    return;
                }
                Interlocked.Increment(ref utteranceCount);
                // The counter is raised before Add. Add is given the token, so on a full bounded
                // pipe it blocks until there is room or the token is canceled.
                this.Config.OutPipe.Add(utterance, this.Config.CancellationToken);
            }
        }
    }
}
