using System.Globalization;
using Obdevel.Platform.Calendar;
using Windows.UI;

namespace Obdevel.Calendar;

/// <summary>
/// Each calendar's own colour, read from the "#rrggbb" its source gives; one with none, or one
/// that does not read, takes the accent.
/// </summary>
internal static class CalendarColors
{
    public static Color For(CalendarOccurrence occurrence)
        => Parse(occurrence.Entry.Local?.Calendar.Color ?? occurrence.Entry.Google?.Calendar?.Color);

    public static Color For(CalendarSource source) => Parse(source.Color);

    public static Color For(CalendarTarget target) => Parse(target.ColorHex);

    static Color Parse(string? hex)
    {
        var digits = hex?.TrimStart('#');
        return digits is { Length: 6 } && uint.TryParse(digits, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb)
            ? Color.FromArgb(255, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb)
            : CalendarUi.Accent;
    }
}
