/*
 * Variant of MultiSearchDirectoryCatalog whose assembly filter accepts an assembly only when its
 * full public key equals, byte for byte, one of the keys passed to the constructor. The
 * constructor goes through the base class's parameterless constructor, which does nothing, then
 * sets the path, patterns and keys, and runs Init once.
 */
namespace System.ComponentModel.Composition.Hosting
{
    using System.Linq;
    using System.Reflection;
    using System.Runtime.Versioning;

    /// <summary>
    /// A class that enables searching a directory for assemblies based on included search patterns wth skip
    /// patterns where all the included Strong Named assemblies are loaded into the <see cref="DirectoryCatalog"/>.
    /// </summary>
    /// <remarks>
    /// This class does not add recursion capabilities. Any patterns which would list all files (*, *.*, *.exe, *.dll) have been removed from default constructor.
    /// </remarks>
    public class StrongNameDirectoryCatalog : MultiSearchDirectoryCatalog
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="StrongNameDirectoryCatalog" /> class.
        /// </summary>
        /// <param name="path">Path to the directory to scan for Microsoft Speech Platform assemblies.</param>
        /// <param name="searchPatterns">List of search patterns to scan for Microsoft Speech Platform assemblies. Can't be null.</param>
        /// <param name="skipPatterns">List skip patterns to scan for Microsoft Speech Platform assemblies. It is inclusive. Can be null.</param>
        /// <param name="trustedKeys">Trusted public keys for this directory. If binaries match these public keys they are allowed to
        /// load into the <see cref="DirectoryCatalog"/> into the MEF <see cref="CompositionContainer"/>.</param>
        public StrongNameDirectoryCatalog(string path, string[] searchPatterns, string[] skipPatterns, params byte[][] trustedKeys)
        {
            this.Path = path;
            this.SearchPatterns = searchPatterns;
            this.SkipPatterns = skipPatterns;

            // Because of params, a call with no keys stores an empty array, which accepts nothing;
            // passing null explicitly stores null, which is also rejected below.
            this.TrustedKeys = trustedKeys;
            
            // Init runs only after TrustedKeys is assigned, once per instance.
            this.Init();
        }

        /// <summary>
        /// Gets or sets trusted public keys byte array for this directory. If binaries match these public keys they are trusted.
        /// </summary>
        private byte[][] TrustedKeys { get; set; }

        /// <summary>
        /// Checks the assembly’s managed name and determines whether it passes the filter
        /// described by the catalog. The default behavior of this method always returns
        /// <c>true</c> for any assembly name.
        /// </summary>
        /// <param name="assemblyName">Assembly name to check for matching the filter.</param>
        /// <returns>
        /// <c>True</c> if this assembly name passes the filter; otherwise, <c>false</c>.
        /// </returns>
        protected override bool CheckAssembly(AssemblyName assemblyName)
        {
            // Check public key token based on the public key and trusted keys
            // If the assembly is not strong name signed or no trusted keys were passed, stop verification
            byte[] publicKey = assemblyName.GetPublicKey();
            // An assembly name with no public key data returns null here and is rejected; so is
            // every assembly when no key array was given.
            if (publicKey == null || this.TrustedKeys == null)
            {
                return false;
            }

            // Keys to compare from the entire list of trusted keys
            bool isTrusted = false;
            foreach (byte[] key in this.TrustedKeys)
            {
                // SequenceEqual compares the lengths and every byte, so a public key token or a
                // partial key never matches. A null entry in the key array makes it throw
                // ArgumentNullException.
                if (publicKey.SequenceEqual(key))
                {
                    isTrusted = true;
                    break;
                }
            }

            // The loop stops at the first match, so the order of the trusted keys does not change
            // the result.
            return isTrusted;
        }
    }
}
