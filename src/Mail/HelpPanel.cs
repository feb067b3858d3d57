using System;
using System.Linq;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Obdevel.Onboarding;
using Obdevel.Platform;

namespace Obdevel.Mail;

/// <summary>
/// The help column at the right of the mail: a few topics on how the window works, and every
/// keyboard shortcut as it is set right now.
/// </summary>
internal sealed class HelpPanel : UserControl
{
    /// <summary>The window's own keys, which aren't in the shortcut settings.</summary>
    private static readonly (string Keys, string Title)[] WindowKeys =
    [
        ("Ctrl+1 to Ctrl+9", "Open an account"),
        ("Alt+1 to Alt+9", "Open a workspace"),
        ("Alt+0", "All Accounts"),
        ("Ctrl+Plus / Ctrl+Minus", "Zoom the window"),
        ("Ctrl+Alt+Plus / Ctrl+Alt+Minus", "Scale the emails"),
        ("Ctrl+0", "Actual size"),
        ("Ctrl+Comma", "Settings"),
    ];

    private static readonly (string Title, string Text)[] Topics =
    [
        ("Your mail", "The bar at the left has All Inboxes, Calendar and your accounts. The sidebar lists the mailboxes, folders and labels of what's picked there."),
        ("Workspaces", "Put accounts together in Settings → Workspaces to open just their mail. Their tabs sit along the top of the window."),
        ("Search", "Search finds mail, mailboxes and commands. Type a few words of what you're after."),
        ("Labels", "Right-click a message to label it. Labels are kept on this PC and listed in the sidebar."),
    ];

    private readonly StackPanel body = new() { Spacing = 18, Padding = new Thickness(18, 4, 18, 18) };

    public event EventHandler? Closed;
    public event EventHandler? AddAccountRequested;

    public HelpPanel()
    {
        // The panel itself takes no tab stop; its buttons still do.
        IsTabStop = false;
        var frame = new Grid { CornerRadius = new CornerRadius(8) };
        frame.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        frame.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        var header = new Grid { Padding = new Thickness(18, 12, 10, 8) };
        header.Children.Add(Ui.Text("Help", 17, FontWeights.Bold));
        var close = new PlainButton(true) { Width = 28, Height = 28, HorizontalAlignment = HorizontalAlignment.Right };
        var cross = new Border { CornerRadius = new CornerRadius(6), Child = Centered(Ui.Stroke("M1,1 L11,11 M11,1 L1,11", 1.6, Ui.Secondary), 12) };
        close.Content = cross;
        // The hover shade is drawn on the inner border, not on the button.
        close.Draw = (hovering, _, _) => cross.Background = Ui.Brush(Ui.White(hovering ? 0.08 : 0));
        close.Click += (_, _) => Closed?.Invoke(this, EventArgs.Empty);
        AutomationProperties.SetName(close, "Close Help");
        header.Children.Add(close);
        frame.Children.Add(header);
        var scroll = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetRow(scroll, 1);
        frame.Children.Add(scroll);
        Content = frame;

        // One handler instance is kept, so the same delegate that is added on Loaded can be
        // removed on Unloaded. Each redraw is queued on the panel's own dispatcher.
        EventHandler changed = (_, _) => DispatcherQueue.TryEnqueue(() => Draw(frame));
        // Subscribed only while the panel is in the tree, so the shared events hold no handler for
        // a panel that has been removed.
        Loaded += (_, _) =>
        {
            Shortcuts.Changed += changed;
            Look.Changed += changed;
        };
        Unloaded += (_, _) =>
        {
            Shortcuts.Changed -= changed;
            Look.Changed -= changed;
        };
        // The first draw happens here, before Loaded, so the panel has content on its first
        // layout.
        Draw(frame);
    }

    private static FrameworkElement Centered(FrameworkElement glyph, double size) => new Viewbox
    {
        Width = size,
        Height = size,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        Child = new Canvas { Width = 12, Height = 12, Children = { glyph } }
    };

    private void Draw(Grid frame)
    {
        // The reader-surface scheme stays in force until the end of Draw, while every colour below
        // is picked.
        using var scheme = Look.On(ThemeSurface.Reader);
        frame.Background = Ui.Brush(Look.Reader);
        // Each draw rebuilds the whole body from scratch, which keeps shortcut keys and colours
        // current.
        body.Children.Clear();

        foreach (var (title, text) in Topics)
            body.Children.Add(Section(title, Ui.Caption(text)));

        // With no account yet, the first thing to do is add one.
        var add = new Button { Content = "Add Account…", FontSize = 13 };
        add.Click += (_, _) => AddAccountRequested?.Invoke(this, EventArgs.Empty);
        body.Children.Add(Section("Accounts", Ui.Caption("Add another email account, from any provider that offers IMAP."), add));

        body.Children.Add(Ui.Text("Keyboard Shortcuts", 15, FontWeights.SemiBold));
        foreach (var group in Enum.GetValues<ShortcutGroup>())
        {
            var rows = ShortcutActions.All.Where(a => a.Group() == group)
                .Select(a => KeyRow(Shortcuts.Combo(a)?.Display ?? "None", a.Title()))
                .ToArray();
            body.Children.Add(Section(group.Title(), rows));
        }
        body.Children.Add(Section("The Window", WindowKeys.Select(k => KeyRow(k.Keys, k.Title)).ToArray()));
    }

    private static FrameworkElement Section(string title, params FrameworkElement[] content)
    {
        var section = new StackPanel { Spacing = 6 };
        section.Children.Add(Ui.Text(title, 13, FontWeights.SemiBold, Ui.Secondary));
        foreach (var each in content)
            section.Children.Add(each);
        return section;
    }

    private static FrameworkElement KeyRow(string keys, string title)
    {
        var row = new Grid { ColumnSpacing = 10 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var name = Ui.Text(title, 12.5);
        // Long titles are trimmed; the key column sizes to its content, so the keys are never cut.
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        row.Children.Add(name);
        var key = new Border
        {
            Padding = new Thickness(6, 1, 6, 2),
            CornerRadius = new CornerRadius(4),
            Background = Ui.Brush(Ui.White(0.08)),
            Child = Ui.Text(keys, 11.5, FontWeights.Medium, Ui.Secondary)
        };
        Grid.SetColumn(key, 1);
        row.Children.Add(key);
        return row;
    }
}
