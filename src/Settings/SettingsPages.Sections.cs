/*
 * Builds the settings pages for rules, inbox tabs, templates, license and about, a placeholder
 * page for translation and the menu bar, and entry points for the label editor and quick rule
 * dialogs. Each page is built from current state, and most handlers change a setting and then call
 * window.Refresh to build the page again. The rules page shares static state between builds:
 * selectedRuleId picks the rule, shownRule is the copy of it that the editor receives, and
 * rulesLive holds the live rows that RefreshRulesList updates in place. Rule edits reach
 * MailRules.Shared.Save in one of three ways: at once, after a 400 ms typing pause through
 * SaveRuleSoon, or through Reload, which saves shownRule and then rebuilds.
 */
using Obdevel.Mail;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Obdevel.Platform.Backups;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Obdevel.Settings;

// The pages the section dispatch names, the rules page's glue, and the dialogs that other
// windows open.
internal static partial class SettingsPages
{
    // MARK: Rules

    // Whether the rule editor shows the advanced conditions.
    static bool ShowsAdvancedRules { get; set; }
    // The rule the editor shows, a copy that Save writes back to the store.
    static MailRule? shownRule;
    // The open rules page's live rows and sentence.
    static RuleLive? rulesLive;

    /// <summary>
    /// With no rules, the page offers only starter templates, and picking one adds it and selects
    /// it. Otherwise it lays out a 250-pixel list column beside an editor that takes the remaining
    /// width.
    /// </summary>
    private static FrameworkElement Rules(SettingsWindow window)
    {
        var store = MailRules.Shared;
        var rules = store.All;
        if (rules.Count == 0)
        {
            var starters = RuleStarters().Select(s => AddLine(s.Title, () =>
            {
                var rule = store.Add(s.Make());
                // store.Add returns the stored rule, whose Id becomes the selection. SelectRule
                // rebuilds the page unless that id is already selected.
                SelectRule(window, rule.Id);
            })).ToArray();
            return Page(SettingsSection.Rules, RulesEmpty(window), Group("Start From", Card(starters)));
        }
        // The rule the quick rule's More Options made opens, once.
        if (store.RequestedId is { } requested) { store.RequestedId = null; selectedRuleId = requested; ResetRuleAI(); }
        // Falls back to the first rule when the selection is null or names a rule the store no
        // longer has. rules is non-empty here, so the ! on the lookup below holds.
        if (store.Rule(selectedRuleId) is null) selectedRuleId = rules[0].Id;
        // A fresh RuleLive is made for each build. The static rulesLive points to it, so
        // RefreshRulesList reaches this build's rows and not those of an earlier page.
        var live = rulesLive = new RuleLive();
        // The editor works on a copy, so edits reach the store only when a save path passes this
        // copy to MailRules.Shared.Save.
        shownRule = store.Rule(selectedRuleId)!.Copy();
        var list = new StackPanel { Spacing = 2 };
        for (var i = 0; i < rules.Count; i++) list.Children.Add(RuleRow(window, rules[i], i, live));
        list.Children.Add(AddLine("New Rule", () => ShowNewRule(window)));
        var tools = Inline(
            Button("Write with AI", () => WriteRule(rules.ToArray(), store, window), SparklesIcon),
            Button("Activity", () => ShowActivity(store, window), HistoryIcon));
        var editor = RuleEditor(window, shownRule, live);
        Grid.SetColumn(editor, 1);
        var panes = new Grid
        {
            ColumnSpacing = 8,
            ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(250) }, new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) } },
            Children = { new StackPanel { Spacing = 10, Children = { PlainCard(list), tools } }, editor },
        };
        return Page(SettingsSection.Rules, panes);
    }

    /// <summary>
    /// Switching to a different rule clears the AI state before the rebuild, so the AI state of one
    /// rule never shows on another.
    /// </summary>
    static void SelectRule(SettingsWindow window, Guid id)
    {
        // Clicking the rule already selected keeps its AI state.
        if (selectedRuleId == id) return;
        selectedRuleId = id;
        ResetRuleAI();
        window.Refresh();
    }

    static void SetSelectedRuleId(Guid? id) => selectedRuleId = id;

    // The editor's name, On and "Stop other rules after this one" write the rule being edited, saved at once.
    internal static void RenameRule(MailRule rule, string name) { rule.Name = name; MailRules.Shared.Save(rule); }

    internal static void TurnRuleOn(MailRule rule, bool on) { rule.IsEnabled = on; MailRules.Shared.Save(rule); }

    internal static void SetStopsOtherRules(MailRule rule, bool stops) { rule.StopsOtherRules = stops; MailRules.Shared.Save(rule); }

    static void RebuildRulesList(SettingsWindow window) => window.Refresh();

    static void UpdateRuleRow(SettingsWindow window, Border face, int index, Guid id) => RebuildRulesList(window);

    /// <summary>
    /// Ends a drag by clearing draggingRuleId before the list is rebuilt.
    /// </summary>
    static void SettleRuleList(SettingsWindow window)
    {
        draggingRuleId = null;
        RebuildRulesList(window);
    }

    /// <summary>
    /// Add with no argument creates a rule, and selecting its id rebuilds the page with that rule
    /// open.
    /// </summary>
    static void ShowNewRule(SettingsWindow window) => SelectRule(window, MailRules.Shared.Add().Id);

    // The list's title and detail and the editor's sentence follow the rule being edited.
    static void RefreshRulesList(SettingsWindow window)
    {
        // Does nothing until a rules page has been built, because Rules is what sets both fields.
        if (shownRule is not { } rule || rulesLive is not { } live) return;
        // Updates the row's text in place without a rebuild, and a row missing from the table is
        // skipped. The row's When block gets the rule's Title, and its Title block gets
        // RuleRowDetail.
        if (live.Rows.TryGetValue(rule.Id, out var row))
        {
            row.When.Text = rule.Title;
            row.Title.Text = RuleRowDetail(rule);
        }
        // Update is optional, so a page that set none leaves nothing further to do.
        live.Update?.Invoke();
    }

    // Typing in a condition or action saves once the typing pauses.
    static void UpdateCondition(SettingsWindow window, MailRule rule, RuleCondition condition) => SaveRuleSoon(window, rule);

    static void UpdateAction(SettingsWindow window, MailRule rule, RuleAction action) => SaveRuleSoon(window, rule);

    /// <summary>
    /// Only the latest pending save is kept. Stop followed by Start restarts the 400 ms interval on
    /// every call, so five keystrokes 100 ms apart give one tick, 400 ms after the last one. The
    /// timer is created once on the window's dispatcher queue and then reused.
    /// </summary>
    static void SaveRuleSoon(SettingsWindow window, MailRule rule)
    {
        pendingRuleUpdate = () => { MailRules.Shared.Save(rule); RefreshRulesList(window); };
        if (ruleTypingTimer is null)
        {
            ruleTypingTimer = window.DispatcherQueue.CreateTimer();
            ruleTypingTimer.Interval = TimeSpan.FromMilliseconds(400);
            ruleTypingTimer.Tick += OnRuleTypingTick;
        }
        ruleTypingTimer.Stop();
        ruleTypingTimer.Start();
    }

    /// <summary>
    /// Adds an empty condition and then calls Reload, which saves shownRule and rebuilds so that
    /// the new row appears.
    /// </summary>
    static void AddCondition(SettingsWindow window, MailRule rule)
    {
        rule.Conditions.Add(new RuleCondition());
        Reload(window);
    }

    static void AddAction(SettingsWindow window, MailRule rule)
    {
        rule.Actions.Add(new RuleAction());
        Reload(window);
    }

    static void SetRuleScope(SettingsWindow window, RuleLive live, MailRule rule, Guid? accountId, Guid? workspaceId)
    {
        rule.AccountId = accountId;
        rule.WorkspaceId = workspaceId;
        Reload(window);
    }

    // Saves the rule being edited and builds the page again.
    static void Reload(SettingsWindow window)
    {
        // Stops the typing timer so that no delayed tick fires after this immediate save and
        // rebuild.
        ruleTypingTimer?.Stop();
        if (shownRule is not null) MailRules.Shared.Save(shownRule);
        window.Refresh();
    }

    // Whether the rule has conditions that the advanced switch shows or hides.
    static bool ConditionCutoff(MailRule rule, bool advanced) => rule.Conditions.Count > 0;

    static void RebuildIfPassed(SettingsWindow window, bool passed)
    {
        if (passed) Reload(window);
    }

    /// <summary>
    /// Saves first, so the rule being confirmed matches the editor's state. The confirmation task
    /// is discarded, not awaited.
    /// </summary>
    static void ApplyNow(SettingsWindow window, MailRule rule)
    {
        MailRules.Shared.Save(rule);
        _ = ConfirmApplyRule(window, rule);
    }

    static void DeleteRule(SettingsWindow window, MailRule rule) => _ = ConfirmDeleteRule(window, rule.Id);

    // The rules the AI wrote, added and opened in the editor.
    static void EditRules(IEnumerable<MailRule> picked)
    {
        // ToList forces every Add to run now, because the Select alone is lazy. When nothing was
        // added, the selection and the window stay unchanged. Otherwise the first added rule is
        // selected and the rules section is shown.
        var added = picked.Select(rule => MailRules.Shared.Add(rule)).ToList();
        if (added.Count == 0) return;
        selectedRuleId = added[0].Id;
        ResetRuleAI();
        SettingsWindow.Show(SettingsSection.Rules);
    }

    // MARK: Inbox Tabs

    private static FrameworkElement InboxTabsPage(SettingsWindow window)
    {
        // One row per InboxTab enum value. Each switch sets that tab's shown state and rebuilds
        // the page.
        var builtIn = Enum.GetValues<InboxTab>().Select(tab => Row(SettingsSections.Icon(SettingsSection.InboxTabs, 14), InboxTabs.ColorOf(tab),
            InboxTabs.Title(tab), null, Switch(InboxTabs.IsShown(tab), on => { InboxTabs.SetShown(on, tab); window.Refresh(); })));
        // A custom tab lists its labels by name, and falls back to the raw key when MailLabels has
        // no label for it.
        var custom = InboxTabs.Custom.Select(tab => Row(Mark(CustomInboxTab.GlyphOf(tab.SystemImage), 0.6), tab.Color, tab.Name,
            string.Join(", ", tab.LabelKeys.Select(k => MailLabels.Shared.Label(k)?.Name ?? k)),
            Inline(Button("Edit", () => _ = TabEditor.Show(window, tab, false), PencilIcon),
                RedButton("Delete", () => _ = ConfirmDeleteTab(window, tab))))).ToList();
        custom.Add(AddLine("New Tab", () => _ = TabEditor.Show(window, new CustomInboxTab(), true)));
        // Both tab groups stay on the page while inbox tabs are off, passed through Dimmed with
        // InboxTabs.IsEnabled.
        return Page(SettingsSection.InboxTabs,
            Group(null, Card(
                Row(SettingsSections.Icon(SettingsSection.InboxTabs, 14), Palette.Purple, "Inbox tabs", "Split the Inbox into All, Primary, Updates, Promotions and Social.",
                    Switch(InboxTabs.IsEnabled, on => { InboxTabs.IsEnabled = on; window.Refresh(); })),
                Row(Mark("1", 0.6), Palette.Red, "Unread counts", "The picked tab shows its unread count, and the others a dot.",
                    Switch(InboxTabs.ShowsUnread, on => { InboxTabs.ShowsUnread = on; window.Refresh(); })))),
            Dimmed(Group("Tabs", Card(builtIn.ToArray())), InboxTabs.IsEnabled),
            Dimmed(Group("Your Tabs", Card(custom.ToArray()), "A tab of your own holds the mail with any of its labels."), InboxTabs.IsEnabled));
    }

    // MARK: Templates, Translation, Menu Bar

    private static FrameworkElement TemplatesPage(SettingsWindow window) => Page(SettingsSection.Templates, new TemplatesView(window));

    private static FrameworkElement TranslationPage(SettingsWindow window) => NotYet(SettingsSection.Translation);

    private static FrameworkElement MenuBarPage(SettingsWindow window) => NotYet(SettingsSection.MenuBar);

    // A section whose page this PC doesn't have.
    private static FrameworkElement NotYet(SettingsSection section) =>
        Page(section, Group(null, Card(Note(section.Title() + " isn't available on Windows yet."))));

    // MARK: License

    private static FrameworkElement License(SettingsWindow window)
    {
        var license = LicenseManager.Shared;
        // Licensed is checked first. Otherwise an active trial shows its end date in the local
        // short date format "d", and anything else shows Not licensed. The ! relies on TrialEnds
        // having a value whenever IsInTrial is true.
        var status = license.State == LicenseManager.LicenseState.Licensed ? "Licensed"
            : license.IsInTrial ? $"Trial, until {license.TrialEnds!.Value.LocalDateTime:d}"
            : "Not licensed";
        var rows = new List<FrameworkElement>
        {
            Row(SettingsSections.Icon(SettingsSection.License, 14), SettingsSections.Tint(SettingsSection.License), "Obdevel.email",
                license.MaskedKey is { } masked ? "Key " + masked : null, Value(status)),
        };
        // An unlicensed PC gets key entry, a trial row when CanStartTrial allows one, and a
        // purchase row.
        if (license.State != LicenseManager.LicenseState.Licensed)
        {
            var key = new TextBox { PlaceholderText = "XXXXX-XXXXX-XXXXX-XXXXX-XXXXX", Width = 280 };
            var activate = Button("Activate", async () =>
            {
                // The key goes to the licence server; only its answer activates this PC.
                if (key.Text.Trim().Length == 0 || license.IsActivating) return;
                // After the awaited activation, the device list is reset and the page is rebuilt,
                // which shows the outcome through State and ErrorMessage.
                await license.Activate(key.Text.Trim());
                LicenseDevices.Reset();
                window.Refresh();
            });
            rows.Add(Row(null, null, "License key", license.ErrorMessage, Inline(key, activate)));
            if (license.CanStartTrial)
                rows.Add(Row(null, null, "Free trial", $"Try everything for {LicenseManager.TrialDays} days.",
                    Button("Start Trial", () => { license.StartTrial(); window.Refresh(); })));
            rows.Add(Row(null, null, "Buy a license", LicenseManager.Price, Button("Buy", () => Launch(LicenseManager.PurchaseUrl.ToString()))));
        }
        else
        {
            // Frees this PC's seat on the licence server, so the key can go on another PC.
            var deactivate = Button("Deactivate", () => _ = DeactivateThisDevice(window));
            // Disabled while a deactivation is running, so the button can't start a second one.
            // The rebuild reads IsDeactivating again.
            deactivate.IsEnabled = !license.IsDeactivating;
            rows.Add(Row(null, null, "This PC", license.ErrorMessage, deactivate));
        }
        var parts = new List<FrameworkElement> { Group(null, Card(rows.ToArray())) };
        // The devices group is added only for a licensed PC, after the status card.
        if (license.State == LicenseManager.LicenseState.Licensed) parts.Add(DevicesGroup(window));
        return Page(SettingsSection.License, parts.ToArray());
    }

    // MARK: About

    private static FrameworkElement About() => Page(SettingsSection.About,
        Group(null, Card(
            Row(SettingsSections.Icon(SettingsSection.About, 14), SettingsSections.Tint(SettingsSection.About), "Obdevel.email", "Version " + Version),
            Row(Mark("⌂", 0.7), Palette.Blue, "Website", "obdevel.email", Button("Open", () => Launch("https://obdevel.email"))))));

    // MARK: Dialogs other windows open

    /// <summary>The label editor, from the message menus and the labels and rules pages.</summary>
    internal static Task ShowLabelEditor(XamlRoot? root, MailLabel? label, Action<MailLabel>? onCreate = null, Action? onSave = null) =>
        ShowLabelEditorAsync(label, root, onSave, onCreate);

    /// <summary>A rule made from one message, from the message list.</summary>
    internal static void ShowQuickRule(XamlRoot root, MessageSummary message) => _ = ShowQuickRuleAsync(message, root);
}
