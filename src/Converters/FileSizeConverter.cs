/*
 * Shows a long byte count as a short size with one decimal and a binary unit. Other value types
 * show as an empty string.
 */
using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace AiVideoCutty.Converters;

public class FileSizeConverter : IValueConverter
{
    private static readonly string[] Units = { "B", "KB", "MB", "GB", "TB" };

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not long length)
            return "";

        if (length == 0) return "0 B";
        // The power is the floor of the base-1024 logarithm: 1536 gives about 1.06, so power 1 and
        // "1.5 KB".
        int power = (int)Math.Floor(Math.Log(length, 1024));
        // Capped at TB, so 2^50 bytes shows as "1024.0 TB".
        power = Math.Min(power, Units.Length - 1);
        double size = length / Math.Pow(1024, power);
        return $"{size:F1} {Units[power]}";
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
