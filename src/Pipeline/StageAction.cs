namespace Microsoft.Speech.Tools.AppDev.Pipeline
{
    using System;

    /// <summary>
    /// Delegate for core pipeline stage action defitionion.
    /// </summary>
    /// <param name="log">Logger object.</param>
    /// <returns>Returns value from action.</returns>
    public delegate bool StageAction(IAppDevToolsLog log);

    /// <summary>
    /// Delegate for configurable pipeline stage action defitionion.
    /// </summary>
    /// <typeparam name="ConfigType">The configured stage type.</typeparam>
    /// <param name="config">Stage configuration.</param>
    /// <param name="log">Logger object.</param>
    /// <returns>Returns value from action.</returns>
    public delegate bool StageAction<ConfigType>(ConfigType config, IAppDevToolsLog log) where ConfigType : IStageConfig;
}
