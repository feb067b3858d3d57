/*
 * Defines a fixed palette of named, fully opaque colors and looks one up by its position, giving
 * null for any position outside the palette.
 */
namespace Obdevel.Platform;

internal static class LabelColors
{
    public static readonly (string Name, Windows.UI.Color Color)[] All = new[]
    {
        ("Red",      Rgb(0.89, 0.24, 0.24)),
        ("Orange",   Rgb(0.93, 0.45, 0.10)),
        ("Yellow",   Rgb(0.84, 0.60, 0.00)),
        ("Green",    Rgb(0.20, 0.62, 0.30)),
        ("Teal",     Rgb(0.05, 0.60, 0.62)),
        ("Blue",     Rgb(0.16, 0.45, 0.92)),
        ("Indigo",   Rgb(0.36, 0.36, 0.86)),
        ("Purple",   Rgb(0.55, 0.32, 0.86)),
        ("Pink",     Rgb(0.89, 0.24, 0.42)),
        ("Graphite", Rgb(0.45, 0.45, 0.45)),
    };
    public static Windows.UI.Color? Of(int index)
    {
        // An index outside the palette gives null rather than throwing.
        if (index < 0 || index >= All.Length) return null;
        return All[index].Color;
    }
    /// <summary>
    /// Scales each 0–1 channel to a byte with rounding, e.g. 0.89 × 255 = 226.95 becomes 227; alpha
    /// is always 255.
    /// </summary>
    private static Windows.UI.Color Rgb(double r, double g, double b)
        => Windows.UI.Color.FromArgb(255,
            (byte)System.Math.Round(r * 255),
            (byte)System.Math.Round(g * 255),
            (byte)System.Math.Round(b * 255));
}
