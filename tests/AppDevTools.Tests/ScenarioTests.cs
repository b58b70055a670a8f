/*
 * Tests reading and writing scenario files in the current and V1 formats, and the pipeline that
 * moves utterances from a source through a stage into a ScenarioDestination. String helpers build
 * scenario XML whose recognition results are EMMA documents embedded as CDATA. Read opens any
 * supported file through SpeechDocumentFactory and returns its utterances. RunPipeline wires a
 * source, a transformation stage and a destination through BlockingCollection pipes that share the
 * PipelineManager's cancellation token. The later tests check order, failure and cancellation in
 * PipelineManager, FlowRegulator and ScenarioSource.
 */
namespace AppDevTools.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Microsoft.Speech.Tools.AppDev;
    using Microsoft.Speech.Tools.AppDev.Configuration;
    using Microsoft.Speech.Tools.AppDev.Configuration.Xml;
    using Microsoft.Speech.Tools.AppDev.Core;
    using Microsoft.Speech.Tools.AppDev.Pipeline;
    using Xunit;

    public class ScenarioTests
    {
        /// <summary>
        /// string.Format fills {0} with the interpretation markup.
        /// </summary>
        private const string Emma = "<emma:emma version='1.0' xmlns:emma='http://www.w3.org/2003/04/emma'>{0}</emma:emma>";

        internal static string Result(string interpretations)
        {
            // The EMMA text goes inside CDATA, so its markup is kept as the Result's raw data and
            // not parsed as scenario elements. The Type attribute is required, as the error test
            // shows.
            return "<ResultSet Type='actual'><Result><RawData><![CDATA[" + string.Format(Emma, interpretations) + "]]></RawData></Result></ResultSet>";
        }

        internal static string Scenario(string utterances)
        {
            // The root carries the scenario namespace; a file whose root is in another namespace
            // is refused by the factory.
            return "<Scenario xmlns='http://schemas.vendor.example/speech/2011/01/tools/scenario'><UtteranceSet>" + utterances + "</UtteranceSet></Scenario>";
        }

        /// <summary>
        /// Utterance 2 has no transcript. Utterance 3 has a two-item n-best whose second alternate
        /// matches its transcript. All audio URIs are relative.
        /// </summary>
        internal static readonly string ThreeUtterances = Scenario(
            "<Utterance><Id>1</Id><Uri>audio/1.wav</Uri><Transcript>call home</Transcript>" +
            Result("<emma:interpretation id='i1' emma:confidence='0.9' emma:tokens='call home'/>") + "</Utterance>" +
            "<Utterance><Id>2</Id><Uri>audio/2.wav</Uri>" +
            Result("<emma:interpretation id='i1' emma:confidence='0.3' emma:tokens='stop'/>") + "</Utterance>" +
            "<Utterance><Id>3</Id><Uri>audio/3.wav</Uri><Transcript>call john</Transcript>" +
            Result("<emma:one-of id='n'><emma:interpretation id='i1' emma:confidence='0.8' emma:tokens='call jon'/>" +
                   "<emma:interpretation id='i2' emma:confidence='0.5' emma:tokens='call john'/></emma:one-of>") + "</Utterance>");

        internal static Utterance[] Read(string path)
        {
            // ToArray runs inside the using block, so every utterance is read before the reader is
            // disposed.
            using (SpeechDocument doc = SpeechDocumentFactory.CreateReader(path, false))
            {
                return doc.GetUtterances().ToArray();
            }
        }

        private static void AssertThreeUtterances(Utterance[] utterances, string dir)
        {
            Assert.Equal(new[] { "1", "2", "3" }, utterances.Select(u => u.Id));
            Assert.Equal(new[] { "call home", null, "call john" }, utterances.Select(u => u.Transcript));
            // Audio paths resolve against the scenario file's folder.
            Assert.Equal(Path.Combine(dir, "audio", "2.wav"), utterances[1].Audio.Uri.LocalPath);
            Assert.Equal(new[] { "call jon", "call john" }, utterances[2].Actual.Single().Alternates.Select(a => a.Token));
        }

        [Fact]
        public void ScenarioReadsAndWritesBackTheSameUtterances()
        {
            string path = ConfigurationTests.Write("in.scenario.xml", ThreeUtterances);
            string dir = Path.GetDirectoryName(path);
            Utterance[] utterances = Read(path);
            AssertThreeUtterances(utterances, dir);

            string output = Path.Combine(dir, "out.scenario.xml");
            // Replaces the first utterance's audio with a text-only resource, to check that text
            // audio is written and read back.
            utterances[0].Audio = new AudioResource("call home");
            // With relative paths, the output saved in the same folder still resolves the audio to
            // the same files.
            var writer = new ScenarioWriter { UseRelativePaths = true };
            writer.BeginSave(output);
            writer.BeginUtterances();
            foreach (Utterance utterance in utterances)
            {
                writer.SaveUtterance(utterance);
            }

            writer.EndUtterances();
            writer.EndSave();
            writer.Close();

            Utterance[] written = Read(output);
            AssertThreeUtterances(written, dir);
            Assert.Equal("call home", written[0].Audio.Text);
        }

        [Fact]
        public void V1ScenarioWithoutSemanticsIsWrittenBackWithItsAnalysisGroups()
        {
            string path = ConfigurationTests.Write("v1.xml", "<Scenario><Utterances><Utterance id='1'><TranscriptText>lights off</TranscriptText>" +
                "<RecoResultText>lights of</RecoResultText><RecoResultConfidence>0.7</RecoResultConfidence></Utterance></Utterances></Scenario>");
            // A hand-built summary with a default group and a "night" dialog-state group, each
            // with its own counts, to check that each group is written separately.
            var result = new AnalyzerResult { DefaultGroup = new AnalyzerGroupResult { WordError = new WordError { WordCount = 10 } } };
            result.DialogStateGroups.Add("night", new AnalyzerGroupResult { WordError = new WordError { WordCount = 4, Deletions = 3 } });

            string output = Path.Combine(Path.GetDirectoryName(path), "out.xml");
            var writer = new V1ScenarioWriter();
            writer.BeginSave(output);
            writer.BeginUtterances();
            // The V1 utterance has result text and confidence but no semantics.
            writer.SaveUtterance(Read(path).Single());
            writer.EndUtterances();
            writer.WriteAnalyzerResult(result);
            writer.EndSave();
            writer.Close();

            using (SpeechDocument doc = SpeechDocumentFactory.CreateReader(output, false))
            {
                Assert.Equal("lights of", doc.GetUtterances().Single().Actual.Single().Alternates.Single().Token);
                AnalyzerResult read = doc.GetAnalyzerResult();
                Assert.Equal(new[] { 10, 0 }, new[] { read.DefaultGroup.WordError.WordCount, read.DefaultGroup.WordError.Deletions });
                Assert.Equal(new[] { 4, 3 }, new[] { read.DialogStateGroups["night"].WordError.WordCount, read.DialogStateGroups["night"].WordError.Deletions });
            }
        }

        [Fact]
        public void ReaderErrorsCarryFileAndLine()
        {
            string path = ConfigurationTests.Write("bad.scenario.xml", Scenario("\n<Utterance><Id>1</Id><ConfigurationId>none</ConfigurationId></Utterance>"));
            var error = Assert.Throws<ToolsException>(() => Read(path));
            Assert.Contains("ConfigurationId", error.Message);
            Assert.Equal(2, error.LineNumber);
            Assert.EndsWith("bad.scenario.xml", error.SourceUri);

            // With the Type attribute removed from ResultSet, reading fails with a message naming
            // it.
            path = ConfigurationTests.Write("notype.scenario.xml", Scenario("<Utterance><Id>1</Id>" + Result(string.Empty).Replace(" Type='actual'", string.Empty) + "</Utterance>"));
            Assert.Contains("'Type'", Assert.Throws<ToolsException>(() => Read(path)).Message);

            path = ConfigurationTests.Write("other.xml", "<Scenario xmlns='urn:other'/>");
            // A root in an unknown namespace is refused by the factory with InvalidDataException.
            Assert.Throws<InvalidDataException>(() => SpeechDocumentFactory.CreateReader(path));
        }

        [Fact]
        public void ScenarioReaderSkipsAnEmptySeed()
        {
            // An empty Seed element before the utterance set is skipped, and the three utterances
            // read as usual.
            string path = ConfigurationTests.Write("seed.scenario.xml", ThreeUtterances.Replace("<UtteranceSet>", "<Seed/><UtteranceSet>"));
            AssertThreeUtterances(Read(path), Path.GetDirectoryName(path));
        }

        [Fact]
        public void V1ReaderKeepsFieldsNextToSemanticsAndSelfClosingFields()
        {
            // Utterance 1 has a self-closing transcript, read as null, with semantics after the
            // result text. Utterance 2 has its semantics first. TranscriptSemantics becomes the
            // reference alternate.
            string path = ConfigurationTests.Write("v1.xml", "<Scenario><Utterances>" +
                "<Utterance id='1'><TranscriptText/><RecoResultText>fly</RecoResultText><TranscriptSemantics><city>BOS</city></TranscriptSemantics></Utterance>" +
                "<Utterance id='2'><RecoResultSemantics><city>SEA</city></RecoResultSemantics><RecoResultText>go</RecoResultText></Utterance></Utterances></Scenario>");
            using (SpeechDocument doc = SpeechDocumentFactory.CreateReader(path, false))
            {
                Utterance[] utterances = doc.GetUtterances().ToArray();
                Assert.Equal(new[] { "1", "2" }, utterances.Select(u => u.Id));
                Assert.Null(utterances[0].Transcript);
                Assert.Equal(new[] { "fly", "go" }, utterances.Select(u => u.Actual.Single().Alternates.Single().Token));
                Assert.Equal("BOS", (string)utterances[0].Reference.Single().Alternates.Single().InterpretationElement.Element("city"));
            }
        }

        /// <summary>
        /// The source fills a new pipe, the stage applies change to each item and forwards it, and
        /// the destination writes the items to output. The manager is returned so callers can
        /// inspect HasError and Exception.
        /// </summary>
        internal static PipelineManager RunPipeline<T>(T source, StageAction<T> read, string output, Func<Utterance, Utterance> change)
            where T : SourceStageConfig<Utterance>
        {
            var pipeline = new PipelineManager();
            source.OutPipe = new BlockingCollection<Utterance>();
            // Sharing the manager's token lets its cancellation reach the source's reading loop.
            source.CancellationToken = pipeline.CancellationToken;
            // The stage is built from the source, and its loop reads config.InPipe. Its own
            // OutPipe is what the destination connects to.
            var stage = new TransformationStageConfig<Utterance, Utterance>(source) { OutPipe = new BlockingCollection<Utterance>() };
            var destination = new ScenarioDestination { FileName = output };
            destination.Utterances.Connect(stage);
            pipeline.CreateAndRegisterTask(read, source);
            pipeline.CreateAndRegisterTask<TransformationStageConfig<Utterance, Utterance>>(
                (config, log) =>
                {
                    // The loop ends when the incoming pipe is completed. A cancelled token instead
                    // throws OperationCanceledException out of the loop.
                    foreach (Utterance utterance in config.InPipe.GetConsumingEnumerable(config.CancellationToken))
                    {
                        config.OutPipe.Add(change(utterance));
                    }

                    // Completing the out pipe is what lets the destination's consuming loop end.
                    // If change throws, this line is not reached.
                    config.OutPipe.CompleteAdding();
                    return true;
                },
                stage);
            // The destination logs to a VoidLogger, so its messages are discarded.
            pipeline.CreateAndRegisterTask(destination.Execute, VoidLogger.GetLogger());
            pipeline.RunToCompletion();
            return pipeline;
        }

        [Fact]
        public void PipelineCarriesScenarioUtterancesInOrderThroughAStage()
        {
            string path = ConfigurationTests.Write("in.scenario.xml", ThreeUtterances);
            string output = Path.Combine(Path.GetDirectoryName(path), "out.xml");
            var source = new ScenarioSource.ScenarioSourceConfig { UriString = path };
            PipelineManager pipeline = RunPipeline(source, new ScenarioSource().Execute, output, u => { u.Transcript = "x" + u.Id; return u; });

            Assert.False(pipeline.HasError);
            Utterance[] written = Read(output);
            // The transcripts come out in input order.
            Assert.Equal(new[] { "x1", "x2", "x3" }, written.Select(u => u.Transcript));
        }

        [Fact]
        public void StageFailureStopsTheRunAndClosesTheDestination()
        {
            string path = ConfigurationTests.Write("in.scenario.xml", ThreeUtterances);
            string output = Path.Combine(Path.GetDirectoryName(path), "out.xml");
            var source = new ScenarioSource.ScenarioSourceConfig { UriString = path };
            // The stage throws on utterance 2. The error must reach the manager's aggregate
            // exception and set HasError, instead of the run waiting on an uncompleted pipe.
            PipelineManager pipeline = RunPipeline(source, new ScenarioSource().Execute, output, u => u.Id == "2" ? throw new InvalidOperationException("bad item") : u);

            Assert.True(pipeline.HasError);
            Assert.Contains(pipeline.Exception.Flatten().InnerExceptions, e => e.Message == "bad item");
        }

        [Fact]
        public void FlowRegulatorDeliversInCallOrderWhenTasksFinishOutOfOrder()
        {
            var first = new TaskCompletionSource<bool>();
            var second = new TaskCompletionSource<bool>();
            // true makes the regulator deliver content in the order it was added.
            var regulator = new FlowRegulator<string>(new BlockingCollection<string>(), true);
            regulator.AddContent("a", first.Task);
            regulator.AddContent("b", second.Task);
            // The second task finishes before the first, yet the output follows the order of the
            // AddContent calls.
            second.SetResult(true);
            first.SetResult(true);
            regulator.Wait();

            Assert.Equal(new[] { "a", "b" }, regulator.OutPipe.GetConsumingEnumerable());
            // After Wait, the regulator accepts no more content.
            Assert.Throws<InvalidOperationException>(() => regulator.AddContent("c"));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void FlowRegulatorWaitEndsAndReportsContentItCouldNotDeliver(bool preserveOrder)
        {
            var ready = new TaskCompletionSource<bool>();
            // The token is already cancelled, so Wait must end with a cancellation error instead
            // of delivering "a", whether or not order is preserved.
            var regulator = new FlowRegulator<string>(new BlockingCollection<string>(), preserveOrder) { CancellationToken = new CancellationToken(true) };
            regulator.AddContent("a", ready.Task);
            ready.SetResult(true);
            var waiting = Task.Run(regulator.Wait);

            // WaitAny returns 0 if Wait ended within five seconds and -1 on timeout.
            Assert.Equal(0, Task.WaitAny(new[] { waiting }, 5000));
            Assert.IsAssignableFrom<OperationCanceledException>(waiting.Exception.Flatten().InnerException);
            // The out pipe is still marked complete, so consumers stop.
            Assert.True(regulator.OutPipe.IsAddingCompleted);
        }

        [Fact]
        public void PipelineRecordsStagesThatFailAfterTheFirstAndReportsATimeout()
        {
            var pipeline = new PipelineManager();
            // The first task waits on the manager's token for up to five seconds and then throws,
            // while the second throws at once. Both exceptions are kept, and sorting removes any
            // dependence on the order in which they finished.
            pipeline.RegisterTask(new Task<bool>(() => { pipeline.CancellationToken.WaitHandle.WaitOne(5000); throw new InvalidOperationException("late"); }));
            pipeline.RegisterTask(new Task<bool>(() => { throw new InvalidOperationException("early"); }));
            pipeline.RunToCompletion();
            Assert.Equal(new[] { "early", "late" }, pipeline.Exception.InnerExceptions.Select(e => e.Message).OrderBy(m => m));

            var slow = new PipelineManager();
            slow.RegisterTask(new Task<bool>(() => slow.CancellationToken.WaitHandle.WaitOne(5000)));
            // The 50 ms limit expires while the task is still waiting, and the only recorded error
            // is a TimeoutException.
            slow.RunToCompletion(50);
            Assert.True(slow.HasError);
            Assert.IsType<TimeoutException>(slow.Exception.InnerExceptions.Single());
        }

        [Fact]
        public void ScenarioSourceCompletesItsPipeOnBadInputAndStopsOnCancelAtAFullPipe()
        {
            string path = ConfigurationTests.Write("in.scenario.xml", ThreeUtterances);
            // An empty path and a missing file both make Execute return false, and the pipe is
            // still completed so a consumer does not wait forever.
            foreach (string uri in new[] { string.Empty, path + ".missing" })
            {
                var bad = new ScenarioSource.ScenarioSourceConfig { UriString = uri, OutPipe = new BlockingCollection<Utterance>() };
                Assert.False(new ScenarioSource().Execute(bad, VoidLogger.GetLogger()));
                Assert.True(bad.OutPipe.IsAddingCompleted);
            }

            var cancel = new CancellationTokenSource();
            // A capacity of one lets the first utterance fill the pipe, so the source blocks while
            // adding the second until it is cancelled.
            var full = new ScenarioSource.ScenarioSourceConfig { UriString = path, OutPipe = new BlockingCollection<Utterance>(1), CancellationToken = cancel.Token };
            var run = Task.Run(() => new ScenarioSource().Execute(full, VoidLogger.GetLogger()));
            Assert.True(SpinWait.SpinUntil(() => full.OutPipe.Count == 1, 5000));
            Thread.Sleep(200); // lets the source reach its blocked Add
            cancel.Cancel();
            // Cancelling releases the blocked Add, and Execute returns false within five seconds.
            Assert.True(run.Wait(5000));
            Assert.False(run.Result);
        }
    }
}
