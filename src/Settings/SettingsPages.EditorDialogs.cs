/*
 * Builds the settings dialogs that edit triage groups, an account's sign-in servers, custom inbox
 * tabs and new rule folders, plus a background lookup of models offered by the custom AI endpoint.
 * Each dialog builds its controls in code and shows a ContentDialog on window.PageRoot in the
 * current theme. On the primary result it writes through the matching store and calls
 * window.Refresh so the page redraws. Enabling the primary button tracks validation as the person
 * types, and each dialog checks again after closing before saving. The model lookup shares
 * customLookup and customModels across calls so that only the newest lookup can update the page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;
using Obdevel.Mail;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Obdevel.Platform.AI;

namespace Obdevel.Settings;

internal static partial class SettingsPages
{
    /// <summary>Group description editor.</summary>
    public static async Task AddGroups(SettingsWindow window)
    {
        // A separate list, so that reordering, adding and removing groups affect only this list
        // until Save passes it to TriageGroup.Save.
        var groups = TriageGroup.Current.ToList();
        var list = new StackPanel { Spacing = 10 };
        var problem = Onboarding.Ui.Text("", 12.5, Color: Onboarding.Ui.ErrorText);
        problem.TextWrapping = TextWrapping.Wrap;
        // These three lists run parallel to groups: box i belongs to group i. ApplyNames and
        // ReadProblem depend on that, and Rebuild is what keeps the lists aligned.
        var names = new List<TextBox>();
        var descriptions = new List<TextBox>();
        var keywords = new List<TextBox>();

        // Declared before the local functions because UpdateState reads them, and it can run from
        // Rebuild before the buttons and dialog exist, so it skips any that are still null.
        Button? add = null;
        Button? restore = null;
        ContentDialog? dialog = null;

        // Throws away every row and builds them again from groups, so any change to the list's
        // shape must first copy typed text back with ApplyNames.
        void Rebuild()
        {
            list.Children.Clear();
            names.Clear();
            descriptions.Clear();
            keywords.Clear();
            for (int i = 0; i < groups.Count; i++)
            {
                // A per-row copy of the index, so each button's closure swaps or removes its own
                // row rather than the loop's final value.
                int at = i;
                var name = new TextBox { Text = groups[i].Name, Width = 130 };
                name.TextChanged += (_, _) => UpdateState();

                var move = Button("▲", () =>
                {
                    // Saves the boxes' text into the group objects first, or edits made since the
                    // last rebuild would vanish when the rows are recreated from the objects.
                    ApplyNames();
                    (groups[at], groups[at - 1]) = (groups[at - 1], groups[at]);
                    Rebuild();
                }, noLook: true);
                move.Width = 32;
                // The first row has no row above it, so groups[at - 1] would be out of range.
                move.IsEnabled = at > 0;
                var moveDown = Button("▼", () =>
                {
                    ApplyNames();
                    (groups[at], groups[at + 1]) = (groups[at + 1], groups[at]);
                    Rebuild();
                }, noLook: true);
                moveDown.Width = 32;
                // The last row likewise has nothing below it to swap with.
                moveDown.IsEnabled = at < groups.Count - 1;
                var remove = TextButton("Remove", () =>
                {
                    ApplyNames();
                    groups.RemoveAt(at);
                    Rebuild();
                }, Onboarding.Ui.Red);

                static TextBlock cap(string s) => Onboarding.Ui.Text(s, 11.5, Color: Onboarding.Ui.Secondary);
                var header = new Grid { ColumnSpacing = 12 };
                header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
                header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                TextBlock caption;
                // A caption header is added before every row, so each group shows its own column
                // labels.
                header.Children.Add(caption = cap("What it is called"));
                Grid.SetColumn(caption, 0);
                header.Children.Add(caption = cap("Files mail under"));
                Grid.SetColumn(caption, 1);
                header.Children.Add(caption = cap("How it decides"));
                Grid.SetColumn(caption, 2);

                var who = new TextBox { Text = groups[i].Description, AcceptsReturn = true,
                    TextWrapping = TextWrapping.Wrap, Height = 66, FontSize = 12.5 };
                // The keyword box scrolls inside a viewer capped at 66, matching the description
                // box's height so the columns line up.
                var tags = new ScrollViewer
                {
                    Content = new TextBox
                    {
                        Text = string.Join(", ", groups[i].KeywordList),
                        PlaceholderText = "invoice, newsletter, unsubscribe",
                        FontSize = 12.5,
                    },
                    MaxHeight = 66,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                };
                who.TextChanged += (_, _) => UpdateState();
                ((TextBox)tags.Content).TextChanged += (_, _) => UpdateState();
                names.Add(name);
                descriptions.Add(who);
                keywords.Add((TextBox)tags.Content);

                var body = new Grid { ColumnSpacing = 12 };
                body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
                body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                body.Children.Add(name);
                Grid.SetColumn(name, 0);
                body.Children.Add(who);
                Grid.SetColumn(who, 1);
                body.Children.Add(tags);
                Grid.SetColumn(tags, 2);

                var row = new Grid { ColumnSpacing = 6, RowSpacing = 4, Padding = new Thickness(4, 8, 4, 8) };
                row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.Children.Add(body);
                Grid.SetRow(body, 0);
                Grid.SetColumnSpan(body, 2);
                var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, 4, 0, 0) };
                bar.Children.Add(move);
                bar.Children.Add(moveDown);
                bar.Children.Add(remove);
                row.Children.Add(bar);
                Grid.SetRow(bar, 1);
                Grid.SetColumn(bar, 1);
                list.Children.Add(header);
                list.Children.Add(row);
            }
            // Runs after every rebuild so the problem text and button states reflect the new list.
            UpdateState();
        }

        // Save is enabled only while ReadProblem finds nothing. Add stays enabled below
        // TriageGroup.MaximumGroups, and Restore stays enabled while groups differs from
        // TriageGroup.Default by SequenceEqual.
        void UpdateState()
        {
            problem.Text = ReadProblem() ?? "";
            if (dialog is not null) dialog.IsPrimaryButtonEnabled = problem.Text.Length == 0;
            if (add is not null) add.IsEnabled = groups.Count < TriageGroup.MaximumGroups;
            if (restore is not null) restore.IsEnabled = !System.Linq.Enumerable.SequenceEqual(groups, TriageGroup.Default);
        }

        // The description that is wrong, or null while they all make sense.
        string? ReadProblem() =>
            TriageGroup.Check(descriptions.Select(w => w.Text).ToList(), keywords.Select(w => w.Text).ToList());

        // Copies each box's text into the group at the same index. It assumes the box lists match
        // groups in length and order.
        void ApplyNames()
        {
            for (int i = 0; i < groups.Count; i++)
            {
                groups[i].Name = names[i].Text;
                groups[i].Description = descriptions[i].Text;
                groups[i].Keywords = keywords[i].Text;
            }
        }

        // Trims descriptions and cleans keywords per group. For example, " Invoice, invoice,, News
        // " splits to four pieces, trims and lowercases them to "invoice", "invoice", "", "news",
        // drops the empty piece and the repeat, and becomes "invoice, news". The HashSet is new
        // for each group, so duplicates are removed only within one group.
        List<TriageGroup> Normalised()
        {
            ApplyNames();
            for (int i = 0; i < groups.Count; i++)
            {
                var own = descriptions[i].Text.Trim();
                var seen = new HashSet<string>();
                groups[i].Keywords = string.Join(", ", keywords[i].Text.Split(',').Select(s => s.Trim().ToLowerInvariant())
                    .Where(s => s.Length > 0 && seen.Add(s)));
                groups[i].Description = own;
            }
            return groups;
        }

        // The maximum is checked again here as well as through the button's IsEnabled.
        add = Button("Add Group", () => { if (groups.Count < TriageGroup.MaximumGroups) { ApplyNames(); groups.Add(new TriageGroup { Name = "New Group", Description = "" }); Rebuild(); } });
        // Copies each default field into a new TriageGroup so later edits change the copies, not
        // TriageGroup.Default; unsaved edits in the boxes are discarded.
        restore = Button("Restore Defaults", () => { groups = TriageGroup.Default.Select(g => new TriageGroup { Id = g.Id, Name = g.Name, Description = g.Description, Keywords = g.Keywords, AutoMove = g.AutoMove }).ToList(); Rebuild(); });
        var intro = Onboarding.Ui.Text("Each email goes in the group whose description fits it best. Describe what belongs in each one, as you'd tell a person sorting your mail. Changing them sorts your Inbox again.",
            12.5, Color: Onboarding.Ui.Secondary);
        intro.TextWrapping = TextWrapping.Wrap;
        var content = new StackPanel { Spacing = 12, Width = 540 };
        content.Children.Add(intro);
        content.Children.Add(new ScrollViewer
        {
            Content = list, MaxHeight = 420,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(0, 0, 12, 0),
        });
        content.Children.Add(problem);
        content.Children.Add(Inline(add, restore));

        // Created after the local functions but before Rebuild, so the first UpdateState can
        // already set IsPrimaryButtonEnabled.
        dialog = new ContentDialog
        {
            XamlRoot = window.PageRoot,
            Title = "Groups", Content = content,
            PrimaryButtonText = "Save", CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            RequestedTheme = Platform.Look.ElementTheme,
        };
        // Raises the dialog's width limit so the 540-wide content fits.
        dialog.Resources["ContentDialogMaxWidth"] = 640.0;
        Rebuild();
        // The descriptions are checked once more before saving; Normalised is applied only on this
        // path.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary && ReadProblem() is null)
        {
            // Sorting is forgotten only when Save reports success, while the page refreshes either
            // way.
            if (TriageGroup.Save(Normalised()))
                MailTriage.Shared.ForgetSorting();
            window.Refresh();
        }
    }

    /// <summary>
    /// Lets the person change the username, password and servers an account
    /// signs in with. The servers are checked before the dialog closes.
    /// </summary>
    public static async Task EditServers(SettingsWindow window, MailAccount account)
    {
        var username = new TextBox { Header = "Username", Text = account.Username };
        // Google accounts are asked for an app password; the field starts empty with "Unchanged"
        // as its placeholder.
        var password = new PasswordBox { Header = account.Provider == AccountProvider.Google ? "App password" : "Password", PlaceholderText = "Unchanged" };
        var inHost = new TextBox { Header = "Incoming server (IMAP)", Text = account.Incoming.Host };
        var inPort = new NumberBox { Header = "Port", Value = account.Incoming.Port, Width = 110, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Hidden };
        var outHost = new TextBox { Header = "Outgoing server (SMTP)", Text = account.Outgoing.Host };
        var outPort = new NumberBox { Header = "Port", Value = account.Outgoing.Port, Width = 110, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Hidden };
        var error = Onboarding.Ui.Text("", 12, Color: Onboarding.Ui.ErrorText);
        error.TextWrapping = TextWrapping.Wrap;

        var content = new StackPanel { Spacing = 12, Width = 380, Children = {
            username, password, Port(inHost, inPort), Port(outHost, outPort), error } };
        var dialog = new ContentDialog
        {
            XamlRoot = window.PageRoot,
            Title = "Edit Account", Content = content,
            PrimaryButtonText = "Save", CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            RequestedTheme = Platform.Look.ElementTheme,
        };
        // The deferral keeps the dialog open while the servers are checked; setting args.Cancel
        // keeps it open after a failure so the error stays visible.
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            var deferral = args.GetDeferral();
            // Disabled during the check so Save cannot start a second check before the first one
            // finishes.
            dialog.IsPrimaryButtonEnabled = false;
            error.Text = "Checking the servers…";

            var incoming = new ServerConfig(inHost.Text.Trim(), (int)inPort.Value);
            var outgoing = new ServerConfig(outHost.Text.Trim(), (int)outPort.Value);
            // An empty host skips UpdateSignIn, and the message then falls back to "Enter both
            // servers." when the store has no error of its own.
            bool ok = incoming.Host.Length > 0 && outgoing.Host.Length > 0;
            if (ok)
                ok = await AccountStore.Shared.UpdateSignIn(account, username.Text, password.Password, incoming, outgoing);
            if (!ok)
            {
                error.Text = AccountStore.Shared.ErrorMessage ?? "Enter both servers.";
                args.Cancel = true;
            }
            dialog.IsPrimaryButtonEnabled = true;
            deferral.Complete();
        };

        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            window.Refresh();
        // The store's error is cleared however the dialog closed, so a later dialog does not start
        // with an old message.
        AccountStore.Shared.ClearError();
    }

    /// <summary>
    /// The dialog that makes a custom inbox tab out of labels, or edits one.
    /// </summary>
    public static async Task AddTab(SettingsWindow window, CustomInboxTab tab, bool isNew)
    {
        // Colour, symbol and label choices are written to tab as soon as they are clicked; only
        // the name waits until Save.
        var content = new StackPanel { Spacing = 18, Width = 380 };

        var name = new TextBox { Text = tab.Name, PlaceholderText = "e.g. Work, Clients, School", FontSize = 13 };
        content.Children.Add(Field("Name", name));

        var colors = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var symbols = new VariableSizedWrapGrid { Orientation = Orientation.Horizontal, MaximumRowsOrColumns = 8,
            ItemWidth = 36, ItemHeight = 36 };
        // Redraws all swatches after a pick, so only the chosen colour gets the 2-pixel outline.
        // Its own click handler calls it again.
        void Colors()
        {
            colors.Children.Clear();
            foreach (var colour in new[] { "gray", "red", "orange", "yellow", "green", "teal", "blue", "purple" })
            {
                var swatch = new Ellipse
                {
                    Width = 18, Height = 18,
                    Fill = Onboarding.Ui.Brush(colour),
                    Stroke = new SolidColorBrush(Platform.Look.ElementTheme == ElementTheme.Dark ? Color.FromArgb(255, 255, 255, 255) : Color.FromArgb(255, 0, 0, 0)),
                    StrokeThickness = tab.Colour == colour ? 2 : 0,
                    Margin = new Thickness(2),
                };
                string chosen = colour;
                // Marking the press handled keeps it from also reaching the controls underneath.
                swatch.PointerPressed += (_, e) => { tab.Colour = chosen; Colors(); e.Handled = true; };
                colors.Children.Add(new Grid { Children = { swatch } });
            }
        }
        void Symbols()
        {
            symbols.Children.Clear();
            foreach (var symbol in ObdevelIcons.Chosen)
            {
                var picture = ObdevelIcons.View(symbol, 16, new SolidColorBrush(Color.FromArgb(255, 96, 88, 80)));
                // Choosing a symbol rebuilds the grid so the bordered cell moves to the new
                // choice.
                picture.PointerPressed += (_, e) => { tab.Symbol = symbol; Symbols(); e.Handled = true; };
                symbols.Children.Add(new Border
                {
                    Width = 32, Height = 32, Margin = new Thickness(2),
                    CornerRadius = new CornerRadius(6),
                    BorderBrush = Onboarding.Ui.Brush(Platform.Look.BackgroundAlt),
                    BorderThickness = new Thickness(symbol == tab.Symbol ? 1 : 0),
                    Background = Onboarding.Ui.Brush(Platform.Look.BackgroundAlt),
                    Child = picture,
                });
            }
        }
        Colors();
        Symbols();
        content.Children.Add(Field("Colour", colors));
        content.Children.Add(Field("Symbol", symbols));

        var labels = new StackPanel { Spacing = 2 };
        foreach (var label in MailLabels.Shared.All)
        {
            string key = label.Key;
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            row.Children.Add(ObdevelIcons.View(label.Icon, 15, Onboarding.Ui.Brush(label.Color), ObdevelIconBadge.None, null, 1.5));
            row.Children.Add(Onboarding.Ui.Text(label.Name, 13));
            var box = new CheckBox { Content = row, IsChecked = tab.LabelKeys.Contains(key), MinWidth = 0, Padding = new Thickness(6, 0, 0, 0) };
            // The Contains check keeps a key from being added to LabelKeys twice.
            box.Checked += (_, _) => { if (!tab.LabelKeys.Contains(key)) tab.LabelKeys.Add(key); };
            box.Unchecked += (_, _) => tab.LabelKeys.Remove(key);
            labels.Children.Add(box);
        }
        content.Children.Add(Field("Labels", new ScrollViewer { Content = labels, MaxHeight = 170, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }));

        var dialog = new ContentDialog
        {
            XamlRoot = window.PageRoot,
            RequestedTheme = Platform.Look.ElementTheme,
            Title = isNew ? "New Tab" : "Edit Tab",
            Content = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            PrimaryButtonText = isNew ? "Create Tab" : "Save",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };

        // A tab needs a non-blank name and at least one label or account. Accounts are not edited
        // here, so a tab without accounts needs a ticked label.
        bool CanSave() => name.Text.Trim().Length > 0 && tab.LabelKeys.Count + tab.Accounts.Count > 0;
        void UpdateState() => dialog.IsPrimaryButtonEnabled = CanSave();

        name.TextChanged += (_, _) => UpdateState();
        // These handlers are attached only now because UpdateState uses dialog, which was created
        // just above.
        foreach (var box in labels.Children.OfType<CheckBox>())
        {
            box.Checked += (_, _) => UpdateState();
            box.Unchecked += (_, _) => UpdateState();
        }
        UpdateState();

        dialog.Opened += (_, _) => name.Focus(FocusState.Programmatic);

        // CanSave is checked again after closing, and the trimmed name is applied before
        // InboxTabs.Save.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary && CanSave())
        {
            tab.Name = name.Text.Trim();
            InboxTabs.Save(tab);
            window.Refresh();
        }
    }

    /// <summary>
    /// Fetches the models the custom AI endpoint offers, and refreshes the page
    /// when the list has changed. A newer lookup cancels the one before it.
    /// </summary>
    public static async void FindCustomModels(bool delay, SettingsWindow window)
    {
        // Cancels the previous lookup before registering this one, so only the latest call can
        // refresh the page.
        customLookup?.Cancel();
        var lookup = new CancellationTokenSource();
        customLookup = lookup;
        var token = lookup.Token;
        var baseUrl = CustomAI.BaseUrl;
        // With no base URL the method stops, but the older lookup has already been cancelled.
        if (baseUrl is null) return;

        try
        {
            // The half-second wait gives rapid repeat calls time to cancel this lookup before any
            // request is sent.
            if (delay)
                await Task.Delay(500, token);
            var models = await AIClient.Models(AIProvider.Custom, AISettings.ApiKey(AIProvider.Custom), baseUrl, token);
            // Change is judged by count alone, so a result of the same size leaves customModels
            // and the page as they were.
            if (token.IsCancellationRequested || models.Count == customModels.Count) return;
            customModels = models;
            window.Refresh();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Names a folder and makes it at the top level of <paramref name="account"/>,
    /// then points the rule's move action at it.
    /// </summary>
    public static async Task AddRuleFolder(SettingsWindow window, MailAccount account, RuleAction action, Action changed)
    {
        var root = window.PageRoot;
        // With no page root the dialog has nowhere to show, so nothing happens.
        if (root is null) return;

        var name = new TextBox { PlaceholderText = "Name", FontSize = 14 };
        var where = Onboarding.Ui.Text("A new folder in " + account.Email + ", for this rule to move mail to.", 13, Color: Onboarding.Ui.Secondary);
        where.TextWrapping = TextWrapping.Wrap;
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = "New Folder",
            Content = new StackPanel { Spacing = 12, Width = 340, Children = { where, name } },
            PrimaryButtonText = "Create",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            RequestedTheme = Platform.Look.ElementTheme,
        };
        dialog.Opened += (_, _) => name.Focus(FocusState.Programmatic);
        // A cancelled dialog or a blank name ends the method without any message.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || name.Text.Trim().Length == 0) return;

        // A non-empty result means the name cannot be used; it is shown in a banner and no folder
        // is made.
        var problem = MailFolders.NameProblem(name.Text, null, account.Id, null);
        if (problem is { Length: > 0 })
        {
            App.ShowBanner(problem, null, 0, "Undo");
            return;
        }

        // The path is worked out before creating the folder, then stored on the action only if
        // Create reports success.
        var path = MailFolders.PathFor(name.Text, null, account.Id);
        if (await MailFolders.Create(name.Text, null, account))
        {
            action.FolderAccountId = account.Id;
            action.FolderPath = path;
            // Lets the caller redraw the rule now that its move target has changed.
            changed();
        }
    }
}
