using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;
using Obdevel.Onboarding;
using Obdevel.Platform;
using static Obdevel.Onboarding.Ui;

namespace Obdevel.Mail;

/// <summary>The list's remembered tab, pages and refresh times, the Spark heading and clock, and the header fitting.</summary>
sealed partial class MessageList : UserControl
{
    // The inbox tab on screen, by its id. Static, like the filter, so it survives the view being rebuilt.
    static string tab = InboxTabs.AllId;

    /// <summary>When each mailbox (by MessageStore.Key) was last asked to refresh.</summary>
    static readonly Dictionary<string, DateTimeOffset> LastRefresh = new();

    /// <summary>The page each list (by its source's Identity) is on in Line style.</summary>
    static readonly Dictionary<string, int> Pages = new();

    /// <summary>A starred message's star, the same yellow the reader draws.</summary>
    static readonly Color Star = Color.FromArgb(255, 255, 194, 26);

    // The wide header's title and counts, which SetTitleRoom holds to the room the line leaves.
    TextBlock? wideTitle, wideCounts;

    /// <summary>The first word of the name the account signs its sent mail with; null where nothing says.</summary>
    internal static string? FirstName(MailAccount? account) =>
        EmailTemplates.SenderName(account?.Id)?.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();

    /// <summary>A Spark row's time: "Now" within the minute, minutes within the hour, then the list's date.</summary>
    static string SparkTime(DateTime date, DateTime now) => (now - date) switch
    {
        { TotalMinutes: < 1 } => "Now",
        { TotalHours: < 1 } ago => $"{(int)ago.TotalMinutes}m",
        _ => ListDate(date),
    };

    /// <summary>Keeps the Spark rows' times current while the Spark style is on.</summary>
    void StartSparkClock()
    {
        sparkClock ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        sparkClock.Tick -= OnSparkClock;
        sparkClock.Tick += OnSparkClock;
        sparkClock.Start();
    }

    void OnSparkClock(object? sender, object e)
    {
        if (RowStyle != ListStyle.Spark) { sparkClock?.Stop(); return; }
        foreach (var (line, message) in sparkTimes)
            line.Text = SparkTime(message.Date.LocalDateTime, DateTime.Now);
    }

    /// <summary>The Spark heading: the title level with the window's Mail/AI toggle, which sits over its
    /// right end, and the counts on the line below.</summary>
    FrameworkElement SparkHeader()
    {
        var top = new Grid { Height = SparkHeaderHeight - 24, ColumnSpacing = 12 };
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(SparkToggleWidth) });
        var title = Text(source!.Title, 22, FontWeights.Bold);
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        title.TextWrapping = TextWrapping.NoWrap;
        title.VerticalAlignment = VerticalAlignment.Center;
        top.Children.Add(title);
        if (source.Kind != ListKind.Label)
        {
            var actions = Actions();
            Grid.SetColumn(actions, 1);
            top.Children.Add(actions);
        }
        var counts = Text(Counts(), 13, foreground: Secondary);
        counts.TextTrimming = TextTrimming.CharacterEllipsis;
        counts.TextWrapping = TextWrapping.NoWrap;
        counts.Margin = new Thickness(0, 8, 0, 0);
        return new StackPanel
        {
            Height = SparkHeaderHeight,
            Padding = new Thickness(SparkHeadingInset, 0, 20, 0),
            Children = { top, counts },
        };
    }

    /// <summary>The wide header's title and counts get the room the line leaves them, never under 60;
    /// a tag before the title takes 30 of it.</summary>
    void SetTitleRoom(double room)
    {
        if (wideTitle is null || wideCounts is null) return;
        room = Math.Max(60, room);
        wideTitle.MaxWidth = room - (wideTitle.Parent is Panel { Children.Count: > 1 } ? 30 : 0);
        wideCounts.MaxWidth = room;
    }

    /// <summary>A Line bar narrower than NarrowHeader gets smaller action circles.</summary>
    void Fits(double width)
    {
        var narrow = width < NarrowHeader;
        foreach (var circle in circles)
        {
            circle.Width = circle.Height = narrow ? 28 : 34;
            circle.CornerRadius = new CornerRadius(narrow ? 14 : 17);
        }
    }

    /// <summary>The tab row fits its pills as the inbox's TabStrip does: the picked one in its star column.</summary>
    void OnTabsResized(object sender, SizeChangedEventArgs e)
    {
        var row = (ScrollViewer)sender;
        var grid = (Grid)row.Content;
        new TabStrip(this, grid, row, tab)
        {
            PickedButton = grid.Children.OfType<PlainButton>().FirstOrDefault(b => grid.ColumnDefinitions[Grid.GetColumn(b)].Width.IsStar),
        }.SizeChanged(sender, e);
    }

    /// <summary>A tab pill's unread mark: the number on a badge, or a dot where no number is given.</summary>
    static FrameworkElement Count(string? text)
    {
        if (text is null)
            return new Ellipse { Width = 6, Height = 6, Fill = Brush(White(0.9)), VerticalAlignment = VerticalAlignment.Center };
        var number = Text(text, 11, FontWeights.Bold, Microsoft.UI.Colors.White);
        number.HorizontalAlignment = HorizontalAlignment.Center;
        number.VerticalAlignment = VerticalAlignment.Center;
        return new Border
        {
            MinWidth = 18, Height = 16, Padding = new Thickness(5, 0, 5, 0), CornerRadius = new CornerRadius(8),
            Background = Brush(White(0.25)), VerticalAlignment = VerticalAlignment.Center, Child = number,
        };
    }

    private sealed partial record ListingResult
    {
        /// <summary>The messages of the conversation a row stands for; the message alone where the listing isn't threaded.</summary>
        public IReadOnlyList<MessageSummary> Members(MessageSummary message) =>
            Conversations?.GetValueOrDefault((message.AccountId, message.ThreadKey)) ?? [message];

        /// <summary>The row holding the message with this key, itself or within its conversation; -1 for none.</summary>
        public int IndexOf(string? key) => key is null ? -1
            : Rows.FindIndex(r => Members(r.Message).Any(m => KeyOf(m) == key));
    }
}
