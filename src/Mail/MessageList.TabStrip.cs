/*
 * Helpers behind the message list's menus, header and inbox tab strip. The menu helpers reply,
 * forward, move, bookmark and label messages; the inbox helpers switch tab and filter and then
 * rebuild the list or navigate to the inbox. TabStrip sizes the strip's columns whenever its width
 * changes. Each TabPill repaints its own tab and, when it is the picked one, registers its name
 * and content with the strip and re-fits it, so the strip can hide that name when it doesn't fit.
 */
using System.Globalization;
using Windows.Foundation;
using Obdevel.Bookmarks;
using Obdevel.Compose;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Obdevel.Settings;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace Obdevel.Mail;

sealed partial class MessageList : UserControl
{
    string? FolderPath(Guid id, MailboxRole wanted) =>
        mailboxes.Mailboxes(id).FirstOrDefault(b => b.Role == wanted)?.Path;

    IEnumerable<MessageSummary> MessagesIn((MailAccount account, string path) place) =>
        store.Messages(place.account.Id, place.path);

    // A row of the right-click menu; picking it runs the action.
    static MenuFlyoutItem AddMenuItem(MenuFlyout menu, string text, string glyph, Action action, bool enabled = true)
    {
        var item = new MenuFlyoutItem { Text = text, Icon = new FontIcon { Glyph = glyph }, IsEnabled = enabled };
        item.Click += (_, _) => action();
        menu.Items.Add(item);
        // The item is returned so the caller can keep it; Apply reads its Text for the notice.
        return item;
    }

    // With the message open, the reply is written inline; otherwise in its own window.
    void Reply(MessageSummary first, bool all, bool isOpen)
    {
        if (isOpen)
        {
            // With no subscriber nothing happens here, and no compose window opens as a fallback.
            InlineReplyRequested?.Invoke(this, all);
            return;
        }
        ComposeWindow.Show(new ComposeRequest.Reply(first, all, null));
    }

    static void Forward(MessageSummary first) => ComposeWindow.Show(new ComposeRequest.Forward(first));

    void Perform(SwipeAction action, IReadOnlyList<MessageSummary> messages, Row row) =>
        PerformMany(action, messages, row.View);

    static void ToggleBookmarks(IReadOnlyList<MessageSummary> messages) => BookmarkBook.Shared.Toggle(messages);

    void ShowQuickRule(MessageSummary first) => SettingsPages.ShowQuickRule(XamlRoot, first);

    // Moves the ticked messages that aren't there already. If the server refuses,
    // the error is shown instead.
    async void Apply(MenuFlyoutItem item, MailAccount account, MailboxInfo target)
    {
        // ToList runs the filter now rather than after ClearTicks and the await, so the moved set
        // is the one ticked at the click.
        var moving = TickedMessages().Where(m => m.MailboxPath != target.Path).ToList();
        ClearTicks();
        // The success notice goes out before the server answers; a failure then shows a second
        // notice flagged true.
        Notice?.Invoke(this, ($"Moved to {item.Text}", false));
        try
        {
            await store.Move(account, moving, target.Path);
            // Refresh runs only when the move succeeded.
            mailboxes.Refresh(account);
        }
        catch (Exception error)
        {
            // An AccountException keeps its own message; any other error gets the generic text.
            Notice?.Invoke(this, (error is AccountException accountError ? accountError.Message : "Couldn't change that on the server. It's shown as it is there.", true));
        }
    }

    // The title gets what the line has left once the controls beside it have their room.
    // A narrow line gets smaller circles and drops the pager's words.
    void FitHeader(double width, PlainButton box, FrameworkElement? selection, FrameworkElement? actions, FrameworkElement pager, TextBlock title, StackPanel titleLine, TextBlock counts)
    {
        var narrow = width < NarrowLineHeader;
        foreach (var circle in circles)
        {
            // The corner radius is half the size, so each circle stays round at either size.
            circle.Width = circle.Height = narrow ? 28 : 34;
            circle.CornerRadius = new CornerRadius(narrow ? 14 : 17);
        }
        if (pagerWords != null)
            pagerWords.Visibility = narrow ? Visibility.Collapsed : Visibility.Visible;
        // Worked example: box 40, no selection, actions 100, pager 120 gives 40+10+100+120+64 =
        // 334, so a 600 line leaves 266 for the title.
        var taken = box.ActualWidth + 10 + (selection?.ActualWidth ?? 0) + (selection != null ? 16 : 0) + (actions?.ActualWidth ?? 0) + pager.ActualWidth + 32 + 32;
        // The floor of 60 keeps the title some room even when the controls take the whole line.
        var room = Math.Max(60, width - taken);
        // The 30 is held back only when the title line holds more than the title.
        title.MaxWidth = room - (titleLine.Children.Count > 1 ? 30 : 0);
        counts.MaxWidth = room;
    }

    // Switches the inbox's tab and filter: in place when the inbox is showing, otherwise by going to it.
    void PickTab(string picked, QuickFilter? narrowed, bool isInbox)
    {
        // Tab and filter are stored first, so a navigation to the inbox finds them already set.
        tab = picked;
        filter = narrowed;
        if (isInbox)
        {
            selected = null;
            // The jump to the top is made without animation before the rebuild.
            scroll.ChangeView(null, 0, null, true);
            Rebuild();
            return;
        }
        NavigateRequested?.Invoke(this, "inbox");
    }

    void ShowAll(bool isInbox) => PickTab("all", null, isInbox);

    void ShowPrimary(bool isInbox) => PickTab(InboxTabs.Key(InboxTab.Primary), null, isInbox);

    /// <summary>
    /// Unread is a filter over the "all" tab, not a tab of its own.
    /// </summary>
    void ShowUnread(bool isInbox) => PickTab("all", QuickFilter.Unread, isInbox);

    static FrameworkElement LabelIcon(MailLabel label, Brush brush) =>
        ObdevelIcons.View(label.Icon, 20, brush, ObdevelIconBadge.None, null, 1.5);

    void OpenLabel(string key)
    {
        // Clearing the filter keeps an earlier quick filter from narrowing the label view.
        filter = null;
        NavigateRequested?.Invoke(this, "label:" + key);
    }

    // The inbox's tab strip: the other tabs share the width down to their narrowest,
    // and the picked one takes the rest, dropping its name when that doesn't fit.
    sealed class TabStrip
    {
        public readonly MessageList List;
        public readonly Grid Grid;
        public readonly ScrollViewer Scroller;
        public readonly string Picked;
        public TextBlock? TabName;
        public StackPanel? PickedContent;
        public PlainButton? PickedButton;

        public TabStrip(MessageList list, Grid grid, ScrollViewer scroller, string picked)
        {
            List = list;
            Grid = grid;
            Scroller = scroller;
            Picked = picked;
        }

        public void Fit(double width)
        {
            // A zero width comes before layout has run, and no columns are changed then.
            if (width <= 0) return;
            // One column is the picked tab's star column; the rest are the other tabs.
            var others = Grid.ColumnDefinitions.Count - 1;
            var room = width - 32 - others * Grid.ColumnSpacing;
            // Each other tab gets an equal share of what remains after the picked tab's width,
            // floored and held between NarrowTabWidth and TabWidth.
            var each = Math.Clamp(Math.Floor((room - PickedTabWidth) / others), NarrowTabWidth, TabWidth);
            foreach (var column in Grid.ColumnDefinitions.Where(c => !c.Width.IsStar))
                column.Width = new GridLength(each);
            // The picked tab takes the remainder. Example: width 400, three others, spacing 4,
            // each 80 gives room 356 and a picked width of 116.
            var pickedWidth = Math.Max(NarrowPickedTabWidth, room - others * each);
            // In that example the sum is 32+12+240+116 = 400, the row's width. The grid only grows
            // wider than the row when the NarrowPickedTabWidth floor applies, and then it scrolls.
            Grid.Width = 32 + others * Grid.ColumnSpacing + others * each + pickedWidth;
            if (TabName != null && PickedContent != null)
            {
                // The name is made visible before measuring so the desired width includes it.
                TabName.Visibility = Visibility.Visible;
                PickedContent.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                // The 16 allows for the content's margin inside the tab; once the content is wider
                // than the tab, only the icon and count stay.
                TabName.Visibility = PickedContent.DesiredSize.Width + 16 > pickedWidth ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        // When the strip is wider than the row, the picked tab is scrolled into view.
        public void SizeChanged(object sender, SizeChangedEventArgs e)
        {
            Fit(e.NewSize.Width);
            // The picked tab is scrolled to only when the fitted grid overflows the row.
            if (Grid.Width > e.NewSize.Width && PickedButton is { } shownTab)
            {
                // The offset is read on a later dispatcher turn, once layout has applied the new
                // column widths.
                List.DispatcherQueue.TryEnqueue(() =>
                {
                    // Scrolling brings the tab's right edge plus 16 to the viewport's right edge;
                    // a tab already in view, or left of it, doesn't move.
                    var end = shownTab.ActualOffset.X + shownTab.ActualWidth + 16;
                    if (end > Scroller.HorizontalOffset + Scroller.ActualWidth)
                        Scroller.ChangeView(end - Scroller.ActualWidth, null, null, true);
                });
            }
        }
    }

    sealed class TabPill
    {
        public required TabStrip Strip;
        public required Grid Pill;
        public required StackPanel Content;
        public required InboxTabView View;
        public required Windows.UI.Color Color;
        public required string Kind;
        public bool IsSelected;
        public int Count;

        public void Paint(bool hovering, bool pressed, bool focused)
        {
            // The picked tab runs from its colour mixed with 12% white at the top to the pure
            // colour at the bottom. The others are translucent white, brighter while hovered.
            Pill.Background = IsSelected
                ? new LinearGradientBrush {
                    StartPoint = new Point(0.5, 0),
                    EndPoint = new Point(0.5, 1),
                    GradientStops = {
                        new GradientStop { Color = NotificationPreview.Mix(Color, Colors.White, 0.12), Offset = 0 },
                        new GradientStop { Color = Color, Offset = 1 },
                    },
                }
                : Ui.Brush(Ui.White(hovering ? 0.12 : 0.07));
            // The content is rebuilt from empty on each paint, so repeated calls don't stack
            // icons.
            Content.Children.Clear();
            var iconColor = IsSelected ? Colors.White : Ui.White(hovering ? 0.85 : 0.6);
            FrameworkElement icon = TabIcon(View, iconColor);
            if (!IsSelected && Count > 0)
            {
                // Unread mail under a tab that isn't picked shows as a dot on its icon.
                var dot = new Ellipse {
                    Width = 7,
                    Height = 7,
                    Fill = Ui.Brush(Color),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, -3, -4, 0),
                };
                Content.Children.Add(new Grid { Children = { icon, dot } });
            }
            else
            {
                Content.Children.Add(icon);
            }
            if (IsSelected)
            {
                var name = Ui.Text(View.Title, 13, FontWeights.SemiBold, Colors.White);
                name.VerticalAlignment = VerticalAlignment.Center;
                // Registering the name and content lets Fit measure this tab and collapse its
                // name.
                Strip.TabName = name;
                Strip.PickedContent = Content;
                Content.Children.Add(name);
                if (Count > 0)
                {
                    // The count is grouped for the current culture, so 1234 shows as "1,234" in
                    // English.
                    var number = Ui.Text(Count.ToString("N0", CultureInfo.CurrentCulture), 11, FontWeights.Bold, Color);
                    number.HorizontalAlignment = HorizontalAlignment.Center;
                    number.VerticalAlignment = VerticalAlignment.Center;
                    Content.Children.Add(new Border {
                        MinWidth = 18,
                        Height = 16,
                        Padding = new Thickness(5, 0, 5, 0),
                        CornerRadius = new CornerRadius(8),
                        Background = Ui.Brush(Colors.White),
                        VerticalAlignment = VerticalAlignment.Center,
                        Child = number,
                    });
                }
                // The picked content just changed width, so the strip is re-fitted. Before layout
                // the width is 0, and Fit then returns at once.
                Strip.Fit(Strip.Scroller.ActualWidth);
            }
        }

        public void Click(object sender, RoutedEventArgs e)
        {
            // Clicking the tab that is already picked does nothing, and the scroll position is
            // kept.
            if (Strip.Picked == Kind) return;
            tab = Kind;
            Strip.List.selected = null;
            // The selection is cleared and the list jumps to the top before it is rebuilt, as
            // PickTab does for the inbox.
            Strip.List.scroll.ChangeView(null, 0, null, true);
            Strip.List.Rebuild();
        }
    }
}
