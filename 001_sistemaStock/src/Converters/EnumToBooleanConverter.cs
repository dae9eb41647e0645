/*
 * Maps an enum value to true when it equals the member named in the converter parameter, and maps
 * true back to that member, so each of several toggles can stand for one member.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace sistemaStock.Converters
{
    public sealed class EnumToBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null || parameter == null)
                return false;

            Type enumType = value.GetType();
            if (!enumType.IsEnum)
                return false;

            string? raw = parameter.ToString();
            if (string.IsNullOrWhiteSpace(raw))
                return false;

            // The name is parsed case-insensitively against the value's own enum type, and an
            // unknown name yields false.
            return Enum.TryParse(enumType, raw, ignoreCase: true, out var expected)
                ? ReferenceEquals(value, expected) || value.Equals(expected)
                : false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (targetType == null || parameter == null)
                return Binding.DoNothing;

            // Only true writes back. False returns Binding.DoNothing, so unchecking one option
            // does not overwrite the member chosen through another.
            if (value is not bool boolValue || boolValue != true)
                return Binding.DoNothing;

            if (!targetType.IsEnum)
                return Binding.DoNothing;

            string raw = parameter.ToString();
            if (string.IsNullOrWhiteSpace(raw))
                return Binding.DoNothing;

            return Enum.Parse(targetType, raw, ignoreCase: true);
        }
    }
}
