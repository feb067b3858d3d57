/*
 * Builds the visual body of one message-list row as a five-column grid: a tick cell holding the
 * unread dot, an optional sender picture, a name line with a count, the subject and snippet with a
 * fade band, and a badges-and-time cell. SparkContent stores tickHost, unreadDot, endInfo and
 * quick in row fields. DrawTick and DrawQuickActions later restyle those fields, and both return
 * early until SparkContent has run. Each row's time text is registered with the list so it can be
 * reformatted later. The static helpers build name lines, label pills, badges and file chips from
 * a MessageSummary.
 */
using System.Globalization;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Windows.UI;
using Windows.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using static Obdevel.Onboarding.Ui;
using FontWeights = Microsoft.UI.Text.FontWeights;

namespace Obdevel.Mail;

/// <summary>The reader's left-hand message list — shared between mail and search results.</summary>
internal sealed partial class MessageList : UserControl
{
    private sealed partial class Row
    {
        /// <summary>The row body: a tick target that takes over the avatar while selection is in progress.</summary>
        private FrameworkElement SparkContent(int count, bool isUnread)
        {
            // Density picks the row height: Compact gives 40, Roomy gives 56 and any other value
            // gives 48. Roomy also enlarges the sender picture from 28 to 32.
            var density = Look.Density;
            // When the source shows recipients, the name and picture describe the first To address
            // instead of the sender.
            var recipients = list.source.ShowsRecipients;
            Grid row;
            // content and row are the same grid, and content is the value returned.
            var content = row = new Grid
            {
                Height = density switch
                {
                    ListDensity.Compact => 40,
                    ListDensity.Roomy => 56,
                    _ => 48
                },
                Padding = new Thickness(16, 0, 24, 0),
                ColumnSpacing = 12
            };
            // The columns are, in order: the tick/dot cell, the picture, the name, the subject
            // (star width, so it takes the leftover space) and the time/actions cell.
            row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            var nameColumn = new ColumnDefinition { Width = new GridLength(190) };
            row.ColumnDefinitions.Add(nameColumn);
            // The row width minus 420 is clamped to 90–190. For example, 700 gives 190, 550 gives
            // 130 and 480 gives 90.
            row.SizeChanged += (_, e) =>
            {
                // Shrink the label gutter as the window narrows so the subject
                // keeps room; never below a compact floor.
                var width = Math.Clamp(e.NewSize.Width - 420, 90, 190);
                // The 0.5 tolerance avoids resetting the width, and so re-running layout, for
                // sub-pixel size changes.
                if (Math.Abs(nameColumn.Width.Value - width) > 0.5) nameColumn.Width = new GridLength(width);
            };
            row.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

            // tickHost starts empty, and DrawTick fills it with the box.
            tickHost = new ContentControl { IsTabStop = false };
            var tickButton = new PlainButton(round: false) { Content = tickHost, VerticalAlignment = VerticalAlignment.Center };
            tickButton.Click += (_, _) => list.Tick(this); // ticking never opens the reader
            ToolTipService.SetToolTip(tickButton, "Select");
            AutomationProperties.SetName(tickButton, "Select");
            // The unread dot shares the tick's cell but fades out while selecting.
            unreadDot = new Ellipse { Width = 8, Height = 8, Fill = Brush(Accent), IsHitTestVisible = false,
                Visibility = isUnread ? Visibility.Visible : Visibility.Collapsed };
            // The button and the dot overlap in one 24×24 cell. The dot ignores hit testing, so
            // clicks on it reach the tick button.
            var cell = new Grid { Width = 24, Height = 24, VerticalAlignment = VerticalAlignment.Center, Children = { tickButton, unreadDot } };
            row.Children.Add(cell);

            // If there are no To addresses, this falls back to From even in recipient mode.
            var person = recipients && Message.To.Count > 0 ? Message.To[0] : Message.From;
            if (Look.ShowsSenderIcons)
            {
                var picture = Picture(person.Name, person.Email, density == ListDensity.Roomy ? 32 : 28);
                picture.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(picture, 1);
                row.Children.Add(picture);
            }
            // Unread rows use bold text in the Primary colour, and read rows use normal text in
            // Secondary. NameLine shows the count only when it is above 1.
            var who = NameLine(Who(Message, recipients), count, isUnread ? FontWeights.Bold : FontWeights.Normal,
                isUnread ? Primary : Secondary);
            Grid.SetColumn(who, 2);
            row.Children.Add(who);

            // Subject first, snippet after it. The trailing band fades the subject
            // only once it reaches the column boundary.
            var subject = new TextBlock { FontFamily = TextFont, FontSize = 14, TextTrimming = TextTrimming.Clip,
                TextWrapping = TextWrapping.NoWrap, VerticalAlignment = VerticalAlignment.Center };
            // The subject and the snippet are separate runs in one non-wrapping TextBlock, so the
            // snippet flows straight after the subject and is clipped with it.
            subject.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run
            {
                Text = Subject(Message),
                FontWeight = isUnread ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = Brush(isUnread ? Primary : Secondary)
            });
            // The snippet is appended, after two spaces, only when previews are enabled and the
            // snippet is non-empty.
            if (Look.Preview != MessagePreview.None && Message.Snippet.Length > 0)
                subject.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = "  " + Message.Snippet, Foreground = Brush(Tertiary) });

            // A fade band over the subject's right edge, shown only when the subject overflows.
            var bar = new Border { Width = 48, HorizontalAlignment = HorizontalAlignment.Right, IsHitTestVisible = false,
                Background = new LinearGradientBrush { StartPoint = new Point(0, .5), EndPoint = new Point(1, .5),
                    GradientStops = { new() { Color = Color.FromArgb(0, Background.R, Background.G, Background.B), Offset = 0 }, new() { Color = Background, Offset = 1 } } } };
            // The gradient goes from a fully transparent copy of the background colour to the
            // opaque colour across 48 pixels, so clipped text appears to dissolve into the row.
            var fade = bar;
            var subjectArea = new Grid { Margin = new Thickness(0), Children = { subject, fade }};
            // The fade starts hidden, and only the size handler below can reveal it.
            fade.Visibility = Visibility.Collapsed;
            subjectArea.SizeChanged += (_, _) =>
            {
                // Measuring with unlimited space gives the subject's full single-line width. For
                // example, a 600-wide line in a 400-wide area shows the fade. The check reruns
                // only when the area resizes, not when the text changes.
                subject.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                fade.Visibility = subject.DesiredSize.Width > subjectArea.ActualWidth
                    ? Visibility.Visible : Visibility.Collapsed;
            };
            Grid.SetColumn(subjectArea, 3);
            row.Children.Add(subjectArea);

            var badges = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
            // The badges are added ahead of the time, so the time always sits at the right end of
            // the panel.
            foreach (var child in Badges(Message)) badges.Children.Add(child);
            // The badges and time hide on row hover so quick actions can take their place.
            var time = Ui.Text(SparkTime(Message.Date.LocalDateTime, DateTime.Now), 13, isUnread ? FontWeights.SemiBold : FontWeights.Normal,
                isUnread ? Primary : Secondary);
            time.MinWidth = OpenAt; // times line up at the right edge
            time.TextAlignment = TextAlignment.Right;
            time.VerticalAlignment = VerticalAlignment.Center;
            // The message is stored with its text block so the label can be recomputed from the
            // message's Date.
            list.sparkTimes.Add((time, Message)); // timestamps tick over while on screen
            badges.Children.Add(time);
            // endInfo is the whole panel, so hovering hides the badges and the time together.
            endInfo = badges;
            // The badges and the quick actions overlap in one grid cell. DrawQuickActions keeps
            // exactly one of them visible once both exist.
            var timeCell = new Grid { Margin = new Thickness(12, 0, 0, 0), Children = { badges }};
            quick = QuickActions();
            quick.Visibility = Visibility.Collapsed;
            timeCell.Children.Add(quick);
            Grid.SetColumn(timeCell, 4);
            row.Children.Add(timeCell);
            return content;
        }

        /// <summary>
        /// The name column is Auto-sized and so never constrains the text. Trimming therefore
        /// depends on the MaxWidth set on resize.
        /// </summary>
        private static FrameworkElement NameLine(string name, int count, FontWeight weight, Color color)
        {
            var line = new Grid { ColumnSpacing = 5, VerticalAlignment = VerticalAlignment.Center };
            line.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Auto) });
            line.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            var who = Ui.Text(name, 14, weight, color);
            who.TextTrimming = TextTrimming.CharacterEllipsis;
            who.TextWrapping = TextWrapping.NoWrap;
            who.VerticalAlignment = VerticalAlignment.Center;
            line.Children.Add(who);
            if (count > 1)
            {
                // The count is formatted with the current culture's digits.
                var n = Ui.Text(count.ToString(CultureInfo.CurrentCulture), 12, color: Secondary);
                n.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(n, 1);
                line.Children.Add(n);
            }
            // 30 pixels are reserved for the count. For example, a 190-wide line with a count of 3
            // caps the name at 160. Math.Max keeps the cap at zero or above on very narrow lines.
            line.SizeChanged += (_, e) => who.MaxWidth = Math.Max(0, e.NewSize.Width - (count > 1 ? 30 : 0));
            return line;
        }

        /// <summary>Up to two pills, then "+n" with the rest on hover.</summary>
        private static IEnumerable<FrameworkElement> LabelTags(MessageSummary message)
        {
            // When labels are hidden in the list, nothing is yielded.
            if (!MailLabels.ShowsInList) yield break;
            // The "followup" key is excluded, and keys whose lookup yields no MailLabel are
            // dropped by OfType.
            var labels = MailLabels.Shared.Keys(message).Where(k => k != "followup")
                .Select(k => MailLabels.Shared.Label(k)).OfType<MailLabel>().ToList();
            foreach (var label in labels.Take(2))
            {
                var text = Ui.Text(label.Name, 11.5, FontWeights.Medium, label.Color);
                text.VerticalAlignment = VerticalAlignment.Center;
                // The pill tints its background with the label colour at alpha 46 of 255, which is
                // roughly 18%.
                yield return new Border { Height = 20, Padding = new Thickness(7, 0, 7, 0), CornerRadius = new CornerRadius(6),
                    Background = Brush(Color.FromArgb(46, label.Color.R, label.Color.G, label.Color.B)),
                    VerticalAlignment = VerticalAlignment.Center, Child = text };
            }
            // For example, five labels give two pills, then "+3" with a tooltip naming the last
            // three.
            if (labels.Count > 2)
            {
                // The tooltip names the hidden ones.
                var overflow = Ui.Text($"+{labels.Count - 2}", 11, FontWeights.Medium, Secondary);
                overflow.VerticalAlignment = VerticalAlignment.Center;
                ToolTipService.SetToolTip(overflow, string.Join(", ", labels.Skip(2).Select(l => l.Name)));
                yield return overflow;
            }
        }

        private static IEnumerable<FrameworkElement> Badges(MessageSummary message)
        {
            // Each flag is checked on its own, so a message can get zero to three badges, always
            // in the order replied, attachment, starred.
            if (message.IsAnswered)
                yield return Badge(ObdevelIcons.View(ObdevelIcon.Reply, 13, Brush(Secondary), ObdevelIconBadge.None, null, 1.5), "Replied");
            if (message.HasAttachments)
                yield return Badge(Stroked(Paperclip, 13, Brush(Secondary)), "Has attachments");
            if (message.IsFlagged)
                yield return Badge(ObdevelIcons.View(ObdevelIcon.Star, 14, Brush(Star), ObdevelIconBadge.None, null, 1.5), "Starred");
        }

        /// <summary>The attachment chip naming a file.</summary>
        private static FrameworkElement FileChip(string name)
        {
            // The chip's corner radius of 13 is half its height of 26. Names longer than 180
            // pixels end in an ellipsis.
            var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
            stack.Children.Add(Stroked(Paperclip, 12, Brush(Secondary)));
            var label = Ui.Text(name, 12, color: Secondary);
            label.MaxWidth = 180;
            label.TextTrimming = TextTrimming.CharacterEllipsis;
            label.VerticalAlignment = VerticalAlignment.Center;
            stack.Children.Add(label);
            return new Border
            {
                Height = 26, Padding = new Thickness(9, 0, 10, 0), CornerRadius = new CornerRadius(13),
                BorderBrush = Brush(White(0.12)), BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Center, Child = stack
            };
        }

        /// <summary>Three round actions that take the timestamp's place on a hovered row.</summary>
        private FrameworkElement QuickActions()
        {
            var stack = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 2,
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center
            };
            // The buttons appear left to right as archive, toggle-read, delete.
            foreach (var action in new[] { SwipeAction.Archive, SwipeAction.ToggleRead, SwipeAction.Delete })
            {
                var circle = new Border { Width = NarrowTabWidth, Height = NarrowTabWidth, CornerRadius = new CornerRadius(15) };
                var button = new PlainButton(round: false) { Content = circle };
                // The icon is rebuilt on every draw, so the toggle-read button follows the current
                // IsSeen: a seen message shows a slashed envelope, and an unseen one shows a plain
                // envelope.
                button.Draw = (hovering, _, _) =>
                {
                    circle.Background = Brush(White(hovering ? 0.10 : 0));
                    FrameworkElement icon = action == SwipeAction.ToggleRead
                        ? ObdevelIcons.View(ObdevelIcon.Envelope, 17, Brush(White(0.75)), Message.IsSeen ? ObdevelIconBadge.Slash : ObdevelIconBadge.None, Brush(MessageList.Background), 1.5)
                        : ObdevelIcons.View(action == SwipeAction.Archive ? ObdevelIcon.Archive : ObdevelIcon.Trash, 17, Brush(White(0.75)), ObdevelIconBadge.None, null, 1.5);
                    icon.HorizontalAlignment = HorizontalAlignment.Center;
                    icon.VerticalAlignment = VerticalAlignment.Center;
                    circle.Child = icon;
                };
                // The action, the message and the button are passed on to the list.
                button.Click += (_, _) => list.Perform(action, Message, button);
                var hover = SwipeActions.HoverTitle(action, Message);
                // The tooltip names the action's shortcut when it has one.
                var help = SwipeActions.Shortcut(action) is { } shortcut ? ShortcutActions.Help(shortcut, hover) : hover;
                ToolTipService.SetToolTip(button, help);
                // The accessible name uses the bare hover title, without the shortcut text that
                // the tooltip may add.
                AutomationProperties.SetName(button, hover);
                stack.Children.Add(button);
            }
            return stack;
        }

        /// <summary>Timestamp at rest; the quick actions on a hovered row.</summary>
        private void DrawQuickActions(bool on)
        {
            // This returns early until SparkContent has created both elements.
            if (quick is null || endInfo is null) return;
            // While a selection is in progress, hovering keeps the badges and time instead of the
            // actions.
            var shown = on && !IsPicking;
            quick.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
            endInfo.Visibility = shown ? Visibility.Collapsed : Visibility.Visible;
        }

        void DrawTick()
        {
            if (tickHost is null) return;
            var ticked = IsTicked;
            // Line-style rows use the plain tick box and skip the opacity and tooltip updates
            // below.
            if (list.RowStyle == ListStyle.Line)
            {
                tickHost.Content = TickBox(ticked ? 2 : 0, 20);
                return;
            }
            // When the box is not visible it still gets opacity 0 rather than being collapsed, so
            // it stays in layout and still receives clicks in the tick cell.
            var visible = ticked || IsPicking || hovering;
            var box = new Border
            {
                Width = 24, Height = 24, CornerRadius = new CornerRadius(12),
                Background = Brush(ticked ? Accent : White(0.06)),
                BorderBrush = Brush(White(ticked ? 0 : 0.12)), BorderThickness = new Thickness(1),
                Child = Stroked("M6,12.5 L10.5,17 L18.5,7.5", 11, Brush(ticked ? Microsoft.UI.Colors.White : Secondary)),
                Opacity = visible ? 1 : 0
            };
            ((FrameworkElement)box.Child).HorizontalAlignment = HorizontalAlignment.Center;
            ((FrameworkElement)box.Child).VerticalAlignment = VerticalAlignment.Center;
            // A new box replaces the old one on every call instead of being restyled in place.
            tickHost.Content = box;
            // The dot stands in for the box at rest.
            if (unreadDot is not null) unreadDot.Opacity = visible ? 0 : 1;
            // This tooltip goes on the host, next to the fixed "Select" tooltip that SparkContent
            // set on the button.
            ToolTipService.SetToolTip(tickHost, ticked ? "Deselect" : "Select");
        }
    }
}
