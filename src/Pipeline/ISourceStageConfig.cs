namespace Microsoft.Speech.Tools.AppDev.Pipeline
{
    using System.Collections.Concurrent;

    /// <summary>
    /// Interface for source stage configuration objects.
    /// </summary>
    /// <typeparam name="TOutput">Pipe type.</typeparam>
    public interface ISourceStageConfig<TOutput> : IStageConfig
    {
        /// <summary>
        /// Gets or sets the pipe to push out data.
        /// </summary>
        BlockingCollection<TOutput> OutPipe { get; set; }
    }
}
