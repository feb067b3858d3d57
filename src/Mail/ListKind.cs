namespace Obdevel.Mail;

/// <summary>What fills the middle list pane when a folder is picked.</summary>
internal enum ListKind
{
    /// <summary>A mailbox's messages.</summary>
    Mailbox,
    /// <summary>Everything starred across accounts.</summary>
    Important,
    /// <summary>A cross-account label's tagged messages.</summary>
    Label
}
