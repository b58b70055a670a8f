// Example caller of the library: loads a recognizer configuration, dumps it, runs a scenario or
// EMMA file through a pipeline that scores each utterance's word error rate, and writes the
// scored utterances to a scenario file.
namespace RecoExample
{
    using System;
    using System.Collections.Concurrent;
    using System.ComponentModel.Composition;
    using Microsoft.Speech.Tools.AppDev;
    using Microsoft.Speech.Tools.AppDev.Configuration;
    using Microsoft.Speech.Tools.AppDev.Core;
    using Microsoft.Speech.Tools.AppDev.Emma;
    using Microsoft.Speech.Tools.AppDev.GrammarTuning;
    using Microsoft.Speech.Tools.AppDev.Pipeline;

    /// <summary>
    /// The recognizer provider this caller hands in, named by type="example" in RecoConfig.xml.
    /// </summary>
    [Export(typeof(ProviderConfigBase))]
    [ExportMetadata("Token", "example")]
    [ExportMetadata("Version", "1.0")]
    public class ExampleProvider : ProviderConfigBase
    {
        public override T CreateInstance<T>(AppDevToolsProvider providerConfig, IAppDevToolsLog log)
        {
            return null;
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            // Exit codes: 2 for a wrong argument count, 1 when the configuration or input cannot
            // be loaded or a pipeline stage reports an error, and 0 otherwise.
            if (args.Length != 3)
            {
                Console.Error.WriteLine("Usage: RecoExample <RecoConfig.xml> <scenario or EMMA file> <output scenario file>");
                return 2;
            }

            var log = new ConsoleLogger();
            // A null result is taken as a failed load. The run ends with exit code 1 before
            // anything is dumped.
            AppDevToolsProvider config = ConsoleApplication<AppDevToolsProvider>.GetAppDevToolsProvider(args[0], log);
            if (config == null)
            {
                return 1;
            }

            config.Dump(log);
            // The EMMA factory is added before the reader is created below, so that CreateReader
            // has it available for EMMA input.
            SpeechDocumentFactory.AddFactory(new EmmaDocumentFactory(log));
            // A configuration without AnalysisOptions is scored with a default-constructed
            // AnalysisOptions instead of failing on null.
            var wordErrorRate = new WordErrorRateHelper(config.RequestInfo.AnalysisOptions ?? new AnalysisOptions());

            var pipeline = new PipelineManager(log);
            SpeechDocument input;
            try
            {
                // Any failure to open the input is logged as a critical error and ends the run
                // with exit code 1, before any pipeline task has been registered.
                input = SpeechDocumentFactory.CreateReader(args[1]);
            }
            catch (Exception e)
            {
                log.LogMessage(e, LogSeverity.CriticalError);
                return 1;
            }

            // The input document stays open until RunToCompletion returns, because the source
            // stage reads from it while the pipeline runs.
            using (input)
            {
                // The source and its analysis result share the pipeline's cancellation token, so
                // cancelling the pipeline reaches both of them.
                var source = new SpeechDocumentSource(input) { CancellationToken = pipeline.CancellationToken };
                source.Result.CancellationToken = pipeline.CancellationToken;
                // The scoring stage takes the source as its input and writes to its own
                // BlockingCollection, which the destination is connected to on the next lines.
                var scoring = new TransformationStageConfig<Utterance, Utterance>(source) { OutPipe = new BlockingCollection<Utterance>() };
                var destination = new ScenarioDestination { FileName = args[2] };
                destination.Utterances.Connect(scoring);
                destination.AnalysisResult.Connect(source.Result);

                pipeline.CreateAndRegisterTask(source.Execute, log);
                pipeline.CreateAndRegisterTask<TransformationStageConfig<Utterance, Utterance>>(
                    (stage, stageLog) =>
                    {
                        // GetConsumingEnumerable blocks until an utterance arrives and ends when
                        // the source completes adding. Cancelling the token ends it with an
                        // OperationCanceledException instead.
                        foreach (Utterance utterance in stage.InPipe.GetConsumingEnumerable(stage.CancellationToken))
                        {
                            // An utterance with no recognition result is scored against empty text
                            // rather than skipped, so it is still passed on to the destination.
                            string recognized = utterance.Actual != null ? utterance.Actual.Text : string.Empty;
                            utterance.WordError = wordErrorRate.GetWordError(utterance.Transcript, recognized);
                            WordError error = utterance.WordError;
                            Console.WriteLine(
                                "{0}: WER {1:0.###} (S {2}, D {3}, I {4} of {5} words) \"{6}\" -> \"{7}\"",
                                utterance.Id, error.Rate, error.Substitutions, error.Deletions, error.Insertions, error.WordCount, utterance.Transcript, recognized);
                            stage.OutPipe.Add(utterance);
                        }

                        // Completing the output pipe lets a consumer that enumerates it with
                        // GetConsumingEnumerable finish. Without it that consumer would keep
                        // waiting for more utterances.
                        stage.OutPipe.CompleteAdding();
                        return true;
                    },
                    scoring);
                pipeline.CreateAndRegisterTask(destination.Execute, log);
                pipeline.RunToCompletion();
            }

            // Any error the pipeline recorded in a stage turns the exit code into 1.
            return pipeline.HasError ? 1 : 0;
        }
    }
}
