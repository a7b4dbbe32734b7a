/*
 * WPF validation rule that fails with a fixed message when a bound value is null or its string
 * form is empty, and passes otherwise.
 */
using System.Globalization;
using System.Windows.Controls;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class RequiredValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            var result = new ValidationResult(true, null);
            // Null is turned into an empty string, so the ToString call below cannot throw and
            // null fails like empty input.
            if (value == null)
                value = string.Empty;
            if (value.ToString().Length == 0)
                result = new ValidationResult(false, "These settings are required.");
            return result;
        }
    }
}
