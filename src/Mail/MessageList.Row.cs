/*
 * Builds one row of the message list: a clickable view whose face stacks a highlight layer,
 * content laid out by the list's row style, an optional color strip and a bottom divider. Rows are
 * linked through Next and Previous because each row's divider depends on whether the row below is
 * lit, so hover on one row redraws the row above. Draw works out the highlight and divider from
 * the list's picked and ticked keys and the local hover flag, so it has to run again whenever
 * selection changes. The constructor builds content from the conversation's newest message but
 * leaves Key and Message on the open message; CatchUp points them back. The static helpers lay out
 * the default row: sender or recipients, a cluster of badges and date, label pills before the
 * subject, and an optional snippet.
 */
using System.Collections.Concurrent;
using System.Globalization;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace Obdevel.Mail;

/// <summary>A virtualized list of messages for the selected folder or tag.</summary>
sealed partial class MessageList : UserControl
{
    private sealed partial record ListingResult(
        List<(MessageSummary Message, int Count, bool IsUnread)> Rows,
        Dictionary<string, int> Unread,
        Dictionary<(Guid AccountId, string Key), List<MessageSummary>> Conversations);

    private sealed partial class Row
    {
        /// <summary>
        /// Owning list, read for row style, source settings, the picked and ticked selection, and
        /// the click and menu handlers.
        /// </summary>
        private readonly MessageList list;
        /// <summary>
        /// Set only by SetHover from pointer events, and combined with selection in IsLit.
        /// </summary>
        private bool hovering;
        /// <summary>
        /// The message the row's content and accessible name were built from; CatchUp restores Key
        /// and Message to it.
        /// </summary>
        private readonly MessageSummary newest;
        private const double FullSwipe = 0.5;
        private const double OpenAt = 64;
        private const double ButtonWidth = 72;
        private SwipeAction rightOuter;
        private SwipeAction rightInner;
        private SwipeAction leftOuter;
        private SwipeAction leftInner;
        private double offset;
        private DispatcherTimer? settle;
        private ContentControl? tickHost;
        private Ellipse? unreadDot;
        private FrameworkElement? endInfo;
        private FrameworkElement? quick;

        /// <summary>
        /// Always derived with KeyOf from the message currently in Message, and used for the
        /// selection lookups in IsSelected.
        /// </summary>
        public string Key { get; private set; }
        public MessageSummary Message { get; private set; }
        /// <summary>
        /// Read by Draw; a null Next (the last row) counts as lit, so the last row never shows its
        /// divider.
        /// </summary>
        public Row? Next { get; set; }
        public Row? Previous { get; set; }

        /// <summary>
        /// message is the displayed (newest) message, count and isUnread shape its content, and
        /// open is the message the row answers to once built.
        /// </summary>
        public Row(MessageList list, MessageSummary message, int count, bool isUnread, MessageSummary open)
        {
            this.list = list;
            newest = message;
            // Key and Message name the displayed message while the content is built, and are only
            // repointed to open at the end of the constructor.
            Key = KeyOf(message);
            Message = message;
            divider.Fill = Ui.Brush(Separator);
            face.Children.Add(highlight);
            // Line and Spark styles use their own builders; every other style gets the default
            // layout, which takes the message explicitly.
            face.Children.Add(list.RowStyle switch
            {
                ListStyle.Line => LineContent(count, isUnread),
                ListStyle.Spark => SparkContent(count, isUnread),
                _ => Content(message, count, isUnread, list.source.ShowsRecipients),
            });
            // The Line style's divider runs edge to edge instead of keeping the 16-pixel side
            // insets.
            if (list.RowStyle == ListStyle.Line) divider.Margin = new Thickness(0);
            // The color strip appears only when the setting is on and the source's places span
            // more than one distinct Item1.Id; two places sharing one Id give a count of 1 and no
            // strip.
            if (SidebarMailboxes.ShowsListColors && list.source.Places.Select(p => p.Item1.Id).Distinct().Count() > 1)
            {
                // A 3-pixel strip at the left edge, inset 12 at top and bottom, and not
                // hit-testable so clicks on it still reach the button.
                face.Children.Add(new Border
                {
                    Width = 3, CornerRadius = new CornerRadius(1.5), Background = Ui.Brush(SidebarMailboxes.ColorOf(message.AccountId)),
                    HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left,
                    Margin = new Thickness(list.RowStyle == ListStyle.Line ? 2 : 6, 12, 0, 12), IsHitTestVisible = false,
                });
            }
            // Spark rows get no divider at all.
            if (list.RowStyle != ListStyle.Spark) face.Children.Add(divider);
            // A transparent brush rather than none, so the whole face area takes pointer input and
            // not just the drawn parts.
            face.Background = Ui.Brush(Microsoft.UI.Colors.Transparent);
            View.Content = Swipeable(face);
            View.PointerEntered += (_, _) => SetHover(true);
            View.PointerExited += (_, _) => SetHover(false);
            // Cancel clears hover as well as exit, so a lost pointer does not leave the row lit.
            View.PointerCanceled += (_, _) => SetHover(false);
            View.Click += (_, _) =>
            {
                // A click on a row with an open swipe only closes it and goes no further.
                if (CloseIfOpen()) return;
                // The default style uses Click; every other style goes through WideClick.
                if (list.RowStyle == default(ListStyle)) list.Click(this);
                else list.WideClick(this);
            };
            View.ContextRequested += (_, e) =>
            {
                // Marked handled before showing the row menu, so the request does not bubble up to
                // an outer context menu.
                e.Handled = true;
                list.ShowRowMenu(this, e);
            };
            // Built from the displayed message, e.g. "Unread, Ann Lee, Lunch, " followed by the
            // list date; read rows drop the first part.
            AutomationProperties.SetName(View, $"{(isUnread ? "Unread, " : "")}{Who(message, list.source.ShowsRecipients)}, {Subject(message)}, {ListDate(message.Date.LocalDateTime)}");
            Key = KeyOf(open);
            Message = open;
        }

        /// <summary>Points this row back at the conversation's newest message.</summary>
        public void CatchUp()
        {
            Message = newest;
            Key = KeyOf(newest);
        }

        /// <summary>True when this row is the picked one or one of the ticked ones.</summary>
        private bool IsSelected => list.IsPicked(Key) || list.ticked.Contains(Key);

        /// <summary>True while the pointer is on the row, or the row is part of the reader's selection.</summary>
        private bool IsLit => IsSelected || hovering;

        /// <summary>
        /// Hover state is stored before drawing so Draw and IsLit see it, and Previous is redrawn
        /// because its divider hides while this row is lit.
        /// </summary>
        private void SetHover(bool on)
        {
            hovering = on;
            DrawHover(on);
            DrawQuickActions(on);
            Draw();
            Previous?.Draw();
        }

        /// <summary>Lights the row that is selected or under the pointer, and hides this row's own divider and the one above it while a box is lit, and the last row's divider always.</summary>
        public void Draw()
        {
            DrawTick();
            // Selection wins over hover: 0.08 white when selected, 0.045 when only hovered, none
            // otherwise.
            highlight.Background = Ui.Brush(Ui.White(IsSelected ? 0.08 : hovering ? 0.045 : 0));
            // With rows A above B, hovering B makes B lit, so A's divider and B's own both drop to
            // zero opacity.
            divider.Opacity = IsLit || Next?.IsLit != false ? 0 : 1;
        }

        private readonly Border highlight = new();
        private readonly Rectangle divider = new() { Height = 1, VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Bottom, Margin = new Thickness(16, 0, 16, 0) };
        private readonly Grid face = new();
        public PlainButton View { get; } = new(false) { HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch, IsTabStop = false };
        private readonly TranslateTransform slide = new();
        private readonly StackPanel leading = new() { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left, Spacing = 6, Padding = new Thickness(8, 0, 8, 0) };
        private readonly StackPanel trailing = new() { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Right, Spacing = 6, Padding = new Thickness(8, 0, 8, 0) };
        private readonly StackPanel hoverColumn = new() { Spacing = 3, Width = 18, HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left, VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Top, Margin = new Thickness(0, 10, 0, 0) };
        private readonly Grid stage = new();

        /// <summary>The sender, or the recipients joined, for display.</summary>
        private static string Who(MessageSummary message, bool showsRecipients) => showsRecipients
            ? message.To.Count > 0 ? "To: " + string.Join(", ", message.To.Select(t => t.DisplayName)) : "No Recipients"
            : !string.IsNullOrWhiteSpace(message.From.Name) ? message.From.Name
            : !string.IsNullOrEmpty(message.From.Email) ? message.From.Email : "Unknown Sender";

        /// <summary>
        /// A subject that is empty or only whitespace shows as "(No Subject)".
        /// </summary>
        private static string Subject(MessageSummary message) => string.IsNullOrWhiteSpace(message.Subject) ? "(No Subject)" : message.Subject;

        /// <summary>
        /// Two columns: an Auto column for the avatar and a star column for the text body.
        /// </summary>
        private static FrameworkElement Content(MessageSummary message, int count, bool isUnread, bool showsRecipients)
        {
            var density = Look.Density;
            // Vertical padding by density: 6 for Compact, 14 for Roomy, 10 otherwise.
            var vertical = density switch { ListDensity.Compact => 6.0, ListDensity.Roomy => 14.0, _ => 10.0 };
            var showsIcon = Look.ShowsSenderIcons;
            // Column spacing is dropped when icons are hidden, as the avatar column is then empty.
            var grid = new Grid { Padding = new Thickness(18, vertical, 16, vertical), ColumnSpacing = showsIcon ? 12 : 0 };
            grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });

            // A list that shows recipients pictures the first recipient instead of the sender.
            var subjectOf = showsRecipients && message.To.Count > 0 ? message.To[0] : message.From;
            var size = density == ListDensity.Roomy ? 32 : 28;
            var picture = Picture(subjectOf.Name, subjectOf.Email, size);
            var avatar = new Grid { Width = size, Height = size, VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Top, Margin = new Thickness(0, 1, 0, 0), Children = { picture } };
            // The unread dot overlaps the picture's top-left corner by 4 pixels, and its
            // Background-colored stroke cuts it out from the picture.
            if (isUnread)
            {
                avatar.Children.Add(new Ellipse
                {
                    Width = 14, Height = 14, Fill = Ui.Brush(Ui.Accent), Stroke = Ui.Brush(Background), StrokeThickness = 2,
                    HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left, VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Top,
                    Margin = new Thickness(-4, -4, 0, 0),
                });
            }
            // The avatar is built either way but only added when sender icons are shown.
            if (showsIcon) grid.Children.Add(avatar);

            var weight = isUnread ? FontWeights.SemiBold : FontWeights.Normal;

            var body = new StackPanel { Spacing = density switch { ListDensity.Compact => 2, ListDensity.Roomy => 4, _ => 3 } };
            Grid.SetColumn(body, 1);
            grid.Children.Add(body);

            var topGrid = new Grid { ColumnSpacing = 6 };
            topGrid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            topGrid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            var who = Ui.Text(Who(message, showsRecipients), 14, weight);
            who.TextTrimming = TextTrimming.CharacterEllipsis;
            who.TextWrapping = TextWrapping.NoWrap;
            // Only conversations of more than one message add the count, as a smaller secondary
            // run after two spaces; count 3 gives "Ann Lee  3".
            if (count > 1) who.Inlines.Add(new Run { Text = "  " + count.ToString(CultureInfo.CurrentCulture), FontSize = 12, FontWeight = FontWeights.Normal, Foreground = Ui.Brush(Ui.Secondary) });
            // With no avatar to carry the unread dot, an 8-pixel dot goes before the name instead.
            if (!showsIcon && isUnread)
            {
                var dotStack = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 6 };
                dotStack.Children.Add(new Ellipse { Width = 8, Height = 8, Fill = Ui.Brush(Ui.Accent), VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center });
                dotStack.Children.Add(who);
                topGrid.Children.Add(dotStack);
            }
            else
            {
                topGrid.Children.Add(who);
            }

            // One metadata cluster, so the badges and the date stay a unit when the window narrows.
            var meta = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 6, VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center };
            // Badges appear in a fixed order: replied, attachments, starred.
            var indicators = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 4, VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center };
            if (message.IsAnswered)
                indicators.Children.Add(Badge(ObdevelIcons.View(ObdevelIcon.Reply, 13, Ui.Brush(Ui.Secondary), strokeWidth: 1.5), "Replied"));
            if (message.HasAttachments)
                indicators.Children.Add(Badge(Stroked(Paperclip, 13, Ui.Brush(Ui.Secondary)), "Has attachments"));
            if (message.IsFlagged)
                indicators.Children.Add(Badge(ObdevelIcons.View(ObdevelIcon.Star, 14, Ui.Brush(Star), strokeWidth: 1.5), "Starred"));
            // An empty badge panel is left out so no spacing is added before the date.
            if (indicators.Children.Count > 0) meta.Children.Add(indicators);
            meta.Children.Add(Ui.Text(ListDate(message.Date.LocalDateTime), 13, color: Ui.Secondary));
            // The date cluster sits in the Auto column so it keeps its width, and the name in the
            // star column is the part that trims.
            Grid.SetColumn(meta, 1);
            topGrid.Children.Add(meta);

            body.Children.Add(topGrid);
            var subject = Ui.Text(Subject(message), 14, weight);
            subject.TextTrimming = TextTrimming.CharacterEllipsis; subject.TextWrapping = TextWrapping.NoWrap;
            body.Children.Add(LabelPills(message, subject));
            if (Look.Preview != MessagePreview.None)
            {
                // An empty snippet is given a single space, keeping the snippet line present with
                // no visible text.
                var snippet = Ui.Text(message.Snippet.Length == 0 ? " " : message.Snippet, 13, color: Ui.Secondary);
                snippet.TextTrimming = TextTrimming.CharacterEllipsis; snippet.TextWrapping = TextWrapping.NoWrap;
                body.Children.Add(snippet);
            }
            return grid;
        }

        /// <summary>A conversation's labels drawn before the subject: the first as a pill, the rest as a count whose tooltip names them. The follow-up label is left out.</summary>
        private static FrameworkElement LabelPills(MessageSummary message, TextBlock subject)
        {
            // Label keys are mapped to labels, with the follow-up key skipped and keys that yield
            // no MailLabel dropped by OfType.
            var labels = MailLabels.ShowsInList
                ? MailLabels.Shared.Keys(message).Where(key => key != "followup").Select(MailLabels.Shared.Label).OfType<MailLabel>().ToList()
                : [];
            // With no labels the subject TextBlock is returned as is, with no wrapping grid.
            if (labels.Count == 0) return subject;
            var grid = new Grid { ColumnSpacing = 7 };
            grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            var pills = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 4, VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center };
            var first = Ui.Text(labels[0].Name, 11, FontWeights.Medium, Ui.Secondary);
            first.VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center;
            pills.Children.Add(new Border
            {
                Height = 18, Padding = new Thickness(6, 0, 6, 0), CornerRadius = new CornerRadius(5),
                Background = Ui.Brush(Ui.White(0.07)), Child = first,
            });
            if (labels.Count > 1)
            {
                // Three labels give "+2", and its tooltip names the second and third.
                var more = Ui.Text("+" + (labels.Count - 1), 10.5, FontWeights.Medium, Ui.Secondary);
                more.VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center;
                ToolTipService.SetToolTip(more, string.Join(", ", labels.Skip(1).Select(l => l.Name)));
                pills.Children.Add(more);
            }
            grid.Children.Add(pills);
            // The subject takes the star column so it trims while the pills keep their width.
            Grid.SetColumn(subject, 1);
            grid.Children.Add(subject);
            return grid;
        }

        /// <summary>
        /// Puts the tooltip on the icon itself and returns that same element, centered vertically.
        /// </summary>
        private static FrameworkElement Badge(FrameworkElement icon, string help)
        {
            ToolTipService.SetToolTip(icon, help);
            icon.VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center;
            return icon;
        }
    }
}
