using Windows.UI;

namespace Obdevel.Mail;

/// <summary>The badges that count what waits to be seen.</summary>
internal static class UnreadBadge
{
    /// <summary>The red of a count badge.</summary>
    public static readonly Color Red = Color.FromArgb(255, 255, 59, 48);
}
