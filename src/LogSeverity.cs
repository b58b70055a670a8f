/*
 * Numbers log severities from 1 to 10, rising from verbose progress through summary and warnings
 * to critical error.
 */
namespace Microsoft.Speech.Tools.AppDev
{
    public enum LogSeverity
    {
        VerboseProgress = 1,
        VerboseInfo = 2,
        Progress = 3,
        Summary = 4,
        WarningLevel1 = 5,
        WarningLevel2 = 6,
        WarningLevel3 = 7,
        WarningLevel4 = 8,
        NonCriticalError = 9,
        CriticalError = 10
    }
}
