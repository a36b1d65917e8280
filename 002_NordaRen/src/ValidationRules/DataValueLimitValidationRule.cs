/*
 * Validation rule that passes only when the input and Params.Data both parse as unsigned integers
 * and the input lies between 1 and that parsed maximum, inclusive.
 */
using System.Globalization;
using System.Windows.Controls;

namespace NordaRen.ValidationRules
{
    internal class DataValueLimitValidationRule : ValidationRule
    {
        public ValidationParams Params { get; set; }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (value is not null && Params.Data is not null)
            {
                if (uint.TryParse(value.ToString(), out uint uiValue) && uint.TryParse(Params.Data.ToString(), out uint uiMax))
                {
                    // Example: with Data 100, "0" and "101" fail while "1" and "100" pass;
                    // negative or non-numeric text fails at parsing.
                    if (uiValue >= 1 && uiValue <= uiMax)
                    {
                        return new ValidationResult(true, null);
                    }
                }
            }

            return new ValidationResult(false, "数据超出范围");
        }
    }
}
