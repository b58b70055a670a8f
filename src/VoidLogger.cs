/*
 * A logger that discards every message, with one shared instance from GetLogger for callers that
 * must pass a logger but want no output.
 */
namespace Microsoft.Speech.Tools.AppDev
{
    /// <summary>
    /// This logger does not publish log to a log file, a console,
    /// a debugger log or to any output using an application logging framework. This
    /// should be used wherever logging of type is explicitly not desired 
    /// </summary>
    public class VoidLogger : AppDevToolsLogger
    {
        
        #region ILog member

        public override void LogMessage(string message, LogSeverity level, AppDevToolsLogExtendedInfo extendedInfo)
        {
            //This logger does not publish log to a log file, a console,
            //a debugger log or to any output using an application logging framework.
        }
        #endregion

        /// <summary>
        /// Created once when the type initializes; the class holds no other state, so the same
        /// instance can be handed to any number of callers.
        /// </summary>
        private static VoidLogger logger = new VoidLogger();

        public static VoidLogger GetLogger()
        {
            return VoidLogger.logger;
        }
    }
}
