/*
 * Validation rule that accepts one to four hex digits in either case, so "0" through "FFFF"; null,
 * empty, longer or prefixed text fails with one fixed message.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Controls;

namespace NordaRen.ValidationRules
{
    internal class RegHexValueValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            var pattern = "^[0-9a-fA-F]{1,4}$";
            if (value is not null && Regex.IsMatch(value.ToString()!, pattern))
            {
                return new ValidationResult(true, null);
            }

            return new ValidationResult(false, "超出寄存器可设置范围");
        }
    }
}
