/*
 * Parses a CSS2 time string such as "250ms" or "1.5s" into a TimeSpan during construction, and
 * keeps both the trimmed text and the result. Css2TimeValidatorAttribute uses the same shared
 * Regex, so changing Pattern also changes what that validator accepts.
 */
namespace Microsoft.Speech.Tools.AppDev
{
    using System;
    using System.Globalization;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Represents the Time according to CSS2 Standard
    /// </summary>
    public sealed class Css2Time
    {
        /// <summary>
        /// One second is 10,000,000 ticks and one millisecond is 10,000 ticks; these are the
        /// factors used to convert the parsed decimal.
        /// </summary>
        internal static readonly long SecondsToTicks = new TimeSpan(0, 0, 1).Ticks;
        internal static readonly long MilliSecondsToTicks = new TimeSpan(0, 0, 0, 0, 1).Ticks;
        /// <summary>
        /// The first alternative takes an optional '+', digits with an optional fraction, and a
        /// required s or ms unit. The second alternative accepts a zero with an optional sign and
        /// an optional unit, such as "-0", "0.0s" or "+00ms", and leaves the number group
        /// unmatched. Both alternatives must span the whole text.
        /// </summary>
        internal static readonly string Pattern = @"^(\+?(?<number>(([0-9]*\.[0-9]+)|([0-9]+)))(?<units>(s|ms))|(-|\+)?(0+|0*\.0+)(s|ms)?)$";
        internal static readonly Regex Regex =
            new Regex(Pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        
        private string css2Value;
        private TimeSpan timeSpan;

        /// <summary>
        /// Initializes a new instance of the Css2Time class.
        /// </summary>
        /// <param name="time">Represents the Time based on CSS2.</param>
        public Css2Time(string time)
        {
            // A null time throws here at Trim. Surrounding whitespace is removed before matching,
            // so " 5s " parses like "5s".
            this.css2Value = time.Trim();
            this.timeSpan = this.Parse(css2Value);
        }

        /// <summary>
        /// Parses the CSS2 Time.
        /// </summary>
        /// <param name="value">Represents the Time based on the CSS2 UI.</param>
        /// <returns>Represents the time according to the Time struct.</returns>
        private TimeSpan Parse(string value)
        {
            Match match = Regex.Match(css2Value);

            if (!match.Success)
            {
                throw new FormatException("The format of the value does not conform to CSS2 Time");
            }

            // This decimal is zero with scale 1, so a zero form matched by the second alternative
            // skips conversion and gives TimeSpan.Zero.
            decimal number = new decimal(0, 0, 0, false, 1);
            Group group = match.Groups["number"];
            if (group.Success && 
                !decimal.TryParse(match.Groups["number"].Value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out number))
            {
                throw new ArgumentException("The value for the CSS2 Time is not valid");
            }

            TimeSpan timeSpan = TimeSpan.Zero;
            if (number != 0)
            {
                string units = match.Groups["units"].Value;

                if ("s".Equals(units, StringComparison.InvariantCultureIgnoreCase))
                {
                    // Decimal multiplication keeps the fraction, and the cast to long truncates
                    // toward zero: "1.5s" gives 15,000,000 ticks, while "0.00001ms" gives 0.1
                    // tick, which is stored as 0. A product beyond the range of long makes the
                    // cast throw OverflowException.
                    long ticks = (long)(number * SecondsToTicks);
                    timeSpan = new TimeSpan(ticks);
                }
                else if ("ms".Equals(units, StringComparison.InvariantCultureIgnoreCase))
                {
                    long ticks = (long)(number * MilliSecondsToTicks);
                    timeSpan = new TimeSpan(ticks);
                }
                else
                {
                    throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture, "Units [{0}] not supported", units));
                }
            }

            return timeSpan;
        }
        
        /// <summary>
        /// Gets the value of the Css2 time
        /// </summary>
        public string Css2Value
        {
            get
            {
                return this.css2Value;
            }
        }

        /// <summary>
        /// Gets the time value corresponding to the Css2 string value.
        /// </summary>
        public TimeSpan TimeSpan
        {
            get
            {
                return this.timeSpan;
            }
        }
    }
}
