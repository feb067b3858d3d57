/*
 * Builds pieces of the settings window: the glyph and tint for each shortcut action's tile, the
 * Signatures page, the Software Update page, and the pair of AI kind chooser cards. The update
 * page keeps static state: a one-time subscription to the updater's Changed event, and a reference
 * to the window that last built the page. Each change from the updater refreshes that window's
 * update section. Clicks on the toggles and on the kind cards store the new setting and call
 * window.Refresh, so the page is rebuilt with the new state rather than edited in place.
 * LastCheckText and UpdateNowButton exist only to feed the update page.
 */
using System;
using System.Linq;
using Obdevel.Controls;
using Obdevel.Mail;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Obdevel.Platform.AI;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI.Text;
using MediaBrush = Microsoft.UI.Xaml.Media.Brush;

namespace Obdevel.Settings;

internal static partial class SettingsPages
{
    /// The white glyph shown on each action's tile
    private static FrameworkElement ActionIcon(ShortcutAction action)
    {
        // Actions with a shared icon map to it here. Every other action yields null, which the
        // cast to the nullable type allows, and so falls through to the drawn paths below.
        var obdevel = action switch
        {
            ShortcutAction.NewMessage => ObdevelIcon.Compose,
            ShortcutAction.Reply or ShortcutAction.ReplyAll => ObdevelIcon.Reply,
            ShortcutAction.Archive => ObdevelIcon.Archive,
            ShortcutAction.Delete => ObdevelIcon.Trash,
            ShortcutAction.Junk => ObdevelIcon.Spam,
            ShortcutAction.MoveToFolder => ObdevelIcon.MoveToFolder,
            ShortcutAction.ToggleRead => ObdevelIcon.Envelope,
            ShortcutAction.ToggleFlag => ObdevelIcon.Star,
            ShortcutAction.Send => ObdevelIcon.Send,
            _ => (ObdevelIcon?)null,
        };
        if (obdevel is { } icon)
        {
            // Shared icons are drawn white at size 14 with no badge, so they sit on the coloured
            // tile like the stroked glyphs.
            return ObdevelIcons.View(icon, size: 14, brush: Onboarding.Ui.Brush(Colors.White), badge: ObdevelIconBadge.None, weight: 1.5);
        }

        // Only actions missing from the first switch reach this one. Most get a stroke path at
        // size 13. CommandPalette and any unlisted action, such as AskAI or WriteWithAI, get a
        // text mark instead.
        return action switch
        {
            ShortcutAction.Forward => SettingsSections.Stroke("M14,5 L20,11 L14,17 M20,11 L9,11 C6,11 4,13 4,16 L4,19", 13),
            ShortcutAction.NextMessage => SettingsSections.Stroke("M6,9 L12,15 L18,9", 13),
            ShortcutAction.PreviousMessage => SettingsSections.Stroke("M6,15 L12,9 L18,15", 13),
            ShortcutAction.SelectAll => SettingsSections.Stroke("M5,5 L19,5 L19,19 L5,19 Z M8.5,12 L11,14.5 L15.5,9.5", 13),
            ShortcutAction.CommandPalette => Mark("⌘", 0.7),
            ShortcutAction.CheckMail => SettingsSections.Stroke(RefreshIcon, 13),
            ShortcutAction.Search => SettingsSections.Stroke("M10.5,4 A6.5,6.5 0 1 1 10.49,4 Z M15.5,15.5 L20,20", 13),
            ShortcutAction.GoBack => SettingsSections.Stroke("M15,6 L9,12 L15,18", 13),
            ShortcutAction.GoForward => SettingsSections.Stroke("M9,6 L15,12 L9,18", 13),
            ShortcutAction.Attach => SettingsSections.Stroke(PaperclipIcon, 13),
            _ => Mark("✦", 0.62),
        };
    }

    /// The tile colour for each action: compose and reply are blue, archive and the AI
    /// group purple, delete red, junk brown, folders indigo, send and attach green
    private static Windows.UI.Color ActionTint(ShortcutAction action) => action switch
    {
        ShortcutAction.NewMessage or ShortcutAction.Reply or ShortcutAction.ReplyAll or ShortcutAction.Forward
            or ShortcutAction.ToggleRead => Palette.Blue,
        ShortcutAction.Archive or ShortcutAction.AskAI or ShortcutAction.WriteWithAI => Palette.Purple,
        ShortcutAction.Delete => Palette.Red,
        ShortcutAction.Junk => Palette.Brown,
        ShortcutAction.MoveToFolder or ShortcutAction.CommandPalette => Palette.Indigo,
        ShortcutAction.ToggleFlag => Palette.Orange,
        ShortcutAction.CheckMail or ShortcutAction.Search => Palette.Teal,
        ShortcutAction.Send or ShortcutAction.Attach => Palette.Green,
        _ => Palette.Gray,
    };

    /// <summary>
    /// One group per account, each holding a SignatureEditorView bound to that account and the
    /// window. With no accounts, the page shows only a note.
    /// </summary>
    private static FrameworkElement SignaturesPage(SettingsWindow window)
    {
        var accounts = AccountStore.Shared.Accounts;
        if (accounts.Count == 0)
        {
            return Page(SettingsSection.Signatures, Group(null, Card(Note("Add an account to give it a signature.")), null));
        }

        // The index is used only to spot the last account, so the long explanation appears once,
        // under the final card.
        var groups = accounts.Select((account, index) =>
        {
            var editor = new SignatureEditorView(account, window);
            return Group(
                null,
                Card(editor),
                index == accounts.Count - 1
                    ? "Added to new messages, replies and forwards, above any quoted text. Give an account more than one, such as Formal and Casual, and pick another from the signature menu while writing. Choose under each which one new emails start with, and which replies and forwards do, such as a shorter one, or none. Changing the From account switches the signature too. Paste a picture, such as your logo, to add it."
                    : null
            );
        }).ToArray();
        return Page(SettingsSection.Signatures, groups);
    }

    /// The Software Update tab: the shown version, the check state and its action, and the
    /// two toggles. The page is rebuilt whenever the updater reports a change.
    private static FrameworkElement UpdaterPage(SettingsWindow window)
    {
        // The handler is added only once, since this page is rebuilt on every refresh and each
        // rebuild would otherwise stack another handler. The handler reads updaterWindow when it
        // runs, so it refreshes whichever window built this page last, and does nothing once that
        // is null.
        if (!watchesUpdater)
        {
            watchesUpdater = true;
            AppUpdater.Shared.Changed += delegate { updaterWindow?.RefreshIfShowing(SettingsSection.SoftwareUpdate); };
        }
        // The Closed handler is added only when the window changes. On close it clears the
        // reference only if it still points to this window, so closing an older window never drops
        // a newer one.
        if (!ReferenceEquals(updaterWindow, window))
        {
            updaterWindow = window;
            window.Closed += (_, _) => updaterWindow = ReferenceEquals(updaterWindow, window) ? null : updaterWindow;
        }

        var updater = AppUpdater.Shared;
        // This check button is the default action for most states. byPerson: true marks the check
        // as one the user asked for.
        var action = Button("Check for Updates", () => updater.Check(byPerson: true), RefreshIcon);
        // Maps each updater state to a status line and a control. For example, Downloading with
        // Progress 40 reads "Downloading version X… 40%" next to the check button. Failed shows
        // Problem, or a fallback, with Try Again rerunning UpdateNow when an update is known, and
        // the check button otherwise.
        var (statusText, statusAction) = updater.Status switch
        {
            AppUpdater.UpdateStatus.Checking => ("Checking for updates…", action),
            AppUpdater.UpdateStatus.UpToDate => ("You're up to date. " + LastCheckText(), action),
            AppUpdater.UpdateStatus.Available or AppUpdater.UpdateStatus.Ready
                => ("Version " + updater.NewVersion + " is available.", UpdateNowButton(updater.UpdateNow)),
            AppUpdater.UpdateStatus.Downloading
                => ("Downloading version " + updater.NewVersion + "… " + updater.Progress + "%", action),
            AppUpdater.UpdateStatus.Installing
                => ("Installing version " + updater.NewVersion + ". " + App + " closes, then opens again.", action),
            AppUpdater.UpdateStatus.Failed
                => (updater.Problem ?? "Something went wrong.",
                   updater.HasUpdate ? Button("Try Again", updater.UpdateNow, RefreshIcon) : action),
            _ => (LastCheckText(), action),
        };
        // The control is disabled in the three busy states, whichever button was chosen above.
        statusAction.IsEnabled = updater.Status is not (AppUpdater.UpdateStatus.Checking
            or AppUpdater.UpdateStatus.Downloading or AppUpdater.UpdateStatus.Installing);
        // PlainButton paints its face through the Draw callback, so it is called once here to show
        // the new enabled state before any hover or press. It is skipped when no Draw is set.
        statusAction.Draw?.Invoke(false, false, statusAction.IsEnabled);

        // Downloading automatically only means something when checks are automatic. The switch is
        // disabled and dimmed to 0.45 otherwise, the same dimming UpdateNowButton uses.
        var automatic = Switch(AppUpdater.AutomaticallyDownloads, on => AppUpdater.AutomaticallyDownloads = on);
        automatic.IsEnabled = AppUpdater.AutomaticallyChecks;
        automatic.Opacity = automatic.IsEnabled ? 1 : 0.45;

        return Page(SettingsSection.SoftwareUpdate,
            Group(null, Card(Row(ObdevelIcons.View(ObdevelIcon.Tick, size: 14, brush: Onboarding.Ui.Brush(Colors.White), badge: ObdevelIconBadge.None, weight: 1.5),
                Windows.UI.Color.FromArgb(255, 92, 115, 227), "Obdevel.email " + Version, statusText, control: statusAction)), null),
            Group("Automatic Updates", Card(
                Row(SettingsSections.Stroke("M12,3 A9,9 0 1 1 11.99,3 Z M12,7 L12,12 L15.5,14", 14), Palette.Blue,
                    "Check for updates automatically",
                    "Looks for a new version when Obdevel.email opens and every hour, and asks before updating.",
                    Switch(AppUpdater.AutomaticallyChecks, on =>
                    {
                        AppUpdater.AutomaticallyChecks = on;
                        // Refreshing rebuilds the page, so the download switch below picks up its
                        // new enabled state.
                        window.Refresh();
                    })),
                Row(SettingsSections.Stroke("M12,4 L12,16 M7,11 L12,16 L17,11 M5,20 L19,20", 14), Palette.Green,
                    "Download and install automatically",
                    "New versions install when Obdevel.email quits, unless you chose Later.",
                    automatic)
            ), null)
        );
    }

    /// A filled Update Now button drawn in the accent colour, dimmed while pressed or hovered
    private static Onboarding.PlainButton UpdateNowButton(Action action)
    {
        var label = Onboarding.Ui.Text("Update Now", 13, FontWeights.Medium, Colors.White);
        var face = new Border
        {
            Height = 28,
            Padding = new Thickness(12, 0, 12, 0),
            CornerRadius = new CornerRadius(7),
            Child = SettingsWindow.Centered(label),
        };
        // The button starts disabled. UpdaterPage then sets IsEnabled and calls Draw to give it
        // its real look.
        var button = new Onboarding.PlainButton(enabled: false) { Content = face };
        button.Draw = (hovering, pressed, enabled) =>
        {
            var accent = Onboarding.Ui.Accent;
            // The accent's alpha is 255 at rest, 235 while hovered and 204 while pressed. Pressed
            // is tested first, so pressing while hovering gives 204.
            face.Background = Onboarding.Ui.Brush(Windows.UI.Color.FromArgb(
                (byte)(pressed ? 204 : hovering ? 235 : 255), accent.R, accent.G, accent.B));
            face.Opacity = enabled ? 1 : 0.45;
        };
        button.Click += delegate { action(); };
        AutomationProperties.SetName(button, "Update Now");
        return button;
    }

    /// "Last checked today at 9:41 PM." or the date of the last check
    private static string LastCheckText()
    {
        // With no check on record, the text is "Not checked yet."
        if (AppUpdater.LastCheck is not { } stamp)
        {
            return "Not checked yet.";
        }
        // LastCheck is converted to local time before comparing dates, so "today" means the user's
        // local day. "t" and "d" are the culture's short time and short date formats.
        var local = stamp.LocalDateTime;
        return local.Date == DateTime.Today
            ? "Last checked today at " + local.ToString("t") + "."
            : "Last checked " + local.ToString("d") + ".";
    }

    /// The API Key / Subscription pair, each a chooser: a tinted badge, the title with
    /// the provider in use, the one-line description
    private static FrameworkElement KindCards(AIProvider chosen, bool subscriptions, SettingsWindow window)
    {
        // Two equal star columns make both cards the same width.
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // isSelected follows the subscriptions flag, but a card gets the in-use provider only when
        // the chosen provider is of that card's kind. So the highlighted card and the tagged card
        // can differ.
        var apiCard = KindCard(subscription: false, isSelected: !subscriptions,
            AIProviders.UsesApiKey(chosen) ? chosen : null, window);
        var subscriptionCard = KindCard(subscription: true, isSelected: subscriptions,
            AIProviders.IsSubscription(chosen) ? chosen : null, window);
        // The API key card stays in the default column 0.
        Grid.SetColumn(subscriptionCard, 1);
        grid.Children.Add(apiCard);
        grid.Children.Add(subscriptionCard);
        return grid;
    }

    private static FrameworkElement KindCard(bool subscription, bool isSelected, AIProvider? inUse, SettingsWindow window)
    {
        var content = new Grid { ColumnSpacing = 10, Padding = new Thickness(12) };
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // The badge: an indigo or orange tile with a key or a person
        var glyph = subscription
            ? SettingsSections.Stroke("M12,11 A3.5,3.5 0 1 1 12.01,11 M5,20 C5,16 8,14 12,14 C16,14 19,16 19,20", 14)
            : SettingsSections.Stroke(KeyIcon, 14);
        // A 24-point gradient tile pinned to the top, so it stays beside the title when the
        // description wraps.
        var badge = new Border
        {
            Width = 24,
            Height = 24,
            CornerRadius = new CornerRadius(6),
            VerticalAlignment = VerticalAlignment.Top,
            Background = SettingsWindow.Gradient(subscription ? Palette.Orange : Palette.Indigo),
            Child = SettingsWindow.Centered(glyph),
        };
        content.Children.Add(badge);

        var copy = new StackPanel { Spacing = 2 };
        var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        titleRow.Children.Add(Onboarding.Ui.Text(subscription ? "Subscription" : "API Key", 14, FontWeights.SemiBold));
        // The tag appears only when this card's kind has a provider in use. The logo is added only
        // when the provider has one.
        if (inUse is { } model)
        {
            // The provider in use, with its logo where it has one
            var tag = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
            if (AIProviders.Logo(model) is { } logo)
            {
                tag.Children.Add(AIChrome.Logo(logo, 11, Palette.Purple));
            }
            tag.Children.Add(Onboarding.Ui.Text(AIProviders.Name(model), 11.5, FontWeights.SemiBold, Palette.Purple));
            ToolTipService.SetToolTip(tag, "In use");
            titleRow.Children.Add(tag);
        }
        copy.Children.Add(titleRow);
        var description = Onboarding.Ui.Text(subscription
            ? "Use the Claude, ChatGPT or Google plan you already pay for. No key needed."
            : "Paste a key from OpenAI, Anthropic, Google or xAI. They bill you for what you use.",
            12.5, color: Onboarding.Ui.Secondary);
        description.TextWrapping = TextWrapping.Wrap;
        copy.Children.Add(description);
        Grid.SetColumn(copy, 1);
        content.Children.Add(copy);

        // The selected card gets a brighter fill and a 2-point accent border. The other card gets
        // a faint 1-point border.
        var cardBorder = new Border
        {
            CornerRadius = new CornerRadius(12),
            Background = Onboarding.Ui.Brush(Onboarding.Ui.White(isSelected ? 0.09 : 0.05)),
            BorderBrush = Onboarding.Ui.Brush(isSelected ? Onboarding.Ui.Accent : Onboarding.Ui.White(0.10)),
            BorderThickness = new Thickness(isSelected ? 2 : 1),
            Child = content,
        };
        // All four alignments stretch, so the button and its border fill the grid cell and both
        // cards match in height.
        var control = new Onboarding.PlainButton(enabled: true)
        {
            Content = cardBorder,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
        };
        // Clicking stores the kind and rebuilds the page. The new isSelected values then come from
        // ShowsSubscriptions, not from anything kept on the card.
        control.Click += delegate
        {
            ShowsSubscriptions = subscription;
            window.Refresh();
        };
        // Screen readers get the card's title as its name, because the content is a tree of
        // panels.
        AutomationProperties.SetName(control, subscription ? "Subscription" : "API Key");
        return control;
    }
}
