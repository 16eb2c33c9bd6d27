/*
 * Validates that a bound value is a string that Drawing.Color.TryParse accepts, returning a failed
 * result with an #RRGGBB hint otherwise.
 */
using System;
using System.Globalization;
using System.Windows.Controls;

using OblaRo.Extensions;

namespace OblaRo.Windows.Controls {
    internal class ColorHexValidationRule : ValidationRule {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo) {
            string hex;

            try {
                hex = value as string;

                // A non-string value becomes null through the as cast, so it fails here along with
                // unparseable text; both cases take the catch path.
                if (hex == null || !OblaRo.Drawing.Color.TryParse(hex, out _)) {
                    throw new Exception();
                }
            } catch {
                return new ValidationResult(false,
                    "Please enter a valid color in RGB hex format (#RRGGBB).");
            }

            return ValidationResult.ValidResult;
        }
    }
}
