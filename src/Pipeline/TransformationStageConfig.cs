/*
 * Holds both sides of a stage that reads one pipe and writes another. InPipe and the cancellation
 * token come from the previous stage through Connect, while OutPipe is set by the caller.
 */
namespace Microsoft.Speech.Tools.AppDev.Pipeline
{
    using System.Collections.Concurrent;
    using System.Threading;

    /// <summary>
    /// Defines a pipeline stage configuration as a transforming stage.
    /// </summary>
    /// <typeparam name="TOutput">Output type for the stage.</typeparam>
    public class TransformationStageConfig<TInput, TOutput> : ITransformationStageConfig<TInput, TOutput>
    {
        /// <summary>
        /// Initializes a new instance of the TransformationStageConfig class
        /// </summary>
        public TransformationStageConfig()
        {
        }

        /// <summary>
        /// Initializes a new instance of the TransformationStageConfig class
        /// </summary>
        /// <param name="config">Previous stage to connect to.</param>
        public TransformationStageConfig(ISourceStageConfig<TInput> config)
        {
            // Connects at construction; OutPipe is not touched and stays null until assigned.
            Connect(config);
        }

        /// <summary>
        /// Gets or sets the input pipe for the stage.
        /// </summary>
        public BlockingCollection<TInput> InPipe
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the output pipe for the stage.
        /// </summary>
        public BlockingCollection<TOutput> OutPipe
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
            // Shares the previous stage's pipe object and copies its token, so cancelling that
            // token also cancels this stage; OutPipe is left as it is.
            this.InPipe = config.OutPipe;
            this.CancellationToken = config.CancellationToken;
        }
    }
}
