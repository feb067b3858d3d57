using Windows.UI;
using Obdevel.Mail;

namespace Obdevel.Platform;

/// What the four swipes and the hover buttons do. Changing one is saved at once, and Changed
/// tells whoever draws them.
static class SwipeActions
{
    /// Whether rows show their buttons when the pointer is over them.
    public const string HoverEnabledKey = "hover.enabled";
    /// The folder the Move action moves to, and the name to show for it.
    public const string MovePathKey = "swipe.moveFolder";
    public const string MoveNameKey = "swipe.moveFolderName";

    public static event EventHandler? Changed;

    /// <summary>
    /// These strings are what gets stored in settings, so renaming one makes choices that were
    /// already saved unreadable. Anything not listed here, which covers Move, is stored as "move".
    /// </summary>
    public static string RawValue(this SwipeAction action) => action switch
    {
        SwipeAction.None => "none",
        SwipeAction.ToggleRead => "toggleRead",
        SwipeAction.Archive => "archive",
        SwipeAction.Delete => "delete",
        SwipeAction.Flag => "flag",
        SwipeAction.Junk => "junk",
        _ => "move"
    };

    /// <summary>
    /// Unknown or missing stored text gives null, and the caller then falls back to the slot's
    /// default.
    /// </summary>
    static SwipeAction? Parse(string raw) => All.Cast<SwipeAction?>().FirstOrDefault(a => a!.Value.RawValue() == raw);

    /// <summary>
    /// The swipe and hover keys both start from the same settings names, with "swipe." and "hover."
    /// in front to keep them separate.
    /// </summary>
    public static string StorageKey(this SwipeSlot slot) => "swipe." + slot switch
    {
        SwipeSlot.RightOuter => "rightOuter",
        SwipeSlot.RightInner => "rightInner",
        SwipeSlot.LeftOuter => "leftOuter",
        _ => "leftInner"
    };

    public static SwipeAction DefaultAction(this SwipeSlot slot) => slot switch
    {
        SwipeSlot.RightOuter => SwipeAction.ToggleRead,
        SwipeSlot.RightInner => SwipeAction.Archive,
        SwipeSlot.LeftOuter => SwipeAction.Delete,
        _ => SwipeAction.Flag
    };

    public static SwipeAction Action(SwipeSlot slot) => Parse(AppSettings.GetString(slot.StorageKey())) ?? slot.DefaultAction();

    public static void Set(SwipeSlot slot, SwipeAction action)
    {
        // The action is saved first, so anyone told by Changed reads the new action.
        AppSettings.SetString(slot.StorageKey(), action.RawValue());
        Changed?.Invoke(null, EventArgs.Empty);
    }

    /// Whether rows show buttons when the pointer is over them.
    public static bool HoverEnabled
    {
        get => AppSettings.GetBool(HoverEnabledKey, true);
        // The value is saved before Changed fires, so handlers read the new setting.
        set { AppSettings.Set(HoverEnabledKey, value); Changed?.Invoke(null, EventArgs.Empty); }
    }

    public static string StorageKey(this HoverSlot slot) => "hover." + slot switch
    {
        HoverSlot.Top => "top",
        HoverSlot.Middle => "middle",
        _ => "bottom"
    };

    public static SwipeAction DefaultAction(this HoverSlot slot) => slot switch
    {
        HoverSlot.Top => SwipeAction.Archive,
        HoverSlot.Middle => SwipeAction.ToggleRead,
        _ => SwipeAction.Delete
    };

    /// Where the slot's button sits, as a sentence.
    public static string Name(this HoverSlot slot) => slot switch
    {
        HoverSlot.Top => "Beside the sender",
        HoverSlot.Middle => "Beside the subject",
        _ => "Beside the preview"
    };

    public static SwipeAction Action(this HoverSlot slot) => Parse(AppSettings.GetString(slot.StorageKey())) ?? slot.DefaultAction();

    public static void Set(HoverSlot slot, SwipeAction action)
    {
        AppSettings.SetString(slot.StorageKey(), action.RawValue());
        Changed?.Invoke(null, EventArgs.Empty);
    }

    /// Every swipe back to its default action.
    public static void RestoreDefaults()
    {
        foreach (var slot in Enum.GetValues<SwipeSlot>()) AppSettings.SetString(slot.StorageKey(), null);
        Changed?.Invoke(null, EventArgs.Empty);
    }

    /// The hover buttons back on, each with its default action.
    public static void ResetHover()
    {
        foreach (var slot in Enum.GetValues<HoverSlot>()) AppSettings.SetString(slot.StorageKey(), null);
        HoverEnabled = true;
    }

    public static string? MovePath
    {
        // A path that was stored empty counts as no folder.
        get { var path = AppSettings.GetString(MovePathKey); return path is { Length: > 0 } ? path : null; }
    }

    /// <summary>
    /// The name is only shown while there is a folder path, so an old name is never shown on its
    /// own.
    /// </summary>
    public static string? MoveName => MovePath is not null ? AppSettings.GetString(MoveNameKey) : null;

    public static void SetMoveFolder(string path, string name)
    {
        AppSettings.SetString(MovePathKey, path);
        AppSettings.SetString(MoveNameKey, name);
        Changed?.Invoke(null, EventArgs.Empty);
    }

    public static string Name(this SwipeAction action) => action switch
    {
        SwipeAction.None => "Nothing",
        SwipeAction.ToggleRead => "Read / Unread",
        SwipeAction.Archive => "Archive",
        SwipeAction.Delete => "Delete",
        SwipeAction.Flag => "Flag / Unflag",
        SwipeAction.Junk => "Move to Junk",
        _ => "Move to Folder"
    };

    /// The button's own words: "Unread" and "Flag" are what it will do, not what it does now,
    /// and the folder's own name where there is one.
    public static string Title(this SwipeAction action, MessageSummary message) => action switch
    {
        SwipeAction.ToggleRead => message.IsSeen ? "Unread" : "Read",
        SwipeAction.Flag => message.IsFlagged ? "Unflag" : "Flag",
        SwipeAction.Junk => "Junk",
        SwipeAction.Move => MoveName ?? "Move",
        _ => action.Name()
    };

    /// What the hover buttons say, as a sentence rather than the shorter words the swipe
    /// buttons use.
    public static string HoverTitle(this SwipeAction action, MessageSummary message) => action switch
    {
        SwipeAction.None => "",
        SwipeAction.ToggleRead => message.IsSeen ? "Mark as Unread" : "Mark as Read",
        SwipeAction.Archive => "Archive",
        SwipeAction.Delete => "Move to Trash",
        SwipeAction.Flag => message.IsFlagged ? "Unflag" : "Flag",
        SwipeAction.Junk => "Move to Junk",
        _ => MoveName is { } name ? "Move to " + name : "Move to Folder"
    };

    /// The keyboard shortcut that does the same, for the actions that have one.
    public static ShortcutAction? Shortcut(this SwipeAction action) => action switch
    {
        SwipeAction.ToggleRead => ShortcutAction.ToggleRead,
        SwipeAction.Archive => ShortcutAction.Archive,
        SwipeAction.Delete => ShortcutAction.Delete,
        SwipeAction.Flag => ShortcutAction.ToggleFlag,
        SwipeAction.Junk => ShortcutAction.Junk,
        SwipeAction.Move => ShortcutAction.MoveToFolder,
        _ => null
    };

    public static ObdevelIcon? Icon(this SwipeAction action) => action switch
    {
        SwipeAction.None => null,
        SwipeAction.ToggleRead => ObdevelIcon.Envelope,
        SwipeAction.Archive => ObdevelIcon.Archive,
        SwipeAction.Delete => ObdevelIcon.Trash,
        SwipeAction.Flag => ObdevelIcon.Star,
        SwipeAction.Junk => ObdevelIcon.Spam,
        _ => ObdevelIcon.MoveToFolder
    };

    /// The colour of each action's buttons.
    public static Color Tint(this SwipeAction action) => action switch
    {
        SwipeAction.None => Color.FromArgb(255, 142, 142, 147),
        SwipeAction.ToggleRead => Color.FromArgb(255, 10, 132, 255),
        SwipeAction.Archive => Color.FromArgb(255, 191, 90, 242),
        SwipeAction.Delete => Color.FromArgb(255, 255, 69, 58),
        SwipeAction.Flag => Color.FromArgb(255, 255, 159, 10),
        SwipeAction.Junk => Color.FromArgb(255, 172, 142, 104),
        _ => Color.FromArgb(255, 94, 92, 230)
    };

    /// <summary>
    /// This order is the enum's own and is the order Parse searches in.
    /// </summary>
    public static readonly SwipeAction[] All = Enum.GetValues<SwipeAction>();
}
