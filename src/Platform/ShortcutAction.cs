namespace Obdevel.Platform;

/// <summary>
/// Every action the keyboard shortcuts in Settings can rebind.
/// </summary>
internal enum ShortcutAction
{
    // Writing.
    NewMessage,
    /// <summary>
    /// The Writing group's actions.
    /// </summary>
    Reply,
    ReplyAll,
    Forward,
    // Organizing.
    Archive,
    Delete,
    Junk,
    MoveToFolder,
    ToggleRead,
    ToggleFlag,
    // Moving.
    NextMessage,
    PreviousMessage,
    SelectAll,
    CommandPalette,
    // App.
    CheckMail,
    Search,
    GoBack,
    GoForward,
    AskAI,
    Send,
    Attach,
    WriteWithAI,
}
