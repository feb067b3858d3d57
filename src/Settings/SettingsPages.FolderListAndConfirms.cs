using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Obdevel.Platform.Backups;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Obdevel.Settings;

internal static partial class SettingsPages
{
    private sealed partial class FolderList
    {
        public SettingsWindow window;
        public List<FolderNode> tree;
        public List<(FolderNode, FrameworkElement, TextBlock)> rows = new();
        public FrameworkElement empty;
        public TextBlock selectAll;
        public PlainButton selectAllButton;
        public TextBox search;

        internal List<FolderNode> VisibleNodes() =>
            rows.Where(r => r.Item2.Visibility == Visibility.Visible).Select(r => r.Item1).ToList();

        internal bool AllVisibleSelected()
        {
            var visible = VisibleNodes();
            // A list with no visible rows counts as not all selected, so an empty filter result
            // reads "Select All" rather than "Deselect All".
            if (visible != null && visible.Count > 0) return visible.All(n => selectedFolders.Contains(n.Path));
            return false;
        }

        internal void SelectAllClicked(object sender, RoutedEventArgs e)
        {
            var paths = VisibleNodes().Select(n => n.Path).ToList();
            // Acts as a toggle over the visible rows only. When every visible folder is already
            // selected, those paths are removed. Otherwise they are added, and selections hidden
            // by the search stay as they were.
            if (AllVisibleSelected()) selectedFolders.ExceptWith(paths);
            else selectedFolders.UnionWith(paths);
            window.Refresh();
        }

        internal void ApplySearch()
        {
            var query = foldersSearch.Trim();
            foreach (var (node, row, path) in rows)
            {
                // An empty or all-whitespace query shows every row. Otherwise rows match by name,
                // ignoring case under the current culture.
                var matches = query.Length == 0 || node.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase);
                row.Visibility = matches ? Visibility.Visible : Visibility.Collapsed;
                // Tree indentation only makes sense in the unfiltered tree. For example, a depth 2
                // node sits 36 px in with no query and flush left while filtering.
                row.Margin = new Thickness(query.Length == 0 ? node.Depth * 18 : 0, 0, 0, 0);
                // While filtering, the full path is shown for nested folders so rows with the same
                // name can be told apart. Top-level folders never show it.
                path.Visibility = query.Length > 0 && node.Components.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
            }
            var anyVisible = rows.Any(r => r.Item2.Visibility == Visibility.Visible);
            // The no-match message is only used when the account has folders at all, so an account
            // without folders doesn't get a "no folders match" text.
            if (tree.Count > 0)
            {
                ((TextBlock)(object)empty).Text = "No folders match “" + query + "”.";
                empty.Visibility = anyVisible ? Visibility.Collapsed : Visibility.Visible;
            }
            // Relabel after visibility changes, because the selection state depends on which rows
            // are now visible.
            selectAll.Text = AllVisibleSelected() ? "Deselect All" : "Select All";
            selectAllButton.Visibility = anyVisible ? Visibility.Visible : Visibility.Collapsed;
        }

        internal void SearchChanged(object sender, TextChangedEventArgs e)
        {
            foldersSearch = search.Text;
            ApplySearch();
        }
    }

    /// <summary>
    /// Per-account picker state for the folder list. Switching accounts resets the search text and
    /// the selection, because selected paths belong to the previous account.
    /// </summary>
    private sealed class AccountPicker
    {
        public ComboBox picker;
        public FolderList folders;

        internal void SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Fires only when the picked account really changes, so re-selecting the current
            // account keeps the search and the selection.
            if (picker.SelectedItem is ComboBoxItem { Tag: Guid id } && foldersAccountId != id)
            {
                foldersAccountId = id;
                foldersSearch = "";
                selectedFolders.Clear();
                folders.window.Refresh();
            }
        }
    }

    // Named apart from FolderRow, the row builder in SettingsPages.FolderRowsAndLabels.cs: one type can't hold both.
    private sealed class FolderRowActions
    {
        public CheckBox check;
        public FolderNode node;
        public SettingsWindow window;
        public Guid id;
        public bool isHidden;
        public MailAccount account;
        public bool isHiddenByParent;
        public PlainButton more;

        internal void CheckChanged(object sender, RoutedEventArgs e)
        {
            // A null (indeterminate) check state counts as unchecked and removes the path.
            if (check.IsChecked.GetValueOrDefault()) selectedFolders.Add(node.Path);
            else selectedFolders.Remove(node.Path);
            window.Refresh();
        }

        internal void SetHidden(bool hide)
        {
            FolderVisibility.Shared.SetHidden(hide, new[] { node.Path }, id);
            window.Refresh();
        }

        internal void ToggleHidden() => SetHidden(!isHidden);

        internal MenuFlyout Menu()
        {
            var menu = new MenuFlyout();
            MenuItem(menu, "Rename or Move", () => _ = ShowFolderDialog(node.Path, null, account, window), false, true);
            MenuItem(menu, "New Folder Inside", () => _ = ShowFolderDialog(null, node.Path, account, window), false, true);
            menu.Items.Add(new MenuFlyoutSeparator());
            // A folder hidden because its parent is hidden can't be shown on its own, so "Show in
            // Sidebar" is disabled in that case.
            if (isHidden) MenuItem(menu, "Show in Sidebar", () => SetHidden(false), false, !isHiddenByParent);
            else MenuItem(menu, "Hide from Sidebar", () => SetHidden(true), false, true);
            menu.Items.Add(new MenuFlyoutSeparator());
            MenuItem(menu, "Delete", () => ConfirmDeleteFolders(window, account, new List<string> { node.Path }), false, true);
            return menu;
        }

        internal void ShowMenu() =>
            Menu().ShowAt(more, new FlyoutShowOptions { Placement = FlyoutPlacementMode.BottomEdgeAlignedRight });
    }

    private sealed class FolderEditor
    {
        public string? editing;
        public string delimiter;
        public string? parent;
        public ComboBox inside;
        public TextBox name;
        public Guid id;
        public TextBlock problemText;
        public ContentDialog dialog;
        public MailAccount account;

        /// <summary>
        /// While renaming, the folder itself and anything under it can't be the new parent.
        /// Otherwise a folder could be moved inside itself.
        /// </summary>
        internal bool CanHold(FolderNode n) => editing == null || !MailFolders.IsFolder(n.Path, editing, delimiter);

        internal bool IsParent(FolderNode n) => n.Path == parent;

        internal string? ChosenParent() => (inside.SelectedItem as ComboBoxItem)?.Tag as string;

        internal string? Problem() => MailFolders.NameProblem(name.Text, ChosenParent(), id, editing);

        internal void UpdateProblem()
        {
            var problem = Problem();
            problemText.Text = problem ?? "";
            problemText.Visibility = string.IsNullOrEmpty(problem) ? Visibility.Collapsed : Visibility.Visible;
            // Save is enabled only when there is no problem. An empty problem string hides the
            // message but still blocks saving.
            dialog.IsPrimaryButtonEnabled = problem == null;
        }

        internal void NameChanged(object sender, TextChangedEventArgs e) => UpdateProblem();

        internal void InsideChanged(object sender, SelectionChangedEventArgs e) => UpdateProblem();

        internal async void PrimaryClicked(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            // Checked again on click, because the name or parent may have changed since the button
            // was last enabled.
            if (Problem() != null)
            {
                args.Cancel = true;
                return;
            }
            // The deferral keeps the dialog open while the rename or create runs. Disabling the
            // button stops a second click from starting another save.
            var deferral = args.GetDeferral();
            dialog.IsPrimaryButtonEnabled = false;
            bool saved;
            if (editing != null) saved = await MailFolders.Rename(editing, MailFolders.PathFor(name.Text, ChosenParent(), id), account);
            else saved = await MailFolders.Create(name.Text, ChosenParent(), account);
            // A failed save keeps the dialog open and lets the user try again.
            if (!saved)
            {
                args.Cancel = true;
                dialog.IsPrimaryButtonEnabled = true;
            }
            deferral.Complete();
        }

        internal void Opened(ContentDialog sender, ContentDialogOpenedEventArgs e) => name.Focus(FocusState.Programmatic);
    }

    static async Task ChooseBackupFolder(SettingsWindow window)
    {
        try
        {
            var picker = new FolderPicker { SuggestedStartLocation = PickerLocationId.DocumentsLibrary, CommitButtonText = "Choose", FileTypeFilter = { "*" } };
            // A desktop WinUI app has to give the picker its window handle before showing it.
            InitializeWithWindow.Initialize(picker, window.Handle);
            var folder = await picker.PickSingleFolderAsync();
            // A null folder means the user cancelled, and the current backup folder stays as it
            // was.
            if (folder != null)
            {
                BackupFolder.Set(folder.Path);
                backupProblem = null;
                window.Refresh();
            }
        }
        catch (Exception)
        {
        }
    }

#if false // a second copy of Confirm (SettingsPages.DevicesAndLayoutPage.cs), which is the one built
    static async Task<bool> Confirm(XamlRoot? root, string message, string title, string primary)
    {
        // With no XAML root the dialog can't be shown, so the answer is treated as "no".
        if (root == null) return false;
        var text = Ui.Text(message, 13, null, Ui.Secondary, null);
        text.TextWrapping = TextWrapping.Wrap;
        // The default button is Cancel, so pressing Enter doesn't confirm by accident.
        var result = await new ContentDialog { XamlRoot = root, Title = title, Content = text, PrimaryButtonText = primary, CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Close, RequestedTheme = Look.ElementTheme }.ShowAsync();
        return result == ContentDialogResult.Primary;
    }
#endif

    static async Task DeactivateThisDevice(SettingsWindow window)
    {
        var result = await new ContentDialog { XamlRoot = window.PageRoot, Title = "Deactivate Obdevel.email on this PC?", Content = "You can activate this PC again later with the same key.", PrimaryButtonText = "Deactivate", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Close, RequestedTheme = Look.ElementTheme }.ShowAsync();
        if (result != ContentDialogResult.Primary) return;
        // The task is started before the first refresh, so the page can show that deactivation is
        // in progress. The device list is reset and the page refreshed again only after it
        // finishes.
        var deactivation = LicenseManager.Shared.Deactivate();
        window.Refresh();
        await deactivation;
        LicenseDevices.Reset();
        window.Refresh();
    }

    static async Task DeactivateDevice(SettingsWindow window, LicenseDevice device)
    {
        var result = await new ContentDialog { XamlRoot = window.PageRoot, Title = $"Deactivate {App} on {device.Name}?", Content = "That device stops working with this key until it's activated again.", PrimaryButtonText = "Deactivate", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Close, RequestedTheme = Look.ElementTheme }.ShowAsync();
        if (result != ContentDialogResult.Primary) return;
        await LicenseDevices.Deactivate(device);
    }

    static async Task ConfirmDeleteTab(SettingsWindow window, CustomInboxTab tab)
    {
        var result = await new ContentDialog { XamlRoot = window.PageRoot, RequestedTheme = Look.ElementTheme, Title = "Delete “" + tab.Name + "”?", Content = "Its mail goes back to Obdevel's tabs. Its labels stay on the mail.", PrimaryButtonText = "Delete Tab", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Close }.ShowAsync();
        if (result == ContentDialogResult.Primary)
        {
            InboxTabs.Delete(tab);
            window.Refresh();
        }
    }

    static async Task ConfirmRemoveAccount(SettingsWindow window, MailAccount account)
    {
        var result = await new ContentDialog { XamlRoot = window.PageRoot, Title = "Remove " + account.Email + "?", Content = "Its mail stays on the server. You can add the account again at any time.", PrimaryButtonText = "Remove Account", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Close, RequestedTheme = Look.ElementTheme }.ShowAsync();
        if (result == ContentDialogResult.Primary) AccountStore.Shared.Remove(account);
    }
}
