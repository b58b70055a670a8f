/*
 * Exercises the analysis layer: word and character error counting, semantic comparison of EMMA
 * interpretations, and the confidence bins an AnalyzerResult builds from scored utterances. Two
 * helpers build the inputs. Result wraps a one-interpretation EMMA string in a RecoResult, and
 * Scored turns that into an in-grammar Utterance whose word error is already computed. An
 * AnalyzerResult is fed every utterance through UpdateResult, and FinalizeResult is called before
 * any count or rate is read. One test saves a finalized result through ScenarioWriter and reads it
 * back to check that the summary survives the file.
 */
namespace AppDevTools.Tests
{
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Xml.Linq;
    using Microsoft.Speech.Tools.AppDev;
    using Microsoft.Speech.Tools.AppDev.Configuration;
    using Microsoft.Speech.Tools.AppDev.Configuration.Xml;
    using Microsoft.Speech.Tools.AppDev.GrammarTuning;
    using Xunit;

    public class AnalysisTests
    {
        /// <summary>
        /// Builds an EMMA result with a single interpretation whose tokens are "call john", and
        /// places the slot markup as the interpretation's children. The confidence is formatted
        /// with the invariant culture, so the attribute uses a decimal point whatever the machine
        /// culture is.
        /// </summary>
        private static RecoResult Result(double confidence, string slots)
        {
            string emma = "<emma:emma xmlns:emma='http://www.w3.org/2003/04/emma' xmlns:ms='http://www.microsoft.com/xmlns/webreco' version='1.0'>"
                + "<emma:interpretation id='interp-1' emma:confidence='" + confidence.ToString(CultureInfo.InvariantCulture)
                + "' emma:tokens='call john'>" + slots + "</emma:interpretation></emma:emma>";
            return new RecoResult(new WebRecoEmma(emma, new VoidLogger()));
        }

        /// <summary>
        /// Builds an in-grammar utterance with one reco result at the given confidence. Its word
        /// error comes from comparing transcript with recognized under default options (null), so
        /// AnalyzerResult.UpdateResult gets a fully scored item.
        /// </summary>
        private static Utterance Scored(double confidence, bool semanticsMatch, string transcript, string recognized)
        {
            var utterance = new Utterance { Transcript = transcript, InGrammar = true, SemanticsMatch = semanticsMatch, ActualSemanticConfidence = confidence, Actual = new RecoResultSeries() };
            utterance.Actual.AddRecoResult(Result(confidence, string.Empty));
            utterance.WordError = new WordErrorRateHelper(null).GetWordError(transcript, recognized);
            return utterance;
        }

        [Fact]
        public void WordErrorListsSubstitutionAndDeletion()
        {
            var helper = new WordErrorRateHelper(new AnalysisOptions());
            // The reference has five words. "john" aligns to "jon" as one substitution, and "at"
            // has no counterpart, so it is one deletion. The rate is (1 + 1) / 5 = 0.4, compared
            // to ten decimal places.
            WordError error = helper.GetWordError("call john smith at home", "call jon smith home");
            Assert.Equal(new[] { 5, 1, 1, 0 }, new[] { error.WordCount, error.Substitutions, error.Deletions, error.Insertions });
            Assert.Equal(0.4, error.Rate, 10);

            // GetDifferences reports the same alignment as word lists, and writes each
            // substitution as "reference->recognized".
            helper.GetDifferences("call john smith at home", "call jon smith home", out var insertions, out var deletions, out var substitutions);
            Assert.Empty(insertions);
            Assert.Equal(new[] { "at" }, deletions);
            Assert.Equal(new[] { "john->jon" }, substitutions);
        }

        /// <summary>
        /// The first case shows that case and repeated spaces are ignored. In the second, the two
        /// extra recognized words are two insertions. In the third, a null recognition leaves both
        /// transcript words as deletions.
        /// </summary>
        [Theory]
        [InlineData("call  John smith ", "call john smith", 0, 0, 0)]
        [InlineData("call home", "please call home now", 0, 0, 2)]
        [InlineData("call home", null, 0, 2, 0)]
        public void WordErrorCountsEachKind(string transcript, string recognized, int substitutions, int deletions, int insertions)
        {
            WordError error = new WordErrorRateHelper(null).GetWordError(transcript, recognized);
            Assert.Equal(new[] { substitutions, deletions, insertions }, new[] { error.Substitutions, error.Deletions, error.Insertions });
        }

        [Fact]
        public void InsertionsAreListedInPhraseOrder()
        {
            // "please" comes before the transcript words and "now" after them, and the insertion
            // list keeps that recognized-phrase order.
            new WordErrorRateHelper(null).GetDifferences("call home", "please call home now", out var insertions, out var deletions, out var substitutions);
            Assert.Equal(new[] { "please", "now" }, insertions);
        }

        [Fact]
        public void CostlySubstitutionIsCountedAsDeletionAndInsertion()
        {
            // With the substitution penalty raised to 10, replacing "home" by "phone" is aligned
            // as one deletion plus one insertion instead of one substitution.
            var helper = new WordErrorRateHelper(new AnalysisOptions { SubstitutionPenalty = 10 });
            WordError error = helper.GetWordError("call home", "call phone");
            Assert.Equal(new[] { 0, 1, 1 }, new[] { error.Substitutions, error.Deletions, error.Insertions });
        }

        /// <summary>
        /// kitten against sitting counts 6 reference characters: k-&gt;s and e-&gt;i are
        /// substitutions and the final g is an insertion. "a-1 b" counts 3, because the hyphen and
        /// the space are neither letters nor digits, which leaves it equal to "a1b".
        /// </summary>
        [Theory]
        [InlineData("kitten", "sitting", 6, 2, 0, 1)]
        [InlineData("a-1 b", "a1b", 3, 0, 0, 0)]
        public void CharacterErrorCountsLettersAndDigits(string transcript, string recognized, int count, int substitutions, int deletions, int insertions)
        {
            WordError error = new WordErrorRateHelper(null).GetCharacterError(transcript, recognized);
            Assert.Equal(new[] { count, substitutions, deletions, insertions }, new[] { error.WordCount, error.Substitutions, error.Deletions, error.Insertions });
        }

        [Fact]
        public void ConfidenceBinsFinalizeCountsAndRates()
        {
            // Thresholds run from 0 to 100 in steps of 5, shown as 0.00 to 1.00, which gives 21
            // bins. bins[4] is 0.20, bins[18] is 0.90 and bins[20] is 1.00.
            var result = new AnalyzerResult(0, 100, 5);
            result.UpdateResult(Scored(0.2, true, "call john", "call john"), false, true);
            // This utterance has mismatched semantics at 0.9, plus one substitution across its two
            // words.
            result.UpdateResult(Scored(0.9, false, "call jon", "call john"), false, true);
            result.FinalizeResult();

            AnalyzerGroupResult group = result.DefaultGroup;
            // Word error pools both utterances: one substitution over four reference words gives
            // 0.25.
            Assert.Equal(0.25, group.WordError.Rate, 10);
            Assert.Equal(new[] { 1, 1 }, new[] { group.PhraseError.Correct, group.PhraseError.Incorrect });
            IList<ConfidenceBin> bins = group.ConfidenceBinsList[0].ConfidenceBins;
            Assert.Equal(21, bins.Count);
            Assert.Equal(new[] { "0.00", "0.20", "0.90", "1.00" }, new[] { bins[0], bins[4], bins[18], bins[20] }.Select(b => b.Threshold));
            // At 0.20 both are accepted; above it the correct one is rejected; above 0.90 both are.
            Assert.Equal(new[] { 1, 0, 0 }, new[] { bins[4], bins[5], bins[19] }.Select(b => b.CA_in_count));
            // The 0.9 utterance is still a false accept at exactly 0.90, so a confidence equal to
            // the threshold counts as accepted.
            Assert.Equal(new[] { 1, 1, 0 }, new[] { bins[4], bins[18], bins[19] }.Select(b => b.FA_in_count));
            Assert.Equal(new[] { 0, 1, 2 }, new[] { bins[4], bins[5], bins[19] }.Select(b => b.FR_in_count));
            // Rates divide by the two utterances. At 0.20, one false accept gives FA_all 0.5 and
            // one correct accept gives CA_in 0.5. At 0.95, two false rejects give FR_all 1.0.
            Assert.Equal(new[] { 0.5, 0.5, 0.0 }, new[] { bins[4], bins[18], bins[19] }.Select(b => b.FA_all));
            Assert.Equal(new[] { 0.5, 0.0 }, new[] { bins[4], bins[5] }.Select(b => b.CA_in));
            Assert.Equal(1.0, bins[19].FR_all);
        }

        [Fact]
        public void ConfidenceBinsStartAtTheMinimumThreshold()
        {
            // A range of 50 to 100 in steps of 10 gives six bins starting at 0.50.
            var result = new AnalyzerResult(50, 100, 10);
            result.UpdateResult(Scored(0.55, true, "call john", "call john"), false, true);
            result.UpdateResult(Scored(0.3, true, "call home", "call home"), false, true);
            result.FinalizeResult();

            IList<ConfidenceBin> bins = result.DefaultGroup.ConfidenceBinsList[0].ConfidenceBins;
            Assert.Equal(new[] { "0.50", "0.60", "0.70", "0.80", "0.90", "1.00" }, bins.Select(b => b.Threshold));
            // The first bin counts both utterances as correct accepts, including the one at 0.3,
            // which is below the minimum. At 0.60 the 0.55 utterance is rejected, so the count is
            // 0.
            Assert.Equal(new[] { 2, 0, 0 }, new[] { bins[0], bins[1], bins[2] }.Select(b => b.CA_in_count));
        }

        [Fact]
        public void FinalizedSummaryIsWrittenToScenario()
        {
            // A step of 50 gives the thresholds 0.00, 0.50 and 1.00 in each bin list.
            var result = new AnalyzerResult(0, 100, 50);
            Utterance utterance = Scored(0.9, true, "call john", "call john");
            utterance.DialogStateId = "main";
            // "calljohn" has 8 letters, and "calljon" drops the h, giving one deletion; the
            // read-back default group reports it.
            utterance.CharacterError = new WordErrorRateHelper(null).GetCharacterError("call john", "call jon");
            result.UpdateResult(utterance, false, true);
            // The transcript is empty and two words are recognized: zero reference words with
            // insertions. After the round trip, the "silence" group's word error rate is positive
            // infinity.
            Utterance unheard = Scored(0.9, false, string.Empty, "call home");
            unheard.DialogStateId = "silence";
            result.UpdateResult(unheard, false, true);
            result.FinalizeResult();

            string path = ConfigurationTests.Write("Scenario.xml", string.Empty);
            // The writer is driven in this order: BeginSave, BeginUtterances, SaveUtterance,
            // EndUtterances, WriteAnalyzerResult, EndSave, Close.
            var writer = new ScenarioWriter();
            writer.BeginSave(path);
            writer.BeginUtterances();
            // Only the first utterance is saved, yet the read-back summary reports two processed.
            // The analyzer result is written separately from the utterance list.
            writer.SaveUtterance(utterance);
            writer.EndUtterances();
            writer.WriteAnalyzerResult(result);
            writer.EndSave();
            writer.Close();
            using (var reader = new ScenarioReader(path, false))
            {
                Assert.Equal("call john", reader.GetUtterances().Single().Transcript);
                AnalyzerResult read = reader.GetAnalyzerResult();
                Assert.Equal(2, read.DefaultGroup.TotalUtterancesProcessed);
                Assert.True(double.IsPositiveInfinity(read.DialogStateGroups["silence"].WordError.Rate));
                Assert.Equal(new[] { 8, 1 }, new[] { read.DefaultGroup.CharacterError.WordCount, read.DefaultGroup.CharacterError.Deletions });
                Assert.Equal(1, read.DialogStateGroups["main"].PhraseError.Correct);
                Assert.Equal("0.50", read.DefaultGroup.ConfidenceBinsList[1].ConfidenceBins[1].Threshold);
            }
        }

        /// <summary>
        /// The expected side has name "john" with slot confidence 0.9 and place "home". A differing
        /// place breaks the match. A path of "name" restricts the comparison to that slot, while
        /// null compares every slot. A different ms:confidence on a slot is ignored.
        /// </summary>
        [Theory]
        [InlineData("<name>john</name><place>home</place>", null, true)]
        [InlineData("<name>john</name><place>work</place>", null, false)]
        [InlineData("<name>john</name><place>work</place>", "name", true)]
        [InlineData("<name ms:confidence='0.1'>john</name><place>home</place>", null, true)]
        public void SemanticsCompareSlotBySlot(string actual, string path, bool match)
        {
            var expected = new EmmaPhraseCompareSemantics(Result(0.3, "<name ms:confidence='0.9'>john</name><place>home</place>").Alternates[0], path);
            Assert.Equal(match, expected.Equals(Result(0.5, actual).Alternates[0]));
        }

        [Fact]
        public void SemanticsCompareNestedValuesChildByChild()
        {
            XNamespace emma = WebRecoEmma.EmmaNS;
            // Whitespace around a value is ignored when the text is compared.
            Assert.True(CompareSemantics.Compare(XElement.Parse("<flight><from> BOS </from><to>SEA</to></flight>"), XElement.Parse("<flight><from>BOS</from><to>SEA</to></flight>")));
            // Children in the EMMA namespace are skipped, here info elements with different text,
            // so only city decides the result.
            var x = new XElement(emma + "interpretation", new XElement(emma + "info", "a"), new XElement("city", "BOS"));
            var y = new XElement(emma + "interpretation", new XElement(emma + "info", "b"), new XElement("city", "BOS"));
            Assert.True(CompareSemantics.Compare(x, y));
            // Differing leaf text makes the comparison false.
            Assert.False(CompareSemantics.Compare(XElement.Parse("<city>BOS</city>"), XElement.Parse("<city>SEA</city>")));
        }
    }
}
