/*
 * Reads a user-typed time code into a TimeSpan, or returns null when it cannot.
 */
namespace AiVideoCutty.Helpers;

public static class TimeCodeParser
{
    public static TimeSpan? Parse(string input)
    {
        if (string.IsNullOrWhiteSpace(input)) return null;

        // The framework parser runs first, so "1:30" means 1 hour 30 minutes. The split branches
        // below only see what it rejects: for example, "90:30" has an hour value over 23 and
        // becomes 90 minutes 30 seconds, which is 1:30:30.
        if (TimeSpan.TryParse(input, out var result))
            return result;

        var parts = input.Split(':');
        if (parts.Length == 3 &&
            int.TryParse(parts[0], out var h) &&
            int.TryParse(parts[1], out var m) &&
            int.TryParse(parts[2], out var s))
        {
            return new TimeSpan(h, m, s);
        }

        if (parts.Length == 2 &&
            int.TryParse(parts[0], out var min) &&
            int.TryParse(parts[1], out var sec))
        {
            return new TimeSpan(0, min, sec);
        }

        return null;
    }
}
