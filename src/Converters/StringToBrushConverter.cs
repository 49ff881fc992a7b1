/*
 * Turns a colour string into a brush. Null, empty or unparsable input all give one grey fallback
 * brush.
 */
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using System;
using System.Collections.Concurrent;
using System.Globalization;

namespace AiVideoCutty.Converters;

public class StringToBrushConverter : IValueConverter
{
    // Per-hex brush cache — see MessageRoleToColorConverter for the rationale.
    private static readonly ConcurrentDictionary<string, IImmutableSolidColorBrush> _cache = new();
    private static readonly IImmutableSolidColorBrush _fallback = new ImmutableSolidColorBrush(Color.Parse("#6E6E94"));

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is string hex && !string.IsNullOrEmpty(hex))
        {
            // The result is cached per input string, including the fallback for strings that fail
            // to parse, so a bad value is parsed only once. A string with only different case or
            // spacing gets its own cache entry.
            return _cache.GetOrAdd(hex, h =>
            {
                try { return new ImmutableSolidColorBrush(Color.Parse(h)); }
                catch { return _fallback; }
            });
        }
        return _fallback;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
