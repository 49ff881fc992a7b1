/*
 * Formats a bound DateTime as year-month-day with 24-hour hour:minute, such as 2024-03-05 14:07.
 * Any other value, null included, shows as an empty string, and converting back throws.
 */
using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace AiVideoCutty.Converters;

public class DateTimeConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not DateTime dt)
            return "";
        return dt.ToString("yyyy-MM-dd HH:mm");
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
