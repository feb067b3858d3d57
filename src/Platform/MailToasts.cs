using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Obdevel.Compose;
using Obdevel.Mail;
using Microsoft.UI.Dispatching;
using Microsoft.Windows.AppLifecycle;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;

namespace Obdevel.Platform;

/// <summary>
/// Mail on the notch carries its actions with it. Archive, Delete,
/// Mark as read and Flag ride along as buttons, and Reply types a
/// sentence without the message ever taking the screen. Nothing here
/// decides anything: a button names the action and the message it was
/// issued against, and these paths go through the same stores the
/// window uses with the same confirmation, so a lost connection
/// fails out loud instead of hiding.
/// </summary>
internal static class MailToasts
{
    // A notification reports back on whatever thread Windows chose.
    // Everything that might move the window or look at state does not.
    private static DispatcherQueue dispatcher;
    private static bool handles;

    /// <summary>
    /// Adds the message's arguments and, when there is room, its buttons.
    /// The test notification carries the same shape as a real one, so a
    /// click on it says so instead of acting.
    /// </summary>
    public static void Decorate(
        AppNotificationBuilder builder,
        MessageSummary message,
        bool isSample = false)
    {
        // Every notification, sample or real, carries kind, account, path and uid, so a click on
        // the body can still find the message or tell a preview apart.
        builder
            .AddArgument("kind", isSample ? "sample" : "mail")
            .AddArgument("account", message.AccountId.ToString("N"))
            .AddArgument("path", message.MailboxPath)
            .AddArgument("uid", message.Uid.ToString(CultureInfo.InvariantCulture));

        // Only these two categories get past the important-only setting below.
        var security =
            message.Category == "security" ||
            message.Category == "codes";

        // Quiet hours hold until the all-clear, so the notch stays
        // still no matter what is below it. Important only pauses
        // mail outside those categories.
        if (NotchActions.IsQuietNow()
            || NotchActions.Get("notchActions.importantOnly") && !security)
        {
            // Returning here leaves the arguments on but adds no reply box or buttons, so a click
            // can only open the message.
            return;
        }

        var actions = NotchActions.Current;
        // Bulk or marketing mail swaps the user's chosen actions for Archive alone, whatever those
        // settings hold.
        if (NotchActions.Get("notchActions.fitsEmail")
            && (message.Category is "newsletters" or "promotions" or "receipts"
                || message.IsBulk))
        {
            // Company email gets a single done button.
            actions = [SwipeAction.Archive];
        }

        // The text box id "reply" has to match the SetInputId below and the UserInput lookup in
        // Receive.
        builder.AddTextBox("reply", "Reply", "");
        // Each button repeats the message arguments because a button click reports only its own
        // arguments, not the notification's.
        builder.AddButton(new AppNotificationButton("Reply")
            .AddArgument("action", "reply")
            .AddArgument("kind", isSample ? "sample" : "mail")
            .AddArgument("account", message.AccountId.ToString("N"))
            .AddArgument("path", message.MailboxPath)
            .AddArgument("uid", message.Uid.ToString(CultureInfo.InvariantCulture))
            .SetInputId("reply"));

        // With Reply already added, three more buttons keep a notification at four. Any further
        // configured actions are dropped in order.
        foreach (var action in actions.Take(3))
        {
            builder.AddButton(new AppNotificationButton(SwipeActions.Title(action, message))
                .AddArgument("action", SwipeActions.RawValue(action))
                .AddArgument("kind", isSample ? "sample" : "mail")
                .AddArgument("account", message.AccountId.ToString("N"))
                .AddArgument("path", message.MailboxPath)
                .AddArgument("uid", message.Uid.ToString(CultureInfo.InvariantCulture)));
        }
    }

    /// <summary>True when a click is one of our mail actions rather than an open.</summary>
    public static bool IsAction(AppNotificationActivatedEventArgs args) =>
        args.Arguments.ContainsKey("action");

    /// <summary>
    /// Handles clicks while the app is running. Idempotent, called both
    /// at registration and later when the app gets its window.
    /// </summary>
    public static void HandleClicks()
    {
        // Registration and window creation both call this; subscribing twice would run every
        // action twice.
        if (handles)
        {
            return;
        }

        handles = true;
        // This must run on the UI thread, because Handle is queued back to this dispatcher.
        dispatcher = DispatcherQueue.GetForCurrentThread();
        AppNotificationManager.Default.NotificationInvoked += (_, args) => Receive(args);
    }

    /// <summary>
    /// When the app was opened by our notification itself.
    /// </summary>
    public static void HandleLaunch()
    {
        // Before HandleClicks the dispatcher is null, so Receive would drop the click anyway.
        if (!handles)
        {
            return;
        }

        try
        {
            var launch = AppInstance.GetCurrent().GetActivatedEventArgs();
            if (launch?.Kind == ExtendedActivationKind.AppNotification
                && launch.Data is AppNotificationActivatedEventArgs args)
            {
                Receive(args);
            }
        }
        catch (Exception)
        {
            // No activation context (when debugging).
        }
    }

    private static void Receive(AppNotificationActivatedEventArgs args)
    {
        // Clicks from other notifications, such as test ones with no kind, are left to the general
        // handler.
        if (!args.Arguments.TryGetValue("kind", out var kind)
            || kind is not ("mail" or "sample"))
        {
            return;
        }

        // The arguments are copied before queueing, so Handle reads a dictionary of its own.
        var arguments = new Dictionary<string, string>(args.Arguments);
        var typed = args.UserInput.TryGetValue("reply", out var reply) ? reply : "";
        // When no dispatcher was captured, the click is silently ignored.
        dispatcher?.TryEnqueue(() => Handle(arguments, typed, kind == "sample"));
    }

    private static void Handle(Dictionary<string, string> arguments, string typed, bool isSample)
    {
        arguments.TryGetValue("action", out var action);

        // There is nothing to act on: the sample's account does not
        // exist. Answer honestly instead of waiting on a reply.
        if (isSample)
        {
            // A bare click on a sample does nothing, not even bringing the window forward.
            if (action is not null)
            {
                Confirm("Obdevel.email",
                    action == "reply"
                        ? "A reply would open, with what you typed."
                        : ActionWord(action) + ". This was only a preview.");
            }
            return;
        }

        MailAccount account = null;
        // Account ids go out as "N" format, 32 hex digits with no dashes, so parsing must use the
        // same format.
        if (Guid.TryParseExact(arguments.GetValueOrDefault("account"), "N", out var accountId))
        {
            account = AccountStore.Shared.Accounts.FirstOrDefault(a => a.Id == accountId);
        }

        MessageSummary message = null;
        if (account != null
            && long.TryParse(arguments.GetValueOrDefault("uid"), out var uid)
            && arguments.GetValueOrDefault("path") is { } path)
        {
            message = MessageStore.Shared.Messages(accountId, path).FirstOrDefault(m => m.Uid == uid);
        }

        // A missing or malformed argument, a removed account, or a message no longer in the local
        // store all end here.
        if (message == null)
        {
            // A bare click, or one whose account is gone: just open.
            App.BringToFront();
            return;
        }

        if (action == null)
        {
            App.ShowInMail(mail => mail.ShowMessage(message));
            return;
        }

        if (action == "reply")
        {
            // A blank reply box gives null rather than an empty string as the initial text.
            ComposeWindow.Show(new ComposeRequest.Reply(message, All: false, Text: typed.Length > 0 ? typed : null));
            return;
        }

        // Run is not awaited. Its own catch reports failures, so nothing returns to this caller.
        Run(account, message, action);
    }

    /// <summary>
    /// Unknown actions fall back to "Done", which also labels sample clicks.
    /// </summary>
    private static string ActionWord(string action) => action switch
    {
        "toggleRead" => "Marked as read",
        "archive" => "Archived",
        "delete" => "Moved to Trash",
        "flag" => "Flagged",
        "junk" => "Moved to Junk",
        _ => "Done"
    };

    private static async Task Run(MailAccount account, MessageSummary message, string action)
    {
        var store = MessageStore.Shared;
        var boxes = MailboxStore.Shared.Mailboxes(account.Id);
        var targets = new[] { message };

        try
        {
            switch (action)
            {
                case "toggleRead":
                    await store.SetSeen(account, targets, !message.IsSeen);
                    break;
                case "flag":
                    await store.SetFlagged(account, targets, !message.IsFlagged);
                    break;
                case "archive":
                    // With no Archive folder, the All-mail folder stands in. With neither, the
                    // user is told instead.
                    if ((boxes.FirstOrDefault(m => m.Role == MailboxRole.Archive)
                        ?? boxes.FirstOrDefault(m => m.Role == MailboxRole.All)) is { } archive)
                    {
                        await store.Move(account, targets, archive.Path);
                    }
                    else
                    {
                        Confirm(Sender(message), "This account has no folder for that.");
                        return;
                    }
                    break;
                case "delete":
                    if (boxes.FirstOrDefault(m => m.Role == MailboxRole.Trash) is { } trash)
                    {
                        await store.Move(account, targets, trash.Path);
                    }
                    else
                    {
                        Confirm(Sender(message), "This account has no folder for that.");
                        return;
                    }
                    break;
                case "junk":
                    if (boxes.FirstOrDefault(m => m.Role == MailboxRole.Junk) is { } junk)
                    {
                        await store.Move(account, targets, junk.Path);
                    }
                    else
                    {
                        Confirm(Sender(message), "This account has no folder for that.");
                        return;
                    }
                    break;
                // An action name outside this list gets the same no-folder notice and changes
                // nothing.
                default:
                    Confirm(Sender(message), "This account has no folder for that.");
                    return;
            }

            // The refresh and success notice run only after the server call returned without
            // throwing.
            MailboxStore.Shared.Refresh(account);
            Confirm(Sender(message), ActionWord(action), message);
        }
        catch (Exception)
        {
            // Any failure, including a dropped connection, becomes a visible notice, not a silent
            // no-op.
            Confirm(Sender(message), "Couldn't change that on the server.", message);
        }
    }

    private static string Sender(MessageSummary m) =>
        string.IsNullOrWhiteSpace(m.From.Name) ? m.From.Email : m.From.Name;

    private static void Confirm(string title, string text, MessageSummary message = null)
    {
        try
        {
            // Audio is muted so a confirmation does not sound like new mail.
            var builder = new AppNotificationBuilder()
                .AddText(title)
                .AddText(text)
                .SetAudioEvent(AppNotificationSoundEvent.Default, AppNotificationAudioLooping.None)
                .MuteAudio();

            if (message != null)
            {
                // Group and tag come from the message, so confirmations for the same message share
                // an identity.
                builder.SetGroup(message.From.Email).SetTag($"{message.Uid}");
            }

            AppNotificationManager.Default.Show(builder.BuildNotification());
        }
        catch (Exception)
        {
            // No notices (disabled in Settings): nothing to say it with.
        }
    }

    /// <summary>
    /// Puts a piece of mail on the notch, through the same path the
    /// live notifications use. Which account the click goes back to
    /// must never depend on mail actually arriving.
    /// </summary>
    public static void ShowPreview()
    {
        try
        {
            // Guid.Empty and uid 0 belong to no stored message, and the sample flag stops Handle
            // before any lookup.
            var mail = new MessageSummary(
                Guid.Empty,
                "INBOX",
                0L,
                DateTimeOffset.Now,
                new MailAddress("Priya Shah", "priya@example.com"),
                new List<MailAddress>(),
                "Deck for Thursday?",
                "Could you send the latest deck before Thursday's call? Just the first ten slides is fine.",
                false,
                false,
                false,
                false,
                "",
                "preview",
                "<preview@notch.example>",
                null,
                null,
                null,
                null,
                false);

            var builder = new AppNotificationBuilder()
                .AddText("Priya Shah")
                .AddText(mail.Subject)
                .AddText(mail.Snippet)
                .SetAudioEvent(AppNotificationSoundEvent.Mail);

            // Decorate goes through quiet hours and important-only like real mail, so the preview
            // may show no buttons.
            Decorate(builder, mail, isSample: true);
            AppNotificationManager.Default.Show(builder.BuildNotification());
        }
        catch (Exception)
        {
            // No notices (disabled in Settings): nothing to show it with.
        }
    }
}
