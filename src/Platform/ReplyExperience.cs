using Obdevel.Compose;

namespace Obdevel.Platform;

/// <summary>Where a reply opens - right here in the reading pane, or in its own window.</summary>
internal static class ReplyPlacement
{
    /// <summary>
    /// Shared key in the settings file; renaming it loses everyone's stored choice.
    /// </summary>
    public const string OpensWindowKey = "reply.opensWindow";

    public static bool OpensWindow
    {
        get => AppSettings.GetBool(OpensWindowKey, false);
        set => AppSettings.Set(OpensWindowKey, value);
    }
}

/// <summary>
/// Whether mentioning an attachment in a message that is about to be sent is
/// checked. On by default.
/// </summary>
internal static class AttachmentReminder
{
    /// <summary>
    /// Renaming this key resets everyone to the default of on.
    /// </summary>
    public const string EnabledKey = "composing.attachmentReminder";

    public static bool IsEnabled
    {
        get => AppSettings.GetBool(EnabledKey, true);
        set => AppSettings.Set(EnabledKey, value);
    }

    /// <summary>The mention to warn about, or null when the check is off or nothing in the text needs one.</summary>
    public static string? Mention(string text) => IsEnabled ? RichText.AttachmentMention(text) : null;
}
