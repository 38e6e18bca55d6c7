/*
 * Validation rule for LongUpDown text input that accepts only a string parsing as a long under the
 * given culture and lying within the owner's optional MinValue and MaxValue, both inclusive.
 */
using System.Globalization;
using System.Windows.Controls;

namespace Ellevo.Windows.Controls
{
    public partial class LongUpDown
    {
        public class StringToLongRangeValidationRule : ValidationRule
        {
            public LongUpDown Owner { get; set; }

            public override ValidationResult Validate(object value, CultureInfo cultureInfo)
            {
                // Non-strings, null, empty or whitespace-only input fail with the generic message.
                if (!(value is string text) || string.IsNullOrWhiteSpace(text))
                {
                    return new ValidationResult(false, DefaultErrorMessage);
                }

                if (long.TryParse(
                    text.Trim(),
                    ParseStyles,
                    cultureInfo,
                    out long result))
                {
                    // The bounds are nullable and the pattern matches only a set bound, so an
                    // unset one imposes no limit. Example: MinValue 0 with input "-3" fails with
                    // the "not smaller than 0" message, while "0" passes.
                    if (Owner.MinValue is { } min && result < min)
                    {
                        return new ValidationResult(false, $"Please provide a number not smaller than {min}.");
                    }

                    if (Owner.MaxValue is { } max && result > max)
                    {
                        return new ValidationResult(false, $"Please provide a number not greater than {max}.");
                    }

                    return ValidationResult.ValidResult;
                }

                return new ValidationResult(false, DefaultErrorMessage);
            }

            /// <summary>
            /// No decimal point or exponent is allowed, so "1.5" fails; the culture's group
            /// separators are accepted, so "1,000" parses as 1000 under en-US. Numbers outside the
            /// long range fail TryParse and get the default message.
            /// </summary>
            private const System.Globalization.NumberStyles ParseStyles =
                NumberStyles.AllowLeadingWhite
                | NumberStyles.AllowTrailingWhite
                | NumberStyles.AllowLeadingSign
                | NumberStyles.AllowThousands;

            private const string DefaultErrorMessage = "Please provide a valid number.";
        }
    }
}
