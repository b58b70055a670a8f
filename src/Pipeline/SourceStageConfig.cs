/*
 * Holds the output pipe a source stage fills and its cancellation token; a following stage's
 * Connect copies both from here.
 */
namespace Microsoft.Speech.Tools.AppDev.Pipeline
{
    using System.Collections.Concurrent;
    using System.Threading;
    
    /// <summary>
    /// Defines a pipeline stage configuration as a source stage.
    /// </summary>
    /// <typeparam name="TOutput">Output type for the stage.</typeparam>
    public class SourceStageConfig<TOutput> : ISourceStageConfig<TOutput>
    {
        public BlockingCollection<TOutput> OutPipe { get; set; }
        public CancellationToken CancellationToken { get; set; }
    }
}
