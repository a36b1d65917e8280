/*
 * Validation rule that treats Params.Data as a bit width and passes an unsigned integer input that
 * fits in that many bits.
 */
using System;
using System.Globalization;
using System.Windows.Controls;

namespace NordaRen.ValidationRules
{
    internal class RegValueValidationRule : ValidationRule
    {
        public ValidationParams Params { get; set; }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (value is not null && Params.Data is not null)
            {
                if (uint.TryParse(value.ToString(), out uint uintValue) && byte.TryParse(Params.Data.ToString(), out byte bitLength))
                {
                    // Example: Data 8 gives 2^8 - 1 = 255, so "255" passes and "256" fails; Data 0
                    // allows only 0.
                    uint maxValue = (uint)Math.Pow(2, bitLength) - 1;
                    if (uintValue >= 0 && uintValue <= maxValue)
                    {
                        return new ValidationResult(true, null);
                    }
                }
            }

            return new ValidationResult(false, "超出寄存器可设置范围");
        }
    }
}
