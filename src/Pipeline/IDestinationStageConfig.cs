namespace Microsoft.Speech.Tools.AppDev.Pipeline
{
    using System.Collections.Concurrent;

    /// <summary>
    /// Interface for destination stage configuration objects.
    /// </summary>
    /// <typeparam name="TInput">Pipe type.</typeparam>
    public interface IDestinationStageConfig<TInput> : IStageConfig
    {
        /// <summary>
        /// Gets or sets the pipe that recieves input.
        /// </summary>
        BlockingCollection<TInput> InPipe { get; set; }

        /// <summary>
        /// Connects to the output of another source stage.
        /// </summary>
        /// <param name="config">Stage configuration to connect with.</param>
        void Connect(ISourceStageConfig<TInput> config);
    }
}
