/*
 * Builds a right-aligned row of small buttons: a trial item, a slot for an upcoming-event chip,
 * search, notifications, help, calendar and settings. Each button is a PlainButton whose Draw
 * callback rebuilds its visuals from the hover state and from open flags that the owner sets
 * through SetOpen. Clicks only raise events, so the listener decides what opens. While loaded, a
 * 30-second timer and message-store changes rebuild the chip and redraw the bell, and
 * alert-history changes redraw only the bell, all on the bar's dispatcher.
 */
using System;
using System.Globalization;
using System.Linq;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.System;

namespace Obdevel.Mail;

/// <summary>
/// The top bar of the mail window, a right-aligned row of items: the trial item, an optional
/// capsule naming what is happening now (with Join when there is a call), search, alerts,
/// help, and Calendar and Settings when no rail carries them.
/// </summary>
internal sealed class MailTopBar : UserControl
{
    /// <summary>Frosted glass visible without backdrop material.</summary>
    private static Windows.UI.Color Glass => Ui.White(0.07);
    /// <summary>
    /// Border colour for the event chip, a shade fainter than its glass fill.
    /// </summary>
    private static Windows.UI.Color GlassEdge => Ui.White(0.06);

    /// <summary>
    /// A circle of radius 7.5 centred at (10.5,10.5) plus a handle from (16,16) to (21,21), in the
    /// 24-unit box that Stroked scales down.
    /// </summary>
    private const string Magnifier = "M10.5,3 C14.6,3 18,6.4 18,10.5 C18,14.6 14.6,18 10.5,18 C6.4,18 3,14.6 3,10.5 C3,6.4 6.4,3 10.5,3 Z M16,16 L21,21";

    /// <summary>
    /// Becomes the control's whole content, and its rendered width is what ItemsWidth and
    /// WidthChanged report.
    /// </summary>
    private readonly StackPanel items = new()
    {
        Orientation = Orientation.Horizontal,
        Spacing = 4,
        VerticalAlignment = VerticalAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Right
    };

    private readonly PlainButton search;
    private readonly PlainButton bell;
    private readonly PlainButton help;
    /// <summary>
    /// Read by the Draw callbacks at paint time and written only by SetOpen, so a change shows only
    /// after a redraw.
    /// </summary>
    private bool isSearchOpen, isAlertsOpen, isHelpOpen;
    private readonly TrialTopBarItem trial;
    /// <summary>
    /// Rebuilds the chip every 30 seconds, so the minute countdown and the "now" switch lag by at
    /// most that long; it runs only between Loaded and Unloaded.
    /// </summary>
    private readonly DispatcherTimer minute = new() { Interval = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// A fixed slot in the row, so the chip can be swapped out without reordering its siblings; it
    /// is empty when nothing is coming up today.
    /// </summary>
    private readonly Grid chipHost = new();

    public bool IsCompact
    {
        get => trial.IsCompact;
        set => trial.IsCompact = value;
    }

    public MailTopBar()
    {
        // The scope lives until the constructor returns, so every element built below is created
        // inside the Frame surface.
        using var _ = Look.On(ThemeSurface.Frame);
        IsTabStop = false;
        search = SearchButton();
        bell = BellButton();
        help = RoundButton(brush => HelpIcon(brush),
            "Help", () => HelpRequested?.Invoke(this, EventArgs.Empty), () => isHelpOpen);

        // Children are added in display order, so the trial item sits leftmost and settings
        // rightmost.
        trial = new TrialTopBarItem { Margin = new Thickness(0, 0, 6, 0) };
        items.Children.Add(trial);
        items.Children.Add(chipHost);
        items.Children.Add(search);
        items.Children.Add(bell);
        items.Children.Add(help);
        // Calendar and Settings pass an isOn that is always false, so they only ever show hover,
        // never the lit open state.
        calendar = RoundButton(brush => ObdevelIcons.View(ObdevelIcon.Calendar, 17, brush),
            "Calendar", () => CalendarRequested?.Invoke(this, EventArgs.Empty), () => false);
        settings = RoundButton(brush => ObdevelIcons.View(ObdevelIcon.Gear, 17, brush),
            "Settings (Ctrl+,)", () => SettingsRequested?.Invoke(this, EventArgs.Empty), () => false);
        items.Children.Add(calendar);
        items.Children.Add(settings);
        ShowsRailItems = !Look.ShowsRail;
        Content = items;
        // Forwarded whenever the chip appears, disappears or changes length, as well as on other
        // resizes.
        items.SizeChanged += (_, _) => WidthChanged?.Invoke(this, EventArgs.Empty);
        minute.Tick += (_, _) => Refresh();
        // Subscribing on Loaded and unsubscribing on Unloaded stops the shared stores from calling
        // into a bar that is off-screen. The immediate Refresh fills the chip without waiting for
        // the first tick.
        Loaded += (_, _) =>
        {
            AlertHistory.Shared.Changed += OnAlertsChanged;
            MessageStore.Shared.Changed += OnMailChanged;
            minute.Start();
            Refresh();
        };
        Unloaded += (_, _) =>
        {
            AlertHistory.Shared.Changed -= OnAlertsChanged;
            MessageStore.Shared.Changed -= OnMailChanged;
            minute.Stop();
        };
    }

    public event EventHandler? SearchRequested;
    /// <summary>
    /// Carries the occurrence shown in the chip when its body is clicked.
    /// </summary>
    public event EventHandler<Occurrence>? UpNextRequested;
    public event EventHandler? AlertsRequested;
    public event EventHandler? HelpRequested;

    private readonly PlainButton calendar;

    private readonly PlainButton settings;

    public event EventHandler? CalendarRequested;

    public event EventHandler? SettingsRequested;

    /// <summary>The window listens because the pill's faded face only resolves once the bar
    /// knows how much room the items take.</summary>
    public event EventHandler? WidthChanged;

    /// <summary>Whether the bar's own Calendar and Settings are up. Off when the side rail or
    /// the full sidebar carries them instead, so nothing appears twice.</summary>
    public bool ShowsRailItems
    {
        // The getter reads only Calendar; the setter copies its visibility onto Settings, so the
        // two always show and hide together.
        get => calendar.Visibility == Visibility.Visible;
        set { calendar.Visibility = value ? Visibility.Visible : Visibility.Collapsed; settings.Visibility = calendar.Visibility; }
    }

    /// <summary>The rendered width of the right-edge stack, so surfaces whose top right
    /// corner IS the stack can read where the bar ends without coupling to it.</summary>
    public double ItemsWidth => items.ActualWidth;

    /// <summary>
    /// The owner calls this after opening or closing a panel. Every redraw passes hovering as
    /// false, so each of the three buttons shows only its open or closed look until the pointer
    /// moves over it again.
    /// </summary>
    public void SetOpen(bool searchOpen, bool alertsOpen, bool helpOpen)
    {
        isSearchOpen = searchOpen; isAlertsOpen = alertsOpen; isHelpOpen = helpOpen;
        Redraw(search);
        Redraw(bell);
        Redraw(help);
    }

    private static void Redraw(PlainButton button) => button.Draw?.Invoke(false, false, true);

    /// <summary>
    /// Marshals onto the bar's dispatcher before touching elements. Alerts affect only the bell, so
    /// the chip is left alone.
    /// </summary>
    private void OnAlertsChanged(object? sender, EventArgs e) =>
        DispatcherQueue.TryEnqueue(() => Redraw(bell));

    /// <summary>
    /// The changed key is ignored; any mail change rebuilds the whole chip.
    /// </summary>
    private void OnMailChanged(object? sender, string key) =>
        DispatcherQueue.TryEnqueue(Refresh);

    private void Refresh()
    {
        BuildChip();
        Redraw(bell);
    }

    private void BuildChip()
    {
        using var _ = Look.On(ThemeSurface.Frame);
        chipHost.Children.Clear();
        var now = DateTimeOffset.Now;
        // Local midnight with today's offset. The query covers the next 24 hours from there, which
        // on a daylight-saving change day is an hour longer or shorter than the calendar day.
        var start = new DateTimeOffset(DateTime.Today, TimeZoneInfo.Local.GetUtcOffset(DateTime.Today));
        // All-day items and ones already ended are dropped, and the earliest start wins, so a
        // meeting in progress outranks one later today.
        var next = MessageStore.Shared.Events(start, start.AddDays(1))
            .Where(o => !o.Invite.IsAllDay && o.End > now)
            .OrderBy(o => o.Start).FirstOrDefault();
        // The slot was cleared above, so no qualifying event leaves the bar without a chip.
        if (next == null) return;

        var inProgress = next.Start <= now;
        // This also holds for a meeting in progress, because its minutes are negative. With a
        // start at 14:00, a time of 13:52 gives 8 (imminent), 14:20 gives -20 (imminent and in
        // progress), and 13:45 gives 15 (not imminent).
        var imminent = (next.Start - now).TotalMinutes <= 10;
        var canJoin = next.Invite.MeetingUrl != null && imminent;

        // The right padding shrinks from 11 to 4 when a Join pill is expected to follow.
        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(9, 0, canJoin ? 4 : 11, 0)
        };
        content.Children.Add(ObdevelIcons.View(ObdevelIcon.Calendar, 14, Ui.Brush(imminent ? Ui.Accent : Ui.White(0.6))));
        var title = Ui.Text(next.Invite.Title, 12, Microsoft.UI.Text.FontWeights.Medium);
        title.MaxWidth = 180;
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        title.VerticalAlignment = VerticalAlignment.Center;
        content.Children.Add(title);
        var when = Ui.Text(inProgress ? "now" : Countdown(next.Start, now), 12,
            color: Ui.White(0.55));
        when.VerticalAlignment = VerticalAlignment.Center;
        content.Children.Add(when);

        // The transparent fill makes the whole 26-high area take clicks, not just the text and
        // icon.
        var open = new PlainButton { Content = new Grid { Height = 26, Background = Ui.Brush(Microsoft.UI.Colors.Transparent), Children = { content } } };
        var fmt = CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern;
        ToolTipService.SetToolTip(open, $"{next.Invite.Title}, {next.Start.LocalDateTime.ToString(fmt, CultureInfo.CurrentCulture)}–{next.End.LocalDateTime.ToString(fmt, CultureInfo.CurrentCulture)}");
        AutomationProperties.SetName(open, next.Invite.Title + ", " + (inProgress ? "now" : Countdown(next.Start, now)));
        // Captures this build's occurrence; a later rebuild replaces the button along with its
        // handler.
        open.Click += (_, _) => UpNextRequested?.Invoke(this, next);

        var strip = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        strip.Children.Add(open);
        // The URL must also parse as absolute before the Join pill is added.
        if (canJoin && Uri.TryCreate(next.Invite.MeetingUrl, UriKind.Absolute, out var uri))
        {
            // True from ten minutes before the start until the end; this picks the solid accent
            // fill instead of the faint tint.
            var tappable = now >= next.Start.AddMinutes(-10) && now < next.End;
            var label = Ui.Text("Join", 12, Microsoft.UI.Text.FontWeights.SemiBold,
                tappable ? Microsoft.UI.Colors.White : Ui.Accent);
            label.VerticalAlignment = VerticalAlignment.Center;
            var accent = new Border
            {
                Height = 20,
                Padding = new Thickness(11, 0, 11, 0), CornerRadius = new CornerRadius(10),
                Background = Ui.Brush(tappable ? Ui.Accent : Windows.UI.Color.FromArgb(36, Ui.Accent.R, Ui.Accent.G, Ui.Accent.B)),
                Child = label
            };
            var join = new PlainButton(true) { Content = accent, Margin = new Thickness(0, 0, 3, 0), VerticalAlignment = VerticalAlignment.Center };
            // Hands the link to the system's default handler without awaiting the result.
            join.Click += (_, _) => Launcher.LaunchUriAsync(uri);
            ToolTipService.SetToolTip(join, $"Join on {Invites.Service(next.Invite.MeetingUrl)}");
            strip.Children.Add(join);
        }

        var chip = new Border
        {
            Height = 26,
            CornerRadius = new CornerRadius(13),
            Background = Ui.Brush(Glass),
            BorderBrush = Ui.Brush(GlassEdge),
            BorderThickness = new Thickness(1),
            Child = strip,
            Margin = new Thickness(0, 0, 4, 0)
        };
        // Hover brightens the fill from 0.07 to 0.10, and leaving restores the glass colour.
        chip.PointerEntered += (_, _) => chip.Background = Ui.Brush(Ui.White(0.10));
        chip.PointerExited += (_, _) => chip.Background = Ui.Brush(Glass);
        chipHost.Children.Add(chip);
    }

    /// <summary>
    /// Rounds up to whole minutes, and is called only when the start is still ahead, so it gives at
    /// least "in 1 min". For example, 59.2 minutes gives 60, shown as "in 1 hr"; 90 gives "in 1 hr
    /// 30 min"; 120 gives "in 2 hr"; 180 or more shows the clock time instead.
    /// </summary>
    private static string Countdown(DateTimeOffset start, DateTimeOffset now)
    {
        var minutes = (int)Math.Ceiling((start - now).TotalMinutes);
        if (minutes < 60) return $"in {minutes} min";
        if (minutes < 180)
        {
            var hours = minutes / 60;
            var rest = minutes % 60;
            return rest == 0 ? $"in {hours} hr" : $"in {hours} hr {rest} min";
        }
        return "at " + start.LocalDateTime.ToString(
            CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern, CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Each Draw call rebuilds the capsule's row from scratch, so the magnifier's brightness
    /// follows the latest hover and open state.
    /// </summary>
    private PlainButton SearchButton()
    {
        var capsule = new Border { Height = 26, CornerRadius = new CornerRadius(7), Padding = new Thickness(6, 0, 4, 0) };
        var button = new PlainButton
        {
            Content = capsule,
            VerticalAlignment = VerticalAlignment.Center,
            Draw = (hovering, _, _) =>
            {
                var lit = hovering || isSearchOpen;
                // Open beats hover: open gives fill 0.12, hover alone gives 0.07, and neither
                // gives no fill.
                capsule.Background = Ui.Brush(isSearchOpen ? Ui.White(0.12)
                    : hovering ? Ui.White(0.07) : Microsoft.UI.Colors.Transparent);
                var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5, VerticalAlignment = VerticalAlignment.Center };
                var magnifier = Stroked(Magnifier, 14, Ui.Brush(Ui.White(lit ? 0.9 : 0.65)));
                magnifier.VerticalAlignment = VerticalAlignment.Center;
                row.Children.Add(magnifier);
                var key = Ui.Text("Ctrl K", 11, Microsoft.UI.Text.FontWeights.Medium, Ui.White(0.55));
                key.VerticalAlignment = VerticalAlignment.Center;
                row.Children.Add(new Border
                {
                    Height = 18, Padding = new Thickness(5, 0, 5, 0), CornerRadius = new CornerRadius(5),
                    Background = Ui.Brush(Ui.White(0.10)), Child = key
                });
                capsule.Child = row;
            }
        };
        button.Click += (_, _) => SearchRequested?.Invoke(this, EventArgs.Empty);
        ToolTipService.SetToolTip(button, "Search (Ctrl+K)");
        AutomationProperties.SetName(button, "Search");
        return button;
    }

    /// <summary>
    /// The glyph reads the shared alert history at draw time, which is why both alert changes and
    /// Refresh redraw the bell.
    /// </summary>
    private PlainButton BellButton()
    {
        return RoundButton(brush =>
        {
            var history = AlertHistory.Shared;
            var grid = new Grid { Width = 26, Height = 26 };
            var glyph = ObdevelIcons.View(ObdevelIcon.Bell, 16, brush);
            {
                glyph.HorizontalAlignment = HorizontalAlignment.Center;
                glyph.VerticalAlignment = VerticalAlignment.Center;
            }
            grid.Children.Add(glyph);
            // A slash across the bell marks paused alerts, drawn in the same brush as the glyph.
            if (history.IsPaused)
            {
                grid.Children.Add(new Line
                {
                    X1 = 7,
                    Y1 = 6,
                    X2 = 19,
                    Y2 = 20,
                    Stroke = brush,
                    StrokeThickness = 1.4,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round
                });
            }
            // The unseen dot is hidden while the alerts panel is open, even if the count is still
            // above zero.
            if (history.UnseenCount > 0 && !isAlertsOpen)
            {
                grid.Children.Add(new Ellipse
                {
                    Width = 7,
                    Height = 7, Fill = Ui.Brush(Ui.Accent),
                    HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 3, 3, 0)
                });
            }
            return grid;
        }, "Notifications", () => AlertsRequested?.Invoke(this, EventArgs.Empty), () => isAlertsOpen);
    }

    /// <summary>
    /// Shared builder for the square-cornered icon buttons. The icon factory gets the brush on
    /// every draw, so the glyph is recreated at 0.9 opacity when lit or hovered and 0.65 otherwise.
    /// The help text serves as both tooltip and accessible name.
    /// </summary>
    private static PlainButton RoundButton(Func<Brush, FrameworkElement> icon, string help,
        Action action, Func<bool> isOn)
    {
        var circle = new Border { Width = 26, Height = 26, CornerRadius = new CornerRadius(7) };
        var button = new PlainButton
        {
            Content = circle,
            VerticalAlignment = VerticalAlignment.Center,
            Draw = (hovering, _, _) =>
            {
                // An open state outranks hover for the fill, but either one brightens the glyph.
                var lit = isOn();
                circle.Background = Ui.Brush(lit ? Ui.White(0.12) : hovering ? Ui.White(0.07) : Microsoft.UI.Colors.Transparent);
                var glyph = icon(Ui.Brush(Ui.White(hovering || lit ? 0.9 : 0.65)));
                glyph.HorizontalAlignment = HorizontalAlignment.Center;
                glyph.VerticalAlignment = VerticalAlignment.Center;
                circle.Child = glyph;
            }
        };
        button.Click += (_, _) => action();
        ToolTipService.SetToolTip(button, help);
        AutomationProperties.SetName(button, help);
        return button;
    }

    /// <summary>Built in WinUI rather than painted: a question mark in a circle, stroked 1.7px
    /// with round caps, and a round dot beneath.</summary>
    private static FrameworkElement HelpIcon(Brush brush)
    {
        // A circle of radius 9.5 around (12,12) and a hook that ends at (12.1,13.6).
        var path = new Microsoft.UI.Xaml.Shapes.Path
        {
            Data = Ui.Geometry("M12,2.5 C17.2,2.5 21.5,6.8 21.5,12 C21.5,17.2 17.2,21.5 12,21.5 C6.8,21.5 2.5,17.2 2.5,12 C2.5,6.8 6.8,2.5 12,2.5 Z " +
                               "M9.3,9.4 C9.5,8 10.6,7 12.1,7 C13.7,7 14.8,8 14.8,9.4 C14.8,11.4 12.1,11.6 12.1,13.6"),
            Stroke = brush, StrokeThickness = 1.7, StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round
        };
        // At left 10.9 and top 15.8, the 2.4-unit dot is centred at (12.1,17), just below the
        // hook's end.
        var dot = new Ellipse { Width = 2.4, Height = 2.4, Fill = brush };
        Microsoft.UI.Xaml.Controls.Canvas.SetLeft(dot, 10.9);
        Microsoft.UI.Xaml.Controls.Canvas.SetTop(dot, 15.8);
        // Scales the 24-unit canvas down to 15 pixels, thinning the 1.7 stroke to about 1.06.
        return new Viewbox
        {
            Width = 15, Height = 15,
            Child = new Microsoft.UI.Xaml.Controls.Canvas { Width = 24, Height = 24, Children = { path, dot } }
        };
    }

    /// <summary>
    /// Draws path data laid out in a 24-unit square, scaled to size. The 1.8 stroke scales with it,
    /// so at 14 pixels it is about 1.05 thick.
    /// </summary>
    internal static FrameworkElement Stroked(string data, double size, Brush brush)
    {
        var path = new Microsoft.UI.Xaml.Shapes.Path
        {
            Data = Ui.Geometry(data),
            Stroke = brush,
            StrokeThickness = 1.8,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round
        };
        return new Viewbox
        {
            Width = size,
            Height = size,
            Child = new Microsoft.UI.Xaml.Controls.Canvas
            {
                Width = 24,
                Height = 24,
                Children = { path }
            }
        };
    }
}
