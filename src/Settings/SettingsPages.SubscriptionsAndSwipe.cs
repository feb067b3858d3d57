/*
 * Builds the settings pages for the AI providers and for the actions shown when a message is
 * swiped or hovered. SubscriptionSection turns one provider's recorded test status into a card
 * with a status mark, Use and Test buttons, an optional model picker, an error row and a setup
 * link. SwipePage reads the four swipe slots and the hover slots from SwipeActions, then lays out
 * previews, pickers and restore buttons. It adds a folder picker only when some slot holds Move.
 * The hover, folder and restore handlers write through SwipeActions and call window.Refresh, so
 * the page is rebuilt from settings rather than patched in place.
 */
using Obdevel.Mail;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Obdevel.Platform.AI;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.System;
using Windows.UI;
using Ui = Obdevel.Onboarding.Ui;

namespace Obdevel.Settings;

internal static partial class SettingsPages
{
    // ── Subscriptions and AI usage ──

    private static FrameworkElement SubscriptionSection(AIProvider app, bool isChosen, SettingsWindow window)
    {
        var name = AIProviders.Name(app);
        // Any provider not named in an arm, GeminiCLI among them, gets the last arm's text. The
        // website switch below has a different set of arms, so its default covers OpenCode
        // instead.
        var plan = app switch
        {
            AIProvider.ClaudeCode => "Claude Pro or Max plan",
            AIProvider.Codex => "ChatGPT plan",
            AIProvider.GrokCLI => "SuperGrok or X Premium",
            AIProvider.Fx => "ChatGPT, SuperGrok or Vercel",
            AIProvider.OpenCode => "OpenCode Go or Zen plan",
            _ => "Google account"
        };
        var website = app switch
        {
            AIProvider.ClaudeCode => "https://code.claude.com/docs/en/setup",
            AIProvider.Codex => "https://learn.chatgpt.com/docs/codex/cli",
            AIProvider.GeminiCLI => "https://antigravity.google",
            AIProvider.GrokCLI => "https://x.ai/cli",
            AIProvider.Fx => "https://fx.sh",
            _ => "https://opencode.ai/docs"
        };

        // Status is a string, or null when none is recorded; the code here checks for "testing",
        // "working", "missing" and a "failed:" prefix.
        var status = AppStatus.GetValueOrDefault(app);
        var testing = status == "testing";
        var statusViews = new List<FrameworkElement>();
        // While a test runs, a spinner takes the place of any mark, and the Use and Test buttons
        // below are disabled, so a second test can't be started on the same provider.
        if (testing)
            statusViews.Add(new ProgressRing { Width = 16, Height = 16, IsActive = true });
        else switch (status)
        {
            case "working":
                var check = Ui.Text("✓", 15, FontWeights.Bold, Palette.Green);
                ToolTipService.SetToolTip(check, "Signed in and answering");
                statusViews.Add(check);
                break;
        }

        // A provider that is already chosen gets no Use button, only Test.
        if (!isChosen)
        {
            var chooseButton = Button("Use", () => UseApp(app, window));
            ToolTipService.SetToolTip(chooseButton, $"Test {name}, then use it for summaries, replies and Ask AI");
            chooseButton.IsEnabled = !testing;
            statusViews.Add(chooseButton);
        }
        // The task TestConnection returns is discarded; the button only starts the test.
        var testButton = Button("Test", () => _ = TestConnection(app, window));
        testButton.IsEnabled = !testing;
        statusViews.Add(testButton);

        var rows = new List<FrameworkElement>
        {
            Row(ProviderIcon(app), AIProviders.Tint(app), plan, $"Through the {AIProviders.Command(app)} command on this PC", Inline(statusViews.ToArray()), null, null),
        };
        var models = AIProviders.FixedModels(app);
        // The model row appears only when FixedModels returns a non-null, non-empty list.
        if (models is { Count: > 0 })
        {
            var picker = new ComboBox { Width = 160, FontSize = 13 };
            foreach (var model in models)
                picker.Items.Add(new ComboBoxItem { Content = model.Name, Tag = model.Id });
            // FindIndex gives -1 when the saved model isn't in the list, and Math.Max turns that
            // into 0. For a saved id missing from a three-model list, the index goes from -1 to 0,
            // so the first model shows as selected, though nothing is saved until the user picks
            // one.
            picker.SelectedIndex = Math.Max(0, models.FindIndex(model => model.Id == AISettings.Model(app)));
            // The handler is attached after SelectedIndex is set, so the initial selection doesn't
            // write a model back to settings.
            picker.SelectionChanged += (_, _) =>
            {
                if (picker.SelectedItem is ComboBoxItem { Tag: string id })
                    AISettings.SetModel(id, app);
            };
            rows.Add(Row(null, null, "Model", null, picker, null));
        }

        // With a null status, the null-conditional StartsWith yields null rather than true, so no
        // error row is added.
        if (status == "missing" || status?.StartsWith("failed:") == true)
        {
            // For "failed:Timed out", the range drops the seven-character prefix and leaves "Timed
            // out". For "missing", the text comes from a CommandMissing AIException for this
            // provider.
            var details = status == "missing" ? new AIException(AIException.Kinds.CommandMissing, app).Message : status["failed:".Length..];
            rows.Add(Row(Mark("!", 0.62), Palette.Orange, details, null, null, null));
        }

        // The link reads Install when the command is missing and Set Up otherwise. Both open the
        // provider's website chosen above.
        var signIn = new HyperlinkButton
        {
            Content = status == "missing" ? $"Install {name}" : $"Set Up {name}",
            NavigateUri = new Uri(website),
            Padding = new Thickness(0),
            FontSize = 13,
        };
        ToolTipService.SetToolTip(signIn, website);
        return Section(ProviderHeader(name, isChosen), Card(rows.ToArray()), signIn);
    }

    // ── Swipe actions ──

    private static FrameworkElement SwipePage(SettingsWindow window)
    {
        // These values are read once and used for the previews and the Move check. Each swipe
        // picker reads its own slot again when its selection changes.
        var outer = SwipeActions.Action(SwipeSlot.RightOuter);
        var inner = SwipeActions.Action(SwipeSlot.RightInner);
        var fromLeading = SwipeActions.Action(SwipeSlot.LeftOuter);
        var fromLeadingInner = SwipeActions.Action(SwipeSlot.LeftInner);
        var hoverEnabled = SwipeActions.HoverEnabled;
        // The hover actions are kept in HoverSlot order, and isHoverDefault compares them against
        // the defaults in that same order.
        var hover = Enum.GetValues<HoverSlot>().Select(SwipeActions.Action).ToArray();

        // Swiping.
        var isSwipeDefault = Enum.GetValues<SwipeSlot>()
            .All(slot => SwipeActions.Action(slot) == SwipeActions.DefaultAction(slot));
        // The swipe Restore Defaults checks only the swipe slots, not the hover ones. It is
        // disabled when every slot already holds its default, and after resetting it refreshes so
        // the previews and pickers follow.
        var restore = Button("Restore Defaults", () =>
        {
            SwipeActions.RestoreDefaults();
            window.Refresh();
        });
        restore.IsEnabled = !isSwipeDefault;

        // The Swipe Left group's footer carries the single restore button, which resets both
        // directions.
        var groups = new List<FrameworkElement>
        {
            DataGroup("Swipe Right", Card(
                SwipePreview(true, outer, inner),
                actionRow(SwipeSlot.RightOuter, "Full swipe", "Also runs when you swipe all the way."),
                actionRow(SwipeSlot.RightInner, "Second action")), null),
            DataGroup("Swipe Left", Card(
                SwipePreview(false, fromLeading, fromLeadingInner),
                actionRow(SwipeSlot.LeftOuter, "Full swipe", "Also runs when you swipe all the way."),
                actionRow(SwipeSlot.LeftInner, "Second action")),
                FooterWithButton("Swipe with two fingers on the touchpad, or with a finger on a touch screen, over a message in the list.", restore)),
        };

        // Hover buttons.
        var isHoverDefault = hoverEnabled && hover.SequenceEqual(Enum.GetValues<HoverSlot>().Select(SwipeActions.DefaultAction));
        // isHoverDefault is true only when hover is on, so with hover off the hover Restore
        // Defaults button stays enabled.
        var hoverRows = new List<FrameworkElement>
        {
            Row(null, null, "Show buttons on hover", "Beside a message's picture, one level with each line.",
                Switch(hoverEnabled, enabled =>
                {
                    if (enabled)
                    {
                        // When HoverBlocker is set, hover mode is set off instead, and the dialog
                        // gives one paragraph for each name in TurnOffBy plus a closing line.
                        if (MessageRow.HoverBlocker is { } blocker)
                        {
                            Obdevel.App.Mail.SetHoverMode(false);
                            window.PresentDialog(new ContentDialog { Title = "Show Buttons on Hover", CloseButtonText = "OK", RequestedTheme = Look.ElementTheme,
                                Content = string.Join("\n\n", Obdevel.App.Mail.HoverMode.TurnOffBy.Select(name => $"{name} won't let it be on.")
                                .Append("The buttons wouldn't show until this is changed.")) }, _ => { });
                        }
                        else SettingsWindow.Ask("Show Buttons on Hover",
                            "Move the mouse over a message in the Panels layout and its buttons appear at the right, one level with its picture, instead of making you swipe for them. Messages still swipe, and unread stays shown by the dot in the picture.",
                            "Turn On",
                            Enumerable.Empty<string>(),
                            "small", who =>
                            {
                                // The confirmation hands back the window it was shown from;
                                // anything that isn't a SettingsWindow ends the callback without a
                                // change.
                                if (who is not SettingsWindow target) return;
                                // Hover mode is turned on only if the setting still reads off
                                // when the confirmation returns; otherwise nothing changes and the
                                // page is not refreshed.
                                if (!SwipeActions.HoverEnabled)
                                {
                                    Obdevel.App.Mail.SetHoverMode(true);
                                    target.Refresh();
                                }
                            });
                    }
                    else
                    {
                        // Turning hover off needs no confirmation; it sets the mode and rebuilds
                        // the page at once.
                        Obdevel.App.Mail.SetHoverMode(false);
                        window.Refresh();
                    }
                })),
        };
        // The preview and the per-slot pickers appear only while hover is on, so turning it on or
        // off changes the rows through the refresh.
        if (hoverEnabled)
        {
            hoverRows.Add(HoverPreview(hover));
            foreach (var slot in Enum.GetValues<HoverSlot>())
                hoverRows.Add(Row(null, null, SwipeActions.Name(slot),
                    null,
                    ActionPicker(SwipeActions.Action(slot), action => { SwipeActions.Set(slot, action); window.Refresh(); })));
        }
        // Like the swipe Restore Defaults, this one refreshes the window, so the pickers and preview follow.
        var restoreHover = Button("Restore Defaults", () => { SwipeActions.ResetHover(); window.Refresh(); });
        restoreHover.IsEnabled = !isHoverDefault;
        groups.Add(DataGroup("Hover Buttons", Card(hoverRows.ToArray()),
            FooterWithButton("Hover over a message in the Panels layout to see them. An unread message's dot shows there either way.", restoreHover)));

        // 'Move to Folder' has nowhere to move a message until a folder is named. Until then, Move asks
        // where instead.
        if (new[] { outer, inner, fromLeading, fromLeadingInner }.Contains(SwipeAction.Move)
            || (hoverEnabled && hover.Contains(SwipeAction.Move)))
        {
            // A null MovePath becomes an empty string. The footnote and the folder picker treat an
            // empty string as no folder chosen.
            var movePath = SwipeActions.MovePath ?? "";
            groups.Add(DataGroup("Move to Folder", Card(
                Row(null, null, "Folder", "Where swiping or clicking Move puts a message.", FolderPicker(movePath, window), null)),
                Footnote(movePath.Length == 0
                    ? "Choose the folder Move files a message in. Until then, it asks where each time."
                    : "Where an account has no folder of that name, Move asks where.")));
        }
        return Page(SettingsSection.Swipe, [.. groups]);

        // Builds one swipe slot's row. When the selection changes, it compares the choice against
        // the action read from settings at that moment, and hands any change to ChangeSwipeAction.
        FrameworkElement actionRow(SwipeSlot slot, string title, string? detail = null)
        {
            var picker = new ComboBox { Width = 190, FontSize = 13 };
            foreach (var action in SwipeActions.All)
            {
                var item = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                // An action without an icon gets a blank 15-wide Border, so its name lines up with
                // the names that have icons.
                if (SwipeActions.Icon(action) is { } icon)
                {
                    // Only ToggleRead gets the unread badge, which is filled in the dark colour of
                    // the menu.
                    var view = ObdevelIcons.View(icon, 15, Ui.Brush(Ui.White(0.85)),
                        badge: action == SwipeAction.ToggleRead ? ObdevelIconBadge.Unread : ObdevelIconBadge.None,
                        badgeFill: Ui.Brush(Color.FromArgb(255, 45, 45, 45)), weight: 1.5);
                    view.VerticalAlignment = VerticalAlignment.Center;
                    item.Children.Add(view);
                }
                else item.Children.Add(new Border { Width = 15 });
                item.Children.Add(Ui.Text(SwipeActions.Name(action)));
                picker.Items.Add(new ComboBoxItem { Content = item, Tag = action });
            }
            // If the slot's action isn't in SwipeActions.All, IndexOf gives -1 and nothing shows
            // as selected.
            picker.SelectedIndex = Array.IndexOf(SwipeActions.All, SwipeActions.Action(slot));
            picker.SelectionChanged += (_, _) =>
            {
                if (picker.SelectedItem is ComboBoxItem { Tag: SwipeAction action } && action != SwipeActions.Action(slot))
                    ChangeSwipeAction(window, slot, action);
            };
            return Row(null, null, title, detail, picker, null);
        }
    }

    // Offers every swipe action, each with its icon, and reports a choice other than the current one.
    private static ComboBox ActionPicker(SwipeAction current, Action<SwipeAction> changed)
    {
        var picker = new ComboBox { Width = 190, FontSize = 13 };
        foreach (var action in SwipeActions.All)
        {
            var item = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            if (SwipeActions.Icon(action) is { } icon)
            {
                var view = ObdevelIcons.View(icon, 15, Ui.Brush(Ui.White(0.85)),
                    badge: action == SwipeAction.ToggleRead ? ObdevelIconBadge.Unread : ObdevelIconBadge.None,
                    badgeFill: Ui.Brush(Color.FromArgb(255, 45, 45, 45)), weight: 1.5);
                view.VerticalAlignment = VerticalAlignment.Center;
                item.Children.Add(view);
            }
            else item.Children.Add(new Border { Width = 15 });
            // The names use size 13 here, while the swipe rows use Ui.Text's default size.
            item.Children.Add(Ui.Text(SwipeActions.Name(action), 13));
            picker.Items.Add(new ComboBoxItem { Content = item, Tag = action });
        }
        // SelectedIndex is set before the handler is attached, so building the picker doesn't
        // report a change.
        picker.SelectedIndex = Array.IndexOf(SwipeActions.All, current);
        picker.SelectionChanged += (_, _) =>
        {
            // Unlike the swipe rows, this compares against the action the picker was built with,
            // not one read back from settings; a change refreshes the page, which builds it anew.
            if (picker.SelectedItem is ComboBoxItem { Tag: SwipeAction action } && action != current)
                changed(action);
        };
        return picker;
    }

    // Where a message moves is one per account on screen, but usually the same folder on each.
    private static ComboBox FolderPicker(string movePath, SettingsWindow window)
    {
        var accounts = AccountStore.Shared.Accounts;
        // The same folders can be on several accounts, and offering one for each would be offering it more
        // than once.
        var seen = new HashSet<string>();
        var all = new List<(string Path, string Title)>();
        foreach (var account in accounts)
        {
            // Folders that can't be selected and the All mailbox are skipped. seen.Add returns
            // false for a path already taken from an earlier account, so each path is listed once.
            foreach (var mailbox in MailboxStore.Shared.Mailboxes(account.Id).Where(m =>
                m.IsSelectable && m.Role != MailboxRole.All))
                if (seen.Add(mailbox.Path))
                {
                    // The title is usually the same on every account, so the account is only offered up
                    // when it isn't and there's more than one to choose between, in which case the name
                    // alone can't say which folder it is.
                    var onEveryAccount = accounts.All(a =>
                        MailboxStore.Shared.Mailboxes(a.Id).Any(m => m.Path == mailbox.Path));
                    // With two accounts and "Archive" on only one, the entry reads "Archive
                    // (address)". If both have it, or there is only one account, it reads
                    // "Archive".
                    all.Add((mailbox.Path, accounts.Count > 1 && !onEveryAccount
                        ? $"{mailbox.Title} ({account.Email})" : mailbox.Title));
                }
        }

        var picker = new ComboBox { Width = 220, FontSize = 13, PlaceholderText = "Choose a Folder" };
        // Its empty tag matches an empty movePath, so with no folder chosen this first item is the
        // one selected.
        picker.Items.Add(new ComboBoxItem { Content = "Choose a Folder", Tag = "" });
        foreach (var folder in all)
            picker.Items.Add(new ComboBoxItem { Content = folder.Title, Tag = folder.Path });
        // A saved folder that no account lists still reads by its saved name, rather than as
        // 'Choose a Folder'.
        if (movePath.Length > 0 && all.All(f => f.Path != movePath))
            picker.Items.Add(new ComboBoxItem
            {
                Content = AppSettings.GetString("swipe.moveFolderName") is { Length: > 0 } named ? named : movePath,
                Tag = movePath
            });
        // The match is by tag, the path, so a saved folder listed under an account-suffixed title
        // is still found.
        picker.SelectedIndex = picker.Items.Cast<ComboBoxItem>().ToList().FindIndex(item => (string?)item.Tag == movePath);
        picker.SelectionChanged += (_, _) =>
        {
            // Selecting the folder already saved does nothing. The saved title is taken from the
            // first account that lists the chosen path, or is empty if none does.
            if (picker.SelectedItem is not ComboBoxItem { Tag: string path } || path == movePath) return;
            var title = accounts.Select(account => MailboxStore.Shared.Mailboxes(account.Id)
                .FirstOrDefault(m => m.Path == path)?.Title).FirstOrDefault(t => t is not null) ?? "";
            SwipeActions.SetMoveFolder(path, title);
            window.Refresh();
        };
        return picker;
    }

    // The buttons a swipe in one direction shows, coloured as they are on the list, beside a stand-in
    // message row.
    private static FrameworkElement SwipePreview(bool isLeading, SwipeAction outer, SwipeAction inner)
    {
        // Slots set to None are dropped. For a right swipe, the order is reversed so the outer
        // action ends up at the far edge, as in the list.
        var actions = new[] { outer, inner }.Where(a => a != SwipeAction.None).ToList();
        if (!isLeading) actions.Reverse();

        var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        foreach (var action in actions)
        {
            var cell = new StackPanel { Spacing = 4 };
            // Each button is a 64 by 32 block in the action's own tint, with a white icon, and a
            // caption of the action's name below it.
            var button = new Border
            {
                Width = 64,
                Height = 32,
                CornerRadius = new(RulePanelRadius),
                Background = Ui.Brush(SwipeActions.Tint(action))
            };
            if (SwipeActions.Icon(action) is { } actionIcon)
                button.Child = SettingsWindow.Centered(ObdevelIcons.View(actionIcon, 15, Ui.Brush(Colors.White),
                    badge: action == SwipeAction.ToggleRead ? ObdevelIconBadge.Unread : ObdevelIconBadge.None,
                    badgeFill: Ui.Brush(SwipeActions.Tint(action)), weight: 1.5));
            cell.Children.Add(button);
            var caption = Ui.Text(SwipeActions.Name(action), 10, null, Ui.Secondary);
            caption.HorizontalAlignment = HorizontalAlignment.Center;
            cell.Children.Add(caption);
            stack.Children.Add(cell);
        }

        // The preview's message row is built by PlaceholderRow and fills the width the buttons
        // leave.
        var rest = PlaceholderRow(false);
        var panel = new Grid { Height = 64, ColumnSpacing = 8, Padding = new(12, 4, 12, 4) };
        // A left-swipe preview puts the buttons in an auto-width first column and the row in a
        // star column after it; a right-swipe preview mirrors this.
        panel.ColumnDefinitions.Add(new() { Width = isLeading ? GridLength.Auto : new(1, GridUnitType.Star) });
        panel.ColumnDefinitions.Add(new() { Width = isLeading ? new(1, GridUnitType.Star) : GridLength.Auto });
        // Only one child's column is set here; the other stays in column 0 by default.
        Grid.SetColumn(isLeading ? rest : stack, 1);
        panel.Children.Add(stack);
        panel.Children.Add(rest);
        // Screen readers hear the action names joined with commas, or "No actions" when both slots
        // are None.
        AutomationProperties.SetName(panel, actions.Count == 0 ? "No actions" : string.Join(", ", actions.Select(SwipeActions.Name)));
        return panel;
    }
}
