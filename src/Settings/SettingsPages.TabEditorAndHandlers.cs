/*
 * Handlers and small builders behind the settings pages: an editor for one custom inbox tab that
 * redraws its symbol grid and gates its Save button, actions for MCP clients and the MCP server,
 * AI provider key and model handling, and a mail rule drafted from one message. Most static
 * handlers change a shared setting or collection and then call window.Refresh, because pages are
 * rebuilt rather than patched. QuickRule turns its flags and scope into a MailRule, and Matching
 * runs that rule over its cached inbox pairs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Obdevel.Platform.AI;
using Obdevel.Platform.MCP;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;

namespace Obdevel.Settings;

/// <summary>The tabs and their layouts. Every one is built fresh each time it's selected.</summary>
internal static partial class SettingsPages
{
    /// <summary>The editor for one custom inbox tab, shown in its dialog.</summary>
    sealed partial class TabEditor
    {
        internal void DrawSymbols()
        {
            // Clearing first makes every call a full redraw, so a tile click that calls
            // DrawSymbols again replaces the grid instead of appending to it.
            symbols.Children.Clear();
            foreach (var (symbol, _) in CustomInboxTab.Symbols)
            {
                // Only the tile whose symbol equals the tab's current image gets the tab-colour
                // gradient and a white glyph; the rest get a faint white fill and a secondary
                // glyph.
                bool selected = symbol == tab.SystemImage;
                Border badge = new()
                {
                    Width = 30, Height = 30, CornerRadius = new CornerRadius(15),
                    Background = selected ? SettingsWindow.Gradient(tab.Color) : Ui.Brush(Ui.White(0.07)),
                    Child = SettingsWindow.Centered(SymbolGlyph(symbol, 13, selected ? Colors.White : Ui.Secondary))
                };
                PlainButton tile = new(false) { Content = badge };
                tile.Click += (_, _) =>
                {
                    tab.SystemImage = symbol;
                    DrawSymbols();
                };
                // The tile shows only a glyph, so the symbol string serves as its accessible name.
                AutomationProperties.SetName(tile, symbol);
                symbols.Children.Add(tile);
            }
        }

        /// <summary>
        /// Symbols are redrawn as well as colours because the selected badge is filled with a
        /// gradient of the tab colour.
        /// </summary>
        internal void PickColor(int index)
        {
            tab.ColorRaw = index;
            DrawColors();
            DrawSymbols();
        }

        internal void AddLabel(string key)
        {
            // Removing before adding keeps each key once and moves an existing key to the end; for
            // example, [a, b] with a added becomes [b, a].
            tab.LabelKeys.Remove(key);
            tab.LabelKeys.Add(key);
        }

        internal void RemoveLabel(string key) => tab.LabelKeys.Remove(key);

        /// <summary>
        /// A name of only spaces fails the trim check, and a tab with no labels cannot be saved
        /// either.
        /// </summary>
        internal bool CanSave() => name.Text.Trim().Length > 0 && tab.LabelKeys.Count > 0;

        internal void UpdateSaveButton() => dialog.IsPrimaryButtonEnabled = CanSave();

        /// <summary>
        /// The name and label-check handlers only recompute the Save button state.
        /// </summary>
        internal void NameChanged(object sender, TextChangedEventArgs e) => UpdateSaveButton();

        internal void LabelChecked(object sender, RoutedEventArgs e) => UpdateSaveButton();

        internal void LabelUnchecked(object sender, RoutedEventArgs e) => UpdateSaveButton();

        internal void DialogOpened(ContentDialog sender, ContentDialogOpenedEventArgs e) => name.Focus(FocusState.Programmatic);
    }

    static void SetClientAdded(MCPClient client, bool adding, SettingsWindow window)
    {
        // The old problem is cleared first so a successful change leaves no stale message; a
        // failure stores the exception text under that client for the refresh to show.
        ClientProblems.Remove(client);
        try
        {
            if (adding) MCPClients.Add(client);
            else MCPClients.Remove(client);
        }
        catch (Exception e)
        {
            ClientProblems[client] = e.Message;
        }
        window.Refresh();
    }

    static void HoverLabel(StackPanel label, bool hovering) => label.Opacity = hovering ? 0.8 : 1;

    static void ToggleManual(MCPClient client, SettingsWindow window)
    {
        // Remove returns false when the client wasn't in the set, so this line toggles membership.
        if (!ShowsManual.Remove(client)) ShowsManual.Add(client);
        window.Refresh();
    }

    static void UseProvider(AIProvider provider, SettingsWindow window)
    {
        AISettings.Provider = provider;
        window.Refresh();
    }

    static void ForgetKey(AIProvider provider, SettingsWindow window)
    {
        AISettings.SetApiKey(null, provider);
        // Forgetting the active provider's key also clears the stored provider choice and notifies
        // listeners; the cached models and key error are dropped for any provider.
        if (AISettings.Provider == provider)
        {
            AppSettings.SetString("aiProvider", null);
            AISettings.NotifyChanged();
        }
        KeyModels.Remove(provider);
        KeyProblems.Remove(provider);
        window.Refresh();
    }

    static void OpenProviderPage(Uri url) => Ui.Open(url);

    static Func<AIModel, bool> HasId(string model) => m => m.Id == model;

    static void PickModel(ComboBox picker, AIProvider provider)
    {
        // Writes only when the selection is an item tagged with a model id that differs from the
        // stored one, so reselecting the current model stores nothing.
        if (picker.SelectedItem is ComboBoxItem item && item.Tag is string model && model != AISettings.Model(provider))
            AISettings.SetModel(model, provider);
    }

    static void SubmitKey(PasswordBox field, AIProvider provider, SettingsWindow window)
    {
        string key = field.Password.Trim();
        // An empty or whitespace key is ignored, and a second submit is dropped while this
        // provider's key is still being checked.
        if (key.Length == 0 || Checking.Contains(provider)) return;
        SaveKey(provider, key, window);
    }

    /// <summary>
    /// Uses the same two conditions as SubmitKey, so the button is enabled exactly when a submit
    /// would go through.
    /// </summary>
    static void UpdateSaveKey(PasswordBox field, PlainButton save, AIProvider provider) =>
        save.IsEnabled = field.Password.Trim().Length > 0 && !Checking.Contains(provider);

    static void KeyFieldKeyDown(PasswordBox field, AIProvider provider, SettingsWindow window, KeyRoutedEventArgs e)
    {
        if (e.Key == VirtualKey.Enter)
        {
            SubmitKey(field, provider, window);
            // Marking Enter handled stops the key from going on to other handlers.
            e.Handled = true;
        }
    }

    static async void ConfirmNewToken(SettingsWindow window, MCPService service)
    {
        ContentDialog dialog = new()
        {
            XamlRoot = window.PageRoot,
            Title = "Make a new token?",
            Content = "Apps connected with the old token stop working until you set them up again with the new one. Apps added above don't use it.",
            PrimaryButtonText = "New Token",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            RequestedTheme = Look.ElementTheme
        };
        // Only the New Token button regenerates; Cancel, the default button, and closing the
        // dialog leave the token as it was.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary) service.RegenerateToken();
    }

    static void ApplyPort(TextBox port, MCPService service, SettingsWindow window)
    {
        // Text like "80", "70000" or "abc" is ignored without feedback, and entering the current
        // port skips the service update.
        if (int.TryParse(port.Text, out int value) && value >= 1024 && value <= 65535 && value != MCPService.Port)
        {
            MCPService.Port = value;
            service.Update();
            window.Refresh();
        }
    }

    public static async void CopyMCPValue(string text, PlainButton button)
    {
        DataPackage package = new();
        package.SetText(text);
        Clipboard.SetContent(package);
        // The label swap needs content shaped as a Border around a StackPanel with a TextBlock
        // last; any other shape still copies but shows no feedback.
        if (button?.Content is not Border { Child: StackPanel { Children: { } copyChildren } }
            || copyChildren.Count < 1) return;
        if (copyChildren[^1] is not TextBlock label) return;
        label.Text = "Copied";
        // After two seconds the label goes back to "Copy" whatever it showed in between.
        await System.Threading.Tasks.Task.Delay(2000);
        label.Text = "Copy";
    }

    /// <summary>A rule drafted from one message, with what it would do and the mail it matches.</summary>
    sealed partial class QuickRule
    {
        public MessageSummary message;
        public bool moves;
        /// <summary>
        /// A null account is passed through unchanged to the move action.
        /// </summary>
        public Guid? folderAccount;
        public string folderPath;
        public bool labels;
        public string labelKey;
        public bool stars;
        public bool marksRead;
        public bool mutes;
        public QuickScope scope;
        public string domain;
        public string subject;
        public string fromName;
        public string fromEmail;
        public List<(MessageSummary, RuleMessage)> inbox;
        public StackPanel body;
        public string senderName;
        public List<MailAccount> accounts;
        public bool appliesNow;
        public ContentDialog dialog;

        /// <summary>The message's own account sorts first.</summary>
        internal int AccountOrder(MailAccount account) => account.Id == message.AccountId ? 0 : 1;

        internal List<RuleAction> Actions()
        {
            List<RuleAction> actions = new();
            // Actions are added in a fixed order: move, label, star, mark read, mute.
            if (moves) actions.Add(new RuleAction(RuleActionKind.MoveTo) { FolderAccountId = folderAccount, FolderPath = folderPath });
            if (labels) actions.Add(new RuleAction(RuleActionKind.AddLabel) { LabelKey = labelKey });
            if (stars) actions.Add(new RuleAction(RuleActionKind.Star));
            if (marksRead) actions.Add(new RuleAction(RuleActionKind.MarkRead));
            if (mutes) actions.Add(new RuleAction(RuleActionKind.Mute));
            return actions;
        }

        internal MailRule Rule()
        {
            MailRule rule = new();
            switch (scope)
            {
                case QuickScope.Domain:
                    // The name drops the first character of domain, so "@example.org" gives "Mail
                    // from example.org"; a null domain yields "Mail from " and an empty EndsWith
                    // value.
                    string at = domain ?? "@";
                    rule.Name = "Mail from " + at.Substring(1, at.Length - 1);
                    rule.Conditions = new List<RuleCondition>
                    {
                        new() { Field = RuleField.From, Comparison = RuleComparison.EndsWith, Value = domain ?? "" }
                    };
                    break;
                case QuickScope.Subject:
                    rule.Name = "“" + subject + "”";
                    rule.Conditions = new List<RuleCondition>
                    {
                        new() { Field = RuleField.Subject, Comparison = RuleComparison.Contains, Value = subject }
                    };
                    break;
                default:
                    // The sender's email stands in for the name when the name is empty; the
                    // condition always compares the full email exactly.
                    rule.Name = "Mail from " + (fromName.Length == 0 ? fromEmail : fromName);
                    rule.Conditions = new List<RuleCondition>
                    {
                        new() { Field = RuleField.From, Comparison = RuleComparison.Is, Value = fromEmail }
                    };
                    break;
            }
            List<RuleAction> actions = Actions();
            // If any action is incomplete, the rule gets no actions at all rather than only the
            // complete ones.
            rule.Actions = actions.Any(a => !a.IsComplete) ? new List<RuleAction>() : actions;
            return rule;
        }

        /// <summary>The inbox mail the rule would match, newest first.</summary>
        internal List<MessageSummary> Matching()
        {
            MailRule rule = Rule();
            // The rule is rebuilt on each call, so it follows the current scope and actions; each
            // pair is tested on its RuleMessage and the summary is returned, newest Date first.
            return inbox.Where(m => rule.Matches(m.Item2)).Select(m => m.Item1).OrderByDescending(m => m.Date).ToList();
        }
    }
}
