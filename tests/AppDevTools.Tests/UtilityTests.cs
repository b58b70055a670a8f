/*
 * Tests that pin down the shared helpers: how loggers format and count messages, how grammar files
 * are classified, how CSS2 times are parsed, the COM stream wrapper, DLP text parsing, grammar
 * resource weight and equality, property set hashing, the core count and the lazy cache. Each test
 * builds its inputs directly, using files created through ConfigurationTests.Write. The expected
 * strings and numbers double as a specification of each output format.
 */
namespace AppDevTools.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Xml;
    using Microsoft.Speech.Tools.AppDev;
    using Xunit;
    using ComTypes = System.Runtime.InteropServices.ComTypes;

    public class UtilityTests
    {
        [Fact]
        public void CompositeLoggerWritesErrorWithSourceToFileAndTextWriter()
        {
            string logPath = ConfigurationTests.Write("tool.log", string.Empty);
            string grammar = Path.Combine(Path.GetTempPath(), "a.grxml");
            var text = new StringWriter();
            var composite = new CompositeLogger();
            // The log file is read only after this block, so the file logger has been disposed
            // before its contents are checked.
            using (FileLogger file = FileLogger.Create(logPath))
            {
                composite.AddLogger(file);
                composite.AddLogger(new TextWriterLogger(text));
                // The message carries a real tab, which the text logger prints as is and the file
                // logger must escape, since its columns are tab-separated.
                composite.LogMessage("bad\trule", LogSeverity.NonCriticalError, new AppDevToolsLogExtendedInfo(grammar, 3, 5, 3, 9));
            }

            // The text writer shows only the file name with line and column, for example
            // a.grxml(3,5).
            Assert.Equal("a.grxml(3,5): Error: bad\trule" + Environment.NewLine, text.ToString());
            // Single() also asserts that exactly one log line was written; the first column is
            // skipped and not checked here.
            string[] columns = File.ReadAllLines(logPath).Single().Split('\t');
            // The remaining columns are severity name, full grammar path, line, column, the
            // message with its tab escaped as backslash-t, and a trailing empty column.
            Assert.Equal(new[] { "NonCriticalError", grammar, "3", "5", @"bad\trule", "" }, columns.Skip(1));
        }

        [Fact]
        public void ExceptionsAreLoggedOnePerLeafWithXmlPosition()
        {
            var text = new StringWriter();
            var logger = new TextWriterLogger(text);
            var counter = new PassThroughLogger(logger);
            counter.LogMessage(new AggregateException(new XmlException("x", null, 2, 4), new AggregateException(new InvalidOperationException("y"))), LogSeverity.WarningLevel2);

            string[] lines = text.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
            Assert.StartsWith("(2,4): Warning: x", lines[0]);
            Assert.Equal("Warning: y", lines[1]);
            // The pass-through logger and the logger it wraps each count both warnings, and since
            // WarningLevel2 is not an error, LoggedErrors stays false.
            Assert.Equal(2, counter.WarningCount);
            Assert.Equal(2, logger.TotalWarningCount);
            Assert.False(logger.LoggedErrors);
        }

        /// <summary>
        /// Summary is labelled Info and WarningLevel4 Warning; fileNameOnly drops the directory; a
        /// zero column leaves only "(3)"; an empty critical message becomes the fixed internal
        /// error text.
        /// </summary>
        [Theory]
        [InlineData(LogSeverity.Summary, true, "m", "a.grxml(3): Info: m")]
        [InlineData(LogSeverity.WarningLevel4, false, "m", "/g/a.grxml(3): Warning: m")]
        [InlineData(LogSeverity.CriticalError, true, "", "Internal Logging Error")]
        public void FormatMessageLabelsSeverityAndSource(LogSeverity level, bool fileNameOnly, string message, string expected)
        {
            var info = new AppDevToolsLogExtendedInfo("/g/a.grxml", 3, 0, 3, 0);
            Assert.Equal(expected, AppDevToolsLogger.FormatMessage(message, level, info, fileNameOnly));
        }

        /// <summary>
        /// The mixed-case .GrXmL file is recognised with unparseable content, while the two .xml
        /// cases differ only in their root element, so for .xml the content decides and an unknown
        /// namespace yields false with Unknown.
        /// </summary>
        [Theory]
        [InlineData("g.xml", "<grammar xmlns='http://www.w3.org/2001/06/grammar' version='1.0'/>", true, GrammarContentType.SRGS)]
        [InlineData("g.abnf", "#ABNF 1.0 UTF-8;\nroot $a;\n$a = yes | no;", true, GrammarContentType.CFG)]
        [InlineData("g.GrXmL", "not read", true, GrammarContentType.SRGS)]
        [InlineData("g.xml", "<lexicon xmlns='urn:other'/>", false, GrammarContentType.Unknown)]
        public void GrammarTypeIsDetectedFromExtensionThenContent(string name, string content, bool known, GrammarContentType expected)
        {
            var file = new FileInfo(ConfigurationTests.Write(name, content));
            Assert.Equal(known, GrammarTypeDetector.TryDetectContentType(file, out GrammarContentType type));
            Assert.Equal(expected, type);
        }

        /// <summary>
        /// TimeSpan ticks are 100 ns: 250ms gives 2,500,000 ticks, and " 1.5S " is trimmed, its
        /// unit matched without regard to case, giving 15,000,000.
        /// </summary>
        [Theory]
        [InlineData("250ms", 2500000L)]
        [InlineData(" 1.5S ", 15000000L)]
        [InlineData("-0.0s", 0L)]
        public void Css2TimeParsesValues(string value, long ticks)
        {
            Assert.Equal(TimeSpan.FromTicks(ticks), new Css2Time(value).TimeSpan);
        }

        /// <summary>
        /// A bare number with no unit, plain letters, and trailing text after the unit are all
        /// rejected.
        /// </summary>
        [Theory]
        [InlineData("abc")]
        [InlineData("10")]
        [InlineData("5sx")]
        public void Css2TimeRejectsOtherText(string value)
        {
            Assert.Throws<FormatException>(() => new Css2Time(value));
        }

        [Fact]
        public void SpStreamWrapperReadsBackWrittenBytesAfterSeek()
        {
            // Write and Read report a 32-bit count through this pointer while Seek writes a 64-bit
            // position, so 8 bytes are allocated; the finally block frees them.
            IntPtr count = Marshal.AllocHGlobal(8);
            try
            {
                ComTypes.IStream stream = new SpStreamWrapper(new MemoryStream());
                stream.Write(new byte[] { 1, 2, 3 }, 3, count);
                Assert.Equal(3, Marshal.ReadInt32(count));
                // Origin 0 is STREAM_SEEK_SET, so this rewinds to the start and reports position
                // 0.
                stream.Seek(0, 0, count);
                Assert.Equal(0L, Marshal.ReadInt64(count));

                byte[] buffer = new byte[8];
                // The read asks for 8 bytes but only 3 exist, and the count reports the 3 actually
                // read.
                stream.Read(buffer, buffer.Length, count);
                Assert.Equal(3, Marshal.ReadInt32(count));
                Assert.Equal(new byte[] { 1, 2, 3 }, buffer.Take(3));
                stream.Stat(out ComTypes.STATSTG stat, 0);
                Assert.Equal(3L, stat.cbSize);
            }
            finally
            {
                Marshal.FreeHGlobal(count);
            }
        }

        [Fact]
        public void DlpTextIsSplitIntoWordsAndAnnotatedEntries()
        {
            // A plain word gives only a lexical form; "/display/lexical/pronunciation;" fills all
            // three; "//LEX;" has an empty display part; the unterminated "/x" yields x as display
            // and lexical form.
            var words = AudioResource.ParseTextIntoDlpWordFormats("hi /hello/HELLO/h eh l ow; //LEX;/x");
            Assert.Equal(
                new[] { "|hi|", "hello|HELLO|h eh l ow", "|LEX|", "x|x|" },
                words.Select(w => w.DisplayForm + "|" + w.LexicalForm + "|" + w.Pronunciation));
            // The plain word leaves display and pronunciation as null, not empty strings.
            Assert.Null(words[0].DisplayForm);
            Assert.Null(words[0].Pronunciation);
        }

        [Fact]
        public void GrammarWeightFollowsActivationAndEquality()
        {
            var grammar = new GrammarResource(new Uri("http://h/a.grxml"));
            grammar.GrammarWeight = 0.5f;
            // Deactivating makes the weight read 0, setting a weight while inactive throws, and
            // reactivating reads 1 rather than the earlier 0.5.
            grammar.IsActive = false;
            Assert.Equal(0f, grammar.GrammarWeight);
            Assert.Throws<RecoRequestException>(() => grammar.GrammarWeight = 0.3f);
            grammar.IsActive = true;
            Assert.Equal(1f, grammar.GrammarWeight);

            // Resources with the same URI are equal, a second URI argument makes them differ, and
            // == with null on the left is false.
            Assert.Equal(grammar, new GrammarResource(new Uri("http://h/a.grxml")));
            Assert.NotEqual(grammar, new GrammarResource(new Uri("http://h/a.grxml"), new Uri("http://h/b")));
            Assert.False(null == grammar);
        }

        [Fact]
        public void EqualPropertySetsInAnyOrderHashAlike()
        {
            // The two sets receive the same pairs in opposite order, so both equality and the hash
            // code must ignore insertion order.
            var ab = new RecoRequestPropertySet();
            ab.SetProperty("a", "1");
            ab.SetProperty("b", "2");
            var ba = new RecoRequestPropertySet();
            ba.SetProperty("b", "2");
            ba.SetProperty("a", "1");

            Assert.Equal(ab, ba);
            Assert.Equal(ab.GetHashCode(), ba.GetHashCode());
        }

        [Fact]
        public void CoreCountIsBetweenOneAndTheProcessorCount()
        {
            Assert.InRange(AppDevToolsEnvironment.CoreCount, 1, Environment.ProcessorCount);
        }

        [Fact]
        public void LazyCacheRunsCallbackOncePerKey()
        {
            int calls = 0;
            // The callback counts its calls; the repeated "abc" is served from the cache, so only
            // the two distinct keys invoke it.
            var cache = new LazyCache<string, int>(key => { calls++; return key.Length; });
            Assert.Equal(3, cache.GetValue("abc").Value);
            Assert.Equal(3, cache.GetValue("abc").Value);
            Assert.Equal(1, cache.GetValue("x").Value);
            Assert.Equal(2, calls);
        }
    }
}
