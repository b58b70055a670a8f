/*
 * Covers loading, dumping and saving the recognition configuration, and the error reports for bad
 * files. Each test writes XML to a fresh temporary file through Write, which the other test
 * classes also use. It then loads the file with AppDevToolsProvider.Load or Open, or through
 * ConsoleApplication.GetAppDevToolsProvider, which logs the problem and returns null instead of
 * throwing. Round-trip tests save to a second file in the same folder and reload it, so relative
 * grammar references resolve against the same directory. The class also checks id unescaping and
 * the creation of analyzer modules by name.
 */
namespace AppDevTools.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using Microsoft.Speech.Tools.AppDev;
    using Microsoft.Speech.Tools.AppDev.Configuration;
    using Microsoft.Speech.Tools.AppDev.Configuration.Xml;
    using Xunit;

    public class ConfigurationTests
    {
        /// <summary>
        /// A sample configuration holding a provider, two properties given as attributes plus one
        /// Property element, a cookie, two weighted grammars with relative references and one
        /// analysis option.
        /// </summary>
        internal const string RecoConfig = @"<Configuration>
  <Provider type='test' Version='1.0' />
  <Properties ConfidenceLevel='0.5' Timeout='2s'>
    <Property Name='color' Value='blue' />
  </Properties>
  <CookieJar>
    <Cookie name='session' value='abc' domain='localhost' path='/' />
  </CookieJar>
  <GrammarSet>
    <Grammar Ref='grammars/a.grxml' Weight='0.5' />
    <Grammar Ref='grammars/b.grxml' Weight='1' />
  </GrammarSet>
  <AnalysisOptions CharacterError='true' />
</Configuration>";

        /// <summary>
        /// Each call creates a new directory named by a hyphen-free GUID under the temp folder, so
        /// tests that reuse a file name never see one another's files. The returned path is
        /// absolute.
        /// </summary>
        internal static string Write(string name, string text)
        {
            string dir = Path.Combine(Path.GetTempPath(), "appdevtools-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void RecoConfigLoadsAndSavesTheSameValues()
        {
            string path = Write("RecoConfig.xml", RecoConfig);
            AppDevToolsProvider config = AppDevToolsProvider.Load(path);

            Assert.IsType<TestProvider>(config.Provider);
            RecoRequestInfo info = config.RequestInfo;
            // Looking up "confidencelevel" finds the ConfidenceLevel attribute, so property names
            // match regardless of case.
            Assert.Equal("0.5", info.PropertySet.GetProperty("confidencelevel"));
            Assert.Equal("blue", info.PropertySet.GetProperty("color"));
            Assert.Equal("abc", info.CookieJar.Cookies.Single().Value);
            Assert.Equal(new[] { 0.5f, 1f }, info.ActiveGrammars.Select(g => g.GrammarWeight));
            // Grammar references resolve against the configuration file's own URI, not against the
            // working directory.
            Assert.Equal(new Uri(new Uri(path), "grammars/b.grxml"), info.ActiveGrammars[1].Uri);
            Assert.True(info.AnalysisOptions.CharacterError);

            var dump = new StringWriter();
            // With relative paths on, the dump shows Ref as written in the file rather than as the
            // resolved URI.
            config.UseRelativePaths = true;
            config.Dump(new TextWriterLogger(dump));
            foreach (string value in new[] { "ConfidenceLevel=\"0.5\"", "Timeout=\"2s\"", "Name=\"color\"", "value=\"abc\"", "Ref=\"grammars/b.grxml\"", "Weight=\"0.5\"", "CharacterError=\"true\"", "type=\"test\"" })
            {
                Assert.Contains(value, dump.ToString());
            }

            // The property is changed before Save, to check that the saved file reflects the
            // in-memory values rather than the original text.
            info.PropertySet.SetProperty("color", "red");
            string saved = Path.Combine(Path.GetDirectoryName(path), "Saved.xml");
            config.Save(saved);
            RecoRequestInfo reloaded = AppDevToolsProvider.Load(saved).RequestInfo;

            Assert.Equal("red", reloaded.PropertySet.GetProperty("color"));
            Assert.Equal("2s", reloaded.PropertySet.GetProperty("timeout"));
            Assert.Equal("localhost", reloaded.CookieJar.Cookies.Single().Domain);
            Assert.Equal(info.ActiveGrammars.Select(g => g.Uri), reloaded.ActiveGrammars.Select(g => g.Uri));
            Assert.Equal(new[] { 0.5f, 1f }, reloaded.ActiveGrammars.Select(g => g.GrammarWeight));
        }

        [Fact]
        public void WrongAttributeValueNamesFileLineAndPosition()
        {
            string path = Write("RecoConfig.xml", "<Configuration>\n  <Provider type='test' />\n  <GrammarSet>\n    <Grammar Ref='a.grxml' Weight='heavy' />\n  </GrammarSet>\n</Configuration>");

            ToolsException error = Assert.Throws<ToolsException>(() => AppDevToolsProvider.Load(path));

            Assert.Equal(path, error.SourceUri);
            Assert.Equal(4, error.LineNumber);
            // Positions are 1-based. The four spaces, "<Grammar", one space, Ref='a.grxml' and the
            // following space fill 27 columns, so Weight starts at column 28.
            Assert.Equal(28, error.LinePosition);
            Assert.Contains("heavy", error.Message);
        }
    

        [Theory]
        [InlineData("<Properties ConfidenceLevel='1.5' />", "ConfidenceLevel", true)]
        [InlineData("<Properties Timeout='soon' />", "Timeout", true)]
        [InlineData("<Properties><Property Name='a' Value='b'></Properties>", "Properties", false)]
        public void BadConfigurationIsLoggedOnceWithFileAndLine(string properties, string expected, bool validation)
        {
            string path = Write("RecoConfig.xml", "<Configuration>\n  <Provider type='test' />\n  " + properties + "\n</Configuration>");
            var log = new StringWriter();
            var logger = new TextWriterLogger(log);

            // The single logged error begins with "RecoConfig.xml(3,", which gives the file name
            // and the line.
            Assert.Null(ConsoleApplication<object>.GetAppDevToolsProvider(path, logger));

            Assert.Equal(1, logger.TotalErrorCount);
            Assert.StartsWith(Path.GetFileName(path) + "(3,", log.ToString().Trim());
            Assert.Contains(expected, log.ToString());
            if (validation)
            {
                Exception error = Record.Exception(() => AppDevToolsProvider.Load(path));
                // Load throws a wrapper whose inner exception in turn wraps the
                // ValidationException, two levels down.
                Assert.IsType<ValidationException>(error.InnerException.InnerException);
            }
        }

        [Fact]
        public void MissingOrUnknownProviderIsReported()
        {
            var logger = new TextWriterLogger(new StringWriter());
            // A null path is reported as one logged error and a null result, not as an exception.
            Assert.Null(ConsoleApplication<object>.GetAppDevToolsProvider(null, logger));
            Assert.Equal(1, logger.TotalErrorCount);

            Exception missing = Record.Exception(() => AppDevToolsProvider.Load(Write("RecoConfig.xml", "<Configuration />")));
            Assert.Contains("Missing <Provider> element", missing.Message);

            Exception unknown = Record.Exception(() => AppDevToolsProvider.Load(Write("RecoConfig.xml", "<Configuration><Provider type='nothing' /></Configuration>")));
            // The unknown-type message lists the registered providers as (type, version) pairs,
            // and here the only one is the test provider.
            Assert.Contains("Available provider types include (test, 1.0)", unknown.Message);
        }

        [Fact]
        public void ProviderThatIsNotLoadedKeepsItsRawXml()
        {
            string path = Write("RecoConfig.xml", "<Configuration><Provider type='remote' Version='2.0' url='http://127.0.0.1/reco'><Setting a='1' /></Provider></Configuration>");
            // With LoadProvider false, Open keeps the Provider element as a CustomProviderConfig
            // holding its raw content instead of creating a provider.
            var config = new AppDevToolsProvider { LoadProvider = false };
            config.Open(path);
            var custom = Assert.IsType<CustomProviderConfig>(config.Provider);
            Assert.Equal("1", (string)custom.Content.Element("Setting").Attribute("a"));

            string saved = Path.Combine(Path.GetDirectoryName(path), "Saved.xml");
            // Save writes the kept XML back, so attributes and child elements the tools do not
            // interpret survive.
            config.Save(saved);
            var provider = System.Xml.Linq.XDocument.Load(saved).Root.Element("Provider");
            Assert.Equal("http://127.0.0.1/reco", (string)provider.Attribute("url"));
            Assert.Equal("1", (string)provider.Element("Setting").Attribute("a"));
        }

        /// <summary>
        /// "_0041" becomes "A", while the trailing "_ef" is not a full escape and stays as written.
        /// In the second case "_dead" is left as text and only the final "_0041" is replaced.
        /// </summary>
        [Theory]
        [InlineData("ab_0041cd_ef", "abAcd_ef")]
        [InlineData("item_dead_0041", "item_deadA")]
        public void UnescapeIdKeepsTextAfterTheLastEscapeAndSurrogateDigits(string id, string expected)
        {
            Assert.Equal(expected, Utterance.UnescapeId(id));
        }

        [Fact]
        public void AnalyzerListCreatesModulesByName()
        {
            var list = new CustomAnalyzerListConfig();
            // Both spellings create the same module, so analyzer names match regardless of case,
            // and each analyzer keeps its name as written.
            list.Open(Write("Analyzers.xml", "<Analyzers><Analysis name='counter' /><Analysis name='COUNTER' Version='1.0' /></Analyzers>"), XmlParseOptions.All);

            Assert.Equal(2, list.AnalyzerSet.Count);
            Assert.All(list.AnalyzerSet, analyzer => Assert.IsType<TestAnalyzer>(analyzer));
            Assert.Equal("COUNTER", list.AnalyzerSet[1].Name);
            // Exactly one module is available, the test analyzer.
            Assert.IsType<TestAnalyzer>(CustomAnalyzerListConfig.GetAllAvailableModules().Single());
        }
    }
}
