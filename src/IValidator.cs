/*
 * A check that an option's value must pass when a configuration file is loaded. Validator
 * attributes on an Option property implement it; PromptMessage tells the user what is expected.
 */
namespace Microsoft.Speech.Tools.AppDev
{
    /// <summary>
    /// Validates a configuration value.
    /// </summary>
    public interface IValidator
    {
        bool Validate(object objToValidate);

        string PromptMessage { get; }
    }
}
