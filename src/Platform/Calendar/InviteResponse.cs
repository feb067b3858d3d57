namespace Obdevel.Platform.Calendar;

/// <summary>A guest's answer to an invite.</summary>
internal enum InviteResponse
{
    /// <summary>
    /// The three answers a guest can give.
    /// </summary>
    Accepted,
    Tentative,
    Declined,
}
