/*
 * First stage that reads utterances from an XML speech document into the configured output pipe,
 * optionally stopping at a maximum count. The configuration is checked, the reader opened, and
 * utterances are added one at a time while the token is polled. At the end the pipe is marked
 * complete, so downstream stages can finish their enumerations. Open and read failures are logged
 * and reported as a false return.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using Microsoft.Speech.Tools.AppDev.Core;
using Microsoft.Speech.Tools.AppDev.Configuration;
using Microsoft.Speech.Tools.AppDev.Configuration.Xml;
using System.Xml;
using System.Globalization;

namespace Microsoft.Speech.Tools.AppDev.Pipeline
{
    /// <summary>
    /// Holds no state between calls; all input and output go through the ScenarioSourceConfig
    /// passed to Execute.
    /// </summary>
    public class ScenarioSource
    {
        /// <summary>
        /// The scenario source configuration
        /// </summary>
        public class ScenarioSourceConfig : SourceStageConfig<Utterance>
        {
            /// <summary>
            /// Gets or sets the Uri string specifying the XML input file URI.
            /// </summary>
            public string UriString { get; set; }

            /// <summary>
            /// Gets or sets a Nullable Int32 value indicating the maximum number of utterances to
            /// import from the input file.  If <c>null</c>, there is no maximum.
            /// </summary>
            public int? MaximumUtteranceCount { get; set; }
        }

        /// <summary>
        /// Returns false silently when there is no pipe to write to or no input URI.
        /// </summary>
        private bool ValidateConfig(ScenarioSourceConfig config)
        {
            if (config.OutPipe == null)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(config.UriString))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Pipeline stage. Execute the stage. Loads utterances from the XML file.
        /// </summary>
        /// <param name="config">Configuration parameters for this stage's execution</param>
        /// <param name="log">Where to log output and error messages</param>
        /// <returns><c>false</c> if an error occurred during execution</returns>
        public virtual bool Execute(ScenarioSourceConfig config, IAppDevToolsLog log)
        {
            if (log == null)
            {
                throw new ArgumentNullException("log");
            }

            if (config == null)
            {
                throw new ArgumentNullException("config");
            }

            if (!this.ValidateConfig(config))
            {
                if (config.OutPipe != null)
                {
                    config.OutPipe.CompleteAdding();
                }

                return false;
            }

            SpeechDocument speechDoc = null;
            // This return and the open failures below all return before the try/finally, so each
            // completes OutPipe itself, letting a consumer waiting on it end its enumeration.
            try
            {
                speechDoc = SpeechDocumentFactory.CreateReader(config.UriString, true);
            }
            catch(XmlException xmlerror)
            {
                // An XmlException is logged as it is; other errors get the input URI attached as
                // extended info.
                log.LogMessage(xmlerror, LogSeverity.CriticalError);
                config.OutPipe.CompleteAdding();
                return false;
            }
            catch (Exception error)
            {
                AppDevToolsLogExtendedInfo info = new AppDevToolsLogExtendedInfo(error);
                info.SourceUri = config.UriString;
                log.LogMessage(
                    String.Format(CultureInfo.InvariantCulture, "Problem reading input file: {0}", error.Message),
                    LogSeverity.CriticalError,
                    info);
                config.OutPipe.CompleteAdding();
                return false;
            }

            int count = 0;
            bool success = false;

            try
            {
                foreach (Utterance utterance in speechDoc.GetUtterances())
                {
                    // Cancellation returns false, but the finally block still completes the pipe
                    // and logs the count.
                    if (config.CancellationToken.IsCancellationRequested)
                    {
                        return false;
                    }
                    else if (config.MaximumUtteranceCount != null 
                        && count >= config.MaximumUtteranceCount)
                    {
                        // Max utterance input: stop processing before hitting maximum
                        break;
                    }
                    else
                    {
                        // Add blocks while a bounded pipe is full, until there is room or the token
                        // is cancelled. The cap check above runs on the next item: with
                        // MaximumUtteranceCount 3, three adds bring count to 3 and the fourth
                        // utterance breaks the loop; with 0 nothing is added; with null the cap is
                        // never checked.
                        config.OutPipe.Add(utterance, config.CancellationToken);
                        count++;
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
                // Completing the pipe on every path lets the consumer's enumeration end after the
                // last item, also after an error or cancel; the summary below is logged in those
                // cases too, with the count actually added.
                config.OutPipe.CompleteAdding();
                if (config.MaximumUtteranceCount != null)
                {
                    // The second number is the configured cap, not the size of the file.
                    log.LogMessage(
                        String.Format(
                            CultureInfo.InvariantCulture, 
                            "Successfully read {0} utterances of {1} possible from {2}",
                            count,
                            config.MaximumUtteranceCount,
                            config.UriString),
                        LogSeverity.Summary, null);
                }
                else
                {
                    log.LogMessage(
                        String.Format(
                            CultureInfo.InvariantCulture, 
                            "Successfully read {0} utterances from {1}",
                            count,
                            config.UriString),
                        LogSeverity.Summary, null);
                }
            }

            return success;
        }
    }
}
