/*
 * A TextWriterLogger whose writer is the shared static ConsoleOut. ConsoleOut starts as the
 * Console.Out captured when this type is first initialized, so a later Console.SetOut does not
 * change it. ConsoleApplication.VerifyPlatformIsInstalled writes its diagnostics through the same
 * property.
 */
namespace Microsoft.Speech.Tools.AppDev
{
    using System;
    using System.IO;

    /// <summary>
    /// Implementation of AppDevToolsLoger based on System.Console that writes detailed trace messages to the Console object.
    /// </summary>
    /// <remarks>
    /// <p>The console logger will use the values returned from the <c>Console.Out</c> for logging messages the log text.</p>
    /// </remarks>
    public class ConsoleLogger : TextWriterLogger
    {
        /// <summary>
        /// Usage Value
        /// </summary>
        public const string HelpValueType = "<loglevel>";

        /// <summary>
        /// Usage Help Message
        /// </summary>
        public const string HelpMessage = "(Optional) Amount of detail in logging. Can be one of VerboseProgress, VerboseInfo, Progress, Summary, WarningLevel1, WarningLevel2, WarningLevel3, WarningLevel4, NonCriticalError or CriticalError";

        /// <summary>
        /// Value of Console Out
        /// </summary>
        private static TextWriter consoleOut = Console.Out;

        /// <summary>
        /// Initializes a new instance of the <see cref="ConsoleLogger" /> class. This console logger should be created by passing it to the constructor of an Textwriter logger as the logging mechanism should be <c>TextWriter</c> Logger.
        /// </summary>
        public ConsoleLogger()
            : base(ConsoleOut)
        {
        }

        /// <summary>
        /// Gets or sets the console out instance to use when writing to console. 
        /// </summary>
        public static TextWriter ConsoleOut
        {
            get { return consoleOut; }
            // The constructor passes the base class whatever writer is set at that moment, so a
            // new writer assigned here reaches loggers created afterwards and any code that reads
            // ConsoleOut later.
            set { consoleOut = value; }
        }
    }
}
