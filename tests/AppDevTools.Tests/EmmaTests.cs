/*
 * Tests reading, editing, composing and validating EMMA recognition results. EmmaDocument
 * validates a file when it is constructed and exposes each result as an EmmaUtterance, whose
 * alternates, grammars and transcript can be read and changed. Save writes those edits, and a
 * reloaded document is checked against them. WebRecoEmmaUtility builds results in code,
 * EmmaValidator checks them, and the last test moves an EMMA file through the pipeline helper
 * shared with the scenario tests. Tests pass the log text as the assertion message, so logged
 * errors show when one fails.
 */
namespace AppDevTools.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;
    using Microsoft.Speech.Tools.AppDev;
    using Microsoft.Speech.Tools.AppDev.Configuration;
    using Microsoft.Speech.Tools.AppDev.Emma;
    using Microsoft.Speech.Tools.AppDev.Pipeline;
    using Xunit;

    public class EmmaTests
    {
        /// <summary>
        /// One result with a grammar declared by id and referenced from active-grammars, and an
        /// n-best list of two interpretations in descending confidence, each with a city slot.
        /// </summary>
        private const string TwoInterpretations =
            "<emma:emma version='1.0' xmlns:emma='http://www.w3.org/2003/04/emma' xmlns:ms='http://www.microsoft.com/xmlns/webreco' ms:status='OK'>" +
            "<emma:grammar id='g1' ref='grammars/city.grxml'/>" +
            "<emma:info><ms:active-grammars><ms:grammar emma:grammar-ref='g1'/></ms:active-grammars></emma:info>" +
            "<emma:one-of id='reco-nbest-list'>" +
            "<emma:interpretation id='reco-nbest-1' emma:confidence='0.8' emma:tokens='boston please'><city>BOS</city></emma:interpretation>" +
            "<emma:interpretation id='reco-nbest-2' emma:confidence='0.4' emma:tokens='austin please'><city>AUS</city></emma:interpretation>" +
            "</emma:one-of></emma:emma>";

        [Fact]
        public void EmmaDocumentValidatesYieldsAlternatesAndSavesAnEdit()
        {
            var text = new StringWriter();
            var log = new TextWriterLogger(text);
            string path = ConfigurationTests.Write("result.emma.xml", TwoInterpretations);
            var document = new EmmaDocument(path, log);
            // The file holds one result, so it yields exactly one utterance.
            var utterance = (EmmaUtterance)document.GetUtterances().Single();

            EmmaPhrase[] alternates = utterance.Actual.Single().Alternates;
            // Alternates keep document order, which here is also descending confidence.
            Assert.Equal(new[] { "boston please", "austin please" }, alternates.Select(a => a.Token));
            Assert.Equal(new[] { 0.8, 0.4 }, alternates.Select(a => a.Confidence));
            Assert.Equal(new[] { "BOS", "AUS" }, alternates.Select(a => a.InterpretationElement.Element("city").Value));
            // The grammar ref in the file is relative and resolves against the EMMA file's folder.
            Assert.Equal(Path.Combine(Path.GetDirectoryName(path), "grammars", "city.grxml"), utterance.RequestInfo.ActiveGrammars.Single().Uri.LocalPath);

            // Assigning Transcript and then calling SetTranscript leaves the saved document with
            // the value given to SetTranscript.
            utterance.Transcript = "typed by hand";
            utterance.SetTranscript("boston please");
            string saved = Path.Combine(Path.GetDirectoryName(path), "saved.emma.xml");
            document.Save(saved, log);
            Assert.Equal("boston please", new EmmaDocument(saved, log).GetUtterances().Single().Transcript);
            Assert.False(log.LoggedErrors, text.ToString());
        }

        [Fact]
        public void GroupsUtterancesAndWeightsMadeInCodeAreSaved()
        {
            var text = new StringWriter();
            var log = new TextWriterLogger(text);
            string path = ConfigurationTests.Write("bare.emma.xml", TwoInterpretations);
            var document = new EmmaDocument(path, log);
            var first = (EmmaUtterance)document.GetUtterances().Single();
            // A grammar made in code with weight 0.5, which must survive the save for both
            // utterances.
            var grammars = new[] { new GrammarResource(new Uri(new Uri(path), "a.grxml")) { GrammarWeight = 0.5F } };
            first.SetGrammars(grammars);
            // The response's top-level interpretation is derived from a separate derivation entry
            // whose id is d1.
            string response =
                "<emma:emma version='1.0' xmlns:emma='http://www.w3.org/2003/04/emma' xmlns:ms='http://www.microsoft.com/xmlns/webreco' ms:status='OK'>" +
                "<emma:interpretation id='r1' emma:tokens='call home'><emma:derived-from resource='#d1' composite='false'/></emma:interpretation>" +
                "<emma:derivation><emma:interpretation id='d1' emma:tokens='call home'/></emma:derivation></emma:emma>";

            var group = document.CreateGroup("calls", null, true);
            // Creating a group does not change the existing utterance list or replace its items.
            Assert.Same(first, document.GetUtterances().Single());
            first.SetRecoResult(false, new WebRecoEmma(response, log) { SessionId = "s", RequestId = "q" });
            // The second utterance gets the same response, so both carry a derivation with id d1.
            EmmaUtterance second = document.CreateUtterance("u2", group);
            second.SetGrammars(grammars);
            second.SetRecoResult(false, new WebRecoEmma(response, log) { SessionId = "s", RequestId = "q" });

            string saved = Path.Combine(Path.GetDirectoryName(path), "saved.emma.xml");
            document.Save(saved, log);
            // The saved file has one derivation element. The second utterance's copy is renamed by
            // prefixing its utterance id, giving "u2-d1", so the ids stay distinct.
            Assert.Equal(new[] { "d1", "u2-d1" }, XDocument.Load(saved).Descendants(WebRecoEmma.EmmaNS + "derivation").Single().Elements().Select(d => (string)d.Attribute("id")));
            // Both utterances reload with the weight that was set in code.
            Assert.Equal(new[] { 0.5F, 0.5F }, new EmmaDocument(saved, log).GetUtterances().Select(u => u.RequestInfo.ActiveGrammars.Single().GrammarWeight));
            Assert.False(log.LoggedErrors, text.ToString());
        }

        [Fact]
        public void ComposedResultsValidate()
        {
            var text = new StringWriter();
            var log = new TextWriterLogger(text);
            var info = new XElement(WebRecoEmma.EmmaNS + "info", new XElement(WebRecoEmma.WebRecoNS + "properties"));
            // Compose builds a result from a phrase and an info element. The result must pass
            // EmmaValidator, expose the phrase as its single alternate and keep the info element.
            WebRecoEmma composed = WebRecoEmmaUtility.Compose("call home", info, log);
            Assert.True(EmmaValidator.Validate(composed.EmmaElement.Document, log), text.ToString());
            Assert.Equal("call home", EmmaPhrase.GetAlternates(composed).Single().Token);
            Assert.NotNull(composed.EmmaElement.Element(WebRecoEmma.EmmaNS + "info"));

            // A false recognition composed with null info still validates, and its one alternate
            // is out of grammar.
            WebRecoEmma falseReco = WebRecoEmmaUtility.ComposeForFalseReco(null, log);
            Assert.True(EmmaValidator.Validate(falseReco.EmmaElement.Document, log), text.ToString());
            Assert.False(WebRecoEmma.IsInGrammar(WebRecoEmma.GetAlternates(falseReco.RecoElement).Single()));
            Assert.True(EmmaValidator.Validate(XDocument.Parse(WebRecoEmma.NoInterpretationEmma), log), text.ToString());
        }

        [Fact]
        public void InvalidEmmaIsRefused()
        {
            var text = new StringWriter();
            var log = new TextWriterLogger(text);
            // An unknown element after the n-best list makes construction fail validation, and the
            // log names the element.
            string path = ConfigurationTests.Write("bad.emma.xml", TwoInterpretations.Replace("</emma:one-of>", "</emma:one-of><emma:bogus/>"));
            var error = Assert.Throws<ToolsException>(() => new EmmaDocument(path, log));
            Assert.Contains("Validation failed", error.Message);
            Assert.Contains("bogus", text.ToString());

            // Without grammar-ref the active-grammar entry is unlinked, and the error names the
            // missing attribute.
            path = ConfigurationTests.Write("nogrammarref.emma.xml", TwoInterpretations.Replace(" emma:grammar-ref='g1'", string.Empty));
            error = Assert.Throws<ToolsException>(() => new EmmaDocument(path, log));
            Assert.Contains("grammar-ref", error.Message);

            // A cookie without a name fails with an error naming 'name'. The assertion covers both
            // loading the document and reading RequestInfo.
            path = ConfigurationTests.Write("nocookiename.emma.xml", TwoInterpretations.Replace("</emma:info>", "<ms:cookie-jar><ms:cookie value='1'/></ms:cookie-jar></emma:info>"));
            error = Assert.Throws<ToolsException>(() => new EmmaDocument(path, log).GetUtterances().Single().RequestInfo);
            Assert.Contains("'name'", error.Message);
        }

        [Fact]
        public void PipelineCarriesEmmaUtterancesThroughAStage()
        {
            string path = ConfigurationTests.Write("result.emma.xml", TwoInterpretations);
            string output = Path.Combine(Path.GetDirectoryName(path), "out.xml");
            // The source reads the listed EMMA file, the stage replaces each transcript, and the
            // output is a scenario file that is read back with ScenarioTests.Read.
            var source = new EmmaSourceConfig { In = new[] { path } };
            PipelineManager pipeline = ScenarioTests.RunPipeline(source, new EmmaSource().Execute, output, u => { u.Transcript = "changed"; return u; });

            Assert.False(pipeline.HasError);
            Utterance written = ScenarioTests.Read(output).Single();
            Assert.Equal("changed", written.Transcript);
            // The recognition alternates pass through the stage unchanged.
            Assert.Equal("boston please", written.Actual.Single().Alternates.First().Token);
        }
    }
}
