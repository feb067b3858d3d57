/*
 * Shows a dropdown card listing recent alerts from the shared alert history, and rebuilds the
 * card's contents whenever that history reports a change. The constructor lays a transparent
 * full-size backdrop under a card at the top right: tapping the backdrop raises Closed. Rebuild
 * clears the card body and recreates it in order: a header with a pause or resume link, an
 * optional pause note, a divider, then either an empty state or the alert rows, and a Clear All
 * footer when there are entries. Clicking a row looks up its message and raises Chosen. The
 * history subscription is dropped when the control unloads.
 */
using System.Globalization;
using System.Numerics;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;

namespace Obdevel.Mail;

/// The notifications panel: recent alerts, with pausing and clearing.
internal sealed class AlertsPanel : UserControl
{
    /// <summary>
    /// Raised when the backdrop outside the card is tapped.
    /// </summary>
    public event EventHandler Closed;
    /// <summary>
    /// Raised only when a clicked row's message is still found in the message store.
    /// </summary>
    public event EventHandler<Destination> Chosen;

    /// <summary>
    /// The card itself, exposed apart from the backdrop that fills the rest of the control.
    /// </summary>
    public Border Panel { get; }

    /// <summary>
    /// The card's only child; Rebuild empties it and refills it on every history change.
    /// </summary>
    private readonly StackPanel body;

    public AlertsPanel()
    {
        body = new StackPanel();
        IsTabStop = false;

        // A transparent brush, unlike no brush at all, makes the grid hit-testable across its
        // whole area, so taps anywhere outside the card reach this handler.
        Grid dim = new Grid { Background = Ui.Brush(Colors.Transparent) };
        dim.Tapped += (_, _) => Closed?.Invoke(this, EventArgs.Empty);

        Border card = new Border
        {
            Width = 340,
            CornerRadius = new CornerRadius(16),
            Background = Ui.Brush(Ui.Pick(Color.FromArgb(0xF7, 36, 36, 38), Color.FromArgb(0xF7, 0xFF, 0xFF, 0xFF))),
            BorderBrush = Ui.Brush(Ui.White(0.10)),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Shadow = new ThemeShadow(),
            Translation = new Vector3(0, 0, 32),
            Child = body,
        };
        // Marks taps inside the card handled so they stop bubbling to ancestor elements.
        card.Tapped += (_, args) => args.Handled = true;
        Panel = card;

        // The card is added after the backdrop, so it draws on top and receives the taps within
        // its own bounds.
        Content = new Grid { Children = { dim, card } };
        Rebuild();
        AlertHistory.Shared.Changed += OnChanged;
        // Unsubscribes on unload so the shared history does not keep calling into a removed panel.
        Unloaded += (_, _) => AlertHistory.Shared.Changed -= OnChanged;
    }

    /// <summary>
    /// Queues the rebuild on this control's dispatcher so the UI work runs on its thread, whatever
    /// thread raised Changed.
    /// </summary>
    private void OnChanged(object sender, EventArgs e) => DispatcherQueue.TryEnqueue(Rebuild);

    private void Rebuild()
    {
        AlertHistory history = AlertHistory.Shared;
        body.Children.Clear();

        Grid header = new Grid { Padding = new Thickness(14, 12, 14, 10) };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        TextBlock title = Ui.Text("Notifications", 13, FontWeights.SemiBold);
        title.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(title);
        // While paused, the link resumes directly; otherwise it has no click action and opens the
        // menu attached below.
        PlainButton pause = history.IsPaused ? LinkButton("Resume", history.Resume) : LinkButton("Pause", null);
        if (!history.IsPaused)
        {
            MenuFlyout menu = new MenuFlyout();
            // The end time is a function evaluated at click time, so "For 1 Hour" counts from the
            // click, not from when the menu was built.
            void Option(string text, Func<DateTimeOffset> pauseUntil)
            {
                MenuFlyoutItem item = new MenuFlyoutItem { Text = text };
                item.Click += (_, _) => history.Pause(pauseUntil());
                menu.Items.Add(item);
            }
            Option("For 1 Hour", () => DateTimeOffset.Now.AddHours(1));
            Option("Until Tomorrow Morning", () => AlertHistory.TomorrowMorning);
            // MaxValue marks an open-ended pause; the note below tests for it to choose its
            // wording.
            Option("Until I Turn Them Back On", () => DateTimeOffset.MaxValue);
            pause.Flyout = menu;
        }
        Grid.SetColumn(pause, 1);
        header.Children.Add(pause);
        body.Children.Add(header);

        if (history.PausedUntil is DateTimeOffset until)
        {
            // Uses the short time format "t" when the pause ends today and the general
            // date-and-time format "g" otherwise, so a pause ending later today shows only a time
            // while one ending tomorrow also shows its date.
            TextBlock note = Ui.Text(
                until == DateTimeOffset.MaxValue
                    ? "Alerts paused until you turn them back on."
                    : $"Alerts paused until {until.LocalDateTime.ToString(until.Date == DateTime.Today ? "t" : "g", CultureInfo.CurrentCulture)}.",
                11.5,
                color: Ui.Secondary);
            note.Margin = new Thickness(14, 0, 14, 10);
            note.TextWrapping = TextWrapping.Wrap;
            body.Children.Add(note);
        }

        body.Children.Add(new Rectangle { Height = 1, Fill = Ui.Brush(Ui.White(0.08)) });

        if (history.Entries.Count == 0)
        {
            StackPanel nothing = new StackPanel { Spacing = 6, Padding = new Thickness(0, 28, 0, 28) };
            FrameworkElement glyph = ObdevelIcons.View(ObdevelIcon.Bell, 26, Ui.Brush(Ui.Tertiary), ObdevelIconBadge.None, null, 1.5);
            glyph.HorizontalAlignment = HorizontalAlignment.Center;
            nothing.Children.Add(glyph);
            TextBlock none = Ui.Text("No alerts yet", 12.5, FontWeights.Medium);
            none.HorizontalAlignment = HorizontalAlignment.Center;
            nothing.Children.Add(none);
            TextBlock say = Ui.Text("New mail you're alerted to shows up here.", 11.5, color: Ui.Secondary);
            say.HorizontalAlignment = HorizontalAlignment.Center;
            nothing.Children.Add(say);
            body.Children.Add(nothing);
        }
        else
        {
            StackPanel rows = new StackPanel { Padding = new Thickness(6) };
            foreach (var entry in history.Entries)
                rows.Children.Add(Row(entry, entry.Date > history.Seen));
            // The list stops growing at 380 pixels high and scrolls beyond that.
            body.Children.Add(new ScrollViewer { Content = rows, MaxHeight = 380, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        }

        if (history.Entries.Count > 0)
        {
            body.Children.Add(new Rectangle { Height = 1, Fill = Ui.Brush(Ui.White(0.08)) });
            Grid footer = new Grid { Padding = new Thickness(14, 9, 14, 9) };
            PlainButton clear = LinkButton("Clear All", history.Clear);
            clear.HorizontalAlignment = HorizontalAlignment.Right;
            footer.Children.Add(clear);
            body.Children.Add(footer);
        }
    }

    private FrameworkElement Row(AlertHistory.Entry entry, bool isNew)
    {
        Grid row = new Grid { ColumnSpacing = 10, Padding = new Thickness(8, 7, 8, 7) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        FrameworkElement picture = MessageList.Picture(entry.SenderName, entry.SenderEmail, 28);
        picture.VerticalAlignment = VerticalAlignment.Top;
        row.Children.Add(picture);

        StackPanel text = new StackPanel { Spacing = 2 };
        Grid sender = new Grid { ColumnSpacing = 6 };
        sender.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        sender.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Falls back to the email address when the sender name is blank; new rows get the heavier
        // weight.
        TextBlock name = Ui.Text(string.IsNullOrWhiteSpace(entry.SenderName) ? entry.SenderEmail : entry.SenderName, 12.5, isNew ? FontWeights.SemiBold : FontWeights.Medium);
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        sender.Children.Add(name);
        TextBlock when = Ui.Text(Ago(entry.Date), 11, color: Ui.Secondary);
        Grid.SetColumn(when, 1);
        sender.Children.Add(when);
        text.Children.Add(sender);
        // Subject and preview share one layout loop; a blank line is skipped rather than left as
        // an empty row.
        foreach ((string line, double size, Color color) in new[] { (entry.Subject, 12.0, Ui.Primary), (entry.Preview, 11.5, Ui.Secondary) })
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            TextBlock block = Ui.Text(line, size, color: color);
            block.TextTrimming = TextTrimming.CharacterEllipsis;
            block.TextWrapping = TextWrapping.NoWrap;
            text.Children.Add(block);
        }
        Grid.SetColumn(text, 1);
        row.Children.Add(text);

        Grid face = new Grid { CornerRadius = new CornerRadius(8), Children = { row } };
        // A small accent dot at the row's left edge marks new alerts; the negative margin pulls it
        // slightly outward.
        if (isNew) face.Children.Add(new Ellipse { Width = 6, Height = 6, Fill = Ui.Brush(Ui.Accent), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(-1, 0, 0, 0) });

        PlainButton button = new PlainButton(false) { Content = face, HorizontalAlignment = HorizontalAlignment.Stretch };
        // Hovering tints the row face; no tint otherwise.
        button.Draw = (hovering, _, _) => face.Background = Ui.Brush(Ui.White(hovering ? 0.06 : 0.0));
        button.Click += (_, _) =>
        {
            // The lookup can come back null, for example once the message is no longer in the
            // store, and then the click does nothing.
            MessageSummary message = MessageStore.Shared.Find(entry.AccountId, entry.Path, entry.Uid);
            if (message != null) Chosen?.Invoke(this, new Destination.Message(message));
        };
        // Screen readers announce the row as sender name and subject.
        AutomationProperties.SetName(button, entry.SenderName + ", " + entry.Subject);
        return button;
    }

    private static string Ago(DateTimeOffset date)
    {
        // A date in the future gives a negative span and falls into "now".
        TimeSpan span = DateTimeOffset.Now - date;
        if (span.TotalMinutes < 1) return "now";
        // Each count is truncated, not rounded: 90 minutes is under a day, so it reads "1 hr.
        // ago".
        if (span.TotalHours < 1) return $"{(int)span.TotalMinutes} min. ago";
        if (span.TotalDays < 1) return $"{(int)span.TotalHours} hr. ago";
        // Anything from 24 up to just under 48 hours reads "yesterday"; 30 hours truncates to 1
        // day, while 50 hours gives "2 days ago".
        if ((int)span.TotalDays == 1) return "yesterday";
        return $"{(int)span.TotalDays} days ago";
    }

    /// "Clear All" and "Pause" are links, not buttons: plain accent text that dims while the pointer is over them.
    private static PlainButton LinkButton(string title, Action action)
    {
        TextBlock text = Ui.Text(title, 12, color: Ui.Accent);
        PlainButton button = new PlainButton(pin: true) { Content = text, VerticalAlignment = VerticalAlignment.Center };
        button.Draw = (hovering, _, _) => text.Opacity = hovering ? 0.8 : 1;
        // A null action leaves the link without a click handler; the Pause link relies on its
        // flyout instead.
        if (action != null) button.Click += (_, _) => action();
        return button;
    }
}
