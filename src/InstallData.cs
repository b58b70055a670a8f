/*
 * Holds string constants pairing a product code with a product name for each of the x86 and x64
 * platform installs.
 */
namespace Microsoft.Speech.Tools.AppDev
{
    internal static class InstallData
    {
        internal const string PlatformProductCode86 = "{000000-0000-0000-0000-000000000000}";
        internal const string PlatformProductName86 = "Blah blah blah (x86)";
        internal const string PlatformProductCode64 = "{000000-0000-0000-0000-000000000000}";
        internal const string PlatformProductName64 = "Blah blah blah (x64)";
    }
}
