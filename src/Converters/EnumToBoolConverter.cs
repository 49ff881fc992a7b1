/*
 * Binds several radio buttons to one enum property: each button's parameter names the enum member
 * it stands for.
 */
using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace AiVideoCutty.Converters
{
    /// <summary>
    /// Two-way converter for RadioButton IsChecked → enum property.
    ///   Convert: value == parameter (enum) → true.
    ///   ConvertBack: value == true → parameter (enum) via Enum.Parse.
    /// </summary>
    public sealed class EnumToBoolConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is null || parameter is null) return false;
            // The comparison is by text, ordinal and case-sensitive, so the parameter string
            // "Fast" matches the enum value Fast but not "fast".
            return string.Equals(value.ToString(), parameter.ToString(), StringComparison.Ordinal);
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // An unchecked button returns DoNothing, so the button that was just checked sets the
            // property and the one going false does not overwrite it.
            if (value is not bool b || !b || parameter is null)
                return BindingOperations.DoNothing;

            // A nullable enum target such as Mode? is unwrapped to Mode, so it parses the same
            // way.
            var type = Nullable.GetUnderlyingType(targetType) ?? targetType;
            if (!type.IsEnum)
                return BindingOperations.DoNothing;

            try
            {
                // Enum.Parse throws on a name that is not a member, and the catch turns that into
                // DoNothing.
                return Enum.Parse(type, parameter.ToString()!);
            }
            catch
            {
                return BindingOperations.DoNothing;
            }
        }
    }
}
