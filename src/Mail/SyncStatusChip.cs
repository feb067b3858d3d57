/*
 * Rebuilds the chip's glyph, title, tooltip and accessible name from the shared account and
 * mailbox stores on every draw; it keeps only its hover and title-visibility flags. Redraws come
 * from hover changes, `Fit`, a thirty-second timer and mailbox store change events. The store
 * subscription and the timer are active only between Loaded and Unloaded. A click asks the mailbox
 * store to refresh each account.
 */
namespace Obdevel.Mail;

using System;
using System.Linq;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

/// The sync status strip at the bottom of the sidebar. It says when the app last checked for mail
/// and whether that worked; a click checks every account again.
internal sealed class SyncStatusChip : UserControl {
    private enum Kind { Checking, Failed, UpToDate }

    private readonly StackPanel line = new()
        { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
    private readonly PlainButton button;
    private readonly Border face;
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(30) };
    private bool hovering;
    private bool showsText = true;

    public SyncStatusChip() {
        IsTabStop = false;
        face = new Border {
            Height = 26, Padding = new Thickness(8, 0, 8, 0), CornerRadius = new CornerRadius(6),
            Child = line,
        };
        button = new PlainButton(false) {
            Content = face, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left,
        };
        button.Draw = (hover, _, _) => {
            // Redraws only when hover actually flips, so repeated callbacks with the same hover
            // state don't rebuild the children.
            if (hover != hovering) {
                hovering = hover;
                Draw();
            }
        };
        button.Click += (_, _) => CheckAll();
        Content = button;

        // Keeps the relative time fresh over a long-running session.
        timer.Tick += (_, _) => Draw();
        Loaded += (_, _) => {
            MailboxStore.Shared.Changed += OnChanged;
            timer.Start();
            Draw();
        };
        Unloaded += (_, _) => {
            MailboxStore.Shared.Changed -= OnChanged;
            timer.Stop();
        };
        Draw();
    }

    /// Fits the strip into the room under the mailbox list: the title shows only when there is at
    /// least 150 of room, and `MaxWidth` keeps the chip within the room.
    public void Fit(double room) {
        // For example, room of 140 hides the title and leaves only the glyph, and negative room
        // gives a MaxWidth of 0.
        var text = room >= 150;
        if (text != showsText) {
            showsText = text;
            Draw();
        }
        MaxWidth = Math.Max(0, room);
    }

    /// <summary>
    /// `Draw` is queued on this control's dispatcher queue rather than run directly, because it
    /// rebuilds UI elements.
    /// </summary>
    private void OnChanged(object? sender, Guid id) => DispatcherQueue.TryEnqueue(Draw);

    private static void CheckAll() {
        foreach (var account in AccountStore.Shared.Accounts) MailboxStore.Shared.Refresh(account);
    }

    private static (Kind kind, string title, string caption) State() {
        var store = MailboxStore.Shared;
        var accounts = AccountStore.Shared.Accounts;
        // States take priority in order: any syncing account, then any failed account, then the
        // last-checked time.
        if (accounts.Any(a => store.Status(a.Id) is MailboxStore.SyncStatus.Syncing))
            return (Kind.Checking, "Checking mail…", "Checking every account for new mail");
        var failing = accounts.Where(a => store.Status(a.Id) is MailboxStore.SyncStatus.Failed).ToList();
        // The pattern match reads the first failing account's status again to get its message.
        // With several failures, the title counts them all but the caption quotes only the first
        // account's message.
        if (failing.Count > 0 && store.Status(failing[0].Id) is MailboxStore.SyncStatus.Failed failure) {
            var what = failing.Count == 1 ? $"Couldn't check {failing[0].Email}" : $"Couldn't check {failing.Count} accounts";
            return (Kind.Failed, what, failure.Message + " Click to try again.");
        }
        // Takes the oldest last-checked time so "Updated" reflects the stalest account. Accounts
        // never checked are skipped, and if none has been checked `DefaultIfEmpty` yields default,
        // which the next line treats as never checked.
        var oldest = accounts.Select(a => store.LastChecked(a.Id))
            .Where(d => d is not null).Select(d => d!.Value).DefaultIfEmpty(default).Min();
        if (oldest == default) return (Kind.UpToDate, "Check Mail", "Check every account for new mail");
        return (Kind.UpToDate, $"Updated {Relative(oldest)}", "Click to check for new mail now");
    }

    private static string Relative(DateTimeOffset date) {
        // Worked cases: 90 minutes gives "1 hour ago" because (int)1.5 is 1, 36 hours gives
        // "yesterday", and 50 hours gives "2 days ago".
        var ago = DateTimeOffset.Now - date;
        if (ago.TotalSeconds < 60) return "just now";
        if (ago.TotalMinutes < 60) {
            var minutes = (int)ago.TotalMinutes;
            return $"{minutes} minute{(minutes == 1 ? "" : "s")} ago";
        }
        if (ago.TotalHours < 24) {
            var hours = (int)ago.TotalHours;
            return $"{hours} hour{(hours == 1 ? "" : "s")} ago";
        }
        if (ago.TotalDays < 2) return "yesterday";
        return $"{(int)ago.TotalDays} days ago";
    }

    private void Draw() {
        var (kind, title, caption) = State();
        // Children are cleared and rebuilt on each draw rather than updated in place.
        line.Children.Clear();

        var ink = Ui.White(hovering ? 0.85 : 0.55);
        var g = kind switch {
            Kind.Checking => new ProgressRing { IsActive = true, Width = 11, Height = 11, Foreground = Ui.Brush(ink) },
            Kind.Failed => Ui.Text("\u26A0", 11.5, FontWeights.Medium, Windows.UI.Color.FromArgb(0xFF, 0xFF, 0x9F, 0x0A)),
            _ => MailTopBar.Stroked(hovering
                    ? "M20,12 A8,8 0 1 1 17.5,6.2 M20,4 L20,9 L15,9"
                    : "M12,3 A9,9 0 1 1 11.99,3 Z M8,12.5 L11,15.5 L16.5,9.5",
                13, Ui.Brush(ink)),
        };
        // The glyph width is fixed at 14 whichever glyph is chosen, so the title keeps its
        // position as the state changes.
        g.Width = 14;
        g.VerticalAlignment = VerticalAlignment.Center;
        line.Children.Add(g);
        if (showsText) {
            var t = Ui.Text(title, 12, null, ink);
            t.VerticalAlignment = VerticalAlignment.Center;
            line.Children.Add(t);
        }

        face.Background = Ui.Brush(Ui.White(hovering ? 0.08 : 0));
        // While any account is syncing the button is disabled, so a click can't start another
        // refresh round.
        button.IsEnabled = kind != Kind.Checking;
        ToolTipService.SetToolTip(button, title + " — " + caption);
        AutomationProperties.SetName(button, title);
    }
}
