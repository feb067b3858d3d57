namespace Obdevel.Mail;

/// <summary>
/// The symbols the app draws its icons from.
/// </summary>
internal enum ObdevelIcon
{
    /// <summary>
    /// Every symbol below is drawn from this set. Inbox and InboxFull differ, as do Folder and
    /// FolderOpen, so a state change can swap the icon.
    /// </summary>
    Inbox,
    InboxFull,
    Draft,
    Trash,
    Send,
    Archive,
    Spam,
    Star,
    Folder,
    FolderOpen,
    MoveToFolder,
    Tag,
    Info,
    Waiting,
    Reply,
    Snooze,
    Calendar,
    ChevronLeft,
    ChevronRight,
    Envelope,
    TrackerBlocked,
    /// <summary>
    /// TrackerBlockedShade is listed apart from TrackerBlocked as its own symbol.
    /// </summary>
    TrackerBlockedShade,
    ImageDownload,
    ImageHidden,
    Image,
    Clock,
    Copy,
    Tick,
    Pencil,
    Compose,
    Gear,
    Receipt,
    Megaphone,
    Shield,
    People,
    Bell,
    Newspaper,
    Document,
    Contacts,
    Notes,
    Bookmark,
    Person,
    Message,
    Loudspeaker,
    PersonPair,
    Camera,
}

/// <summary>
/// An extra badge drawn on an icon.
/// </summary>
internal enum ObdevelIconBadge
{
    /// <summary>
    /// None means no badge is drawn over the icon.
    /// </summary>
    None,
    Minus,
    Dot,
    Unread,
    Slash,
}
