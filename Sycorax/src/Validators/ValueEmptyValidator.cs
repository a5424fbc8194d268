/*
 * Fails with the configured ErrorMessage when the value is null, is not a string, or is the empty
 * string. Any other string passes, including whitespace-only text.
 */
using System.Globalization;
using System.Windows.Controls;

namespace Sycorax.Validators
{
    public class ValueEmptyValidator : ValidationRule
    {
        public string ErrorMessage
        {
            get;
            set;
        }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            string sValue = value as string;
            if (sValue == null || sValue == string.Empty)
            {
                return new ValidationResult(false, ErrorMessage);
            }

            return ValidationResult.ValidResult;
        }
    }
}
