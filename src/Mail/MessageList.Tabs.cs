/*
 * Builds the visible pieces of the message list around its rows and keeps the selection in step
 * with them. The tab strip, the tab menu and the placeholder and empty views are built fresh on
 * each call and hold no state of their own. Select, ClearSelection and the arrow keys in OnKeyDown
 * change the selected and anchor keys, narrow the picked run, redraw the affected rows and then
 * call Announce. Announce works out the selected message and the selected index, and raises
 * SelectionChanged once when either the message or the picked run has changed.
 */
using System.Collections.Generic;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Obdevel.Settings;

using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

using Windows.UI;
using Colors = Microsoft.UI.Colors;
using EventHandler = System.EventHandler;

namespace Obdevel.Mail;

/// <summary>The list of messages for Mail.</summary>
internal sealed partial class MessageList
{
    public event EventHandler<bool>? InlineReplyRequested;

    /// <summary>
    /// Each tab gets its own grid column. The selected tab's column is star-sized and takes the
    /// spare width, so its pill can hold its title. Every other column is a fixed 46 wide, which
    /// leaves room for only an icon and a small badge.
    /// </summary>
    private FrameworkElement Tabs(Dictionary<string, int> unread)
    {
        PlainButton? pickedButton = null;
        var grid = new Grid { ColumnSpacing = 6, Padding = new(16, 0, 16, 10), HorizontalAlignment = HorizontalAlignment.Left };
        var row = new ScrollViewer
        {
            Content = grid,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            HorizontalScrollMode = ScrollMode.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollMode = ScrollMode.Disabled,
        };

        var i = 0;
        var tabs = InboxTabs.Tabs;
        // From here to the end of the method this local holds the selected tab's Id and hides the
        // picked field that holds the row keys.
        var picked = CurrentTab(tabs).Id;
        var showUnread = InboxTabs.ShowsUnread;
        foreach (var view in tabs)
        {
            var kind = view.Id;
            var isSelected = kind == picked;
            grid.ColumnDefinitions.Add(new()
            {
                Width = isSelected ? new GridLength(1, GridUnitType.Star) : new GridLength(46),
            });

            var color = view.Color;
            // The count is zero whenever unread counts are turned off. In that case the badge, the
            // padding and the tooltip all behave as if the tab had no unread mail.
            var count = showUnread ? unread.GetValueOrDefault(kind) : 0;

            var pill = new Grid { Height = 30, CornerRadius = new(15) };
            var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            pill.Children.Add(content);

            var button = new PlainButton(bordered: false) { Content = pill, HorizontalAlignment = HorizontalAlignment.Stretch };
            // isSelected is fixed when the strip is built, so a tab only changes between selected
            // and unselected looks when the strip is built again. Only IsPressed is read afresh
            // each time Draw runs.
            button.Draw = (_, _, _) =>
            {
                var active = button.IsPressed || isSelected;
                var picture = TabIcon(view, isSelected ? Colors.White : active ? Ui.Label : Ui.Secondary);
                if (isSelected)
                {
                    pill.Background = Ui.Brush(color);
                    content.Children.Clear();
                    content.Children.Add(picture);
                    content.Children.Add(Ui.Text(view.Title, 12.5, FontWeights.SemiBold, Colors.White));
                    // The count is shown in a capped form: 0 passes null, 7 passes "7", and 250
                    // passes "99+".
                    content.Children.Add(Count(count == 0 ? null : count >= 100 ? "99+" : $"{count}"));
                }
                else
                {
                    // An unselected pill brightens its fill and its border while it is pressed.
                    // The padding on the right is 6 only when there is a badge to make room for.
                    pill.Background = Ui.Brush(button.IsPressed ? Ui.White(0.12) : Ui.White(0.056));
                    pill.BorderBrush = Ui.Brush(button.IsPressed ? Ui.White(0.76) : Ui.White(0.34));
                    pill.BorderThickness = new(1);
                    pill.Padding = new(0, 0, count == 0 ? 0 : 6, 0);
                    content.Children.Clear();
                    content.Children.Add(picture);
                    if (count > 0)
                    {
                        // An unselected tab with unread mail passes null to Count, so no number is
                        // given and the figure appears only in the tooltip and the name.
                        content.Children.Add(Count(null));
                    }
                }
            };
            button.Click += (_, _) => PickTab(kind, null, true);

            // The pills are icon-only until one is selected, so the tip and the
            // name are what tell them apart.
            var tip = count > 0 ? $"{view.Title}, {count} unread" : view.Title;
            ToolTipService.SetToolTip(button, tip);
            button.ContextFlyout = TabMenu(view);
            AutomationProperties.SetName(button, tip);

            Grid.SetColumn(button, i++);
            grid.Children.Add(button);

            if (isSelected)
            {
                pickedButton = button;
            }
        }

        // The handler is attached to each new ScrollViewer that this method returns.
        row.SizeChanged += OnTabsResized;

        return row;
    }

    /// <summary>The menu a tab is right-clicked into.</summary>
    private static MenuFlyout TabMenu(InboxTabView view)
    {
        var flyout = new MenuFlyout();

        // Only built-in tabs other than Primary can be hidden. Custom tabs have a null BuiltIn,
        // and Primary is excluded by the pattern, so neither gets a Hide item.
        if (view.BuiltIn is { } builtIn and not InboxTab.Primary)
        {
            var hide = new MenuFlyoutItem
            {
                Text = $"Hide {view.Title}",
                Icon = new FontIcon { Glyph = "\uED1A" },
            };
            hide.Click += (_, _) => InboxTabs.SetShown(false, builtIn);
            flyout.Items.Add(hide);
        }

        var customise = new MenuFlyoutItem { Text = "Customise Tabs", Icon = new FontIcon { Glyph = "\uE9E9" } };
        customise.Click += (_, _) => SettingsWindow.Show(SettingsSection.InboxTabs);
        flyout.Items.Add(customise);

        var off = new MenuFlyoutItem { Text = "Turn Off Tabs", Icon = new FontIcon { Glyph = "\uE711" } };
        off.Click += (_, _) => InboxTabs.IsEnabled = false;
        flyout.Items.Add(off);

        return flyout;
    }

    /// <summary>
    /// Any InboxTab value not named in the switch takes the last colour.
    /// </summary>
    private static Color TabColor(InboxTab kind) => kind switch
    {
        InboxTab.Primary => Color.FromArgb(0xFF, 0x0A, 0x84, 0xFF),
        InboxTab.Updates => Color.FromArgb(0xFF, 0xBF, 0x5A, 0xF2),
        InboxTab.Promotions => Color.FromArgb(0xFF, 0xFF, 0x37, 0x5F),
        _ => Color.FromArgb(0xFF, 0x30, 0xD1, 0x58),
    };

    /// <summary>The glyph a tab carries: its own when it is custom, the category's otherwise.</summary>
    private static FrameworkElement TabIcon(InboxTabView view, Color color)
    {
        // A custom tab uses a font glyph at size 13. A built-in tab uses a stroked icon at size 17
        // with a stroke of 1.8, centred vertically.
        if (view.Custom is { } tab)
        {
            return Ui.Glyph(CustomInboxTab.GlyphOf(tab.SystemImage), 13, color);
        }

        // A view that is neither custom nor built-in gets the inbox icon, and any built-in value
        // not listed gets the pair-of-people icon.
        var icon = view.BuiltIn switch
        {
            null => ObdevelIcon.Inbox,
            InboxTab.Primary => ObdevelIcon.Person,
            InboxTab.Updates => ObdevelIcon.Message,
            InboxTab.Promotions => ObdevelIcon.Loudspeaker,
            _ => ObdevelIcon.PersonPair,
        };

        var element = ObdevelIcons.View(icon, 17, Ui.Brush(color), stroke: 1.8);
        element.VerticalAlignment = VerticalAlignment.Center;
        return element;
    }

    /// <summary>
    /// A list in place of rows, for the moment a scope is entered and before the first
    /// content arrives.
    /// </summary>
    private static FrameworkElement Skeleton()
    {
        var column = new StackPanel { VerticalAlignment = VerticalAlignment.Top };
        var bar = Ui.Brush(Ui.White(0.10));

        // Twelve placeholder rows are drawn, and their bar widths vary by a fixed modulo, so every
        // load looks the same. For example, i = 2 gives widths of 90 + 74 % 60 = 104, then 150 +
        // 106 % 80 = 176, then 190 + 58 % 60 = 248.
        for (var i = 0; i < 12; i++)
        {
            var line = new StackPanel { Spacing = 6 };
            line.Children.Add(new Border { Width = 90 + (i * 37 % 60), Height = 9, CornerRadius = new(4.5), Background = bar, HorizontalAlignment = HorizontalAlignment.Left });
            line.Children.Add(new Border { Width = 150 + (i * 53 % 80), Height = 8, CornerRadius = new(4), Background = bar, HorizontalAlignment = HorizontalAlignment.Left });
            line.Children.Add(new Border { Width = 190 + (i * 29 % 60), Height = 7, CornerRadius = new(3.5), Background = bar, Opacity = 0.6, HorizontalAlignment = HorizontalAlignment.Left });

            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Padding = new(14, 10, 14, 10) };
            row.Children.Add(new Ellipse { Width = 7, Height = 7, Fill = bar, VerticalAlignment = VerticalAlignment.Top, Margin = new(0, 5, 0, 0) });
            row.Children.Add(line);
            column.Children.Add(row);
        }

        // Gives screen readers a name for the placeholder, since its bars carry no text.
        AutomationProperties.SetName(column, "Loading messages");
        return column;
    }

    /// <summary>What the list shows when it has no rows.</summary>
    private FrameworkElement EmptyState()
    {
        var faint = Ui.Brush(Ui.White(0.45));

        // A filter that empties the list keeps its own reason.
        string headline, detail;
        FrameworkElement mark;
        // The checks run in order. An active quick filter explains the empty list first, except in
        // a label list, where the label message is used and the filter is passed over.
        if (filter is { } quick && source.Kind != ListKind.Label)
        {
            (headline, detail) = quick switch
            {
                QuickFilter.Unread => ("All Caught Up", $"Everything in {source.Title} has been read."),
                QuickFilter.Attachments => ("No Attachments", $"No messages in {source.Title} have files attached."),
                _ => ("Nothing Starred", $"No messages in {source.Title} are starred."),
            };

            mark = quick switch
            {
                QuickFilter.Starred => ObdevelIcons.View(ObdevelIcon.Star, size: 46, brush: faint, stroke: 1.5),
                QuickFilter.Unread => ObdevelIcons.View(ObdevelIcon.Envelope, size: 48, brush: faint, stroke: 1.5),
                _ => Stroked(Paperclip, 40, faint),
            };
        }
        else if (source.Kind == ListKind.Label)
        {
            headline = "No Messages";
            detail = $"No messages have the {source.Title} label yet.";
            mark = ObdevelIcons.View(ObdevelIcon.Tag, size: 48, brush: faint, stroke: 1.5);
        }
        else if (source.Kind == ListKind.Important)
        {
            headline = "Nothing Important";
            detail = "No mail from people in your Inbox right now.";
            mark = ObdevelIcons.View(ObdevelIcon.Envelope, size: 48, brush: faint, stroke: 1.5);
        }
        else if (HasTabs is true && CurrentTab(InboxTabs.Tabs) is { IsAll: false } current)
        {
            headline = $"Nothing in {current.Title}";
            detail = $"No {current.Title} mail in {source.Title} right now.";
            mark = ObdevelIcons.View(ObdevelIcon.Inbox, size: 48, brush: faint, stroke: 1.5);
        }
        else
        {
            headline = "No Messages";
            detail = $"{source.Title} is empty.";

            // The icon follows the mailbox role, and any role not listed shows the inbox icon.
            var icon = source.Role switch
            {
                MailboxRole.Drafts => ObdevelIcon.Draft,
                MailboxRole.Sent => ObdevelIcon.Send,
                MailboxRole.Junk => ObdevelIcon.Spam,
                MailboxRole.Trash => ObdevelIcon.Trash,
                MailboxRole.Flagged => ObdevelIcon.Star,
                MailboxRole.Archive => ObdevelIcon.Archive,
                MailboxRole.Other => ObdevelIcon.Folder,
                _ => ObdevelIcon.Inbox,
            };
            mark = ObdevelIcons.View(icon, size: 46, brush: faint, stroke: 1.5);
        }

        var column = new StackPanel
        {
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Padding = new(24, 0, 24, 64),
        };

        mark.HorizontalAlignment = HorizontalAlignment.Center;
        mark.Margin = new(0, 0, 0, 8);
        column.Children.Add(mark);

        var title = Ui.Text(headline, 17, FontWeights.Bold);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        column.Children.Add(title);

        var subtitle = Ui.Text(detail, 13, color: Ui.Secondary);
        subtitle.TextWrapping = TextWrapping.Wrap;
        subtitle.TextAlignment = TextAlignment.Center;
        subtitle.HorizontalAlignment = HorizontalAlignment.Center;
        column.Children.Add(subtitle);

        return column;
    }

    /// <summary>Select one row as the anchor, clearing any earlier picking.</summary>
    private void Select(Row row)
    {
        // The previously open row is found before selected changes, so it can be redrawn in its
        // unselected look.
        var old = shown.FirstOrDefault(r => r.Key == selected);
        row.CatchUp();

        selected = row.Key;
        // This narrows the picked run to just this row and redraws the rows that left it, before
        // the old row and the new row are drawn.
        RedrawPicked(row.Key);
        anchor = row.Key;
        old?.Draw();
        old?.Previous?.Draw();
        row.Draw();
        row.Previous?.Draw();
        Focus(FocusState.Programmatic);
        Announce();
    }

    /// <summary>Let go of the selection, so the rest of the window can take the keyboard.</summary>
    public void ClearSelection()
    {
        // With nothing selected, this returns at once and raises no event, leaving the picked set
        // as it is.
        if (selected is null)
        {
            return;
        }

        var old = shown.FirstOrDefault(r => r.Key == selected);
        selected = null;
        RedrawPicked(null);
        old?.Draw();
        old?.Previous?.Draw();
        Announce();
    }

    private void Announce()
    {
        // selectedIndex is -1 when no row is selected or the selected key is no longer shown.
        var i = shown.FindIndex(r => r.Key == selected);
        selectedIndex = i;
        var selection = i < 0 ? null : shown[i].Message;

        // The single bar makes PickedChanged always run, so its stored signature of the run is
        // updated even when the message comparison is already true. The event is raised once for
        // either change.
        if (selection != SelectedMessage | PickedChanged())
        {
            SelectedMessage = selection;
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private void OnKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Keys are ignored entirely while IsCovered is true.
        if (IsCovered)
        {
            return;
        }

        // Enter opens the selected message in every row style but Card, where selecting opens it.
        if (e.Key is Windows.System.VirtualKey.Enter && RowStyle != ListStyle.Card && SelectedMessage is { } opened)
        {
            Opened?.Invoke(this, opened);
            e.Handled = true;
            return;
        }

        // Escape lets go of a ticked run first, where there is one.
        if (e.Key is Windows.System.VirtualKey.Escape && ticked.Count > 0)
        {
            ClearTicks();
            e.Handled = true;
            return;
        }

        // Only the Up and Down arrows go further, and only when the list has rows.
        var arrow = e.Key is Windows.System.VirtualKey.Down or Windows.System.VirtualKey.Up;
        if (!arrow || shown.Count == 0)
        {
            return;
        }

        // Shift extends the selection.
        if (IsDown(Windows.System.VirtualKey.Shift) && ExtendSelection(e.Key is Windows.System.VirtualKey.Down ? 1 : -1))
        {
            e.Handled = true;
            return;
        }

        var index = shown.FindIndex(r => r.Key == selected);
        // With no selection, Down goes to the first row and Up to the last. Otherwise the move is
        // clamped: Up on row 0 gives Clamp(-1, 0, n-1) = 0, so the top row is selected again and
        // stays in view.
        var target = index < 0
            ? e.Key is Windows.System.VirtualKey.Down ? 0 : shown.Count - 1
            : Math.Clamp(index + (e.Key is Windows.System.VirtualKey.Down ? 1 : -1), 0, shown.Count - 1);

        Select(shown[target]);
        // The list scrolls without animation to bring the new row into view.
        shown[target].View.StartBringIntoView(new() { AnimationDesired = false, VerticalAlignmentRatio = double.NaN });
        e.Handled = true;
    }

    /// <summary>
    /// The person picture with their initials in it, on the same colour rule the
    /// notification preview uses so a name keeps its colour in both places.
    /// </summary>
    internal static FrameworkElement Picture(string name, string email, double size)
    {
        // The colour comes from the email address alone, so two different display names on the
        // same address get the same colour.
        var colourOf = NotificationPreview.AvatarColor(email);

        var background = new Ellipse
        {
            Width = size,
            Height = size,
            Fill = new LinearGradientBrush
            {
                StartPoint = new(0.5, 0),
                EndPoint = new(0.5, 1),
                GradientStops =
                {
                    new GradientStop { Color = NotificationPreview.Mix(colourOf, Colors.White, 0.12), Offset = 0 },
                    new GradientStop { Color = colourOf, Offset = 1 },
                },
            },
        };

        // The initials are 40% of the picture size, so a picture of size 36 gets text of size
        // 14.4.
        var initials = Ui.Text(NotificationPreview.Initials(name, email), size * 0.40, FontWeights.SemiBold, Colors.White);
        initials.HorizontalAlignment = HorizontalAlignment.Center;
        initials.VerticalAlignment = VerticalAlignment.Center;

        return new Grid { Width = size, Height = size, Children = { background, initials } };
    }

    /// <summary>An icon from a stroked path.</summary>
    private static FrameworkElement Stroked(string data, double size, Brush brush) => new Viewbox
    {
        Width = size,
        Height = size,
        Child = new Canvas
        {
            Width = 24,
            Height = 24,
            Children =
            {
                new Microsoft.UI.Xaml.Shapes.Path { Data = Ui.Geometry(data), Stroke = brush, StrokeThickness = 1.6, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round },
            },
        },
    };
}
