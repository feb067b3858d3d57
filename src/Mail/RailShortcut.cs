namespace Obdevel.Mail;

/// <summary>
/// One row of the Favorites list in the sidebar.
/// </summary>
internal enum RailShortcut
{
    /// <summary>
    /// The sidebar's Favorites rows; each value is one row.
    /// </summary>
    Inbox,
    Important,
    Waiting,
    Snoozed,
    Calendar,
    Contacts,
    Notes,
    Bookmarks,
}
