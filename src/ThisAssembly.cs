using System;

[System.CodeDom.Compiler.GeneratedCodeAttribute("Nerdbank.GitVersioning.Tasks", "3.0.50.19461")]
internal static class ThisAssembly {
    internal const string AssemblyVersion = "0.0.0.0";
    internal const string AssemblyFileVersion = "0.0.0.457";
    internal const string AssemblyInformationalVersion = "0.0.0+fd51f3153f";
    internal const string AssemblyName = "Microsoft.Speech.AppDevTools";
    internal const string AssemblyTitle = "Microsoft.Speech.AppDevTools";
    internal const string AssemblyConfiguration = "Release";
    internal const string GitCommitId = "fd51f3153fb913fa243b78f321e0cb7372f938f1";
    internal const string RootNamespace = "Microsoft.Speech.AppDevTools";
    internal static readonly System.DateTime GitCommitDate = new System.DateTime(637245657040000000L, System.DateTimeKind.Utc);
}
