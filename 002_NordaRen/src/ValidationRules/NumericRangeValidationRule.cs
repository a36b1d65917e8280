/*
 * Configurable validation rule that trims the input and settles empty text by AllowEmpty. It then
 * parses the input as int, double or uint according to NumericType and checks it against MinValue
 * and MaxValue, inclusive. A non-null ErrorMessage replaces every built-in message.
 */
using System;
using System.Globalization;
using System.Windows.Controls;

namespace NordaRen.ValidationRules
{
    public class NumericRangeValidationRule : ValidationRule
    {
        /// <summary>
        /// The bounds are doubles for all three types; the defaults leave the range open, so in an
        /// unset rule only parsing limits the value.
        /// </summary>
        public double MinValue { get; set; } = double.MinValue;
        public double MaxValue { get; set; } = double.MaxValue;
        public bool AllowEmpty { get; set; } = false;
        public NumericType NumericType { get; set; } = NumericType.Double;
        public string? ErrorMessage { get; set; }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            // Null input and whitespace-only text both end up empty here.
            var strValue = value?.ToString()?.Trim();

            if (string.IsNullOrEmpty(strValue))
            {
                return AllowEmpty ? ValidationResult.ValidResult :
                    new ValidationResult(false, ErrorMessage ?? "值不能为空");
            }

            // Any exception raised while validating becomes a failed result carrying its message,
            // unless ErrorMessage is set.
            try
            {
                // An unlisted NumericType falls back to double parsing.
                return NumericType switch
                {
                    NumericType.Integer => ValidateInteger(strValue),
                    NumericType.Double => ValidateDouble(strValue),
                    NumericType.UnsignedInteger => ValidateUnsignedInteger(strValue),
                    _ => ValidateDouble(strValue)
                };
            }
            catch (Exception ex)
            {
                return new ValidationResult(false, ErrorMessage ?? $"数值格式错误: {ex.Message}");
            }
        }

        private ValidationResult ValidateInteger(string value)
        {
            // TryParse here uses the current culture, not the cultureInfo argument, and the parsed
            // int is widened to double for the bound check.
            if (!int.TryParse(value, out int intValue))
                return new ValidationResult(false, ErrorMessage ?? "请输入有效的整数");

            if (intValue < MinValue || intValue > MaxValue)
                return new ValidationResult(false, ErrorMessage ?? $"值必须在 {MinValue} 到 {MaxValue} 之间");

            return ValidationResult.ValidResult;
        }

        private ValidationResult ValidateDouble(string value)
        {
            if (!double.TryParse(value, out double doubleValue))
                return new ValidationResult(false, ErrorMessage ?? "请输入有效的数值");

            if (doubleValue < MinValue || doubleValue > MaxValue)
                return new ValidationResult(false, ErrorMessage ?? $"值必须在 {MinValue} 到 {MaxValue} 之间");

            return ValidationResult.ValidResult;
        }

        private ValidationResult ValidateUnsignedInteger(string value)
        {
            // Negative text such as "-5" fails parsing here, before the range check, so it gets
            // the non-negative message.
            if (!uint.TryParse(value, out uint uintValue))
                return new ValidationResult(false, ErrorMessage ?? "请输入有效的非负整数");

            // Example: with MinValue 1 and MaxValue 10, input "12" parses to 12 and fails with the
            // range message.
            if (uintValue < MinValue || uintValue > MaxValue)
                return new ValidationResult(false, ErrorMessage ?? $"值必须在 {MinValue} 到 {MaxValue} 之间");

            return ValidationResult.ValidResult;
        }
    }
}
