/*
 * Holds the input side of a pipeline stage that only consumes: the pipe it reads from and the
 * cancellation token it shares with the stage before it.
 */
namespace Microsoft.Speech.Tools.AppDev.Pipeline
{
    using System.Collections.Concurrent;
    using System.Threading;

    /// <summary>
    /// Defines a pipeline stage configuration as a destination stage.
    /// </summary>
    /// <typeparam name="TInput">Input type for the stage.</typeparam>
    public class DestinationStageConfig<TInput> : IDestinationStageConfig<TInput>
    {
        /// <summary>
        /// Initializes a new instance of the DestinationStageConfig class
        /// </summary>
        public DestinationStageConfig()
        {
        }

        /// <summary>
        /// Initializes a new instance of the DestinationStageConfig class
        /// </summary>
        /// <param name="config">Previous stage to connect to.</param>
        public DestinationStageConfig(ISourceStageConfig<TInput> config)
        {
            // Same as creating the config and then calling Connect; with the parameterless
            // constructor, InPipe stays unset until assigned.
            Connect(config);
        }

        /// <summary>
        /// Gets or Sets the input pipe for the stage.
        /// </summary>
        public BlockingCollection<TInput> InPipe
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the cancellation token to use for this stage.
        /// </summary>
        public CancellationToken CancellationToken
        {
            get;
            set;
        }

        /// <summary>
        /// Connects this stage to the provided previous stage.
        /// </summary>
        /// <param name="config">Previous stage to connect to.</param>
        public void Connect(ISourceStageConfig<TInput> config)
        {
            // The previous stage's OutPipe object itself becomes InPipe, so both stages work on
            // one BlockingCollection. The token is copied, so cancelling the source's token also
            // cancels this stage. The previous stage's OutPipe has to be set before Connect is
            // called.
            this.InPipe = config.OutPipe;
            this.CancellationToken = config.CancellationToken;
        }
    }
}
