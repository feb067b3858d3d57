/*
 * Builds the rules part of the settings window: one list row per rule, the editor form for the
 * selected rule, and the small pieces both use. Rows and editor read and change rules through
 * MailRules.Shared, then hand the result back to the window through helpers such as SelectRule,
 * Reload, RefreshRulesList and RebuildRulesList. Both record what can be updated in place in a
 * RuleLive. Each row stores its title and detail text blocks under the rule's id, and the editor
 * sets an Update callback that restates the rule's sentence. Page-wide static fields hold the
 * selected rule id, the rule being dragged and the AI editing state, and elements read them when
 * they are built.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Windows.ApplicationModel.DataTransfer;
using Windows.UI;

using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

using Obdevel.Mail;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Obdevel.Platform.AI;

namespace Obdevel.Settings;

internal static partial class SettingsPages
{

    // ----- Rules ------------------------------------------------------

    // MARK: Rules

    static FrameworkElement RuleRow(
        SettingsWindow window, MailRule rule, int index, RuleLive live)
    {
        // Builds one entry of the rules list. It shows an icon for the rule's first usable action,
        // the title and detail, and an on/off switch, all inside a button. The button selects the
        // rule on click, offers Apply, Duplicate and Delete on right-click, and reorders the list
        // by drag. The index is the row's place in the list, and a drag over this row moves the
        // dragged rule there.
        var store = MailRules.Shared;
        // Selection is read once, when the row is built, so the tint, bold title and accent icon
        // change only when the row is built again.
        var selected = rule.Id == selectedRuleId;
        var id = rule.Id;
        // The face carries the background, so the selected tint and the hover tint both paint the
        // same rounded border.
        var face = new Border { CornerRadius = new CornerRadius(10) };
        var grid = new Grid { Padding = new Thickness(12, 7, 12, 7), ColumnSpacing = 8 };
        // Three columns: a fixed 19-pixel icon slot, the text filling the remaining width, and the
        // switch at its natural size.
        grid.ColumnDefinitions.Add(
            new ColumnDefinition { Width = new GridLength(19) });
        grid.ColumnDefinitions.Add(
            new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(
            new ColumnDefinition { Width = GridLength.Auto });
        // FirstOrDefault gives null for a rule with no usable actions, and ActionIcon is then
        // passed a null kind.
        var action = ActionIcon(rule.UsableActions.FirstOrDefault()?.Kind, 14,
            selected ? Ui.Accent : Ui.Secondary);
        action.VerticalAlignment = VerticalAlignment.Center;
        action.HorizontalAlignment = HorizontalAlignment.Center;
        grid.Children.Add(action);
        // A turned-off rule keeps its row, but its text fades to 55% opacity.
        var stack = new StackPanel
        {
            Spacing = 1,
            VerticalAlignment = VerticalAlignment.Center,
            Opacity = rule.IsEnabled ? 1 : 0.55
        };
        var title = Ui.Text(
            rule.Title, 13, selected ? FontWeights.SemiBold : FontWeights.Normal);
        // Both lines stay single-line and end in an ellipsis when the column is too narrow, so a
        // long title or detail can't make the row taller.
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        title.TextWrapping = TextWrapping.NoWrap;
        stack.Children.Add(title);
        var detail = Ui.Text(RuleRowDetail(rule), 11.5, null, Ui.Secondary);
        detail.TextTrimming = TextTrimming.CharacterEllipsis;
        detail.TextWrapping = TextWrapping.NoWrap;
        stack.Children.Add(detail);
        Grid.SetColumn(stack, 1);
        grid.Children.Add(stack);
        // Stored under the rule's id so these two texts can be changed later without rebuilding
        // the row; building the row again replaces the entry.
        live.Rows[id] = (title, detail);
        var toggle = MiniSwitch(rule.IsEnabled, isOn =>
        {
            // A change made while any rule is being dragged is dropped, and the stored rule keeps
            // its state.
            if (draggingRuleId != null) return;
            // The captured rule is copied before it is turned on or off, and the row is then
            // refreshed by id through UpdateRuleRow.
            TurnRuleOn(rule.Copy(), isOn);
            UpdateRuleRow(window, face, index, id);
        });
        // The tooltip is chosen from the state at build time, so it offers the opposite of what
        // the rule was then.
        ToolTipService.SetToolTip(
            toggle, rule.IsEnabled ? "Turn this rule off" : "Turn this rule on");
        Grid.SetColumn(toggle, 2);
        grid.Children.Add(toggle);
        face.Child = grid;
        // A selected row is tinted with the accent colour at alpha 56 of 255, about 22% strength;
        // other rows start transparent.
        face.Background = Ui.Brush(selected ? Color.FromArgb(56, Ui.Accent.R, Ui.Accent.G, Ui.Accent.B)
                                        : Colors.Transparent);
        var button = new PlainButton(false)
        {
            Content = face,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Draw = (hovering, _, _) =>
            {
                // Hover repaints only unselected rows. Hovering gives white at alpha 10, about 4%,
                // and leaving returns to transparent, so the selected tint is never overwritten.
                if (!selected) face.Background = Ui.Brush(!hovering ? Colors.Transparent
                                                            : Color.FromArgb(10, 255, 255, 255));
            }
        };
        button.Click += delegate { SelectRule(window, id); };
        // The tooltip gives the whole rule as a sentence, which the trimmed title and detail may
        // cut short.
        ToolTipService.SetToolTip(button, RuleEngine.Sentence(rule));
        AutomationProperties.SetName(button, rule.Title);
        var flyout = new MenuFlyout();
        MenuItem(flyout, "Apply to Inbox Now",
            () => ApplyNow(window, rule), false, rule.IsUsable);
        MenuItem(flyout, "Duplicate", delegate
        {
            // If Duplicate gives null, null goes on to SetSelectedRuleId. The list is rebuilt
            // either way.
            var copy = store.Duplicate(id);
            SetSelectedRuleId(copy?.Id);
            RebuildRulesList(window);
        });
        flyout.Items.Add(new MenuFlyoutSeparator());
        MenuItem(flyout, "Delete", () => DeleteRule(window, rule));
        button.ContextFlyout = flyout;
        button.CanDrag = true;
        button.AllowDrop = true;
        button.DragStarting += delegate (UIElement _, DragStartingEventArgs event_)
        {
            // Only the id is remembered, not anything in the data package; DragOver and the
            // switches both read this field.
            draggingRuleId = id;
            event_.AllowedOperations = DataPackageOperation.Move;
        };
        button.DragOver += delegate (object _, DragEventArgs event_)
        {
            // A drag that did not start on a rule row leaves draggingRuleId null, so
            // AcceptedOperation is never set and the drop is not accepted.
            if (draggingRuleId == null) return;
            // Every DragOver moves the dragged rule to this row's index, looked up afresh in the
            // store's current order, so the order changes while the pointer passes over rows.
            // Example: dragging the rule at 0 over the row built with index 2 calls Move(0, 2).
            store.Move(store.All.ToList().FindIndex(dragged => dragged.Id == draggingRuleId), index);
            event_.AcceptedOperation = DataPackageOperation.Move;
        };
        // Settling the list on completion, rather than clearing the dragged id on leaving a row,
        // means a drag that passes on to other rows keeps moving the rule, and one that ends
        // outside any row shows the order it left and lets the switches work again.
        button.Drop += delegate { SettleRuleList(window); };
        button.DropCompleted += delegate { SettleRuleList(window); };
        return button;
    }

    // What the rules list shows under a rule: a short cut of what it does, once it has conditions.
    static string RuleRowDetail(MailRule rule) =>
        rule.UsableConditions.Count == 0
            ? "No conditions yet"
            : RuleEngine.ActionSummary(rule);

    // Forgets the AI's last change, answer and problems, and hides the rule's matches.
    static void ResetRuleAI()
    {
        // A reset leaves an empty issue list and an empty request rather than null.
        ruleBeforeAIChange = null;
        ruleAIMessage = null;
        ruleAIIssues = new List<string>();
        ruleAIRequest = "";
        showsRuleMatches = false;
    }

    // What the rules page shows while there are no rules.
    static FrameworkElement RulesEmpty(SettingsWindow window)
    {
        // Centred both ways, so the message sits in the middle of whatever space the page gives
        // it.
        var box = new StackPanel { Spacing = 12, Padding = new Thickness(30), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        // A 40-pixel stroked icon, drawn at quarter opacity below.
        var icon = SettingsSections.Stroke(
            "M12,3 A9,9 0 1 1 11.99,3 Z M7,9 L17,9 M8.5,12.5 L15.5,12.5 M10.5,16 L13.5,16",
            40);
        icon.Opacity = 0.25;
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        box.Children.Add(icon);
        var text = Ui.Text(
            "Sort new mail the moment it arrives:\nmove it, label it, star it or forward it.\nJust say what you want, and AI writes the rule.",
            13, null, Ui.Secondary);
        text.TextAlignment = TextAlignment.Center;
        text.TextWrapping = TextWrapping.Wrap;
        box.Children.Add(text);
        // The pill opens the new-rule flow through ShowNewRule, the same start as the rest of the
        // page's New Rule entry.
        var create = ComposePill("New Rule", 32, RulePanelRadius, 12, 13, () => ShowNewRule(window));
        create.HorizontalAlignment = HorizontalAlignment.Center;
        box.Children.Add(create);
        var hint = Ui.Text("Or right-click an email and choose Create Rule.",
            11.5, null, Ui.Tertiary);
        hint.TextAlignment = TextAlignment.Center;
        hint.HorizontalAlignment = HorizontalAlignment.Center;
        box.Children.Add(hint);
        return box;
    }

    // ---- the editor ---------------------------------------------------

    static FrameworkElement RuleEditor(SettingsWindow window, MailRule rule, RuleLive live)
    {
        // Builds the whole form for one rule, from top to bottom: the sentence and last activity,
        // the AI panel, name, on switch and scope, then conditions, actions, the Mail Already Here
        // section, and the advanced and delete row. Most controls write straight into the passed
        // rule and then reload or rebuild.
        var store = MailRules.Shared;
        var accounts = AccountStore.Shared.Accounts;
        // Read once and passed to every condition row, which is why its switch below ends by
        // rebuilding.
        var advanced = ShowsAdvancedRules;
        var box = new StackPanel { Spacing = 20, Padding = new Thickness(20, 12, 28, 28) };
        // Re-stated from the clauses every time the form changes, so editing a field moves the
        // sentence too.
        var sentence = Ui.Text(RuleEngine.Sentence(rule), 13);
        sentence.TextWrapping = TextWrapping.Wrap;
        sentence.IsTextSelectionEnabled = true;
        var inPlain = new StackPanel { Spacing = 6, Padding = new Thickness(14, 12, 14, 12) };
        inPlain.Children.Add(sentence);
        // Shown only when the store has a last activity for this rule; the pattern both tests it
        // for null and names it.
        if (store.LastActivity(rule.Id) is { } activity)
        {
            // Example: one email reads "1 email", and three read "3 emails".
            var summary = activity.Emails.Count == 1
                ? "1 email"
                : $"{activity.Emails.Count} emails";
            // The summary is lowercased so it runs on after the colon, between the relative date
            // and the email count.
            var instead = Ui.Text(
                $"Last acted {RelativeDate(activity.Date)}: {activity.Summary.ToLowerInvariant()}, {summary}",
                11.5, null, Ui.Secondary);
            instead.TextWrapping = TextWrapping.Wrap;
            var clock = Mail.MailTopBar.Stroked(ClockIcon, 12, Ui.Brush(Ui.Secondary));
            clock.VerticalAlignment = VerticalAlignment.Top;
            clock.Margin = new Thickness(0, 2, 0, 0);
            var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6,
                Children = { clock, instead } };
            inPlain.Children.Add(stack);
        }
        box.Children.Add(Group("In Plain Words", PlainCard(inPlain)));
        // Only when the AI that writes rules has no problem: otherwise there's no panel here.
        if (RuleWriter.Problem() == null)
        {
            box.Children.Add(RuleAIChange(window, rule));
        }
        var name = new TextBox { Text = rule.Name, PlaceholderText = "New Rule", Width = 200, FontSize = 13 };
        // The name is written into the rule and saved on every keystroke, not on leaving the field.
        name.TextChanged += delegate { RenameRule(rule, name.Text); RefreshRulesList(window); };
        var form = new List<FrameworkElement>
        {
            Row(null, null, "Name", null, name, null, null),
            Row(null, null, "On", null, Switch(rule.IsEnabled, it => { TurnRuleOn(rule, it); RebuildRulesList(window); }), null, null)
        };
        // The scope picker appears only with more than one account; with one, the rule's scope is
        // left as it is and no row is shown.
        if (accounts.Count > 1)
        {
            var list = Workspaces.Shared.Groups;
            // The label is the chosen account's address if AccountId is set, otherwise the
            // workspace's name if WorkspaceId is set. An id that matches nothing gives null, which
            // falls back to "Every Account", just like having no scope.
            var current = rule.AccountId is { } a ? accounts.FirstOrDefault(it => it.Id == a)?.Email
                : rule.WorkspaceId is { } w ? list.FirstOrDefault(it => it.Id == w)?.Name : null;
            form.Add(Row(null, null, "New mail in", null,
                MenuPicker(current ?? "Every Account", flyout =>
                {
                    // Every choice passes both ids, with at least one of them null, so this menu
                    // never scopes a rule to an account and a workspace at once.
                    void Choose(Guid? accountId, Guid? workspaceId) =>
                        SetRuleScope(window, live, rule, accountId, workspaceId);
                    foreach (var it in list)
                    {
                        // Counts the accounts that the workspace contains. Example: one reads "1
                        // account" and three read "3 accounts"; the count shows as the item's
                        // tooltip.
                        var count = AccountStore.Shared.Accounts.Count(it.Contains);
                        var label = count == 1 ? "1 account" : $"{count} accounts";
                        // The workspace's colour, one of the label colours.
                        var c = it.ColorIndex is { } index ? LabelColors.Of(index) : null;
                        MenuItem(flyout, it.Name, () => Choose(null, it.Id), it.Id == rule.WorkspaceId, tint: c, tooltip: label);
                    }
                    MenuItem(flyout, "Every Account", () => Choose(null, null), rule.AccountId == null && rule.WorkspaceId == null);
                    flyout.Items.Add(new MenuFlyoutSeparator());
                    foreach (var it in accounts)
                        MenuItem(flyout, it.Email, tooltip: it.Email.Length > 24 ? it.Email : null, action: () => Choose(it.Id, null), isChecked: it.Id == rule.AccountId);
                }), null, null));
        }
        box.Children.Add(Group(null, Card(form.ToArray())));
        var rows = new List<FrameworkElement>();
        // Each condition row gets two callbacks: one that updates that condition in the rule, and
        // one that reloads the editor.
        foreach (var condition in rule.Conditions)
        {
            rows.Add(ConditionRow(
                rule, condition, advanced,
                () => UpdateCondition(window, rule, condition),
                () => Reload(window), live));
        }
        rows.Add(AddLine("Add Condition", () => AddCondition(window, rule)));
        // JudgeProblem is asked only for rules that use AI; for other rules aiProblem stays null
        // and neither the warning nor the AI footnote appears.
        var aiProblem = rule.UsesAI ? RuleAI.JudgeProblem() : null;
        if (rule.UsesAI && aiProblem != null)
        {
            // Without an AI to ask, the rule's AI conditions can't be decided: say so, with the way
            // to choose one.
            var warning = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            var mark = Mail.MailTopBar.Stroked(WarningIcon, 13, Ui.Brush(AttentionColor));
            mark.VerticalAlignment = VerticalAlignment.Center;
            warning.Children.Add(mark);
            var busy = Ui.Text("Choose an AI for the AI to decide", 13, null, AttentionColor);
            busy.VerticalAlignment = VerticalAlignment.Center;
            warning.Children.Add(busy);
            // The exact problem goes in the tooltip, while the visible line is the same for every
            // problem.
            ToolTipService.SetToolTip(warning, aiProblem);
            rows.Add(RowWith(warning, Button("Open AI Providers", () =>
                window.Go(new SettingsPage.Section(SettingsSection.AiProviders)))));
        }
        FrameworkElement header;
        // The all/any picker appears only with two or more conditions; with fewer, a plain "If"
        // stands alone, and for one condition all and any give the same answer.
        if (rule.Conditions.Count > 1)
        {
            var matchValue = rule.Match == RuleMatch.All ? "all" : "any";
            header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6,
                Margin = new Thickness(10, 0, 0, 0),
                Children = { HeaderText("If"), MenuPicker(matchValue, flyout =>
                {
                    void Choose(RuleMatch value)
                    {
                        // Match is changed on the rule in place, and the editor reloads to show
                        // it.
                        rule.Match = value;
                        Reload(window);
                    }
                    MenuItem(flyout, "all", () => Choose(RuleMatch.All), rule.Match == RuleMatch.All);
                    MenuItem(flyout, "any", () => Choose(RuleMatch.Any), rule.Match == RuleMatch.Any);
                }), HeaderText("of these are true") } };
        }
        else
        {
            var dot = HeaderText("If");
            dot.Margin = new Thickness(10, 0, 0, 0);
            header = dot;
        }
        // The group is cast to StackPanel so the header can be inserted before the card, at index
        // 0.
        var when = (StackPanel)Group(null, Card(rows.ToArray()),
            rule.UsesAI && aiProblem == null
                ? "The AI reads each new email's sender, subject and first lines, with "
                    + AIProviders.Name(AISettings.Provider) + ", chosen in AI Providers settings. "
                    + "Words conditions are checked first, so it's only asked when they leave it open."
                : null);
        when.Children.Insert(0, header);
        box.Children.Add(when);
        var actionRows = new List<FrameworkElement>();
        foreach (var action in rule.Actions)
            actionRows.Add(ActionRow(window, rule, action,
                () => UpdateAction(window, rule, action),
                () => Reload(window), live));
        actionRows.Add(AddLine("Add Action", () => AddAction(window, rule)));
        actionRows.Add(Row(null, null, "Stop other rules after this one",
            "Rules further down the list leave the emails this one catches alone.",
            Switch(rule.StopsOtherRules, it => SetStopsOtherRules(rule, it)), null, null));
        // The note about forwards and replies appears only when some action's kind sends mail.
        var mailNoteText = rule.Actions.Any(a => RuleActionKinds.SendsMail(a.Kind))
            ? "Forwards and replies go from the account the email came to. "
                + "They're never sent for your own emails, mailing lists or automatic replies, so "
                + "two rules can't keep answering each other."
            : null;
        box.Children.Add(Group("Then", Card(actionRows.ToArray()), mailNoteText));
        // matchText and applyDetail start empty and take the place of the apply row's own text
        // below.
        var matchText = Ui.Text("", 13);
        matchText.TextWrapping = TextWrapping.Wrap;
        var applyDetail = Ui.Text("", 11.5, null, Ui.Secondary);
        applyDetail.TextWrapping = TextWrapping.Wrap;
        var apply = Button("Apply to Inbox Now", () => ApplyNow(window, rule), icon: PlayIcon);
        var applyText = new List<FrameworkElement> { Row(null, null, "", null, apply, null, null) };
        // If Row built a Grid holding a StackPanel of text, that stack's contents are swapped for
        // the two blocks above. The row keeps Row's layout with this text inside; any other shape
        // is left as Row built it.
        if (applyText[0] is Grid bar && bar.Children.OfType<StackPanel>().FirstOrDefault() is StackPanel text)
        { text.Children.Clear(); text.Children.Add(matchText); text.Children.Add(applyDetail); }
        // An empty stack placed under the apply row in the same card.
        var matchesHost = new StackPanel();
        applyText.Add(matchesHost);
        box.Children.Add(Group("Mail Already Here", Card(applyText.ToArray()),
            footer: "Rules run on new mail in your Inbox while Obdevel.email is open on this PC."));
        box.Children.Add(Group(null, Card(
            Row(null, null, "Show advanced options",
                "Conditions for Cc, Reply-To and attachment names, and matching by pattern.",
                Switch(advanced, it =>
                {
                    // The rows this toggle adds and drops are what you can edit the rule with, so the
                    // form comes back at the top rather than somewhere down the page.
                    ShowsAdvancedRules = it;
                    RebuildIfPassed(window, ConditionCutoff(rule, it));
                }), null, null),
            Row(null, null, "", null, RedButton("Delete Rule", () => DeleteRule(window, rule), icon: TrashIcon), null, null))));
        // Refresh restates the sentence from the rule's current clauses; live.Update lets it be
        // called after the rule changes, without rebuilding the editor.
        void Refresh() => sentence.Text = RuleEngine.Sentence(rule);
        live.Update = () => Refresh();
        Refresh();
        return box;
    }

    static void OnRuleTypingTick(DispatcherQueueTimer sender, object args)
    {
        // The timer is stopped before the pending update runs, so one start gives at most one run.
        // A null pendingRuleUpdate runs nothing.
        sender.Stop();
        pendingRuleUpdate?.Invoke();
    }

    /// <summary>
    /// A rounded card in the card colour, wrapped around a single element.
    /// </summary>
    static Border PlainCard(FrameworkElement content) =>
        new()
        {
            CornerRadius = new CornerRadius(12), Background = Ui.Brush(CardColor),
            Child = content
        };

    // A bold grey word in the conditions group's heading.
    static TextBlock HeaderText(string text)
    {
        var line = Ui.Text(text, 13, FontWeights.SemiBold, Ui.Secondary);
        line.VerticalAlignment = VerticalAlignment.Center;
        return line;
    }

    // A settings row whose left side is a whole control rather than the title/subtitle layout, with an
    // optional control at its right.
    static FrameworkElement RowWith(FrameworkElement left, FrameworkElement? end)
    {
        // The left side fills the width, and the optional end sits at its natural size on the
        // right. Both are centred vertically within a minimum height of 44.
        var grid = new Grid { MinHeight = 44, Padding = new Thickness(12, 8, 12, 8), ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        left.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(left);
        // With a null end, only the left side is added to the grid.
        if (end != null) { end.VerticalAlignment = VerticalAlignment.Center; Grid.SetColumn(end, 1); grid.Children.Add(end); }
        return grid;
    }

    /// <summary>
    /// A plus icon and accent text in a left-aligned button that runs the given action on click and
    /// dims to 80% opacity while hovered; the title also serves as its accessible name.
    /// </summary>
    static FrameworkElement AddLine(string title, Action action)
    {
        var plus = Mail.MailTopBar.Stroked(PlusIcon, 12, Ui.Brush(Ui.Accent));
        plus.VerticalAlignment = VerticalAlignment.Center;
        var text = Ui.Text(title, 13, null, Ui.Accent);
        text.VerticalAlignment = VerticalAlignment.Center;
        var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6,
            Padding = new Thickness(12, 10, 12, 10), Children = { plus, text } };
        var button = new PlainButton(true)
        {
            Content = line, HorizontalAlignment = HorizontalAlignment.Left,
            Draw = (hovering, _, _) => line.Opacity = hovering ? 0.8 : 1
        };
        button.Click += delegate { action(); };
        AutomationProperties.SetName(button, title);
        return button;
    }

    /// <summary>
    /// The help text and action go to IconButton. A false isEnabled keeps the button in place but
    /// unclickable.
    /// </summary>
    static FrameworkElement RemoveButton(bool isEnabled, string help, Action action)
    {
        var button = IconButton(MinusCircleIcon, help, action, Ui.Secondary);
        button.IsEnabled = isEnabled;
        return button;
    }
}
