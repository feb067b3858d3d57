using System;
using System.Collections.Generic;
using System.Linq;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;
using Windows.System;
using static Obdevel.Onboarding.Ui;

namespace Obdevel.Mail;

// The search palette: a wide card that opens under the top bar, filtering as you type across
// commands, mailboxes, accounts and stored messages. Tapping the backdrop or Esc closes it;
// Enter runs the highlighted row, and the arrow keys move through the rows with wrap-around.
internal sealed class SearchPalette : UserControl
{
    private const double PanelWidth = 660, Radius = 22, Inset = 8, RowHeight = 40, HeaderHeight = 30, FooterHeight = 56;

    public event EventHandler? Closed;
    public event EventHandler<Destination>? Chosen;

    /// The window's rail, whose open page decides whether a side command shows or closes its side.
    public MailRail? Rail { get; init; }

    // The search surface gets a whisper of colour: lighter than chrome, still recessive.
    private static Color Panel => Pick(Color.FromArgb(0xFF, 0x22, 0x22, 0x24), Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF));

    private readonly Microsoft.UI.Xaml.Controls.TextBox field = new();
    private readonly StackPanel list = new() { Padding = new Thickness(Inset) };
    private readonly ScrollViewer scroll;
    private readonly TextBlock verb = Text("Open", 13, FontWeights.Medium);
    private readonly List<(Item item, FrameworkElement element, Border surface)> rows = [];
    private readonly Guid? currentAccount;
    private int selected;

    public SearchPalette(Guid? currentAccount)
    {
        this.currentAccount = currentAccount;
        IsTabStop = false;

        // The backdrop: a transparent grid that closes the palette when tapped. Its
        // background still has to be set - a null brush is not hit-testable.
        var backdrop = new Microsoft.UI.Xaml.Controls.Grid { Background = Brush(Microsoft.UI.Colors.Transparent) };
        // Closing is left to the Closed subscriber; the palette does not remove itself.
        backdrop.Tapped += (_, _) => Closed?.Invoke(this, EventArgs.Empty);

        var card = new Microsoft.UI.Xaml.Controls.Grid
        {
            Width = PanelWidth,
            CornerRadius = new CornerRadius(Radius),
            Background = Brush(Panel),
            BorderBrush = Brush(White(0.1)),
            BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Center,
            // Below the top bar's rounded buttons: opening under the chrome, not across it.
            Margin = new Thickness(0, 96, 0, 0),
        };
        // Taps inside the card must not reach the backdrop beneath them.
        card.Tapped += (_, args) => args.Handled = true;
        card.Shadow = new ThemeShadow();
        card.Translation = new System.Numerics.Vector3(0, 0, 32);
        card.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        card.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        card.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // The field, with the same magnifier glyph the closed bar uses so it reads as the
        // same control grown in place. No control border, as everywhere in this app.
        var header = new Microsoft.UI.Xaml.Controls.Grid { Height = 60, Padding = new Thickness(18, 0, 18, 0), ColumnSpacing = 10 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var glass = MailTopBar.Stroked("M10.5,3 C14.6,3 18,6.4 18,10.5 C18,14.6 14.6,18 10.5,18 C6.4,18 3,14.6 3,10.5 C3,6.4 6.4,3 10.5,3 Z M16,16 L21,21", 19, Ui.Brush(Ui.Secondary));
        glass.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(glass);
        field.PlaceholderText = "Search mail, mailboxes and accounts";
        Plain(field, 18);
        field.VerticalAlignment = VerticalAlignment.Center;
        field.TextChanged += (_, _) => Rebuild();
        field.KeyDown += OnKey;
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(field, 1);
        header.Children.Add(field);
        card.Children.Add(header);

        // The results: sections of icon + title + path rows. MaxHeight bounds the card; the
        // ScrollViewer keeps longer lists reachable by touch and by scrolling.
        scroll = new ScrollViewer { Content = list, MaxHeight = 414, VerticalScrollBarVisibility = ScrollBarVisibility.Hidden };

        // An inset hairline between the results and the footer keeps the two reading as
        // separate surfaces rather than one continuous band.
        var hairline = new Rectangle { Height = 1, Fill = Ui.Brush(Ui.White(0.08)), VerticalAlignment = VerticalAlignment.Top };
        var rule = new Microsoft.UI.Xaml.Controls.Grid { Children = { scroll, hairline } };
        Microsoft.UI.Xaml.Controls.Grid.SetRow(rule, 1);
        card.Children.Add(rule);

        // The key hints, right-aligned under the results. Esc closes; Return runs the
        // highlighted row.
        var footer = Footer();
        Microsoft.UI.Xaml.Controls.Grid.SetRow(footer, 2);
        card.Children.Add(footer);

        Content = new Microsoft.UI.Xaml.Controls.Grid { Children = { backdrop, card } };

        // A fresh go each time it opens, and the field focused for immediate typing.
        Loaded += (_, _) => { Rebuild(); field.Focus(FocusState.Programmatic); };
    }

    private FrameworkElement Footer()
    {
        var strip = new Microsoft.UI.Xaml.Controls.Grid { Height = FooterHeight, Padding = new Thickness(10, 0, 10, 10), ColumnSpacing = Inset };
        strip.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        strip.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        strip.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var brand = Text("Obdevel.email", 12.5, null, Ui.Secondary);
        brand.VerticalAlignment = VerticalAlignment.Center;
        strip.Children.Add(Pill(brand, new Thickness(14, 0, 14, 0)));

        var keys = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 9, VerticalAlignment = VerticalAlignment.Center };
        verb.VerticalAlignment = VerticalAlignment.Center;
        keys.Children.Add(verb);
        keys.Children.Add(Key("Enter"));
        keys.Children.Add(new Rectangle { Width = 1, Height = 16, Fill = Ui.Brush(Ui.White(0.15)) });
        var close = Text("Close", 13, null, Ui.Secondary);
        close.VerticalAlignment = VerticalAlignment.Center;
        keys.Children.Add(close);
        keys.Children.Add(Key("Esc"));
        var shortcuts = Pill(keys, new Thickness(16, 0, 8, 0));
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(shortcuts, 2);
        strip.Children.Add(shortcuts);
        return strip;
    }

    private static Border Pill(UIElement child, Thickness padding) =>
        new() { Height = 36, Padding = padding, CornerRadius = new CornerRadius(18), Background = Brush(White(0.06)), BorderBrush = Brush(White(0.06)), BorderThickness = new Thickness(1), VerticalAlignment = VerticalAlignment.Bottom, Child = child };

    private static Border Key(string text)
    {
        // The label is centred deliberately: MinWidth stretches the pill, and a shorter
        // label sitting at the pill's natural left edge would leave it noticeably off.
        var label = Text(text, 11, FontWeights.Medium, Ui.Secondary);
        label.HorizontalAlignment = HorizontalAlignment.Center;
        label.VerticalAlignment = VerticalAlignment.Center;
        return new() { MinWidth = Radius, Height = 20, Padding = new Thickness(5, 0, 5, 0), CornerRadius = new CornerRadius(5), Background = Brush(White(0.08)), Child = label, VerticalAlignment = VerticalAlignment.Center };
    }

    private void OnKey(object sender, KeyRoutedEventArgs e)
    {
        switch (e.Key)
        {
            // This guarded case must stay above the plain Escape case: switch cases are tried in
            // order, so a non-empty field is cleared and a second Esc is needed to close.
            case VirtualKey.Escape when field.Text.Length > 0:
                // Esc first empties the field (matching the search field convention).
                field.Text = "";
                e.Handled = true;
                break;
            case VirtualKey.Escape:
                Closed?.Invoke(this, EventArgs.Empty);
                e.Handled = true;
                break;
            // Both arrow guards need rows.Count > 0; with no rows the modulo would divide by zero,
            // so the keys fall through unhandled instead.
            case VirtualKey.Down when rows.Count > 0:
            case VirtualKey.Up when rows.Count > 0:
                // Adding rows.Count before the modulo keeps Up from row 0 non-negative: with 5
                // rows, (0 - 1 + 5) % 5 = 4, so Up wraps to the last row and Down from row 4 wraps
                // to 0.
                selected = (selected + (e.Key == VirtualKey.Down ? 1 : -1) + rows.Count) % rows.Count;
                Highlight();
                rows[selected].element.StartBringIntoView(new BringIntoViewOptions { AnimationDesired = false });
                e.Handled = true;
                break;
            // With no rows Enter is left unhandled, so nothing is chosen on an empty result list.
            case VirtualKey.Enter when rows.Count > 0:
                Chosen?.Invoke(this, rows[selected].item.Destination);
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// Every whitespace-separated word must appear somewhere in the candidate text,
    /// case-insensitively in the current culture. An empty query yields no words, and All over no
    /// words is true, so every candidate matches.
    /// </summary>
    private List<Item> Items(string query)
    {
        var words = query.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        bool Match(string text) => words.All(w => text.Contains(w, StringComparison.CurrentCultureIgnoreCase));
        var items = new List<Item>();
        var accounts = AccountStore.Shared.Accounts;
        // The side entries reflect what the rail would do right now: back to mail for the
        // open side (Rail.BackToMail decides which), the side itself otherwise. Each side is
        // named in its own colour.
        foreach ((var side, var term, var tint) in new (RailShortcut Side, string Term, Color Tint)[] { (RailShortcut.Calendar, "events invites schedule", Obdevel.Settings.Palette.Red), (RailShortcut.Contacts, "people address book person", Obdevel.Settings.Palette.Blue), (RailShortcut.Notes, "note write jot memo", Obdevel.Settings.Palette.Orange), (RailShortcut.Bookmarks, "saved links later read", Obdevel.Settings.Palette.Purple) })
        {
            var name = MailRail.TitleOf(side);
            // With no Rail set this comparison is false, so every side is offered as a Show
            // command and Rail is never dereferenced below.
            var close = Rail?.OpenPage == side;
            var label = close ? "Close " + name : "Show " + name;
            // The hidden terms widen matching beyond the label, so "memo" finds the notes command;
            // an open side also answers to "mail" and "back", since choosing it returns to mail.
            if (!Match(label + " " + term + (close ? " mail back" : ""))) continue;
            var icon = MailRail.IconOf(side);
            // The null-forgiving Rail is reached only when close is true, which requires Rail to
            // be non-null.
            items.Add(new("Commands", label, null, null, b => ObdevelIcons.View(icon, 16, b), tint, "Run", close ? Rail!.BackToMail() : new Destination.Combined(side)));
        }
        // The combined mailboxes, as the rail offers them.
        var combined = new[] { (Side: RailShortcut.Inbox, Title: "All Inboxes", Icon: ObdevelIcon.Inbox), (Side: RailShortcut.Important, Title: "Important", Icon: ObdevelIcon.Info), (Side: RailShortcut.Waiting, Title: "Waiting for Reply", Icon: ObdevelIcon.Waiting) };
        foreach (var c in combined)
            if (Match(c.Title)) items.Add(new("Mailboxes", c.Title, null, null, b => ObdevelIcons.View(c.Icon, 16, b), Ui.Accent, "Open Mailbox", new Destination.Combined(c.Side)));
        // The current account's selectable mailboxes, in the sidebar's role order. With more
        // than one account each row names the account it belongs to.
        var account = accounts.FirstOrDefault(a => a.Id == currentAccount) ?? accounts.FirstOrDefault();
        if (account is not null)
        {
            foreach (var mailbox in MailboxStore.Shared.Mailboxes(account.Id).Where(m => m.IsSelectable).OrderBy(m => MailboxRoles.SortOrder(m.Role)))
            {
                // Other mailboxes show their decoded server path rather than a title; the Flagged
                // role is always labelled "Starred" whatever its stored title.
                var title = mailbox.Role == MailboxRole.Flagged ? "Starred" : mailbox.Role == MailboxRole.Other ? ModifiedUtf7.Decode(mailbox.Path) : mailbox.Title;
                if (!Match(title)) continue;
                var icon = mailbox.Role switch
                {
                    MailboxRole.Inbox => ObdevelIcon.Inbox,
                    MailboxRole.Drafts => ObdevelIcon.Draft,
                    MailboxRole.Sent => ObdevelIcon.Send,
                    MailboxRole.Archive => ObdevelIcon.Archive,
                    MailboxRole.All => ObdevelIcon.InboxFull,
                    MailboxRole.Junk => ObdevelIcon.Spam,
                    MailboxRole.Trash => ObdevelIcon.Trash,
                    MailboxRole.Flagged => ObdevelIcon.Star,
                    _ => ObdevelIcon.Folder,
                };
                // A zero or negative count shows no accessory; otherwise it is grouped by the
                // current culture, so 12345 reads "12,345" in English.
                var count = mailbox.SidebarCount;
                items.Add(new("Mailboxes", title, accounts.Count > 1 ? account.Email : null, count > 0 ? count.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) : null, b => ObdevelIcons.View(icon, 16, b), Ui.Accent, "Open Mailbox", new Destination.Mailbox(account, mailbox.Path)));
            }
        }
        // An account matches on its address or its provider's name, so typing a provider lists
        // every account with it.
        foreach (var each in accounts)
        {
            if (!Match(each.Email) && !Match(MailProviders.Name(each.Provider))) continue;
            items.Add(new("Accounts", each.Email, MailProviders.Name(each.Provider), null, _ => ProviderViews.Mark(each.Provider, 14), Ui.White(0.6), "Open Account", new Destination.AccountView(each.Id)));
        }
        // The message store is queried only for a typed query, at most 30 hits, so an empty field
        // never searches stored mail.
        if (words.Length > 0)
        {
            foreach (var hit in MessageStore.Shared.Search(words, 30))
            {
                var from = string.IsNullOrWhiteSpace(hit.From.Name) ? hit.From.Email : hit.From.Name;
                items.Add(new("Emails", string.IsNullOrWhiteSpace(hit.Subject) ? "(No Subject)" : hit.Subject, from, MessageList.ShortDate(hit.Date.LocalDateTime), b => ObdevelIcons.View(ObdevelIcon.Envelope, 16, b), Color.FromArgb(0xFF, 0x8E, 0x8E, 0x93), "Open Email", new Destination.Message(hit)));
            }
        }
        // Empty query: the commands and mailboxes; typed: everything searchable, capped.
        return (words.Length == 0 ? items.Take(12) : items.Take(60)).ToList();
    }

    /// <summary>
    /// Rebuilds everything on each keystroke and resets the selection to the first row, so Enter
    /// always runs the top match after typing.
    /// </summary>
    private void Rebuild()
    {
        list.Children.Clear();
        rows.Clear();
        selected = 0;
        // The trimmed text feeds the search, but the empty-state wording below checks the raw
        // text, so a field of only spaces reads "No results".
        var items = Items(field.Text.Trim());
        if (items.Count == 0)
        {
            // The same empty treatment as the rest of the app: no card, no box - the bare
            // glyph and a line of copy sitting in the palette's middle.
            var note = new StackPanel { Spacing = 6, MinHeight = 140, Padding = new Thickness(0, 36, 0, 0) };
            var glyph = MailTopBar.Stroked("M10.5,3 C14.6,3 18,6.4 18,10.5 C18,14.6 14.6,18 10.5,18 C6.4,18 3,14.6 3,10.5 C3,6.4 6.4,3 10.5,3 Z M16,16 L21,21", 26, Ui.Brush(Ui.Tertiary));
            glyph.HorizontalAlignment = HorizontalAlignment.Center;
            note.Children.Add(glyph);
            var lbl = Text(field.Text.Length == 0 ? "Nothing here" : "No results", 13, null, Ui.Secondary);
            lbl.HorizontalAlignment = HorizontalAlignment.Center;
            note.Children.Add(lbl);
            list.Children.Add(note);
            // The footer verb is reset here because Highlight is skipped on this path and would
            // otherwise keep the last row's verb.
            verb.Text = "Open";
            return;
        }
        string? lastSection = null;
        foreach (var item in items)
        {
            // No surface behind the section label: the result rows float directly on the
            // palette under their section's name.
            if (item.Section != lastSection)
            {
                lastSection = item.Section;
                var sectionLabel = Text(lastSection, 11.5, FontWeights.SemiBold, Ui.Secondary);
                sectionLabel.VerticalAlignment = VerticalAlignment.Bottom;
                sectionLabel.Margin = new Thickness(RowHeight / 4, 0, 0, Inset / 2);
                list.Children.Add(new Microsoft.UI.Xaml.Controls.Grid { Height = HeaderHeight, Children = { sectionLabel } });
            }
            var (row, surface) = Row(item);
            // rows holds only result rows, not headers, so selected indexes results directly while
            // list also holds the section labels.
            rows.Add((item, row, surface));
            list.Children.Add(row);
        }
        Highlight();
    }

    private (FrameworkElement, Border) Row(Item item)
    {
        var row = new Microsoft.UI.Xaml.Controls.Grid { Height = RowHeight, Padding = new Thickness(RowHeight / 4, 0, RowHeight / 4, 0), ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var glyphNode = item.Icon(Brush(item.Tint));
        glyphNode.HorizontalAlignment = HorizontalAlignment.Center;
        glyphNode.VerticalAlignment = VerticalAlignment.Center;
        // A tinted squircle around each glyph - soft enough to scan by, recessive enough
        // not to argue with the title.
        row.Children.Add(new Border { Width = 24, Height = 24, CornerRadius = new CornerRadius(6), Background = Brush(Color.FromArgb(33, item.Tint.R, item.Tint.G, item.Tint.B)), Child = glyphNode, VerticalAlignment = VerticalAlignment.Center });
        var title = Text(item.Title, 14);
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        title.VerticalAlignment = VerticalAlignment.Center;
        // The subtitle is a Run inside the title block, so it trims with the title under one
        // ellipsis instead of taking its own column.
        if (item.Subtitle is not null)
            title.Inlines.Add(new Run { Text = "   " + item.Subtitle, FontSize = 13, Foreground = Brush(Ui.Tertiary) });
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(title, 1);
        row.Children.Add(title);
        if (item.Accessory is not null)
        {
            // The trailing count, quiet by colour and weight.
            var accessory = Text(item.Accessory, 12, null, Ui.Tertiary);
            accessory.VerticalAlignment = VerticalAlignment.Center;
            Microsoft.UI.Xaml.Controls.Grid.SetColumn(accessory, 2);
            row.Children.Add(accessory);
        }
        // The rounded surface is its own child so its corners show; it stays transparent
        // until the keyboard or the pointer highlights the row.
        var surface = new Border { CornerRadius = new CornerRadius(14), Child = row, Background = Brush(Microsoft.UI.Colors.Transparent) };
        // IsTabStop false keeps focus in the field, so typing and the arrow keys keep working
        // after a pointer click.
        var button = new Obdevel.Onboarding.PlainButton(false) { Content = surface, HorizontalAlignment = HorizontalAlignment.Stretch, IsTabStop = false };
        // Pointer motion picks the row without stealing the keyboard from the field.
        button.PointerMoved += (_, _) => { var at = rows.FindIndex(r => r.element == button); if (at >= 0 && at != selected) { selected = at; Highlight(); } };
        button.Click += (_, _) => Chosen?.Invoke(this, item.Destination);
        // Each row speaks the same two facts the sighted row shows - title and location -
        // instead of its anonymous glyph tile.
        AutomationProperties.SetName(button, item.Subtitle is null ? item.Title : item.Title + ", " + item.Subtitle);
        return (button, surface);
    }

    private void Highlight()
    {
        for (var i = 0; i < rows.Count; i++)
            rows[i].surface.Background = Brush(White(i == selected ? 0.1 : 0));
        // The bounds check covers an empty rows list, where selected is 0 and there is nothing to
        // index.
        if (selected < rows.Count) verb.Text = rows[selected].item.Verb;
    }

    private sealed record Item(string Section, string Title, string? Subtitle, string? Accessory, Func<Brush, FrameworkElement> Icon, Color Tint, string Verb, Destination Destination);
}
