/*
 * Derives a patient's age in completed years from a birth date, either as short text such as "42
 * J." or as a visibility that shows only for patients under 18. Both converters reject values that
 * are not DateTime and years before 1900, and ConvertBack leaves the source untouched.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace PraxismanagerV2.Views.Pages
{
    public class PatientBirthdayToAgeShortConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is not DateTime birthDate || birthDate.Year < 1900)
                return string.Empty;

            var today = DateTime.Today;
            // Year difference first, then one less if this year's birthday is still ahead.
            // Example: a birth date of 15 June checked on 1 March with a year difference of 14;
            // going back 14 years from today gives 1 March of the birth year, which is before 15
            // June, so the age is 13.
            int age = today.Year - birthDate.Year;
            if (birthDate.Date > today.AddYears(-age))
                age--;

            // A future birth date gives a negative age and a very old one exceeds 130; both show
            // as empty.
            if (age < 0 || age > 130)
                return string.Empty;

            return $"{age} J.";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return System.Windows.Data.Binding.DoNothing;
        }
    }

    public class PatientBirthdayToMinorVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is not DateTime birthDate || birthDate.Year < 1900)
                return Visibility.Collapsed;

            var today = DateTime.Today;
            int age = today.Year - birthDate.Year;
            if (birthDate.Date > today.AddYears(-age))
                age--;

            // A future birth date gives a negative age, which does not count as a minor.
            return (age >= 0 && age < 18) ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return System.Windows.Data.Binding.DoNothing;
        }
    }
}
