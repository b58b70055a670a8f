/*
 * Validator attribute that accepts a value only if it is a string matching the CSS2 time
 * expression held by Css2Time. It also supplies a fixed prompt text for values that fail.
 */
namespace Microsoft.Speech.Tools.AppDev
{
    using System;
    using System.Runtime.Versioning;

    /// <summary>
    /// Checks conformance to Css2 Time specification.
    /// </summary>
    internal class Css2TimeValidatorAttribute : Attribute, IValidator
    {
        /// <summary>
        /// Validates the Css2 Time
        /// </summary>
        /// <param name="objToValidate">The Object to validate</param>
        /// <returns>True if value conforms to Css2 Time</returns>
        public bool Validate(object objToValidate)
        {
            // Null and any non-string object fail without throwing. Strings are checked with the
            // same compiled expression Css2Time uses: "250ms" and "1.5s" pass, while "1.5" does
            // not.
            string css2TimeString = objToValidate as string;
            if (css2TimeString == null)
            {
                return false;
            }

            return Css2Time.Regex.IsMatch(css2TimeString);
        }

        /// <summary>
        /// Gets the default prompt message, used when the user does not specify a custom prompt message.
        /// </summary>
        public string PromptMessage
        {
            get
            {
                return "Please specify a value that conforms to CSS2 Time";
            }
        }
    }
}
