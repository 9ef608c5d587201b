/*
 * WPF validation rule that checks an e-mail text in a fixed order and returns the German message
 * of the first check that fails, or a valid result. Empty input passes unless IsRequired is set.
 * The earlier checks give specific hints, and the final regex catches what they let through.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Controls;

namespace PraxismanagerV2.Core.Rules
{
    public class EmailValidationRule : ValidationRule
    {
        public bool IsRequired { get; set; } = false;

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            // Null becomes an empty string. A non-string value is checked through its ToString
            // text.
            string email = (value ?? string.Empty).ToString();

            if (string.IsNullOrWhiteSpace(email))
            {
                return IsRequired ? new ValidationResult(false, "Die E-Mail-Adresse darf nicht leer sein.") : ValidationResult.ValidResult;
            }

            // Only the space character is checked here. Tabs and other whitespace are rejected
            // later by the regex.
            if (email.Contains(" "))
            {
                return new ValidationResult(false, "Eine E-Mail-Adresse darf keine Leerzeichen enthalten.");
            }

            if (email.Contains(","))
            {
                return new ValidationResult(false, "Kommata sind nicht erlaubt. Meintest du einen Punkt (.)?");
            }

            int atCount = email.Count(c => c == '@');
            if (atCount == 0)
            {
                return new ValidationResult(false, "Es fehlt das '@'-Zeichen.");
            }
            if (atCount > 1)
            {
                return new ValidationResult(false, "Eine E-Mail-Adresse darf nur ein einziges '@'-Zeichen enthalten.");
            }

            // With exactly one '@', the split always yields two parts.
            var parts = email.Split('@');
            if (string.IsNullOrWhiteSpace(parts[0]))
            {
                return new ValidationResult(false, "Der Teil vor dem '@' fehlt.");
            }
            if (string.IsNullOrWhiteSpace(parts[1]))
            {
                return new ValidationResult(false, "Der Teil nach dem '@' fehlt.");
            }

            if (!parts[1].Contains("."))
            {
                return new ValidationResult(false, "Die Domain ist unvollständig (z.B. '.de' oder '.com' fehlt).");
            }

            // Catches cases the dot check misses. For example, "a@.de" and "a@b." both fail
            // because the domain needs characters both before and after a dot.
            string pattern = @"^[^@\s]+@[^@\s]+\.[^@\s]+$";
            if (!Regex.IsMatch(email, pattern))
            {
                return new ValidationResult(false, "Die E-Mail-Adresse hat ein ungültiges Format.");
            }

            return ValidationResult.ValidResult;
        }
    }
}
