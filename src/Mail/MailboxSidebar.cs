using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Obdevel.Platform.AI;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace Obdevel.Mail;

/// <summary>
/// The mailbox column beside the rail. For an account: its Inbox, the mailboxes in the order
/// Settings gives them, its folders and the labels. With no account: All Inboxes and the same
/// mailboxes over every account shown, each able to list its accounts under it. Picking a row
/// makes it the <see cref="Source"/> the message list shows.
/// </summary>
/// <remarks>
/// Rows are named by keys: "inbox", a mailbox entry of <see cref="SidebarMailboxes"/>
/// ("important", "sent"...), "label:{key}" (Waiting for Reply is "label:followup"), and
/// "box:{StableId}" for one account's mailbox. Sources are identified as the message list reads
/// them: a mailbox by its StableId, the rest as "{scope}|{entry}", the scope being the account's
/// id in "N" form, or "all" (or the open workspace) for every account.
/// </remarks>
internal sealed class MailboxSidebar : UserControl
{
    private const string FollowUpRow = "label:" + MailLabels.FollowUpKey;

    /// <summary>The row each account was last on; Pick sets it before the sidebar is rebuilt.</summary>
    private static readonly Dictionary<Guid, string> Picked = new();
    /// <summary>The row the combined sidebar was last on.</summary>
    private static string combinedKey = "inbox";

    private readonly MailAccount? account;
    private readonly StackPanel head = new() { Spacing = 10, Padding = new Thickness(10, 8, 10, 8) };
    private readonly StackPanel rows = new() { Spacing = 1, Padding = new Thickness(8, 0, 8, 16) };
    private string key;
    private bool isQueued;
    private bool isAnnounced;

    /// <summary>What the picked row shows.</summary>
    public ListSource? Source { get; private set; }

    public event EventHandler? SourceChanged;
    public event EventHandler? AddAccountRequested;
    public event EventHandler? AskAIRequested;
    public event EventHandler? ComposeRequested;
    /// <summary>An account picked from the sidebar itself, while the rail is hidden.</summary>
    public event EventHandler<Guid>? AccountPicked;
    public event EventHandler? CombinedInboxPicked;
    public event EventHandler? ImportantPicked;
    /// <summary>Any other row of the combined sidebar, which no rail item stands for.</summary>
    public event EventHandler? CombinedRowPicked;

    public MailboxSidebar(MailAccount? account, RailShortcut? shortcut)
    {
        this.account = account;
        IsTabStop = false;
        key = account is { } one ? Picked.GetValueOrDefault(one.Id, "inbox") : shortcut switch
        {
            RailShortcut.Inbox => "inbox",
            RailShortcut.Important => "important",
            RailShortcut.Waiting => FollowUpRow,
            RailShortcut.Snoozed => "snoozed",
            _ => combinedKey,
        };
        // A remembered row that is gone (a deleted folder, an emptied mailbox) falls back to the Inbox.
        if (Make(key) is not { } source)
        {
            key = "inbox";
            source = Make(key);
        }
        Source = source;
        Remember();

        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(head);
        var scroll = new ScrollViewer { Content = rows, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetRow(scroll, 1);
        grid.Children.Add(scroll);
        Content = grid;

        // Shared events may come off the UI thread, and are heard only while loaded.
        EventHandler changed = (_, _) => DrawSoon();
        EventHandler<Guid> counted = (_, id) =>
        {
            if (account == null || id == account.Id)
                DrawSoon();
        };
        Loaded += (_, _) =>
        {
            MailboxStore.Shared.Changed += counted;
            AccountStore.Shared.Changed += changed;
            SidebarMailboxes.Changed += changed;
            FolderVisibility.Shared.Changed += changed;
            MailLabels.Shared.Changed += changed;
            AISettings.Changed += changed;
            Look.Changed += changed;
            Draw();
            // The list hears of the first row once someone listens: the view subscribes after
            // building the sidebar.
            if (!isAnnounced)
            {
                isAnnounced = true;
                SourceChanged?.Invoke(this, EventArgs.Empty);
            }
        };
        Unloaded += (_, _) =>
        {
            MailboxStore.Shared.Changed -= counted;
            AccountStore.Shared.Changed -= changed;
            SidebarMailboxes.Changed -= changed;
            FolderVisibility.Shared.Changed -= changed;
            MailLabels.Shared.Changed -= changed;
            AISettings.Changed -= changed;
            Look.Changed -= changed;
        };
        Draw();
    }

    /// <summary>Makes an account's sidebar open on a mailbox the next time it is built.</summary>
    public static void Pick(Guid accountId, string path) => Picked[accountId] = "box:" + MessageStore.Key(accountId, path);

    /// <summary>Goes to a row by its key ("inbox", "label:{key}"...), as the list and the home ask.</summary>
    public void Show(string key) => Choose(key, null);

    /// <summary>The mark of Important, which has no symbol of its own: a label's arrow.</summary>
    public static FrameworkElement Important(Brush brush) => new Viewbox
    {
        Width = 17,
        Height = 17,
        Child = new Canvas
        {
            Width = 24,
            Height = 24,
            Children =
            {
                new Path
                {
                    Data = Ui.Geometry("M3,6 L15.5,6 L21,12 L15.5,18 L3,18 L7.5,12 Z"),
                    Stroke = brush,
                    StrokeThickness = 1.5,
                    StrokeLineJoin = PenLineJoin.Round
                }
            }
        }
    };

    // ---- sources -------------------------------------------------------

    private static string InboxPath(MailAccount account) =>
        MailboxStore.Shared.Mailboxes(account.Id).FirstOrDefault(m => m.Role == MailboxRole.Inbox)?.Path ?? "INBOX";

    private static string? PathOf(MailAccount account, MailboxRole role) =>
        MailboxStore.Shared.Mailboxes(account.Id).FirstOrDefault(m => m.Role == role)?.Path;

    /// <summary>Every account's mail in one: the open workspace's accounts, or all of them.</summary>
    private static string CombinedScope => Workspaces.Shared.OpenId is { } open ? "ws" + open.ToString("N") : "all";

    private static ListSource Mailbox(MailAccount account, string path)
    {
        var info = MailboxStore.Shared.Mailboxes(account.Id).FirstOrDefault(m => m.Path == path);
        var role = info?.Role ?? MailboxRoles.Of(path, []);
        var title = role switch
        {
            MailboxRole.Inbox => "Inbox",
            MailboxRole.Other => info is { Title.Length: > 0 } ? info.Title : MailFolders.Components(path, info?.Delimiter)[^1],
            _ => SidebarMailboxes.Title(SidebarMailboxes.Key(role)),
        };
        return new ListSource(MessageStore.Key(account.Id, path), title, [(account, path)], ListKind.Mailbox, role);
    }

    private static ListSource Label(string label, IReadOnlyList<MailAccount> accounts, string scope)
    {
        var isFollowUp = label == MailLabels.FollowUpKey;
        // A label's list is made of loaded mail; refreshing the Inbox (the Sent mailbox for
        // Waiting for Reply) keeps it coming.
        var places = accounts
            .Select(a => (Account: a, Path: isFollowUp ? PathOf(a, MailboxRole.Sent) : InboxPath(a)))
            .Where(p => p.Path != null)
            .Select(p => (p.Account, p.Path!))
            .ToList();
        var title = MailLabels.Shared.Label(label)?.Name ?? (isFollowUp ? "Waiting for Reply" : label);
        return new ListSource(scope + "|label:" + label, title, places, ListKind.Label, null);
    }

    /// <summary>The source a row key stands for here, or null where there's nothing behind it.</summary>
    private ListSource? Make(string row)
    {
        if (row.StartsWith("box:", StringComparison.Ordinal))
        {
            var stable = row[4..];
            var slash = stable.IndexOf('/');
            return slash > 0 && Guid.TryParseExact(stable[..slash], "N", out var id)
                && AccountStore.Shared.Accounts.FirstOrDefault(a => a.Id == id) is { } owner
                ? Mailbox(owner, stable[(slash + 1)..]) : null;
        }
        var accounts = account is { } one ? [one] : Workspaces.Shared.ShownAccounts.ToList();
        var scope = account?.Id.ToString("N") ?? CombinedScope;
        if (row == "inbox")
            return account is { } single ? Mailbox(single, InboxPath(single))
                : new ListSource(scope + "|inbox", "All Inboxes", accounts.Select(a => (a, InboxPath(a))).ToList(), ListKind.Mailbox, MailboxRole.Inbox);
        // A combined mailbox holds the accounts Settings lists in it.
        var entry = row == FollowUpRow ? "waiting" : row;
        var listed = account != null ? accounts : accounts.Where(a => SidebarMailboxes.Lists(a.Id, entry)).ToList();
        if (row.StartsWith("label:", StringComparison.Ordinal))
            return Label(row[6..], listed, scope);
        if (row == "important")
            return new ListSource(scope + "|important", "Important", listed.Select(a => (a, InboxPath(a))).ToList(), ListKind.Important, MailboxRole.Inbox);
        if (SidebarMailboxes.Role(row) is not { } role)
            return null;
        var places = listed.Select(a => (Account: a, Path: PathOf(a, role))).Where(p => p.Path != null).ToList();
        if (places.Count == 0)
            return null;
        return account is { } mine ? Mailbox(mine, places[0].Path!)
            : new ListSource(scope + "|" + row, SidebarMailboxes.Title(row), places.Select(p => (p.Account, p.Path!)).ToList(), ListKind.Mailbox, role);
    }

    private void Remember()
    {
        if (account is { } one)
            Picked[one.Id] = key;
        else
            combinedKey = key;
    }

    private void Choose(string row, Action? then)
    {
        if (Make(row) is not { } source)
            return;
        key = row;
        Remember();
        Source = source;
        Draw();
        SourceChanged?.Invoke(this, EventArgs.Empty);
        then?.Invoke();
    }

    private void DrawSoon()
    {
        if (isQueued)
            return;
        isQueued = true;
        if (!DispatcherQueue.TryEnqueue(() =>
        {
            isQueued = false;
            // The picked row's mailboxes may have come or gone with the change (a first listing,
            // an account added); the list is told when they did.
            if (Make(key) is { } fresh && Source is { } shown && !fresh.Places.SequenceEqual(shown.Places))
            {
                Source = fresh;
                SourceChanged?.Invoke(this, EventArgs.Empty);
            }
            Draw();
        }))
            isQueued = false;
    }

    // ---- drawing -------------------------------------------------------

    private static int Unread(ListSource source) => source.Places.Sum(p =>
        MailboxStore.Shared.Mailboxes(p.Item1.Id).FirstOrDefault(m => m.Path == p.Item2)?.SidebarCount ?? 0);

    private static FrameworkElement EntryIcon(string entry, Brush brush) => entry switch
    {
        "important" => Important(brush),
        _ => ObdevelIcons.View(entry switch
        {
            "inbox" => ObdevelIcon.Inbox,
            "waiting" => ObdevelIcon.Waiting,
            "flagged" => ObdevelIcon.Star,
            "snoozed" => ObdevelIcon.Snooze,
            "drafts" => ObdevelIcon.Draft,
            "sent" => ObdevelIcon.Send,
            "archive" => ObdevelIcon.Archive,
            "all" => ObdevelIcon.Envelope,
            "junk" => ObdevelIcon.Spam,
            "trash" => ObdevelIcon.Trash,
            _ => ObdevelIcon.Folder,
        }, 17, brush, ObdevelIconBadge.None, null, 1.5),
    };

    private void Draw()
    {
        using var scheme = Look.On(ThemeSurface.Sidebar);
        DrawHead();
        rows.Children.Clear();
        var all = AccountStore.Shared.Accounts;
        if (all.Count == 0)
        {
            var note = Ui.Caption("Add an account to see its mail here.");
            note.Margin = new Thickness(10, 8, 10, 8);
            rows.Children.Add(note);
            rows.Children.Add(Row(Ui.Stroke("M12,5 L12,19 M5,12 L19,12", 1.6, Ui.Secondary), "Add Account", 0, false, 0,
                () => AddAccountRequested?.Invoke(this, EventArgs.Empty)));
            return;
        }

        // Without the rail, All Inboxes and the accounts under it are how to get from one to another.
        if (account == null || !Look.ShowsRail)
        {
            var everyone = Workspaces.Shared.ShownAccounts.ToList();
            rows.Children.Add(Row(EntryIcon("inbox", Ui.Brush(Ui.Secondary)), "All Inboxes",
                everyone.Sum(a => Unread(Mailbox(a, InboxPath(a)))), account == null && key == "inbox", 0, () =>
                {
                    if (account == null)
                        Choose("inbox", () => CombinedInboxPicked?.Invoke(this, EventArgs.Empty));
                    else
                        CombinedInboxPicked?.Invoke(this, EventArgs.Empty);
                }));
            if (everyone.Count > 1 || !Look.ShowsRail)
                foreach (var each in everyone)
                    rows.Children.Add(AccountRow(each, "box:" + MessageStore.Key(each.Id, InboxPath(each)),
                        Look.ShowsRail ? null : each.Id));
        }
        if (account != null)
            rows.Children.Add(KeyRow("inbox", "Inbox", EntryIcon("inbox", Ui.Brush(Ui.Secondary))));

        var order = SidebarMailboxes.Order;
        foreach (var entry in order.Where(SidebarMailboxes.IsShown))
            AddEntry(entry);
        // Switched-off mailboxes wait under More, at the end of the mailboxes.
        var off = order.Where(e => !SidebarMailboxes.IsShown(e) && Make(e == "waiting" ? FollowUpRow : e) != null).ToList();
        if (off.Count > 0)
        {
            var more = SidebarMailboxes.ShowsMore;
            rows.Children.Add(Row(Chevron(more), more ? "Less" : "More", 0, false, 0, () =>
            {
                SidebarMailboxes.ShowsMore = !more;
                Draw();
            }));
            if (more)
                foreach (var entry in off)
                    AddEntry(entry);
        }

        if (account is { } owner && FolderVisibility.ShowsSection)
        {
            var folders = MailFolders.Tree(owner.Id).Where(n => !FolderVisibility.Shared.IsLeftOut(n.Mailbox, owner.Id)).ToList();
            if (folders.Count > 0)
            {
                rows.Children.Add(Heading("Folders"));
                foreach (var node in folders)
                {
                    var row = KeyRow("box:" + MessageStore.Key(owner.Id, node.Path), node.Name,
                        EntryIcon("folder", Ui.Brush(Ui.Secondary)), node.Depth * 14);
                    // A folder that only holds folders has no mail to show.
                    row.IsEnabled = node.Mailbox.IsSelectable;
                    rows.Children.Add(row);
                }
            }
        }

        if (MailLabels.ShowsSection)
        {
            var labels = MailLabels.Shared.All.Where(l => l.Key != MailLabels.FollowUpKey && !MailLabels.Shared.IsHidden(l.Key)).ToList();
            if (labels.Count > 0)
            {
                rows.Children.Add(Heading("Labels"));
                foreach (var label in labels)
                    rows.Children.Add(KeyRow("label:" + label.Key, label.Name,
                        ObdevelIcons.View(label.Icon, 17, Ui.Brush(label.Color), ObdevelIconBadge.None, null, 1.5)));
            }
        }
    }

    /// <summary>One mailbox entry, with its accounts under it when it lists them.</summary>
    private void AddEntry(string entry)
    {
        var row = entry == "waiting" ? FollowUpRow : entry;
        if (Make(row) is not { } source)
            return;
        var isPicked = Source?.Identity == source.Identity;
        var count = source.Kind == ListKind.Mailbox ? Unread(source) : 0;
        var mode = SidebarMailboxes.Accounts(entry);
        // Only a mailbox of several accounts has accounts to list.
        var lists = account == null && source.Kind == ListKind.Mailbox && mode != SidebarAccountsMode.None
            && source.Places.Count > 1;
        rows.Children.Add(Row(EntryIcon(entry, Ui.Brush(Ui.Secondary)), source.Title, count, isPicked, 0, () =>
            Choose(row, () => (row == "important" && account == null ? ImportantPicked : account == null ? CombinedRowPicked : null)
                ?.Invoke(this, EventArgs.Empty)),
            lists ? () => SidebarMailboxes.ToggleExpanded(entry) : null, mode == SidebarAccountsMode.Open));
        if (lists && mode == SidebarAccountsMode.Open)
            foreach (var (each, path) in source.Places)
                rows.Children.Add(AccountRow(each, "box:" + MessageStore.Key(each.Id, path), null));
    }

    /// <summary>
    /// An account under a combined mailbox: its own mail in that mailbox, or, with <paramref name="opens"/>,
    /// the account itself.
    /// </summary>
    private FrameworkElement AccountRow(MailAccount each, string row, Guid? opens)
    {
        var bar = new Border
        {
            Width = 3,
            Height = 14,
            CornerRadius = new CornerRadius(1.5),
            Background = Ui.Brush(SidebarMailboxes.ColorOf(each.Id)),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        var isPicked = opens is { } id ? account?.Id == id : Source?.Identity == Make(row)?.Identity;
        var count = Make(row) is { } source ? Unread(source) : 0;
        return Row(bar, each.DisplayName, count, isPicked, 18, () =>
        {
            if (opens is { } picked)
                AccountPicked?.Invoke(this, picked);
            else
                Choose(row, () => CombinedRowPicked?.Invoke(this, EventArgs.Empty));
        });
    }

    /// <summary>A row that shows its key's source here.</summary>
    private PlainButton KeyRow(string row, string title, FrameworkElement icon, double indent = 0)
    {
        var source = Make(row);
        var count = source is { Kind: ListKind.Mailbox } ? Unread(source) : 0;
        return Row(icon, title, count, source != null && Source?.Identity == source.Identity, indent,
            () => Choose(row, account == null ? () => CombinedRowPicked?.Invoke(this, EventArgs.Empty) : null));
    }

    private static FrameworkElement Heading(string title)
    {
        var text = Ui.Text(title, 11.5, FontWeights.SemiBold, Ui.Tertiary);
        text.Margin = new Thickness(10, 14, 0, 4);
        return text;
    }

    /// <summary>A chevron pointing right, or down when open.</summary>
    private static FrameworkElement Chevron(bool open)
    {
        var glyph = ObdevelIcons.View(ObdevelIcon.ChevronRight, 12, Ui.Brush(Ui.Tertiary), ObdevelIconBadge.None, null, 2);
        glyph.RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5);
        glyph.RenderTransform = new RotateTransform { Angle = open ? 90 : 0 };
        return glyph;
    }

    private static PlainButton Row(FrameworkElement icon, string title, int count, bool isPicked, double indent, Action pick,
        Action? fold = null, bool isOpen = false)
    {
        var grid = new Grid { ColumnSpacing = 8, Padding = new Thickness(8 + indent, 0, 8, 0), Height = 30 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        icon.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(icon);
        var name = Ui.Text(title, 13, isPicked ? FontWeights.SemiBold : FontWeights.Normal, isPicked ? Ui.Primary : Ui.White(0.8));
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        name.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(name, 1);
        grid.Children.Add(name);
        var end = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        if (count > 0)
            end.Children.Add(Ui.Text(count.ToString("N0"), 12, FontWeights.Medium, Ui.Tertiary));
        if (fold != null)
        {
            // The chevron folds the accounts away or lists them; the row itself still picks.
            var chevron = new PlainButton(true) { Width = 18, Height = 18, Content = Chevron(isOpen) };
            chevron.Click += (_, _) => fold();
            AutomationProperties.SetName(chevron, isOpen ? "Fold Accounts" : "List Accounts");
            end.Children.Add(chevron);
        }
        Grid.SetColumn(end, 2);
        grid.Children.Add(end);
        var face = new Border { CornerRadius = new CornerRadius(6), Child = grid };
        var button = new PlainButton(false)
        {
            Content = face,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        button.Draw = (hovering, pressed, enabled) =>
        {
            face.Background = Ui.Brush(Ui.White(isPicked ? 0.1 : pressed ? 0.08 : hovering ? 0.05 : 0));
            face.Opacity = enabled ? 1 : 0.5;
        };
        button.Click += (_, _) => pick();
        AutomationProperties.SetName(button, count > 0 ? $"{title}, {count} unread" : title);
        return button;
    }

    /// <summary>The account at the top (when Settings asks for it), then Compose and Ask AI.</summary>
    private void DrawHead()
    {
        head.Children.Clear();
        if (account is { } one && SidebarMailboxes.ShowsAccountProfile)
        {
            var profile = new Grid { ColumnSpacing = 10 };
            profile.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            profile.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var picture = MailRail.AccountPicture(one.Email, 36, 9);
            profile.Children.Add(picture);
            var names = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 1 };
            var name = Ui.Text(one.DisplayName, 13, FontWeights.SemiBold);
            name.TextTrimming = TextTrimming.CharacterEllipsis;
            names.Children.Add(name);
            if (one.DisplayName != one.Email)
            {
                var address = Ui.Text(one.Email, 12, null, Ui.Secondary);
                address.TextTrimming = TextTrimming.CharacterEllipsis;
                names.Children.Add(address);
            }
            Grid.SetColumn(names, 1);
            profile.Children.Add(names);
            head.Children.Add(profile);
        }

        var buttons = new Grid { ColumnSpacing = 6 };
        buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var label = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };
        label.Children.Add(ObdevelIcons.View(ObdevelIcon.Compose, 16, Ui.Brush(Look.MainButtonInk)));
        label.Children.Add(Ui.Text("New Message", 13, FontWeights.SemiBold, Look.MainButtonInk));
        var composeFace = new Border { Height = 34, CornerRadius = new CornerRadius(8), Child = label };
        var compose = new PlainButton(true) { Content = composeFace, HorizontalAlignment = HorizontalAlignment.Stretch };
        compose.Draw = (hovering, pressed, _) => composeFace.Background = Ui.Brush(Look.MainButtonFillAt(pressed ? 0.8 : hovering ? 0.9 : 1));
        compose.Click += (_, _) => ComposeRequested?.Invoke(this, EventArgs.Empty);
        label.VerticalAlignment = VerticalAlignment.Center;
        ToolTipService.SetToolTip(compose, ShortcutAction.NewMessage.Help("New Message"));
        AutomationProperties.SetName(compose, "New Message");
        buttons.Children.Add(compose);
        if (AISettings.IsEnabled)
        {
            var sparkleFace = new Border
            {
                Width = 34,
                Height = 34,
                CornerRadius = new CornerRadius(8),
                Child = new Viewbox
                {
                    Width = 17,
                    Height = 17,
                    Child = new Canvas
                    {
                        Width = 24,
                        Height = 24,
                        Children = { Ui.Stroke("M12,3 L13.8,9.2 L20,11 L13.8,12.8 L12,19 L10.2,12.8 L4,11 L10.2,9.2 Z M19,3 L19,6 M17.5,4.5 L20.5,4.5", 1.6, Ui.Primary) }
                    }
                }
            };
            var sparkle = new PlainButton(true) { Content = sparkleFace };
            sparkle.Draw = (hovering, pressed, _) => sparkleFace.Background = Ui.Brush(Ui.White(pressed ? 0.14 : hovering ? 0.11 : 0.07));
            sparkle.Click += (_, _) => AskAIRequested?.Invoke(this, EventArgs.Empty);
            ToolTipService.SetToolTip(sparkle, ShortcutAction.AskAI.Help("Ask AI"));
            AutomationProperties.SetName(sparkle, "Ask AI");
            Grid.SetColumn(sparkle, 1);
            buttons.Children.Add(sparkle);
        }
        head.Children.Add(buttons);
    }
}
