/*
 * Metadata that a provider exports beside its part through MEF, [ExportMetadata("Token", ...)]
 * and [ExportMetadata("Version", ...)]: the name the configuration selects it by, and its version.
 */
namespace Microsoft.Speech.Tools
{
    /// <summary>
    /// Token and version of an item of a category.
    /// </summary>
    public interface ICategoryItemMetadata
    {
        string Token { get; }

        string Version { get; }
    }
}
