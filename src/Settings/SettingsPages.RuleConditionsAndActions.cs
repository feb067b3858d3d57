using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Obdevel.Mail;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.UI;

namespace Obdevel.Settings;

/// <summary>
/// The content drawn inside each settings group.
/// </summary>
static partial class SettingsPages
{
    /// <summary>
    /// A text box with a built-in "required" indicator: while its value is
    /// missing, the box has an attention border, until it has something in it.
    /// </summary>
    static TextBox AttentionBox(string text, string placeholder, Func<bool> needs, string help, bool multiline = false)
    {
        var box = new TextBox
        {
            Text = text,
            PlaceholderText = placeholder,
            FontSize = 13,
            AcceptsReturn = multiline,
            TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
            // Enough for a couple of lines, and the rest scrolls rather than pushing other actions down.
            MaxHeight = multiline ? 96 : double.PositiveInfinity,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            IsSpellCheckEnabled = false
        };
        // The colour follows needs() on load and on every edit, so it goes away as soon as the
        // value is complete and comes back if it is emptied.
        void Paint() => Ui.Plain(box, 13, needs() ? AttentionColor : null);
        box.Loaded += (_, _) => Paint();
        box.TextChanged += (_, _) => Paint();
        return box;
    }

    /// <summary>One condition line: what to look at, how to compare it, and the address or text.</summary>
    static FrameworkElement ConditionRow(MailRule rule, RuleCondition condition, bool advanced, Action save, Action changed, RuleLive live)
    {
        var row = new StackPanel { Spacing = 6, Padding = new Thickness(12, 8, 8, 8) };
        var layout = new Grid { ColumnSpacing = 8 };
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(layout);

        var fieldButton = MenuPicker(RuleFields.Title(condition.Field), r =>
        {
            void Pick(RuleField field)
            {
                condition.Change(field);
                changed();
            }
            foreach (var field in Enum.GetValues<RuleField>().Where(f => advanced || !f.IsAdvanced())) MenuItem(r, RuleFields.Title(field), () => Pick(field), field == condition.Field);
            r.Items.Add(new MenuFlyoutSeparator());
            r.Items.Add(IconItem("Help", ObdevelIcons.ComposerHelp, OpenFilterHelp));
        });
        layout.Children.Add(fieldButton);

        var comparisonButton = MenuPicker(RuleFields.Title(condition.Comparison, condition.Field), r =>
        {
            void Pick(RuleComparison comparison)
            {
                condition.Comparison = comparison;
                changed();
            }
            foreach (var c in condition.Field.Comparisons().Where(c => advanced || !c.IsAdvanced())) MenuItem(r, RuleFields.Title(c, condition.Field), () => Pick(c), c == condition.Comparison);
        });
        Grid.SetColumn(comparisonButton, 1);
        layout.Children.Add(comparisonButton);

        switch (RuleFields.Kind(condition.Field))
        {
            case RuleFieldKind.Category:
                var categoryButton = MenuPicker(RuleCategories.Title(condition.Value) ?? "Choose",
                    r => MenuFlyoutActions.FillCategories(r, value =>
                    {
                        condition.Value = value;
                        changed();
                    }, () =>
                    {
                        condition.Value = "";
                        changed();
                    }));
                Grid.SetColumn(categoryButton, 2);
                layout.Children.Add(categoryButton);
                break;

            case RuleFieldKind.Text:
            case RuleFieldKind.Ai:
                bool asksAI = RuleFields.Kind(condition.Field) == RuleFieldKind.Ai;
                // The box is in attention while the condition is incomplete, and for an AI field
                // it is multiline with wording that asks for a description.
                var box = AttentionBox(condition.Value, RuleFields.Prompt(condition.Field), () => !condition.IsComplete,
                    asksAI ? "Describe the kind of email, in your own words" : "Type what to look for", multiline: asksAI);
                if (asksAI)
                    // The description can run to a couple of lines, and it's easy to leave blank.
                    ToolTipService.SetToolTip(box, "Say what makes it that kind of email, like “cold outreach: someone I've never written to, selling a product, service or partnership”.");
                var warning = MailTopBar.Stroked(WarningIcon, 14, Ui.Brush(AttentionColor));
                ToolTipService.SetToolTip(warning, "This isn't a pattern that can be read. Patterns are regular expressions, like ^invoice-\\d+");
                // The pattern warning only shows for Subject conditions with advanced options on,
                // and only when the text can't be read as a pattern.
                void SyncPattern() => warning.Visibility = advanced && condition.Field == RuleField.Subject
                    && RuleConditionEvaluator.InvalidPatternMessage(condition) != null ? Visibility.Visible : Visibility.Collapsed;
                // Typing writes the value and saves, as an action's text does; TextChanging comes before
                // TextChanged, so the colour and the pattern warning judge the new value.
                box.TextChanging += (_, _) =>
                {
                    condition.Value = box.Text;
                    save();
                    live.Update?.Invoke();
                };
                box.TextChanged += (_, _) => SyncPattern();
                // This is called once now, so a pattern that was already unreadable shows the
                // warning before any typing.
                SyncPattern();
                var valueRow = new Grid { ColumnSpacing = 6 };
                valueRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                valueRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                valueRow.Children.Add(box);
                warning.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(warning, 1);
                valueRow.Children.Add(warning);
                row.Children.Add(valueRow);
                break;
        }

        // The remove button is enabled only with more than one condition, so a rule always keeps
        // at least one.
        var remove = RemoveButton(rule.Conditions.Count > 1, "Remove this condition", () =>
        {
            // Removal is by id rather than by reference, so it still finds the condition after the
            // list has been replaced.
            rule.Conditions.RemoveAll(c => c.Id == condition.Id);
            changed();
        });
        Grid.SetColumn(remove, 3);
        layout.Children.Add(remove);
        return row;
    }

    /// <summary>One action line: what to do, its extra input, and a remove button.</summary>
    static FrameworkElement ActionRow(SettingsWindow window, MailRule rule, RuleAction action, Action save, Action changed, RuleLive live)
    {
        var row = new StackPanel { Spacing = 6, Padding = new Thickness(12, 8, 8, 8) };
        var layout = new Grid { ColumnSpacing = 8 };
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(layout);

        var actionButton = MenuPicker(RuleActionKinds.Title(action.Kind), menu =>
        {
            for (int g = 0; g < RuleActionKinds.Groups.Length; g++)
            {
                if (g > 0) menu.Items.Add(new MenuFlyoutSeparator());
                foreach (var kind in RuleActionKinds.Groups[g])
                {
                    var item = MenuItem(menu, RuleActionKinds.Title(kind), () =>
                    {
                        action.Change(kind);
                        changed();
                    }, kind == action.Kind);
                    item.Icon = new PathIcon { Data = Ui.Geometry(ObdevelIcons.Data(ActionObdevelIcon(kind))) };
                }
            }
        });
        layout.Children.Add(actionButton);

        switch (action.Kind)
        {
            case RuleActionKind.MoveTo:
            case RuleActionKind.CopyTo:
                // A rule limited to one account only offers that account's folders.
                var accounts = AccountStore.Shared.Accounts.Where(a => rule.AccountId == null || a.Id == rule.AccountId).ToList();
                var folderWell = RuleFolderPicker(window, action, accounts, changed);
                Grid.SetColumn(folderWell, 1);
                layout.Children.Add(folderWell);
                // The note only matters once a folder is chosen and more than one account is
                // involved.
                if (accounts.Count > 1 && action.FolderPath != null)
                {
                    // Delivered and copied happen once per account, only if it has a folder with this name.
                    var note = Ui.Text(
                        "Mail in other accounts goes to their folder with the same name, if they have one.",
                        11.5, color: Ui.Secondary);
                    note.TextWrapping = TextWrapping.Wrap;
                    row.Children.Add(note);
                }
                break;
            case RuleActionKind.AddLabel:
                var labelWell = RuleLabelPicker(window, action, changed);
                Grid.SetColumn(labelWell, 1);
                layout.Children.Add(labelWell);
                break;
            case RuleActionKind.Forward:
            case RuleActionKind.Reply:
                bool forwarding = action.Kind == RuleActionKind.Forward;
                var text = AttentionBox(action.Text, forwarding ? "Address, or several with commas" : "What to reply", () => !action.IsComplete,
                    forwarding ? "Type the address to forward to" : "Type what to reply", multiline: !forwarding);
                // Typing saves and updates the live count without calling changed, so the row, and
                // the box being typed in, isn't rebuilt on every key. It runs on TextChanging, before the
                // box's colour asks whether the action is complete.
                text.TextChanging += (_, _) =>
                {
                    action.Text = text.Text;
                    save();
                    // No warning lines appear here, so the pane doesn't have to be rebuilt for this.
                    live.Update?.Invoke();
                };
                row.Children.Add(text);
                break;
        }

        // As with conditions, a rule always keeps at least one action.
        var remove = RemoveButton(rule.Actions.Count > 1, "Remove this action", () =>
        {
            rule.Actions.RemoveAll(a => a.Id == action.Id);
            changed();
        });
        Grid.SetColumn(remove, 2);
        layout.Children.Add(remove);
        return row;
    }

    /// <summary>Where a move or copy puts mail: one of the accounts' folders, or a new one.</summary>
    static FrameworkElement RuleFolderPicker(SettingsWindow window, RuleAction action, List<MailAccount> accounts, Action changed) =>
        MenuPicker(RuleEngine.FolderName(action) ?? "Choose Folder", menu =>
        {
            MenuItem(menu, "Choose Folder", () =>
            {
                action.FolderAccountId = null;
                action.FolderPath = null;
                changed();
            }, action.FolderPath == null);
            foreach (var account in accounts)
            {
                menu.Items.Add(new MenuFlyoutSeparator());
                // With several accounts, say whose folders these are.
                if (accounts.Count > 1) MenuHeading(menu, account.Email);
                foreach (var mailbox in MailboxStore.Shared.Mailboxes(account.Id)
                    .Where(m => m.IsSelectable && m.Role != MailboxRole.Inbox && m.Role != MailboxRole.All))
                {
                    // Copied into locals so each menu item keeps its own account and path rather
                    // than the loop's last values.
                    var accountId = account.Id;
                    var path = mailbox.Path;
                    MenuItem(menu, mailbox.Title, () =>
                    {
                        action.FolderAccountId = accountId;
                        action.FolderPath = path;
                        changed();
                    }, action.FolderAccountId == accountId && action.FolderPath == path);
                }
                var owner = account;
                MenuItem(menu, accounts.Count > 1 ? "New Folder in " + account.Email : "New Folder",
                    () => NewRuleFolder(window, owner, action, changed), false);
            }
        }, action.FolderPath == null, attentionHelp: "Choose the folder they go to");

    /// <summary>
    /// Makes a folder for this rule to use, then puts the rule there. The
    /// rule keeps its account choice if it has one, so a folder made here
    /// always belongs to the account the rule already runs in.
    /// </summary>
    static async Task NewRuleFolder(SettingsWindow window, MailAccount account, RuleAction action, Action changed)
    {
        var path = await ArchivePane.RequestNewFolder(account.Email, window.PageRoot, null);
        // Null means the folder dialog was cancelled, and nothing changes.
        if (path == null) return;
        // The server makes the folder and the folder list is read back from it. A failure is said
        // in a banner there, and the rule keeps its old folder.
        if (!await MailFolders.Create(MailFolders.Components(path, MailFolders.Delimiter(account.Id))[^1], null, account)) return;
        // The rule is pointed at the folder only once creation has worked.
        action.FolderAccountId = account.Id;
        action.FolderPath = path;
        changed();
    }

    /// <summary>The label to add: any label you've already made, or a new one.</summary>
    static FrameworkElement RuleLabelPicker(SettingsWindow window, RuleAction action, Action changed) =>
        MenuPicker(RuleEngine.LabelName(action) ?? "Choose Label", menu =>
        {
            MenuItem(menu, "Choose Label", () =>
            {
                action.LabelKey = null;
                changed();
            }, action.LabelKey == null);
            menu.Items.Add(new MenuFlyoutSeparator());
            foreach (var label in MailLabels.Shared.All)
            {
                var key = label.Key;
                MenuItem(menu, label.Name, () =>
                {
                    action.LabelKey = key;
                    changed();
                }, action.LabelKey == key);
            }
            menu.Items.Add(new MenuFlyoutSeparator());
            MenuItem(menu, "New Label", () =>
                // Make the label here and use it right away.
                ShowLabelEditor(window.PageRoot, null, made =>
                {
                    action.LabelKey = made.Key;
                    changed();
                }));
        }, action.LabelKey == null, attentionHelp: "Choose the label to add");

    static FrameworkElement MatchingEmailRow(MessageSummary message)
    {
        var row = new Grid { Padding = new Thickness(12, 5, 12, 5), ColumnSpacing = 8 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var who = Ui.Text(message.From.DisplayName, 12, FontWeights.Medium);
        who.TextTrimming = TextTrimming.CharacterEllipsis;
        row.Children.Add(who);
        var subject = Ui.Text(string.IsNullOrWhiteSpace(message.Subject) ? "(No Subject)" : message.Subject, 12, color: Ui.Secondary);
        subject.TextTrimming = TextTrimming.CharacterEllipsis;
        Grid.SetColumn(subject, 1);
        row.Children.Add(subject);
        // The date shows as day and short month, like "7 Mar", in the local time zone.
        var date = Ui.Text(message.Date.LocalDateTime.ToString("d MMM", CultureInfo.CurrentCulture), 12, color: Ui.Tertiary);
        Grid.SetColumn(date, 2);
        row.Children.Add(date);
        return row;
    }

    /// <summary>What a rule matches, in words.</summary>
    static string MatchText(MailRule rule, int? count)
    {
        if (rule.UsableConditions.Count == 0) return "Add a condition to see which emails it matches";
        // Null means the count is still being worked out.
        if (count is not { } matched) return "Counting the emails it matches";
        // With AI the count is only of emails that could match, because the AI makes the final
        // decision on each one.
        if (rule.UsesAI) return matched switch
        {
            0 => "No emails in your Inbox could match",
            1 => "1 email in your Inbox could match, if the AI says so",
            _ => $"{matched} emails in your Inbox could match, if the AI says so"
        };
        return matched switch
        {
            0 => "No emails in your Inbox match",
            1 => "1 email in your Inbox matches",
            _ => $"{matched} emails in your Inbox match"
        };
    }

    /// <summary>The fuller explanation shown under the Messages note in the confirmation dialog.</summary>
    static string ApplyDetail(MailRule rule, int count)
    {
        var notes = new List<string>();
        if (rule.UsableConditions.Any(c => c.Field == RuleField.Body))
            notes.Add("Message Text is checked against each email's preview.");
        // This mirrors the 200 limit used for the title in ConfirmApplyRule; the two have to stay
        // the same.
        if (rule.UsesAI && count > 200)
            notes.Add($"The AI is asked about the newest {200}.");
        if (rule.UsableActions.Any(a => RuleActionKinds.SendsMail(a.Kind)))
            notes.Add("Forwards and replies are only sent for new mail.");
        return notes.Count == 0 ? "Run it once on mail that's already arrived." : string.Join(" ", notes);
    }

    static async Task ConfirmApplyRule(SettingsWindow window, MailRule rule)
    {
        // The detail text gets the full match count, so it can tell that the AI only sees the
        // newest 200 when there are more.
        int matches = RuleEngine.InboxMatchCount(rule);
        // Without AI every match is counted; with AI at most 200 are asked about, so 350 matches
        // gives 200 while 30 gives 30.
        int messages = Math.Min(matches, rule.UsesAI ? 200 : int.MaxValue);
        var title = rule.UsesAI
            ? messages == 1 ? "Ask the AI about 1 email for “" + rule.Title + "”?"
                            : $"Ask the AI about {messages} emails for “{rule.Title}”?"
            : messages == 1 ? "Apply “" + rule.Title + "” to 1 email?"
                            : $"Apply “{rule.Title}” to {messages} emails?";
        if (!await Confirm(window.PageRoot, title, ApplyDetail(rule, matches), "Apply")) return;
        await RuleEngine.ApplyRule(rule);
        window.Refresh();
    }

    static async Task ApplyRuleNow(SettingsWindow window, Guid id)
    {
        var rule = MailRules.Shared.Rule(id);
        // A rule that has since been deleted is skipped, but the window still refreshes.
        if (rule != null) await RuleEngine.ApplyRule(rule);
        window.Refresh();
    }

    static async Task ConfirmDeleteRule(SettingsWindow window, Guid id)
    {
        var store = MailRules.Shared;
        var rule = store.Rule(id);
        if (rule == null) return;
        if (!await Confirm(window.PageRoot, "Delete " + rule.Title + "?", "New mail won't be sorted by it any more. Mail it already sorted stays where it is.", "Delete")) return;
        // Note where it sits in the order, to pick a neighbour from once it's gone.
        int index = store.All.ToList().FindIndex(r => r.Id == id);
        store.Delete(id);
        // The selection only moves when the deleted rule was the selected one, and the AI state is
        // reset then so an undo or message from that rule doesn't carry over.
        if (selectedRuleId == id)
        {
            selectedRuleId = index >= 0 && index < store.All.Count ? store.All[index].Id : store.All.LastOrDefault()?.Id;
            ResetRuleAI();
        }
        window.Refresh();
    }

    /// <summary>
    /// The AI change box, with what the AI said, the problems it returned,
    /// and a way to undo its last change.
    /// </summary>
    static FrameworkElement RuleAIChange(SettingsWindow window, MailRule rule)
    {
        var box = new StackPanel { Spacing = 8, Padding = new Thickness(12, 8, 12, 8) };

        // Content-width, with the input filling whatever is left.
        var layout = new Grid { ColumnSpacing = 8 };
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The mark is two or three pixels taller than the text beside it, so
        // it wants to sit beside the field, not on the baseline.
        var mark = MailTopBar.Stroked(SparklesIcon, 15, Ui.Brush(Ui.Accent));
        mark.VerticalAlignment = VerticalAlignment.Center;
        layout.Children.Add(mark);
        var request = new TextBox { Text = ruleAIRequest, PlaceholderText = "Tell AI what to change, like “also star them”", FontSize = 13, IsEnabled = !ruleAIWriting };
        Ui.Plain(request, 13);
        Grid.SetColumn(request, 1);
        layout.Children.Add(request);

        // The wasp only sits in the field while the AI is writing.
        var end = new ContentControl { IsTabStop = false, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(end, 2);
        layout.Children.Add(end);
        box.Children.Add(layout);

        request.TextChanged += (_, _) => ruleAIRequest = request.Text;
        // Enter only starts the request; the returned task isn't awaited, so the key handler
        // doesn't wait for the AI.
        request.KeyDown += (_, e) => { if (e.Key == Windows.System.VirtualKey.Enter) _ = AskAI(); };

        void SyncWasp()
        {
            end.Content = ruleAIWriting ? new Controls.AIMark(true, 14) : null;
            request.IsEnabled = !ruleAIWriting;
        }
        SyncWasp();

        async Task AskAI()
        {
            var change = request.Text?.Trim() ?? "";
            // Empty text or a request already running does nothing, so pressing Enter twice sends
            // only one request.
            if (change.Length == 0 || ruleAIWriting) return;
            // Remember what is being replaced, so it can be undone.
            ruleBeforeAIChange = (rule.Id, rule.Copy());
            ruleAIWriting = true;
            ruleAIMessage = null;
            ruleAIIssues = new List<string>();
            SyncWasp();
            MailRule aiRules;
            try { aiRules = (await RuleWriter.Write(change, RuleWritingContext.Current(), rule)).Rules[0].Keep(); }
            catch (Exception error) when (error is AccountException or Platform.AI.AIException) { ruleAIRequest = change; ruleAIMessage = error.Message; ruleAIWriting = false; Rebuild(); return; }
            // Only conditions and actions come from the AI; title, enabled and the any/all choice
            // stay as they were.
            rule.Conditions = aiRules.Conditions;
            rule.Actions = aiRules.Actions;
            // "What do you want to say?" for a reply with no text, or a field
            // that needed a value: the AI left it to them, so keep it and say why.
            var problems = rule.UsableConditions.Select(RuleConditionEvaluator.IncompleteMessage).OfType<string>().Distinct().ToList();
            if (rule.Actions.Any(a => a.Kind == RuleActionKind.Reply && !a.IsComplete)) problems.Add("Choose what it should say when it replies.");
            // The request is cleared only on success, so the box is empty for the next change.
            ruleAIRequest = "";
            ruleAIMessage = problems.Count == 0 ? null : problems[0];
            ruleAIIssues = problems;
            ruleAIWriting = false;
            // The rule is saved before the rebuild, so the pane is redrawn from the stored rule.
            MailRules.Shared.Save(rule);
            Rebuild();
        }

        async Task UndoAIChange()
        {
            // The undo is used only while it still belongs to this rule, and it is dropped
            // afterwards, so it can be used once.
            if (ruleBeforeAIChange is not { } undo || undo.Id != rule.Id) return;
            rule.Name = undo.Rule.Name;
            rule.IsEnabled = undo.Rule.IsEnabled;
            rule.Match = undo.Rule.Match;
            rule.Conditions = undo.Rule.Conditions;
            rule.Actions = undo.Rule.Actions;
            ruleBeforeAIChange = null;
            MailRules.Shared.Save(rule);
            // The restored rule is run again straight away, so the mail it matches follows the
            // rule as it is now.
            await RuleEngine.ApplyRule(rule);
            Rebuild();
        }

        if (ruleAIMessage != null)
        {
            var message = Ui.Text(ruleAIMessage, 13, color: Ui.Secondary);
            message.TextWrapping = TextWrapping.Wrap;
            box.Children.Add(message);
        }

        void Rebuild()
        {
            // A rebuild always turns the writing state off, so the busy mark and a disabled box
            // don't stay after an early return.
            ruleAIWriting = false;   // never leave the wasp spinning behind a rebuild
            window.Refresh();
        }

        foreach (var issue in ruleAIIssues)
            box.Children.Add(Issue(issue, 13));

        // The undo line shows only for the rule the saved copy was taken from.
        if (ruleBeforeAIChange is { } before && before.Id == rule.Id)
        {
            box.Children.Add(AddLineWith("Undo AI Change", UndoIcon, () => _ = UndoAIChange()));
        }

        return Group(null, PlainCard(box));
    }
}
