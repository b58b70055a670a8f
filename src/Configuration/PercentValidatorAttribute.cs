/*
 * Range validator for decimal values bounded by 0 and 1, applied to percent-style PropertySet
 * settings.
 */
namespace Microsoft.Speech.Tools.AppDev.Configuration {
    internal class PercentValidatorAttribute : RangeValidator {
        public PercentValidatorAttribute()
            : base(typeof(decimal)) {
            this.MinValue = decimal.Zero;
            this.MaxValue = decimal.One;
        }
    }
}
