namespace Obdevel.Platform;

/// <summary>
/// What a rule does to a message it matches.
/// </summary>
internal enum RuleActionKind
{
    /// <summary>
    /// MoveTo and CopyTo name a destination; AddLabel names a label.
    /// </summary>
    MoveTo,
    CopyTo,
    Archive,
    Trash,
    Junk,
    MarkRead,
    Star,
    AddLabel,
    Forward,
    Reply,
    Mute,
    AlwaysNotify,
}
