using System.Collections.Generic;

namespace Obdevel.Onboarding;

/// <summary>
/// One step of the welcome flow.
/// </summary>
internal sealed record OnboardingPage(OnboardingPage.PageKind Kind, string Title, string Message)
{
    /// <summary>
    /// The app's name, as it appears in copy.
    /// </summary>
    public const string AppName = "Obdevel.email";
    /// <summary>
    /// Used in both the License title and message, so they always agree on the trial length.
    /// </summary>
    public const int TrialDays = 7;
    public const string Price = "$4.99";

    /// <summary>
    /// The page view switches on Kind; AIApps and Finish get no extra parts there, only the copy.
    /// </summary>
    public enum PageKind
    {
        Welcome,
        Notifications,
        /// <summary>
        /// Offer to bring everything over from another device or backup
        /// before anyone gets as far as adding accounts. Mail itself is not
        /// carried over; it downloads again from its servers.
        /// </summary>
        Restore,
        /// <summary>
        /// The license step: states the trial length and the price, and
        /// takes a key.
        /// </summary>
        License,
        Accounts,
        AIApps,
        Finish,
    }

    /// <summary>
    /// The order of this list is the order of the steps; each PageKind appears once.
    /// </summary>
    public static IReadOnlyList<OnboardingPage> All { get; } =
    [
        new(PageKind.Welcome, "Welcome to Obdevel.email",
            "Your intelligent inbox. Native, fast, and out of your way, with every account in one window and a ping the moment new mail arrives."),
        new(PageKind.Notifications, "Never miss an important email",
            $"Get notified the moment new email lands in any of your inboxes, even after you close the {AppName} window."),
        new(PageKind.Restore, "Already using Obdevel.email?",
            "Bring everything over from your iPhone, iPad or a backup: accounts and their passwords, settings, signatures and your license. Your mail downloads again from your mail servers."),
        new(PageKind.License, $"Try It Free for {TrialDays} Days",
            $"Everything in {AppName} is yours to try for {TrialDays} days. After that, it's a one-time {Price} purchase for each PC you use, with no subscription. As you can try it first, purchases aren't refundable. Already have a key? Paste it below."),
        new(PageKind.Accounts, "Add your accounts",
            "Sign in to Gmail, Outlook, iCloud or any IMAP account. You can add more later."),
        new(PageKind.AIApps, "Use your mail from AI apps",
            "Let Claude, Codex, Cursor and other AI apps on this PC search, read and organise your mail, and draft emails for you to review. The connection stays on your PC."),
        new(PageKind.Finish, "You're all set",
            $"{AppName} is ready to go."),
    ];
}
