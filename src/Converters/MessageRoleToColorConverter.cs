using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using System;
using System.Collections.Concurrent;
using System.Globalization;

namespace AiVideoCutty.Converters;

public class MessageRoleToColorConverter : IValueConverter
{
    // Cache one ImmutableSolidColorBrush per unique hex string. The DataTemplate
    // calls Convert on every bind evaluation (which happens lots — every time
    // the borders' visual tree builds). Calling Color.Parse + new brush
    // every time force-allocated; with caching, the same instance is reused.
    private static readonly ConcurrentDictionary<string, IImmutableSolidColorBrush> _cache = new();

    /// <summary>
    /// GetOrAdd keeps only one brush per key, even if two threads run the factory at the same time.
    /// </summary>
    private static IImmutableSolidColorBrush GetOrCreate(string hex)
        => _cache.GetOrAdd(hex, h => new ImmutableSolidColorBrush(Color.Parse(h)));

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // The role is matched case-sensitively on its string form. Null or unknown roles use the
        // assistant colour, so the cache never holds more than five brushes.
        return value?.ToString() switch
        {
            "user"      => GetOrCreate("#1E2C52"),
            "assistant" => GetOrCreate("#1A1F2A"),
            "error"     => GetOrCreate("#2A1518"),
            "command"   => GetOrCreate("#12211A"),
            "system"    => GetOrCreate("#13131F"),
            _           => GetOrCreate("#1A1F2A"),
        };
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
