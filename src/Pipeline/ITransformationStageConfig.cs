namespace Microsoft.Speech.Tools.AppDev.Pipeline
{
    /// <summary>
    /// Interface for transforming stage configuration objects: the input side of a destination and
    /// the output side of a source.
    /// </summary>
    /// <typeparam name="TInput">Input pipe type.</typeparam>
    /// <typeparam name="TOutput">Output pipe type.</typeparam>
    public interface ITransformationStageConfig<TInput, TOutput> : IDestinationStageConfig<TInput>, ISourceStageConfig<TOutput>
    {
    }
}
