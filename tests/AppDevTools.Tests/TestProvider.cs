// The smallest recognizer provider a caller hands in: found by MEF through its export, it creates
// nothing itself.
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
}
