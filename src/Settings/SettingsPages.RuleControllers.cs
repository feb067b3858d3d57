/*
 * Drives the rules settings UI through three controllers. QuickRuleDialogController rebuilds the
 * whole "Create a Rule" dialog body from its own fields in Render. Every radio or checkbox handler
 * updates a field and then calls Refresh, which queues another Render. RuleRowController handles
 * one row of the rule list: enabling, selecting, duplicating, deleting and drag reordering, using
 * the shared static `draggingRuleId` to know which row is being dragged. RuleEditor changes the
 * rule in place and saves it on every edit. Most edits then redraw the whole window; name edits
 * only trigger the live update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.UI;
using Obdevel.AI;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Obdevel.Platform.AI;

namespace Obdevel.Settings;

internal static partial class SettingsPages
{
    sealed partial class QuickRuleDialogController
    {
        /// <summary>
        /// Everything is rebuilt from the controller's fields each time. Any choice that must
        /// survive a redraw has to be stored in a field, because the controls themselves are thrown
        /// away.
        /// </summary>
        void Render()
        {
            body.Children.Clear();

            var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            head.Children.Add(new Border
            {
                Width = 36, Height = 36, CornerRadius = new CornerRadius(9), Background = Ui.Brush(Palette.Orange),
                Child = new Grid { Children = { SettingsSections.Stroke(RulesIcon, 20) } }
            });
            var titles = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
            titles.Children.Add(Ui.Text("Create a Rule", 17, FontWeights.SemiBold));
            var prompt = Ui.Text("From now on, do something with emails like this one as they arrive.", 13, secondary: Ui.Secondary);
            prompt.TextWrapping = TextWrapping.Wrap;
            prompt.MaxWidth = 400;
            titles.Children.Add(prompt);
            head.Children.Add(titles);
            body.Children.Add(head);

            // What the rule should match.
            var scope = new StackPanel { Spacing = 2 };
            // "From sender" is always offered. The domain option appears only when a domain is
            // known, and the subject option only when the subject is not empty.
            Option("From " + senderName, QuickScope.Sender, scope);
            if (domain != null) Option("From anyone at " + domain, QuickScope.Domain, scope);
            if (subject.Length > 0) Option("With the subject “" + subject + "”", QuickScope.Subject, scope);
            body.Children.Add(Section("Which emails", scope));

            var actions = new StackPanel { Spacing = 4 };

            var move = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            // Unticking "Move to" also clears the chosen folder, so ticking it again starts from
            // "Choose Folder".
            move.Children.Add(Toggle("Move to", moves, on => { moves = on; if (!on) { folderAccount = null; folderPath = null; } }));
            // When a folder is set, its title is looked up among the chosen account's mailboxes,
            // or the message's account if none was chosen. If no mailbox matches, the raw path is
            // shown.
            var choose = SettingsPages.MenuPicker(folderPath is null ? "Choose Folder" : MailboxStore.Shared.Mailboxes(folderAccount ?? message.AccountId).FirstOrDefault(m => m.Path == folderPath)?.Title ?? folderPath,
                menu =>
                {
                    foreach (var account in accounts)
                    {
                        // Account headings appear only with more than one account. No separator
                        // goes before the first heading, because the menu is still empty at that
                        // point.
                        if (accounts.Count > 1)
                        {
                            if (menu.Items.Count > 0) menu.Items.Add(new MenuFlyoutSeparator());
                            SettingsPages.MenuHeading(menu, account.Email);
                        }
                        foreach (var found in MailboxStore.Shared.Mailboxes(account.Id).Where(IsPlainFolder))
                        {
                            // These locals are copied so that each menu item's closure keeps the
                            // account and path from its own loop pass.
                            var accountId = account.Id; var path = found.Path;
                            // Picking a folder also turns "Move to" on, so choosing from the menu
                            // alone is enough.
                            SettingsPages.MenuItem(menu, found.Title, () => { folderAccount = accountId; folderPath = path; moves = true; Refresh(); },
                                folderAccount == accountId && folderPath == path, true);
                        }
                    }
                }, false);
            // When "Move to" is off, the picker is only dimmed and can still be clicked.
            choose.Opacity = moves ? 1 : 0.5;
            move.Children.Add(choose);
            actions.Children.Add(move);

            var tag = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            tag.Children.Add(Toggle("Add label", labels, on => { labels = on; if (!on) labelKey = null; }));
            var pick = SettingsPages.MenuPicker(MailLabels.Shared.Label(labelKey)?.Name ?? "Choose Label",
                menu =>
                {
                    foreach (var label in MailLabels.Shared.All)
                    {
                        var key = label.Key;
                        SettingsPages.MenuItem(menu, label.Name, () => { labelKey = key; labels = true; Refresh(); }, labelKey == key, true);
                    }
                }, false);
            pick.Opacity = labels ? 1 : 0.5;
            tag.Children.Add(pick);
            actions.Children.Add(tag);

            actions.Children.Add(Toggle("Star", stars, on => stars = on));
            actions.Children.Add(Toggle("Mark as read", marksRead, on => marksRead = on));
            actions.Children.Add(Toggle("Don't notify me", mutes, on => mutes = on));
            body.Children.Add(Section("What to do", actions));

            // Mail already in the inbox that the rule would touch.
            var found = MatchingMessages();
            var outcome = new StackPanel { Spacing = 8 };
            if (found.Count > 0)
            {
                var list = new StackPanel { Padding = new Thickness(0, 4, 0, 4) };
                // At most four matches are listed. With 7 matches, four rows appear followed by
                // "And 3 more".
                foreach (var matched in found.Take(4)) list.Children.Add(SettingsPages.MatchingEmailRow(matched));
                if (found.Count > 4)
                {
                    var more = Ui.Text($"And {found.Count - 4} more", 12, secondary: Ui.Secondary);
                    more.Margin = new Thickness(12, 5, 12, 5);
                    list.Children.Add(more);
                }
                outcome.Children.Add(new Border { CornerRadius = new CornerRadius(10), Background = Ui.Brush(Ui.White(0.05)), Child = list });

                var now = new CheckBox { Content = found.Count == 1 ? "Also do this to it now" : $"Also do this to these {found.Count} emails now", IsChecked = appliesNow };
                // The choice is kept in `appliesNow` so it survives the next Render, which builds
                // a new checkbox from that field.
                now.Click += (_, _) => appliesNow = now.IsChecked == true;
                outcome.Children.Add(now);
            }
            body.Children.Add(Section(found.Count == 0 ? "No emails in your Inbox match yet" : found.Count == 1 ? "1 email in your Inbox matches" : $"{found.Count} emails in your Inbox match", outcome));
            // The primary button is checked again on every Render, so it is enabled only while the
            // draft rule reports IsUsable.
            dialog.IsPrimaryButtonEnabled = DraftRule().IsUsable;
        }

        void Option(string text, QuickScope value, StackPanel section)
        {
            var radio = new RadioButton { Content = text, GroupName = "quickRuleScope", IsChecked = scope == value };
            // The equality check skips a redraw when the selected scope has not actually changed.
            radio.Checked += (_, _) => { if (scope != value) { scope = value; Refresh(); } };
            section.Children.Add(radio);
        }

        CheckBox Toggle(string text, bool isOn, Action<bool> changed)
        {
            var box = new CheckBox { Content = text, IsChecked = isOn, MinWidth = 0 };
            // Click reacts to user clicks, not to the IsChecked value set when the box is built.
            // It passes the new state to the caller, then redraws.
            box.Click += (_, _) => { changed(box.IsChecked == true); Refresh(); };
            return box;
        }

        void Refresh()
        {
            // The redraw is queued instead of run directly, so `body` is not cleared while the
            // control that raised the event is still handling it.
            body.DispatcherQueue.TryEnqueue(Render);
        }
    }

    sealed class RuleRowController
    {
        public MailRules store;
        public Guid id;
        public SettingsWindow window;
        public Border face;
        public bool isSelected;
        /// <summary>
        /// The row's position in the list, used as the target index when another rule is dropped on
        /// it.
        /// </summary>
        public int index;

        internal void ToggleEnabled(bool on)
        {
            // The stored rule is copied, changed and saved back, so the store's own instance is
            // not changed in place. If the rule no longer exists, nothing happens.
            var rule = store.Rule(id)?.Copy();
            if (rule != null)
            {
                rule.IsEnabled = on;
                store.Save(rule);
                window.Refresh();
            }
        }

        internal void Hover(bool hovering, bool pressed, bool focused)
        {
            // A selected row always gets the accent colour at alpha 56, whether or not it is
            // hovered. Other rows get 4% white only while hovered.
            face.Background = Ui.Brush(isSelected ? Color.FromArgb(56, Ui.Accent.R, Ui.Accent.G, Ui.Accent.B) : Ui.White(hovering ? 0.04 : 0));
        }

        internal void Clicked(object sender, RoutedEventArgs arguments)
        {
            // The rule AI state is reset and the window redrawn only when the selection actually
            // moves to another rule.
            if (SettingsPages.selectedRuleId != id)
            {
                SettingsPages.selectedRuleId = id;
                SettingsPages.ResetRuleAI();
                window.Refresh();
            }
        }

        internal void ApplyNow()
        {
            SettingsPages.selectedRuleId = id;
            SettingsPages.ApplyRuleNow(window, id);
        }

        internal void Duplicate()
        {
            var copy = store.Duplicate(id);
            // If duplicating gives no copy, the current selection is kept.
            SettingsPages.selectedRuleId = copy is null ? SettingsPages.selectedRuleId : copy.Id;
            window.Refresh();
        }

        internal void Delete()
        {
            SettingsPages.ConfirmDeleteRule(window, id);
        }

        internal void DragStarting(UIElement sender, DragStartingEventArgs args)
        {
            // The id is stored in a static field as well as in the drag data, and DragOver and
            // Drop read it from that field.
            SettingsPages.draggingRuleId = id;
            args.Data.SetText(id.ToString());
            args.Data.RequestedOperation = DataPackageOperation.Move;
        }

        internal void DragOver(object sender, DragEventArgs args)
        {
            // Drops are accepted only from a drag that started on a different row. The 2px top
            // border marks where the rule will go.
            if (SettingsPages.draggingRuleId is Guid dragging && dragging != id)
            {
                args.AcceptedOperation = DataPackageOperation.Move;
                face.BorderBrush = Ui.Brush(Ui.Accent);
                face.BorderThickness = new Thickness(0, 2, 0, 0);
            }
        }

        internal void DragLeave(object sender, DragEventArgs args)
        {
            face.BorderThickness = new Thickness(0);
        }

        internal void Drop(object sender, DragEventArgs args)
        {
            face.BorderThickness = new Thickness(0);
            if (SettingsPages.draggingRuleId is Guid dragging && dragging != id)
            {
                // The source position is found by id in the current list, and this row's index is
                // the destination. Dragging the first rule onto the row at index 3 calls Move(0,
                // 3).
                var from = store.All.ToList().FindIndex(r => r.Id == dragging);
                store.Move(from, index);
            }
            // The drag id is cleared after every drop, whether or not anything moved.
            SettingsPages.draggingRuleId = null;
            window.Refresh();
        }
    }

    sealed partial class RuleEditor
    {
        public MailRules store;
        public MailRule rule;
        public SettingsWindow window;
        public TextBox name;
        public RuleLive live;
        public IReadOnlyList<MailAccount> accounts;
        public TextBlock sentence;
        public TextBlock matchText;
        public TextBlock applyDetail;
        public PlainButton apply;
        public StackPanel matchesHost;

        /// <summary>
        /// Each edit is written to the store at once, with no batching or undo.
        /// </summary>
        internal void Save()
        {
            store.Save(rule);
        }

        /// <summary>
        /// Saves the rule, then redraws the whole window so the summary, rule list and other views
        /// match the new rule.
        /// </summary>
        internal void Commit()
        {
            Save();
            window.Refresh();
        }

        internal void NameChanged(object sender, TextChangedEventArgs arguments)
        {
            // Name edits save without a window redraw and only run the live update if one is set,
            // so the text box being typed in is not rebuilt.
            rule.Name = name.Text;
            Save();
            live.Update?.Invoke();
        }

        internal void ToggleEnabled(bool on)
        {
            rule.IsEnabled = on;
            Commit();
        }

        internal void ClearScope()
        {
            // Passing two nulls removes the rule's scope entirely.
            rule.SetScope(null, null);
            Commit();
        }

        internal void AddCondition()
        {
            rule.Conditions.Add(new RuleCondition());
            Commit();
        }

        internal void OpenAiProviders()
        {
            window.Go(new SettingsPage.Section(SettingsSection.AiProviders));
        }

        internal void FillMatchMenu(MenuFlyout menu)
        {
            SettingsPages.MenuItem(menu, "all", MatchAll, rule.Match == RuleMatch.All, true);
            SettingsPages.MenuItem(menu, "any", MatchAny, rule.Match == RuleMatch.Any, true);
        }

        internal void MatchAll()
        {
            rule.Match = RuleMatch.All;
            Commit();
        }

        internal void MatchAny()
        {
            rule.Match = RuleMatch.Any;
            Commit();
        }

        internal void AddAction()
        {
            // If any action already moves the message, the new action is "mark read"; otherwise it
            // is "move". For example, an empty action list gets a Move action.
            rule.Actions.Add(new RuleAction(rule.Actions.Any(a => RuleActionKinds.MovesMessage(a.Kind)) ? RuleActionKind.MarkRead : RuleActionKind.Move));
            Commit();
        }

        internal void ToggleStopsOtherRules(bool on)
        {
            rule.StopsOtherRules = on;
            Commit();
        }

        internal void Apply()
        {
            SettingsPages.ConfirmApplyRule(window, rule);
        }

        internal void ToggleAdvanced(bool on)
        {
            // ShowsAdvancedRules is static, so the switch applies to every rule editor, not just
            // this rule.
            SettingsPages.ShowsAdvancedRules = on;
            window.Refresh();
        }

        internal void Delete()
        {
            SettingsPages.ConfirmDeleteRule(window, rule.Id);
        }
    }
}
