namespace Microsoft.Speech.Tools.AppDev.Pipeline
{
    using System.Collections.Concurrent;
    using System.Threading;

    /// <summary>
    /// Interface for stage configuration objects.
    /// </summary>
    public interface IStageConfig
    {
        /// <summary>
        /// Gets or sets the cancellation token of the stage.
        /// </summary>
        CancellationToken CancellationToken { get; set; }
    }
}
