namespace AppDevTools.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using Microsoft.Speech.Tools.AppDev;
    using Microsoft.Speech.Tools.AppDev.Configuration;
    using Xunit;

    public class ConfigurationTests
    {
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
            Assert.Equal("0.5", info.PropertySet.GetProperty("confidencelevel"));
            Assert.Equal("blue", info.PropertySet.GetProperty("color"));
            Assert.Equal("abc", info.CookieJar.Cookies.Single().Value);
            Assert.Equal(new[] { 0.5f, 1f }, info.ActiveGrammars.Select(g => g.GrammarWeight));
            Assert.Equal(new Uri(new Uri(path), "grammars/b.grxml"), info.ActiveGrammars[1].Uri);
            Assert.True(info.AnalysisOptions.CharacterError);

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
            Assert.Equal(28, error.LinePosition);
            Assert.Contains("heavy", error.Message);
        }
    }
}
