/*
 * Names one item of a category by its token and version, as a configuration element selects a
 * provider. Tokens order by name, then by version, both compared ordinally ignoring case, so two
 * tokens that differ only in case are the same token.
 */
namespace Microsoft.Speech.Tools.AppDev.Configuration
{
    using System;

    /// <summary>
    /// Name and version of a category item.
    /// </summary>
    public class VersionedCategoryToken : IComparable<VersionedCategoryToken>
    {
        public VersionedCategoryToken(string name, string version)
        {
            this.Name = name;
            this.Version = version;
        }

        public string Name { get; private set; }

        public string Version { get; private set; }

        public int CompareTo(VersionedCategoryToken other)
        {
            if (other == null)
            {
                return 1;
            }

            int result = string.Compare(this.Name, other.Name, StringComparison.OrdinalIgnoreCase);
            return result != 0 ? result : string.Compare(this.Version, other.Version, StringComparison.OrdinalIgnoreCase);
        }
    }
}
