using System.Windows.Controls;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    /// <summary> Checks if textbox has atleast one character entered. </summary>
    public class RequiredValidationRule : ValidationRule
    {
        /// <summary> The validate method. </summary>
        /// <param name="value"> The value. </param>
        /// <param name="cultureInfo"> The culture Info. </param>
        /// <returns> The <see cref="ValidationResult" />. </returns>
        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            ValidationResult result = new ValidationResult(true, null);
            // Null is treated as empty text, so it fails validation rather than throwing on
            // ToString.
            object monitor = value ?? string.Empty;
            // Only zero length fails; whitespace-only input passes.
            if (monitor.ToString().Length <= 0)
            {
                result = new ValidationResult(false, "Character(s) is(are) required");
            }

            return result;
        }
    }
}
