/*
 * Loads and saves a recognizer configuration file whose Provider element is built by a category
 * factory chosen by LoadProvider. Load opens the file, requires a provider and wraps any failure
 * in a file-located exception. On load completion the private Properties, CookieJar, GrammarSet
 * and AnalysisOptions sections are merged into RequestInfo, and on save RequestInfo is split back
 * into them. CreateInstance checks the shared provider factory for duplicate types once per
 * process, then asks the provider to build the requested object.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml;
using Microsoft.Speech.Tools.AppDev.Configuration.Xml;
using Microsoft.Speech.Tools.AppDev.Emma;

namespace Microsoft.Speech.Tools.AppDev.Configuration
{
    public sealed class AppDevToolsProvider : DynamicConfiguration
    {
        private const string ProviderLocal = "local";

        /// <summary>
        /// 0 until the first validation; flipped to 1 atomically so only one call ever logs
        /// duplicates.
        /// </summary>
        private static int isProviderFactoryValidated = 0;

        private static ICategoryFactory<ConfigurationFile> providerFactory;
        private static object staticLockObject = new object();

        /// <summary>
        /// Set once, before any instance exists; GetFactory hands it out when LoadProvider is
        /// false.
        /// </summary>
        static AppDevToolsProvider()
        {
            NoProviderFactory = new CustomProviderFactory(ProviderConfigBase.ProviderCategoryName);
        }

        /// <summary>
        /// RequestInfo starts empty and LoadProvider true; OnLoadComplete replaces RequestInfo
        /// after a file is read.
        /// </summary>
        public AppDevToolsProvider()
        {
            this.RootElementName = "Configuration";

            this.RequestInfo = new RecoRequestInfo();
            this.LoadProvider = true;
        }

        [Option(XmlFormType.XmlAttribute)]
        public string Id { get; set; }

        [Option(AppDevToolsEnvironment.ConfigurationConstant.ProviderElementName)]
        public ProviderConfigBase Provider { get; set; }

        /// <summary>
        /// These private sections are read and written only by OnLoadComplete and OnSave, which map
        /// them to and from RequestInfo.
        /// </summary>
        [Option]
        private PropertySet Properties { get; set; }

        [Option]
        private CookieJar CookieJar { get; set; }

        [Option]
        private GrammarListConfig GrammarSet { get; set; }

        [Option]
        private AnalysisOutputConfig AnalysisOptions { get; set; }

        /// <summary>
        /// Request Info
        /// </summary>
        public RecoRequestInfo RequestInfo { get; set; }

        internal static ICategoryFactory<ConfigurationFile> ProviderFactory
        {
            get
            {
                // Created lazily under a lock so concurrent first callers share a single factory.
                lock (staticLockObject)
                {
                    if (providerFactory == null)
                    {
                        providerFactory = new ProviderCategoryFactory<ProviderConfigBase>(AppDevToolsEnvironment.ConfigurationConstant.ProviderElementName, ProviderConfigBase.ProviderCategoryName);
                    }
                    return providerFactory;
                }
            }
        }

        internal static ICategoryFactory<ConfigurationFile> NoProviderFactory { get; set; }

        internal static bool SkipFactoryValidation { get; set; }

        internal bool LoadProvider { get; set; }

        internal static void ValidateProviderFactory(IAppDevToolsLog logObject)
        {
            // When SkipFactoryValidation is true the flag is left untouched, so a later call with
            // skipping off still validates once.
            if (!SkipFactoryValidation && Interlocked.CompareExchange(ref isProviderFactoryValidated, 1, 0) == 0)
            {
                ProviderCategoryFactory<ProviderConfigBase> providerConfigFactory = ProviderFactory as ProviderCategoryFactory<ProviderConfigBase>;
                if (providerConfigFactory != null)
                {
                    // Duplicates are only logged as a warning; nothing here throws or stops
                    // provider creation.
                    if (providerConfigFactory.DuplicatedTokens.Count > 0)
                    {
                        logObject.LogMessage(
                            string.Format(CultureInfo.InvariantCulture, "Duplicate provider types found, include {0}.", ProviderCategoryFactory<ProviderConfigBase>.FormatSupportedTokens(providerConfigFactory.DuplicatedTokens)),
                            LogSeverity.WarningLevel1, null);
                    }
                }
            }
        }
        

        public static AppDevToolsProvider Load(string filename)
        {
            try
            {
                AppDevToolsProvider configuration = new AppDevToolsProvider();
                configuration.Open(filename, XmlParseOptions.All);

                // Thrown inside the try, so the catch below wraps it again behind the general
                // message prefix.
                if (configuration.Provider == null)
                {
                    throw EmmaUtility.CreateExceptionAtFile("Missing <Provider> element.", filename, null);
                }

                return configuration;
            }
            catch (Exception ex)
            {
                // Every failure, parsing or missing provider, surfaces as one exception tied to
                // the file name, passing the original exception along.
                throw EmmaUtility.CreateExceptionAtFile(
                    "An error occurred loading the Speech Recognition Configuration File. Please consult the SDK documentation for examples. The error was: " + ex.Message,
                    filename, ex);
            }
        }

        /// <summary>
        /// Same as the base Open with all parse options; unlike Load it does not require a
        /// Provider.
        /// </summary>
        public void Open(string filename)
        {
            base.Open(filename, XmlParseOptions.All);
        }

        public T CreateInstance<T>(IAppDevToolsLog log) where T : class
        {
            // A null log is replaced by the void logger, so callers may omit logging.
            if (log == null)
            {
                log = VoidLogger.GetLogger();
            }

            if (this.Provider == null)
            {
                throw new ArgumentNullException("Provider");
            }

            // Runs before delegation so duplicate provider types are reported before the first
            // instance is built.
            ValidateProviderFactory(log);
            return this.Provider.CreateInstance<T>(this, log);
        }

        public void Dump(IAppDevToolsLog log)
        {
            try
            {
                StringBuilder str = new StringBuilder();

                str.Append("Top Level Provider:" + Environment.NewLine);
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;
                settings.OmitXmlDeclaration = true;
                settings.ConformanceLevel = ConformanceLevel.Auto;
                XmlWriter writer = XmlWriter.Create(str, settings);

                // The base Uri is the source file's folder, or the current directory with no
                // source; the trailing separator makes it name a directory.
                string baseUri = string.IsNullOrEmpty(this.SourceUri) ? Directory.GetCurrentDirectory() : Path.GetDirectoryName(Path.GetFullPath(this.SourceUri));
                base.SaveXml(writer, new Uri(baseUri + Path.DirectorySeparatorChar));
                writer.Flush();

                log.LogMessage(str.ToString(), LogSeverity.Progress, null);
            }
            catch
            {
                // Any failure while dumping becomes a warning so the caller's run continues.
                log.LogMessage("Unable to dump the top level provider information.", LogSeverity.WarningLevel1, null);
            }
        }

        protected override ICategoryFactory<ConfigurationFile> GetFactory(string elementName)
        {
            // Only the element named exactly Provider gets a factory; every other element gets
            // null.
            if (string.CompareOrdinal(AppDevToolsEnvironment.ConfigurationConstant.ProviderElementName, elementName) == 0)
            {
                if (LoadProvider)
                {
                    return ProviderFactory;
                }
                else
                {
                    return AppDevToolsProvider.NoProviderFactory;
                }
            }

            return null;
        }

        protected override void OnLoadComplete(Uri baseUri)
        {
            base.OnLoadComplete(baseUri);

            // Each missing section passes null, and the new RequestInfo takes the configuration
            // Id.
            this.RequestInfo = new RecoRequestInfo(this.Properties != null ? this.Properties.RecoRequestPropertySet : null, this.CookieJar, GrammarSet != null ? GrammarSet.Data : null, AnalysisOptions != null ? AnalysisOptions.Data : null);
            this.RequestInfo.Id = this.Id;
        }

        protected override void OnSave(Uri baseUri)
        {
            base.OnSave(baseUri);

            // Cleared first so sections empty in RequestInfo end up null rather than kept from the
            // last load.
            this.Properties = null;
            this.CookieJar = null;
            this.GrammarSet = null;
            this.AnalysisOptions = null;

            if (this.RequestInfo != null)
            {
                if (this.RequestInfo.PropertySet != null)
                {
                    // A property set is kept if it has named properties or an explicit
                    // MaxAlternates value.
                    if (this.RequestInfo.PropertySet.GetPropertyNames().Count > 0 ||
                        this.RequestInfo.PropertySet.MaxAlternatesNullable != null)
                    {
                        this.Properties = new PropertySet(this.RequestInfo.PropertySet);
                    }
                }

                if (this.RequestInfo.CookieJar != null && this.RequestInfo.CookieJar.Cookies != null && this.RequestInfo.CookieJar.Cookies.Count > 0)
                {
                    this.CookieJar = this.RequestInfo.CookieJar;
                }

                if (this.RequestInfo.ActiveGrammars != null && this.RequestInfo.ActiveGrammars.Count > 0)
                {
                    this.GrammarSet = new GrammarListConfig();
                    this.GrammarSet.Data = this.RequestInfo.ActiveGrammars;
                }

                if (this.RequestInfo.AnalysisOptions != null)
                {
                    this.AnalysisOptions = new AnalysisOutputConfig();
                    this.AnalysisOptions.Data = this.RequestInfo.AnalysisOptions;
                }
            }
        }
    }
}
