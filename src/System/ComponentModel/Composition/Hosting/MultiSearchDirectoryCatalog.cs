/*
 * Scans one directory, without recursion, for files matching the search patterns and subtracts the
 * files matching the skip patterns. The three-argument constructor stores the path and patterns
 * and then calls Init. StrongNameDirectoryCatalog sets the same protected properties before
 * calling Init itself, so Init must run only after they are set. CheckAssembly is the per-assembly
 * filter hook: it accepts everything here and is overridden by the strong-name subclass.
 * GetAssemblyNameGuarded reads an assembly's identity and turns the usual unreadable-file errors
 * into null. The parameterless constructor leaves every property null and scans nothing.
 */
namespace System.ComponentModel.Composition.Hosting
{
    using System.Collections.Generic;
    using System.ComponentModel.Composition.Primitives;
    using System.IO;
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
    public class MultiSearchDirectoryCatalog : ComposablePartCatalog
    {
        /// <summary>
        /// One assembly catalog for each file that passed the patterns and CheckAssembly.
        /// </summary>
        private readonly AggregateCatalog catalog = new AggregateCatalog();

        /// <summary>
        /// Initializes a new instance of the <see cref="MultiSearchDirectoryCatalog"/> class.
        /// </summary>
        public MultiSearchDirectoryCatalog()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MultiSearchDirectoryCatalog"/> class.
        /// </summary>
        /// <param name="path">Path to the directory to scan for Microsoft Speech Platform assemblies.</param>
        public MultiSearchDirectoryCatalog(string path)
            : this(path, new string[] { "*.dll" }, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MultiSearchDirectoryCatalog"/> class.
        /// </summary>
        /// <param name="path">Path to the directory to scan for Microsoft Speech Platform assemblies.</param>
        /// <param name="searchPatterns">List of search patterns to scan for Microsoft Speech Platform assemblies. Can't be null.</param>
        /// <param name="skipPatterns">List skip patterns to scan for Microsoft Speech Platform assemblies. It is inclusive. Can be null.</param>
        public MultiSearchDirectoryCatalog(string path, string[] searchPatterns, string[] skipPatterns)
        {
            this.Path = path;
            this.SearchPatterns = searchPatterns;
            this.SkipPatterns = skipPatterns;

            // Init reads Path, SearchPatterns and SkipPatterns, so it is called last. A directory
            // that does not exist makes Directory.GetFiles throw out of the constructor.
            this.Init();
        }

        /// <summary>
        /// Gets String for current Path.
        /// </summary>
        public string Path { get; protected set; }

        /// <summary>
        /// Gets array string of search patterns.
        /// </summary>
        public string[] SearchPatterns { get; protected set; }

        /// <summary>
        /// Gets array string of skip search patterns.
        /// </summary>
        public string[] SkipPatterns { get; protected set; }

        /// <summary>
        /// Check if the path is valid with search and skip patterns.
        /// </summary>
        protected void Init()
        {
            // A null or empty path returns before any disk access, so no directory is read and no
            // error is raised.
            if (string.IsNullOrEmpty(this.Path))
            {
                return;
            }

            List<string> files = new List<string>();
            // A null pattern array takes every file in the directory, with no extension
            // filter.
            if (this.SearchPatterns == null)
            {
                // Special case for Tooling as we pre-process the search patterns ahead of time
                files.AddRange(Directory.GetFiles(this.Path));
            }
            else
            {
                foreach (string pattern in this.SearchPatterns)
                {
                    // Each pattern is matched in the top directory only, and results are
                    // appended in pattern order, so overlapping patterns such as *.dll and
                    // Speech*.dll list a matching file twice. With a three-character extension
                    // such as *.dll, Directory.GetFiles also matches longer extensions that
                    // begin with those letters.
                    files.AddRange(Directory.GetFiles(this.Path, pattern));
                }
            }

            // Skip files are collected the same way, and then every include entry equal to one
            // of them is removed. Both lists come from GetFiles on the same Path, so the
            // strings compare exactly, and every copy of a duplicated include is removed.
            List<string> skipFiles = new List<string>();
            if (this.SkipPatterns != null)
            {
                foreach (string pattern in this.SkipPatterns)
                {
                    skipFiles.AddRange(Directory.GetFiles(this.Path, pattern));
                }
            }

            // Calculate files like ([Include] - [Exclude]) to get differences
            // Files that were part of the skipfiles list are removed from the include files list.
            files.RemoveAll(candidate => skipFiles.Contains(candidate));

            foreach (string file in files)
            {
                AssemblyName assemblyName = this.GetAssemblyNameGuarded(file);
                if (assemblyName != null && this.CheckAssembly(assemblyName))
                {
                    try
                    {
                        // Reading the parts here keeps an assembly whose types cannot all be
                        // loaded from failing every later composition.
                        AssemblyCatalog assemblyCatalog = new AssemblyCatalog(file);
                        assemblyCatalog.Parts.ToList();
                        this.catalog.Catalogs.Add(assemblyCatalog);
                    }
                    catch (Exception ex) when (ex is TypeLoadException || ex is ReflectionTypeLoadException || ex is FileLoadException || ex is BadImageFormatException)
                    {
                        /* Types of this assembly cannot be loaded here, ignore for resilience */
                    }
                }
            }
        }

        /// <summary>
        /// Gets the part definitions of the assemblies found.
        /// </summary>
        public override IQueryable<ComposablePartDefinition> Parts
        {
            get { return this.catalog.Parts; }
        }

        /// <summary>
        /// Checks the assembly’s managed name and determines whether it passes the filter
        /// described by the catalog. The default behavior of this method always returns
        /// <c>true</c> for any assembly name.
        /// </summary>
        /// <param name="assemblyName">Assembly name to check for matching the filter.</param>
        /// <returns>
        /// <c>True</c> if this assembly name passes the filter; otherwise, <c>false</c>.
        /// </returns>
        protected virtual bool CheckAssembly(AssemblyName assemblyName)
        {
            // The base filter accepts any name, including that of an unsigned assembly.
            return true;
        }

        /// <summary>
        /// Tries to safely construct a .NET <see cref="AssemblyName"/> from an assembly file.
        /// </summary>
        /// <param name="assemblyFilePath">Absolute path to an assembly file.</param>
        /// <returns>
        /// .NET <see cref="AssemblyName"/> instance describing the given assembly file.
        /// Or <c>null</c> if the file could not be accessed, could not be parsed as a .NET assembly or is not a valid .NET assembly.
        /// </returns>
        /// <remarks>
        /// Common known causes for excluded assemblies:
        /// <list type="bullet">
        ///     <item>The assembly file is a native DLL or EXE (instead of a managed one).</item>
        ///     <item>User rights prevented opening the file.</item>
        ///     <item>The file was deleted or renamed or SmartScreen removed access to it in-between.</item>
        ///     <item>The file is not a valid .NET assembly.</item>
        /// </list>
        /// </remarks>
        protected AssemblyName GetAssemblyNameGuarded(string assemblyFilePath)
        {
            try
            {
                // GetAssemblyName reads the identity from the file's metadata without loading the
                // assembly for execution. Exception types not caught below, such as
                // ArgumentException for an empty path or SecurityException, still propagate.
                return AssemblyName.GetAssemblyName(assemblyFilePath);
            }
            catch (FileNotFoundException)
            {
                /* Files disappear e.g. via SmartScreen, forget those */
            }
            catch (FileLoadException)
            {
                /* Some errors like "Attempt to access the method failed" might not be valid assemblies or strange cases - forget them */
            }
            catch (BadImageFormatException)
            {
                /* Not a valid .NET assembly, ignore for resilience */
            }
            catch (ReflectionTypeLoadException)
            {
                /* Native image or weird */
            }

            // Reached after any of the four caught exceptions, so null here means the file is
            // skipped rather than an error.
            return null;
        }
    }
}
