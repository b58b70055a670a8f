namespace Microsoft.Speech.Tools.AppDev
{
    /// <summary>
    /// Interface to hold information to be globally accessible and common to all RecoRequests.
    /// </summary>
    public interface IRecoRequestSettings
    {
        /// <summary>
        /// Gets or sets the default maximum number of active recognitions to use in Reco calls.
        /// </summary>
        int DefaultMaxActiveRecognitions { get; set; }
    }
}
