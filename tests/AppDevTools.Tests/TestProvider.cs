// The smallest providers a caller hands in: found by MEF through their exports, they create
// nothing themselves.
namespace AppDevTools.Tests
{
    using System.ComponentModel.Composition;
    using Microsoft.Speech.Tools.AppDev;
    using Microsoft.Speech.Tools.AppDev.Configuration;

    [Export(typeof(ProviderConfigBase))]
    [ExportMetadata("Token", "test")]
    [ExportMetadata("Version", "1.0")]
    public class TestProvider : ProviderConfigBase
    {
        public override T CreateInstance<T>(AppDevToolsProvider providerConfig, IAppDevToolsLog log)
        {
            return null;
        }
    }

    [Export(typeof(AnalyzerConfigBase))]
    [ExportMetadata("Token", "counter")]
    [ExportMetadata("Version", "1.0")]
    public class TestAnalyzer : AnalyzerConfigBase
    {
    }
}
