/*
 * Answers environment questions for the tools: where the entry assembly, the standard provider
 * folder and the shared extensions folder live, how large a pipe should be, and how many cores to
 * assume. The static constructor sets PipeCapacity, prepares the lazily computed core count and
 * installs a process-wide handler for unobserved task exceptions, so all three are in place before
 * any member is first used. GetFolderPath maps a SpecialFolder value to a path and returns an
 * empty string for a folder that does not exist. StandardProviderLocation and
 * DisableGrammarCaching are plain static settings shared by every caller in the process.
 */
namespace Microsoft.Speech.Tools.AppDev
{
    using System;
    using System.IO;
    using System.Reflection;

    /// <summary>
    /// Provides methods for retrieving information about the current environment.
    /// </summary>
    public static class AppDevToolsEnvironment
    {
        /// <summary>
        /// Value used for Pipe Capacity.
        /// </summary>
        public static readonly int PipeCapacity;

        /// <summary>
        /// Establishes the extension Path for the assembly.
        /// </summary>
        private const string ExtensionPath = @"Microsoft Speech Platform SDK\Tools\Extensions";

        /// <summary>
        /// Default value of the Reco Config file.
        /// </summary>
        public const string DefaultRecoConfig = "RecoConfig.xml";

        /// <summary>
        /// This contains the core count of the system
        /// </summary>
        private static System.Lazy<int> coreCount;
        
        /// <summary>
        /// Initializes static members of the <see cref="AppDevToolsEnvironment"/> class.
        /// Static constructor.
        /// </summary>
        static AppDevToolsEnvironment()
        {
            // Scales with the number of logical processors the runtime reports: on a machine with
            // 8 logical processors the capacity is 24.
            PipeCapacity = System.Environment.ProcessorCount * 3;

            // ExecutionAndPublication makes one thread compute the count once, even if several
            // threads read CoreCount at the same time; later reads return the cached value.
            coreCount = new System.Lazy<int>(() => GetNumberOfPhysicalCores(), System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);
            // The handler is added once per process, when the type is first initialized. It marks
            // every unobserved exception from a faulted task as observed, so the runtime does not
            // escalate it when the task is finalized.
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (sender, excArgs) =>
                                                                                {
                                                                                    excArgs.SetObserved();
                                                                                };
        }

        /// <summary>
        /// Gets or sets value representing the StandardProviderLocation.
        /// </summary>
        public static string StandardProviderLocation { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether a flag to disable the grammar caching
        /// </summary>
        public static bool DisableGrammarCaching { get; set; }

        /// <summary>
        /// Gets the numbers of core.
        /// </summary>
        public static int CoreCount
        {
            get
            {
                // The first access runs GetNumberOfPhysicalCores through the lazy, and every later
                // access returns that stored result.
                return coreCount.Value;
            }
        }
        
        /// <summary>
        /// Gets the numbers of physical core.
        /// </summary>
        /// <returns>returns the number of physical core.</returns>
        public static int GetNumberOfPhysicalCores()
        {
            // Each physical core has one distinct list of the logical processors that share it.
            var cores = new System.Collections.Generic.HashSet<string>();
            const string CpuFolder = "/sys/devices/system/cpu";
            foreach (string cpu in Directory.Exists(CpuFolder) ? Directory.GetDirectories(CpuFolder, "cpu*") : new string[0])
            {
                string siblings = Path.Combine(cpu, "topology", "thread_siblings_list");
                if (File.Exists(siblings))
                {
                    cores.Add(File.ReadAllText(siblings).Trim());
                }
            }

            return cores.Count > 0 ? cores.Count : Environment.ProcessorCount;
        }
        
        #region public API

        /// <summary>
        /// Retrieves the path of a special folder.
        /// </summary>
        /// <param name="folder">A SpecialFolder value that identifies the folder whose path is returned.</param>
        /// <returns>A System.String that contains the path.</returns>
        public static string GetFolderPath(SpecialFolder folder)
        {
            string folderPath = null;
            switch (folder)
            {
                case SpecialFolder.EntryAssembly:
                    // System.Reflection.Assembly.GetEntryAssembly() can return NULL 
                    // for clients launched from unmanaged code.
                    Assembly entryAssembly = Assembly.GetEntryAssembly();
                    // Falling back to the executing assembly gives the folder of this library
                    // instead of the folder of the host executable.
                    if (entryAssembly == null)
                    {
                        entryAssembly = Assembly.GetExecutingAssembly();
                    }

                    folderPath = Path.GetDirectoryName(entryAssembly.Location);
                    break;

                case SpecialFolder.StandardProviders:
                    // An unset or empty StandardProviderLocation falls back to the same folder the
                    // EntryAssembly case yields. Any other value is returned as given, subject to
                    // the existence check at the end.
                    if (string.IsNullOrEmpty(StandardProviderLocation))
                    {
                        // Use the same folder as the entry assembly
                        
                        // System.Reflection.Assembly.GetEntryAssembly() can return NULL for clients launched from unmanaged code.
                        entryAssembly = Assembly.GetEntryAssembly();
                        if (entryAssembly == null)
                        {
                            entryAssembly = Assembly.GetExecutingAssembly();
                        }

                        folderPath = Path.GetDirectoryName(entryAssembly.Location);
                    }
                    else
                    {
                        folderPath = StandardProviderLocation;
                    }
                    
                    break;
                case SpecialFolder.CommonExtensions:
                    // Construct based on the common application data and well known path
                    folderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ExtensionPath);
                    break;

                default:
                    // Reached only when an integer is cast to SpecialFolder and matches none of
                    // its three members.
                    throw new NotSupportedException();
            }

            // A missing folder is reported as string.Empty rather than as a path, so a caller that
            // combines the result with a file name gets a bare relative name. Directory.Exists
            // also returns false for a null path.
            return (Directory.Exists(folderPath)) ? folderPath : string.Empty;
        }

        /// <summary>
        /// SpecialFolder enum
        /// </summary>
        public enum SpecialFolder
        {
            /// <summary>
            /// Enum value for Entry Assembly.
            /// </summary>
            EntryAssembly,

            /// <summary>
            /// Enum Value for StandardProviders.
            /// </summary>
            StandardProviders,

            /// <summary>
            /// Enum Value for CommonExtensions.
            /// </summary>
            CommonExtensions
        }

        /// <summary>
        /// Object for configuration constants
        /// </summary>
        public static class ConfigurationConstant
        {
            /// <summary>
            /// Represents the name of the recognizer provider configuration xml element.
            /// </summary>
            public const string ProviderElementName = "Provider";
        }
        #endregion
    }
}
