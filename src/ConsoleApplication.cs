/*
 * Shared helpers for command-line tools, generic over the tool's configuration type.
 * GetAppDevToolsProvider finds a recognizer configuration file and loads it through
 * AppDevToolsProvider.Load. It tries the given name, then RecoConfig.xml in the working directory,
 * then RecoConfig.xml next to the entry assembly, and it reports every failure to the supplied log
 * and returns null instead of throwing. VerifyPlatformIsInstalled asks Windows Installer, through
 * GetProperty, for the platform version that matches the process bitness, then tries to create a
 * platform type, and writes a diagnosis to ConsoleLogger.ConsoleOut when that fails.
 * SkipPlatformVerification is static per closed generic type, so each T has its own flag.
 */
namespace Microsoft.Speech.Tools.AppDev
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.IO;
    using System.Reflection;
    using System.Reflection.Emit;
    using System.Text;
    using Microsoft.Speech.Tools.AppDev.Configuration;
    /// <summary>
    /// Utility methods for console applications.
    /// </summary>
    /// <typeparam name="T">An interface implemented by application specific config file creation type (SrecoApplicationConfigObject, etc.).</typeparam>
    public partial class ConsoleApplication<T>
    {
        /// <summary>
        /// Value to indicate if Platform verification will be skipped.
        /// </summary>
        private static bool skipPlatformVerification = false;

        /// <summary>
        /// Gets or sets flag for controlling Platform configuration requirement.
        /// </summary>
        public static bool SkipPlatformVerification
        {
            get
            {
                return skipPlatformVerification;
            }
            set
            {
                skipPlatformVerification = value;
            }
        }

        /// <summary>
        /// The common main delegate.
        /// </summary>
        /// <param name="configObject">The application config type object.</param>
        /// <param name="LogObject">The common log type object to use within application.</param>
        public delegate void CommonMainDelegate(T configObject, IAppDevToolsLog LogObject);

        /// <summary>
        /// Gets the config object from reco config file.
        /// </summary>
        /// <param name="configFileName">The reco config file name.</param>
        /// <param name="logObject">The AppDevTools common log type object to use within application.</param>
        /// <returns>Instance of <see cref="AppDevToolsProvider"/> class or NULL if there was no recognizer provided.</returns>
        public static AppDevToolsProvider GetAppDevToolsProvider(string configFileName, IAppDevToolsLog logObject)
        {
            try
            {
                // Check for a null or empty filename
                if (string.IsNullOrEmpty(configFileName))
                {
                    // Look in the current working directory to see if one is available
                    configFileName = Path.Combine(Environment.CurrentDirectory, AppDevToolsEnvironment.DefaultRecoConfig);
                    // A name passed by the caller is used as is, even if the file does not exist;
                    // the default search runs only when no name was given.
                    if (!File.Exists(configFileName))
                    {
                        // Look for one in the install directory if one was not provided
                        configFileName = Path.Combine(AppDevToolsEnvironment.GetFolderPath(AppDevToolsEnvironment.SpecialFolder.EntryAssembly), AppDevToolsEnvironment.DefaultRecoConfig);
                        // If the entry assembly folder does not exist, GetFolderPath returns an
                        // empty string, the combined name is just RecoConfig.xml, and File.Exists
                        // checks it against the working directory a second time.
                        if (!File.Exists(configFileName))
                        {
                            logObject.LogMessage("A recognizer configuration file could not be found. Please specify a recognition engine configuration file via the -RecoConfig option or create a default 'RecoConfig.xml' file in the working directory.", LogSeverity.CriticalError, null);
                            // Nothing is thrown; the critical message and the null result are the
                            // only signals.
                            return null;
                        }
                    }

                    logObject.LogMessage("Reco config was not specified; using the default reco config file.", LogSeverity.VerboseInfo, null);
                }

                // Save the config file name in case we need to report errors to the user
                return AppDevToolsProvider.Load(configFileName);
            }
            catch (Exception exn)
            {
                // Any exception, whether from the default search or from Load, is reported with
                // the configuration file name as its source, replacing any URI from the
                // exception's own span. Line and position are kept when the exception implements
                // ISourceSpanInfo.
                AppDevToolsLogExtendedInfo extendedInfo = new AppDevToolsLogExtendedInfo(exn);
                extendedInfo.SourceUri = configFileName;
                logObject.LogMessage(string.Format(CultureInfo.InvariantCulture, "Error parsing the reco config file: {0}", exn.Message), LogSeverity.CriticalError, extendedInfo);
            }

            return null;
        }

        /// <summary>
        /// Verifies the required components are installed on this machine to use the application.
        /// </summary>
        /// <returns><see langword="true"/> if the machine is setup properly, <see langword="false"/> otherwise.</returns>
        internal static bool VerifyPlatformIsInstalled()
        {
            TextWriter consoleOut = ConsoleLogger.ConsoleOut;

            // Pointer size gives the bitness of the running process: 8 bytes means a 64-bit
            // process, so the x64 product is looked up, and otherwise the x86 one.
            bool isPlatformX64 = IntPtr.Size == 8;
            string platformName = isPlatformX64 ? InstallData.PlatformProductName64 : InstallData.PlatformProductName86;
            string productCode = isPlatformX64 ? InstallData.PlatformProductCode64 : InstallData.PlatformProductCode86;
            productCode = productCode.ToUpperInvariant();
            string versionMajor = GetProperty(productCode, "VersionMajor");
            string versionMinor = GetProperty(productCode, "VersionMinor");
            // A missing VersionMajor means Windows Installer has no such product registered or the
            // query failed, so the platform is reported as not installed. VersionMinor is not
            // checked at this point.
            if (versionMajor == null)
            {
                consoleOut.WriteLine("Error: '{0}' must be installed.", platformName);
                return false;
            }

            // Just to make sure we can do the next check easily
            try
            {
                // Creating the platform type is the decisive test. Success returns true whatever
                // version is recorded, and any exception falls through to the diagnosis below.
                CreateSpeechFxType();
                return true;
            }
            catch
            {
                /* Ignore error, since we will post a good error below */
            }

            // We assume the local assembly version indicates the required version.
            AssemblyName thisName = typeof(ConsoleApplication<>).Assembly.GetName();
            // The expected version is this library's own assembly version, compared as decimal
            // strings with ordinal comparison: an installed 11.0 matches an assembly version 11.0,
            // and 11.1 does not.
            string expectedMajorVersion = thisName.Version.Major.ToString();
            string expectedMinorVersion = thisName.Version.Minor.ToString();
            if (string.CompareOrdinal(versionMajor, expectedMajorVersion) != 0
                || string.CompareOrdinal(versionMinor, expectedMinorVersion) != 0)
            {
                consoleOut.WriteLine("Error: Correct version of '{0}' must be installed. Expected version {1}.{2} but found version {3}.{4}", platformName, expectedMajorVersion, expectedMinorVersion, versionMajor, versionMinor);
            }
            else
            {
                // When the versions match but the type still could not be created, the install is
                // reported as broken. Both branches return false.
                consoleOut.WriteLine("Error: '{0}' is not installed correctly.", platformName);
            }

            return false;
        }

        /// <summary>
        /// Creates an instance of the speech platform's recognition engine type, loaded by name at
        /// run time, so that this library does not bind to the platform when it is built. Throws
        /// when the platform's assembly or type cannot be loaded.
        /// </summary>
        /// <returns>The platform object.</returns>
        private static object CreateSpeechFxType()
        {
            Type speechFxType = Type.GetType("Microsoft.Speech.Recognition.SpeechRecognitionEngine, Microsoft.Speech", true);
            return Activator.CreateInstance(speechFxType);
        }

        /// <summary>
        /// Gets the property value for an installed program.
        /// </summary>
        /// <param name="productCode">The product code (guid) of the installed program.</param>
        /// <param name="propertyName">The name of the property to retrieve.</param>
        /// <returns>String value of property or null if the code or property were not found.</returns>
        [SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", MessageId = "System.Text.StringBuilder.AppendLine(System.String)", Justification = "This is a console application where no localization is needed.")]
        private static string GetProperty(string productCode, string propertyName)
        {
            int sz = 0;
            // The first call passes no buffer and a size of 0, so Windows Installer reports
            // through sz the length of the value in characters, not counting the terminating null.
            int ret = NativeMethods.MsiGetProductInfo(productCode, propertyName, null, ref sz);
            if (ret == NativeMethods.ERROR_MORE_DATA || ret == NativeMethods.ERROR_SUCCESS)
            {
                // Append null character
                sz++;
                // For a value such as 11, the first call sets sz to 2 and the buffer here holds 3
                // characters.
                StringBuilder value = new StringBuilder(sz);
                ret = NativeMethods.MsiGetProductInfo(productCode, propertyName, value, ref sz);
                if (ret == NativeMethods.ERROR_SUCCESS)
                {
                    return value.ToString();
                }
            }

            // Any other return code from either call, such as one for an unknown product or
            // property, gives null.
            return null;
        }
    }
}
