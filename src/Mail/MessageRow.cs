using System.Linq;

namespace Obdevel.Mail;

/// <summary>A message's row in the list, as far as Settings asks about it.</summary>
internal static class MessageRow
{
    /// <summary>The first thing that keeps the rows' hover buttons from showing, or null when nothing does.</summary>
    public static string? HoverBlocker => App.Mail.HoverMode.TurnOffBy.FirstOrDefault();
}
