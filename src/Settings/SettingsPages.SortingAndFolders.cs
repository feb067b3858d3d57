/*
 * Builds four parts of the settings window: the card for a custom OpenAI-compatible classifier,
 * the Sort Now card, the list of mail groups with its editing dialog, and the Folders page. Each
 * builder reads its current state from shared stores and settings every time it runs. Controls
 * write their changes straight back to those stores and then call window.Refresh(), which rebuilds
 * the page from the new state. A change that alters how mail is classified (key, model, groups)
 * also calls MailTriage.Shared.ForgetSorting() so that earlier sorting is not kept. Static fields
 * such as classifierCustomStatus, foldersAccountId, selectedFolders and foldersSearch hold UI
 * state from one rebuild to the next.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Obdevel.Controls;
using Obdevel.Mail;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Obdevel.Platform.AI;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace Obdevel.Settings;

internal static partial class SettingsPages
{
    /// <summary>
    /// Builds the classifier card from the saved base URL. It normalizes that URL and matches it to
    /// a preset, which supplies the row's logo and tint and decides which footnote appears.
    /// </summary>
    static FrameworkElement ClassifierCustomSection(SettingsWindow window)
    {
        string saved = AppSettings.GetString("classifierCustom.baseURL") ?? "";
        Uri? baseUrl = CustomAI.Normalized(saved);
        CustomAI.PresetInfo? preset = CustomAI.Preset(baseUrl);

        // The button's own action does nothing; its menu of presets does the work. Picking a
        // preset stores that preset's base URL, clears the last connection result so it doesn't
        // describe a different service, and rebuilds the card.
        var fill = Button("Fill In", () => { });
        var flyout = new MenuFlyout();
        foreach (var p in CustomAI.Presets)
        {
            var item = new MenuFlyoutItem { Text = p.Name };
            item.Click += (_, _) =>
            {
                AppSettings.SetString("classifierCustom.baseURL", p.BaseUrl.ToString());
                classifierCustomStatus = null;
                window.Refresh();
            };
            flyout.Items.Add(item);
        }
        fill.Flyout = flyout;

        var url = SettingBox("classifierCustom.baseURL", "https://openrouter.ai/api/v1", 260);
        // Rebuilding when focus leaves the address box recomputes the preset match, the Check
        // button's enabled state and the footnote from the typed address.
        url.LostFocus += (_, _) => window.Refresh();

        var rows = new List<FrameworkElement>
        {
            Row(preset != null ? AIChrome.Logo(preset.Logo, 14, Colors.White)
                    : SettingsSections.Stroke(ServerIcon, 14),
                preset?.Tint ?? Palette.Indigo, "OpenAI-compatible service",
                "A small, fast model sorts mail best: it only names a group for each email.", fill),
            Row(null, default, "Name", null, SettingBox("classifierCustom.name", "Optional, like “OpenRouter”", 260)),
            Row(null, default, "Address", null, url),
        };

        // With a key saved, the card shows only its last characters, at most four, so a key of
        // length 2 appears as "••••" plus those 2 characters. Without a key, it shows a box for
        // entering one.
        var key = EmailClassifier.CustomApiKey;
        if (key != null)
        {
            int cut = Math.Min(4, key.Length);
            rows.Add(Row(null, null, "API key", null, Inline(
                Ui.Text("••••" + key[^cut..], 13, null, Ui.Secondary),
                RedButton("Remove", () =>
                {
                    // Removing the key clears the sorting, because mail may now be sorted a
                    // different way.
                    EmailClassifier.SetCustomApiKey(null);
                    MailTriage.Shared.ForgetSorting();
                    window.Refresh();
                }))));
        }
        else
        {
            var pasteKey = new PasswordBox { PlaceholderText = "Optional", Width = 200, FontSize = 13 };
            void saveKey()
            {
                // A blank or whitespace-only entry is ignored, so pressing Enter in an empty box
                // saves nothing and leaves the page as it is.
                var typed = pasteKey.Password.Trim();
                if (typed.Length == 0) return;
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(typed);
                EmailClassifier.SetCustomApiKey(typed);
                CryptographicOperations.ZeroMemory(bytes);
                MailTriage.Shared.ForgetSorting();
                // The box is cleared before the rebuild, and the rebuild swaps it for the
                // masked-key row.
                pasteKey.Password = "";
                window.Refresh();
            }
            pasteKey.KeyDown += (_, e) => { if (e.Key == Windows.System.VirtualKey.Enter) saveKey(); };
            rows.Add(Row(null, null, "API key", null, Inline(pasteKey, Button("Save", saveKey))));
        }

        var model = new TextBox
        {
            Text = EmailClassifier.CustomModel,
            PlaceholderText = "openai/gpt-4o-mini",
            Width = 220,
            FontSize = 13,
            IsSpellCheckEnabled = false,
        };
        // Each keystroke saves the trimmed model name and forgets the sorting, so the setting
        // never falls behind the box's text.
        model.TextChanged += (_, _) => { AppSettings.SetString(EmailClassifier.CustomModelKey, model.Text.Trim()); MailTriage.Shared.ForgetSorting(); };
        model.LostFocus += (_, _) => MailTriage.Shared.ForgetSorting();

        var modelRow = new List<FrameworkElement> { model };
        // The browse menu appears only once classifierCustomModels has entries.
        if (classifierCustomModels.Count > 0)
        {
            var browse = Button("", () => { },
                "M8,6 L20,6 M8,12 L20,12 M8,18 L20,18 M4,6 L4.01,6 M4,12 L4.01,12 M4,18 L4.01,18");
            ToolTipService.SetToolTip(browse, "Choose from the service's models");
            var models = new MenuFlyout();
            foreach (var m in classifierCustomModels)
            {
                // An entry whose name equals its id shows the id alone; otherwise it reads "Name
                // (id)".
                var item = new MenuFlyoutItem { Text = m.Name == m.Id ? m.Id : $"{m.Name} ({m.Id})" };
                var id = m.Id;
                item.Click += (_, _) =>
                {
                    // Setting the text also fires TextChanged above, which saves the id as the
                    // model.
                    model.Text = id;
                    MailTriage.Shared.ForgetSorting();
                };
                models.Items.Add(item);
            }
            browse.Flyout = models;
            modelRow.Add(browse);
        }
        rows.Add(Row(null, null, "Model", null, Inline(modelRow.ToArray())));

        // classifierCustomStatus acts as a small state: null means nothing to show, "checking"
        // means a check is running, and any other string is the result message. The check runs
        // without being awaited.
        var check = Button(classifierCustomStatus == "checking" ? "Checking…" : "Check Connection",
            () => { _ = CheckCustomConnection(window); });
        // The button stays disabled while the address doesn't parse or a check is still running,
        // so checks cannot overlap.
        check.IsEnabled = baseUrl != null && classifierCustomStatus != "checking";
        FrameworkElement checkControl = check;
        string? note = classifierCustomStatus;
        if (note != null && note != "checking")
        {
            // classifierCustomFailed picks the colour: error text for a failure, green for
            // success.
            var result = Ui.Text(note, 12.5, null, classifierCustomFailed ? Ui.ErrorText : Palette.Green);
            result.TextWrapping = TextWrapping.Wrap;
            result.MaxWidth = 340;
            checkControl = Inline(result, check);
        }
        rows.Add(Row(null, null, "Connection", null, checkControl));

        var error = TriageErrorRow();
        if (error != null) rows.Add(error);

        FrameworkElement foot;
        // The footnotes are tried in order. A non-blank address that doesn't normalize gets the
        // format hint first. Next, with no key saved and the address matching a preset that has a
        // KeysUrl, a link to get a key appears. In every other case the footnote says what is
        // sent. An empty address normalizes to null, matches no preset and so reaches the last
        // case.
        if (saved.Trim().Length > 0 && baseUrl == null)
            foot = Footnote("That isn't a web address. It usually ends in /v1, like https://openrouter.ai/api/v1.", false);
        else if (key == null && CustomAI.Presets.FirstOrDefault(p => p.BaseUrl.Equals(baseUrl))?.KeysUrl is { } keys)
            foot = AISummaryBox.Link("Get an API key", null, () => Onboarding.Ui.Open(keys));
        else
            foot = Footnote("Each email's sender, subject and first lines are sent to it.", false);

        return Section(new Grid(), Card(rows.ToArray()), foot);
    }

    /// <summary>
    /// Shows a progress bar with a Stop button while a sort-all runs, and a Sort Now button
    /// otherwise.
    /// </summary>
    static FrameworkElement SortNowSection(SettingsWindow window)
    {
        var t = MailTriage.Shared;
        FrameworkElement control;
        // Progress has a value only while a run is going; its pattern gives how many emails are
        // done and the total.
        if (t.Progress is var (done, total))
        {
            // The maximum is at least 1 so that a total of zero still gives the bar a valid range.
            var bar = new ProgressBar { Width = 120, Minimum = 0, Maximum = Math.Max(total, 1), Value = done };
            control = Inline(bar, Ui.Text($"{done} of {total}", 13, null, Ui.Secondary),
                Button("Stop", () => t.StopSortingAll()));
        }
        else
        {
            var sortAll = Button("Sort Now", () => t.SortAll());
            // Sort Now stays disabled until a classifier route exists.
            sortAll.IsEnabled = EmailClassifier.CurrentRoute != null;
            control = sortAll;
        }
        var rows = new List<FrameworkElement>
        {
            Row(SettingsSections.Stroke(SortIcon, 14), Palette.Orange,
                "Sort your whole Inbox", "Every email in every Inbox goes into its group again now, newest first. Home sorts new mail by itself.", control)
        };
        var triageError = TriageErrorRow();
        if (triageError != null) rows.Add(triageError);
        return Group(null, Card(rows.ToArray()));
    }

    // How Home breaks mail out, the groups and the words each one holds.
    static FrameworkElement GroupsSection(SettingsWindow window)
    {
        // Each group shows its name and its description, cut to two lines with an ellipsis.
        var groups = TriageGroup.Current;
        // The heading's "Edit" link sits at the heading's right edge.
        var head = new Grid { Margin = new Thickness(10, 0, 4, 0), Children =
        {
            Ui.Text("Groups", 13, FontWeights.SemiBold, Ui.Secondary),
        } };
        var edit = AISummaryBox.Link("Edit", null, () => EditGroups(window));
        edit.HorizontalAlignment = HorizontalAlignment.Right;
        head.Children.Add(edit);
        var rows = groups.Select<TriageGroup, FrameworkElement>(group =>
        {
            var panel = new StackPanel { Spacing = 3, Padding = new Thickness(12, 8, 12, 8) };
            panel.Children.Add(Ui.Text(group.Name, 13));
            var criteria = Ui.Text(group.Criteria, 12, null, Ui.Secondary);
            criteria.TextWrapping = TextWrapping.Wrap;
            criteria.MaxLines = 2;
            criteria.TextTrimming = TextTrimming.CharacterEllipsis;
            panel.Children.Add(criteria);
            return panel;
        }).ToArray();
        // The footnote changes with whether a classifier route is set.
        return Section(head, Card(rows), Footnote(EmailClassifier.CurrentRoute == null
            ? "Sorting needs a classifier. Without it, Obdevel sorts what it can on this PC by its own rules, and the rest shows under Other."
            : "Each email goes in the group whose description fits it best, in this order on Home.", false));
    }

    // Edits the groups over the classifier that sets the task: every group has a
    // distinct name and what belongs in it. Add starts a blank group, Done saves.
    static async Task EditGroups(SettingsWindow window)
    {
        // The dialog works on a draft list and tracks the chosen group by name, so names must stay
        // unique; Add ensures this for the groups it creates. draft[0] requires at least one
        // group.
        List<TriageGroup> draft = TriageGroup.Current;
        string picked = draft[0].Name;
        var list = new StackPanel();
        var description = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13,
            Height = 92,
        };
        // render() refers to delete and must only run after delete is assigned below; the first
        // render() call comes after that.
        Button delete = null!;
        StackPanel page = null!;
        // Writes the description box back into the chosen group. The group is a record, so `with`
        // replaces it in the list. This must run before the chosen group changes, or the text
        // typed for it is lost.
        void commit()
        {
            var current = draft.FindIndex(g => g.Name == picked);
            if (current >= 0) draft[current] = draft[current] with { Criteria = description.Text.Trim() };
        }
        // Rebuilds the group list with the chosen group in bold, then loads its description.
        // Deleting is allowed only while more than one group remains.
        void render()
        {
            list.Children.Clear();
            foreach (var group in draft)
            {
                bool on = group.Name == picked;
                var button = new PlainButton(on)
                {
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Padding = new Thickness(8, 5, 8, 5),
                };
                button.Content = Ui.Text(group.Name, 12.5, on ? FontWeights.SemiBold : null);
                var bound = group;
                // Clicking a group saves the current description first, then switches to that
                // group and redraws.
                button.Click += (_, _) => { commit(); picked = bound.Name; render(); };
                list.Children.Add(button);
            }
            var chosen = draft.FirstOrDefault(g => g.Name == picked);
            description.Text = chosen?.Criteria ?? "";
            delete.IsEnabled = draft.Count > 1;
        }
        var dialog = new ContentDialog
        {
            Title = "Mail groups",
            PrimaryButtonText = "Done",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = window.Content.XamlRoot,
        };
        var add = new Button { Content = "Add Group" };
        add.Click += (_, _) =>
        {
            // New groups are named "New group", then "New group 2", "New group 3" and so on:
            // copies starts at 1 and is raised before use, so the first taken name leads to 2.
            commit();
            string baseName = "New group";
            string name = baseName;
            int copies = 1;
            while (draft.Any(g => g.Name == name)) name = $"{baseName} {++copies}";
            // A new group gets a fresh id in Guid "N" form and an empty description.
            draft.Add(new TriageGroup(Guid.NewGuid().ToString("N"), name, "", false));
            picked = name;
            render();
        };
        delete = new Button { Content = "Delete Group" };
        delete.Click += (_, _) =>
        {
            // Deleting removes the chosen group without saving its text, since it is gone, and
            // then picks the first group that remains.
            if (draft.Count <= 1) return;
            draft.RemoveAll(g => g.Name == picked);
            picked = draft[0].Name;
            render();
        };
        var buttons = Inline(add, delete);
        buttons.Padding = new Thickness(0, 6, 0, 0);
        page = new StackPanel { Width = 460, Children = { Note("One group per email. Obdevel puts each email in the group whose description fits it best, in this order on Home. \"Other\" takes what nothing here fits, and stays where it is."), SettingsSections.GroupOnCard(new ScrollViewer { Content = list, Height = 130, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Padding = new Thickness(4) }) } };
        // The note about local sorting appears only when no classifier route is set.
        if (EmailClassifier.CurrentRoute == null) page.Children.Add(Note("Sorting runs locally too, so Apple Intelligence, Ollama and LM Studio all work."));
        page.Children.Add(buttons);
        page.Children.Add(Group("DESCRIPTION", Card(new FrameworkElement[]
        {
            Row(null, null, "Lives in", null, description),
        }), "What should this group hold, in plain words? The whole description. Obdevel puts each email in the group whose description fits it best. Mail that fits none stays under \"Other\".", false));
        dialog.Content = new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(8) };
        render();
        // Cancel, or closing the dialog, returns without saving, so the draft is dropped. Done
        // saves the last edit, stores the groups and clears the sorting so mail is sorted again
        // under the new groups.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        commit();
        TriageGroup.Save(draft);
        MailTriage.Shared.ForgetSorting();
    }

    // The Folders section: every folder on the chosen account with its checkbox,
    // a search box that filters by name, and a footer with the count, Refresh
    // and New Folder.
    static FrameworkElement Folders(SettingsWindow window)
    {
        // Uses the remembered account if it still exists and otherwise the first one. With no
        // accounts, the page shows only a note.
        var accounts = AccountStore.Shared.Accounts;
        var account = accounts.FirstOrDefault(a => a.Id == foldersAccountId) ?? accounts.FirstOrDefault();
        if (account == null)
            return Page(SettingsSection.Folders, Group(null, Card(Note("Add an account to see its folders here."))));

        // Selected folder paths belong to one account, so moving to another account clears them.
        if (foldersAccountId != account.Id)
        {
            foldersAccountId = account.Id;
            selectedFolders.Clear();
        }

        var id = account.Id;
        var tree = MailFolders.Tree(id);
        var visibility = FolderVisibility.Shared;
        // The checkbox holds only the folders this account still has.
        selectedFolders.IntersectWith(tree.Select(n => n.Path));
        // Folders that are hidden feed both the row icons and the "hidden from the sidebar" count.
        var hidden = tree.Where(n => visibility.IsHidden(n.Path, id)).Select(n => n.Path).ToHashSet();
        var pages = new List<FrameworkElement>();

        // The master switch: off, the whole Folders section leaves the sidebar,
        // whatever the per-folder eyes say (and comes back remembering them).
        pages.Add(Group(null, Card(Row(null, null, "Show Folders in the sidebar",
            "Off, the whole Folders section is gone from the sidebar. Folders still sync and stay in Move To.",
            Switch(FolderVisibility.ShowsSection, on => FolderVisibility.ShowsSection = on)))));

        // The picker only appears with a second account.
        var rows = new List<FrameworkElement>();
        if (accounts.Count > 1)
        {
            var picker = new ComboBox { Width = 240, FontSize = 13 };
            foreach (var a in accounts)
                picker.Items.Add(new ComboBoxItem { Content = a.Email, Tag = a.Id });
            // The initial selection is set before the handler is attached, so it doesn't trigger a
            // rebuild.
            picker.SelectedIndex = accounts.ToList().FindIndex(a => a.Id == id);
            picker.SelectionChanged += (_, _) =>
            {
                // Each item's Tag holds the account's Guid; choosing an item switches accounts,
                // clears the selection and rebuilds.
                if (picker.SelectedItem is ComboBoxItem { Tag: Guid picked })
                {
                    foldersAccountId = picked;
                    selectedFolders.Clear();
                    window.Refresh();
                }
            };
            rows.Add(Row(null, null, "Account", null, picker));
        }

        // A live search box: the list filters as you type.
        var search = new TextBox
        {
            Text = foldersSearch,
            PlaceholderText = tree.Count == 1 ? "Search 1 folder" : $"Search {tree.Count} folders",
            FontSize = 13,
            Margin = new Thickness(12, 8, 12, 8),
        };
        rows.Add(search);
        // For example, 12 folders with 3 hidden read "12 folders, 3 hidden from the sidebar".
        var footnote = tree.Count == 1 ? "1 folder" : $"{tree.Count} folders";
        if (hidden.Count > 0) footnote += $", {hidden.Count} hidden from the sidebar";
        var refresh = Button("Refresh", () => { }, RefreshIcon);
        // Starts the load without waiting, and redraws now with what is there.
        refresh.Click += (_, _) => { _ = MailboxStore.Shared.Refresh(account); window.Refresh(); };
        var newFolder = Button("New Folder", () => _ = ShowFolderDialog(null, null, account, window), FolderPlusIcon);
        pages.Add(GroupWithFooter(null, Card(rows.ToArray()), footnote, refresh, newFolder));

        // With folders selected, a bar acts on all of them.
        if (selectedFolders.Count > 0)
        {
            var heading = Ui.Text($"{selectedFolders.Count} selected", 13, FontWeights.SemiBold);
            var bar = new Grid { Padding = new Thickness(12, 8, 12, 8), ColumnSpacing = 8 };
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            heading.VerticalAlignment = VerticalAlignment.Center;
            bar.Children.Add(heading);
            var controls = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            // Showing or hiding applies to every selected folder on this account, then clears the
            // selection.
            controls.Children.Add(IconButton(EyeIcon, "Show in Sidebar",
                () => { FolderVisibility.Shared.SetHidden(false, selectedFolders, id); selectedFolders.Clear(); window.Refresh(); }));
            controls.Children.Add(IconButton(EyeSlashIcon, "Hide from Sidebar",
                () => { FolderVisibility.Shared.SetHidden(true, selectedFolders, id); selectedFolders.Clear(); window.Refresh(); }));
            // Delete passes ToList's new list, so clearing selectedFolders later doesn't change
            // what the confirmation acts on.
            controls.Children.Add(RedButton("Delete", () => _ = ConfirmDeleteFolders(window, account, selectedFolders.ToList()), TrashIcon));
            controls.Children.Add(Button("Deselect", () => { selectedFolders.Clear(); window.Refresh(); }, "M6,6 L18,18 M18,6 L6,18"));
            Grid.SetColumn(controls, 1);
            bar.Children.Add(controls);
            pages.Add(Group(null, Card(bar), null));
        }

        var list = new StackPanel();
        // The note has text only when the account has no folders; otherwise it stays empty.
        var empty = Note(tree.Count == 0 ? "This account has no folders of its own yet." : "");
        list.Children.Add(empty);
        var folderRows = new List<(FolderNode node, FrameworkElement row, TextBlock filter)>();
        foreach (var node in tree)
        {
            // FolderRow returns the row and a TextBlock. This builder uses only the row, to hide
            // or show it during search.
            var (row, filter) = FolderRow(node, hidden.Contains(node.Path), window, account);
            folderRows.Add((node, row, filter));
            list.Children.Add(row);
        }

        // "Select All" is a link-styled text button that toggles based on the
        // current state: selecting every shown folder, or clearing everything.
        var selectAll = Ui.Text("", 13, null, Ui.Accent);
        var selectAllButton = new Onboarding.PlainButton(true)
        {
            Content = selectAll,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 0, 10, 0),
        };
        // Pressed dims the link to 0.55 opacity, hover to 0.8; otherwise it is fully opaque.
        selectAllButton.Draw = (running, hovered, pressed) =>
            selectAll.Opacity = pressed ? 0.55 : hovered ? 0.8 : 1;
        selectAllButton.Click += (_, _) =>
        {
            if (selectedFolders.Count > 0)
            {
                selectedFolders.Clear();
            }
            else
            {
                // Select All adds only rows the current search leaves visible, so a filtered list
                // selects only its matches.
                foreach (var rowEntry in folderRows)
                    if (!rowEntry.row.Visibility.Equals(Visibility.Collapsed))
                        selectedFolders.Add(rowEntry.node.Path);
            }

            // The rebuild redraws the checkboxes, the action bar and this link's text from the new
            // selection.
            window.Refresh();
        };
        // Saves the query, then keeps rows whose full path contains the trimmed text, ignoring
        // case; an empty query shows every row.
        void filterFolderRows()
        {
            foldersSearch = search.Text;
            var query = search.Text.Trim();
            foreach (var (node, row, _) in folderRows)
                row.Visibility = query.Length == 0 || node.Path.Contains(query, StringComparison.OrdinalIgnoreCase)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            // The link text depends on the selection alone, not on the filter. Any selection,
            // visible or not, makes it Deselect All.
            selectAll.Text = selectedFolders.Count > 0 ? "Deselect All" : "Select All";
        }
        search.TextChanged += (_, _) => filterFolderRows();
        // Running the filter once applies a saved query right after each rebuild.
        filterFolderRows();

        var head = new Grid { Margin = new Thickness(10, 0, 0, 0) };
        head.Children.Add(Ui.Text("Folders", 13, FontWeights.SemiBold, Ui.Secondary));
        head.Children.Add(selectAllButton);
        // Only the list goes inside the shade; the heading sits above it.
        var card = (StackPanel)Group(null, new Border
        {
            CornerRadius = new CornerRadius(12),
            Background = Ui.Brush(CardColor),
            Child = list,
        }, account.Provider is MailProvider.Google
            ? "On Gmail, folders are labels: renaming or deleting one here changes it in Gmail too. Hidden folders still sync and stay in Move To."
            : "Changes are made on the mail server, so other mail apps see them too. Hidden folders still sync and stay in Move To.");
        card.Children.Insert(0, head);
        pages.Add(card);

        return Page(SettingsSection.Folders, [.. pages]);
    }
}
