/*
 * Validator attribute that converts a value to the given type with the invariant culture and
 * accepts it when it lies between MinValue and MaxValue, both included. A value that cannot be
 * converted fails.
 */
namespace Microsoft.Speech.Tools.AppDev
{
    using System;
    using System.Globalization;

    /// <summary>
    /// Checks that a value lies within a range.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    internal class RangeValidator : Attribute, IValidator
    {
        public RangeValidator(Type valueType)
        {
            this.ValueType = valueType;
        }

        public Type ValueType { get; private set; }

        public object MinValue { get; set; }

        public object MaxValue { get; set; }

        public bool Validate(object objToValidate)
        {
            IComparable value;
            try
            {
                value = (IComparable)Convert.ChangeType(objToValidate, this.ValueType, CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
            {
                return false;
            }

            return value != null && value.CompareTo(this.MinValue) >= 0 && value.CompareTo(this.MaxValue) <= 0;
        }

        public string PromptMessage
        {
            get
            {
                return string.Format(CultureInfo.InvariantCulture, "Please specify a value from {0} to {1}", this.MinValue, this.MaxValue);
            }
        }
    }
}
