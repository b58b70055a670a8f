/*
 * Names the states a recognition request can report.
 */
namespace Microsoft.Speech.Tools.AppDev
{
    public enum RecoRequestReadyState
    {
        Uninitialized,
        Initialized,
        Sending,
        Receiving,
        Finished,
        SpeechRecognized
    }
}
