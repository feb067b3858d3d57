using System;
using System.Linq;
using System.Net.Http;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.UI.Text;

namespace Obdevel.Mail;

internal sealed partial class MessageList : UserControl
{
    sealed partial class Row
    {
        // The row slides sideways under a touch drag or a sideways scroll to
        // show what its four swipe slots hold. Past half its width it runs the
        // outer action; past a short pull it holds open on its buttons.
        FrameworkElement Swipeable(Grid face)
        {
            // The four slot actions are read once here; Side, SlideTo, Release and DrawButtons all
            // work from these fields, so a row built before the swipe settings change keeps the
            // actions it was built with.
            rightOuter = SwipeActions.Action(SwipeSlot.RightOuter);
            rightInner = SwipeActions.Action(SwipeSlot.RightInner);
            leftOuter = SwipeActions.Action(SwipeSlot.LeftOuter);
            leftInner = SwipeActions.Action(SwipeSlot.LeftInner);

            // The face gets an opaque background and is added to the stage after both strips, so
            // it draws on top and hides the buttons until it is slid aside.
            face.Background = Ui.Brush(Background);
            // SlideTo moves the row by writing this transform's X, so the face moves without any
            // new layout pass.
            face.RenderTransform = slide;

            BuildHover();

            face.Children.Add(hoverColumn);

            // Both strips start hidden; DrawButtons shows only the strip on the side the face has
            // moved away from.
            leading.Visibility = trailing.Visibility = Visibility.Collapsed;
            stage.Children.Add(leading);
            stage.Children.Add(trailing);
            stage.Children.Add(face);
            // The clip is cleared here and rebuilt from the stage's size on every SizeChanged
            // below, so the slid face and its strips never draw past the row's bounds.
            stage.Clip = null;

            // Rails hold the drag to the horizontal axis, and the System flag leaves the
            // platform's own handling of the gesture in place alongside this one.
            face.ManipulationMode = ManipulationModes.TranslateX | ManipulationModes.TranslateRailsX | ManipulationModes.System;
            face.ManipulationDelta += (_, e) =>
            {
                // Only touch drags slide the row; mouse and pen manipulations fall through
                // unhandled.
                if (e.PointerDeviceType == Microsoft.UI.Input.PointerDeviceType.Touch)
                {
                    // Delta is the change since the last event, so it is added to the current
                    // offset rather than used as a position.
                    SlideTo(offset + e.Delta.Translation.X);
                    e.Handled = true;
                }
            };
            face.ManipulationCompleted += (_, e) =>
            {
                if (e.PointerDeviceType == Microsoft.UI.Input.PointerDeviceType.Touch)
                {
                    Release();
                }
            };

            // A pad's or a wheel's sideways scroll slides the row too; once
            // the scroll stops it settles as a released drag would.
            View.AddHandler(UIElement.PointerWheelChangedEvent, new PointerEventHandler((_, e) =>
            {
                // The handler is added with handledEventsToo set to true, so it still runs when an
                // inner element has already handled the wheel event.
                var point = e.GetCurrentPoint(View);
                if (!point.Properties.IsHorizontalMouseWheel)
                {
                    return;
                }

                // The wheel delta is subtracted, so a positive sideways delta slides the face
                // left: from offset 0, a delta of 120 gives SlideTo(-120).
                SlideTo(offset - point.Properties.MouseWheelDelta);
                // The timer is made on the first sideways scroll and then reused. Removing the
                // handler before adding it keeps exactly one OnSettle attached, however many
                // scroll events arrive.
                settle ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
                settle.Tick -= OnSettle;
                settle.Tick += OnSettle;
                // Stopping and restarting resets the 180 ms countdown on every scroll event, so
                // Release runs only once the scrolling has paused for that long.
                settle.Stop();
                settle.Start();
                e.Handled = true;
            }), true);

            stage.SizeChanged += (_, _) =>
                stage.Clip = new RectangleGeometry { Rect = new Rect(0, 0, stage.ActualWidth, stage.ActualHeight) };
            return stage;
        }

        void OnSettle(object? sender, object e)
        {
            // Stopping first makes the timer fire once per pause instead of repeating every 180
            // ms.
            settle?.Stop();
            Release();
        }

        /// <summary>
        /// Returns true only when the row was slid and has now been put back; a row already at rest
        /// is left alone and reports false.
        /// </summary>
        public bool CloseIfOpen()
        {
            if (offset == 0)
            {
                return false;
            }

            SlideTo(0);
            return true;
        }

        (SwipeAction Outer, SwipeAction Inner) Side(double towards) =>
            towards > 0 ? (rightOuter, rightInner) : (leftOuter, leftInner);

        /// <summary>
        /// A positive offset shows the right slots and any other value the left slots. If the side
        /// being slid towards has no actions, the value is forced to 0, so that side never opens.
        /// </summary>
        void SlideTo(double value)
        {
            var side = Side(value);
            if (value != 0 && side.Outer == SwipeAction.None && side.Inner == SwipeAction.None)
            {
                value = 0;
            }

            // Before layout ActualWidth is 0, so the floor of 1 limits the offset to ±1. With a
            // width of 400, SlideTo(500) stops at 400 and SlideTo(-500) at -400.
            var width = Math.Max(1, stage.ActualWidth);
            offset = Math.Clamp(value, -width, width);
            slide.X = offset;
            // DrawButtons runs on every move, so the strip's visibility always follows the
            // offset's sign.
            DrawButtons();
        }

        void Release()
        {
            var side = Side(offset);
            // The slot actions that are set, in outer-then-inner order, so pages[0] is the outer
            // action when there is one and otherwise the inner one.
            var pages = new[] { side.Outer, side.Inner }.Where(a => a != SwipeAction.None).ToList();
            var width = Math.Max(1, stage.ActualWidth);
            // A row released past half its width springs back and runs the first action at once:
            // with a width of 400, an offset of 250 performs it, while 150 falls through to the
            // checks below.
            if (Math.Abs(offset) > width * 0.5 && pages.Count > 0)
            {
                var outer = pages[0];
                SlideTo(0);
                list.Perform(outer, Message, View);
                return;
            }

            if (Math.Abs(offset) > OpenAt && pages.Count > 0)
            {
                // Held open, the row moves just far enough to uncover its buttons, keeping the
                // offset's sign: one action gives ±88 and two give ±166.
                SlideTo(Math.Sign(offset) * (pages.Count * 78.0 + 10));
            }
            else
            {
                // A release short of OpenAt, or on a side with no actions, closes the row.
                SlideTo(0);
            }
        }

        // Built on first reveal, not with every row.
        void DrawButtons()
        {
            leading.Visibility = offset > 0 ? Visibility.Visible : Visibility.Collapsed;
            trailing.Visibility = offset < 0 ? Visibility.Visible : Visibility.Collapsed;
            var strip = offset > 0 ? leading : trailing;
            // Each strip is filled only the first time its side is shown; later calls only change
            // visibility, so a strip's buttons show the message as it was at that first reveal.
            if (offset == 0 || strip.Children.Count > 0)
            {
                return;
            }

            var side = Side(offset);
            var pages = new[] { side.Outer, side.Inner }.Where(a => a != SwipeAction.None).ToList();
            if (offset < 0)
            {
                // On the trailing side the order is flipped, so the inner action comes first and
                // the outer one last.
                pages.Reverse();
            }

            foreach (var action in pages)
            {
                strip.Children.Add(SwipeButton(action));
            }
        }

        // The button a slid row shows: the action's icon and title over its
        // own tint.
        FrameworkElement SwipeButton(SwipeAction action)
        {
            var stack = new StackPanel
            {
                Spacing = 3,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            if (action.Icon() is { } icon)
            {
                // For ToggleRead on a message already seen, the icon gets a slash badge.
                var glyph = ObdevelIcons.View(icon, 16, Ui.Brush(Colors.White),
                    action == SwipeAction.ToggleRead && Message.IsSeen ? ObdevelIconBadge.Slash : ObdevelIconBadge.None,
                    Ui.Brush(action.Tint()), 1.5);
                glyph.HorizontalAlignment = HorizontalAlignment.Center;
                stack.Children.Add(glyph);
            }

            var title = Ui.Text(action.Title(Message), 11, FontWeights.Medium, Colors.White);
            title.HorizontalAlignment = HorizontalAlignment.Center;
            title.TextTrimming = TextTrimming.CharacterEllipsis;
            stack.Children.Add(title);

            var face = new Border
            {
                Width = 72, Margin = new Thickness(0, 6, 0, 6),
                CornerRadius = new CornerRadius(10), Background = Ui.Brush(action.Tint()), Child = stack
            };

            var button = new PlainButton(false) { Content = face, VerticalAlignment = VerticalAlignment.Stretch };
            // Draw sets the face's opacity from the pointer state: 0.8 while pressed, 0.92 while
            // hovered, 1 otherwise.
            button.Draw = (hovering, pressed, _) => face.Opacity = pressed ? 0.8 : hovering ? 0.92 : 1.0;
            button.Click += (_, _) =>
            {
                // The row closes before the action runs, so the action's effects land on a row
                // already at rest.
                SlideTo(0);
                list.Perform(action, Message, View);
            };
            AutomationProperties.SetName(button, action.Title(Message));
            return button;
        }

        // Hover off, or any row style but the default, means no column at all.
        void BuildHover()
        {
            // Clearing first lets the column be rebuilt in place without piling up old buttons.
            hoverColumn.Children.Clear();
            hoverColumn.Visibility = Visibility.Collapsed;
            if (!SwipeActions.HoverEnabled || list.RowStyle != ListStyle.Card)
            {
                return;
            }

            // Heights are matched by index to the HoverSlot values in the order Enum.GetValues
            // returns them.
            var boundaries = new[] { 19.0, 19.0, 17.0 };
            var positions = Enum.GetValues<HoverSlot>();
            for (var i = 0; i < positions.Length; i++)
            {
                var action = positions[i].Action();
                if (action == SwipeAction.None)
                {
                    // An empty slot still takes a spacer of its height, so the buttons below it
                    // keep their positions.
                    hoverColumn.Children.Add(new Border { Height = boundaries[i] });
                    continue;
                }

                var circle = new Border
                {
                    Width = 18, Height = boundaries[i],
                    CornerRadius = new CornerRadius(4)
                };

                var button = new PlainButton(false) { Content = circle };
                // The background and icon are rebuilt on every redraw from the message's current
                // seen and flag state, so the icons follow state changes without a new BuildHover.
                button.Draw = (hovering, _, _) =>
                {
                    circle.Background = Ui.Brush(Ui.White(hovering ? 0.1 : 0.0));
                    circle.Child = HoverIcon(action, Message.IsSeen, Message.IsFlagged,
                        Ui.Brush(Ui.White(hovering ? 0.95 : 0.6)));
                };
                button.Click += (_, _) => list.Perform(action, Message, button);
                var name = action.HoverTitle(Message);
                // When the action has a shortcut, the tooltip combines its help text with the
                // name; otherwise it is the name alone.
                ToolTipService.SetToolTip(button, action.Shortcut() is { } shortcut
                    ? ShortcutActions.Help(shortcut, name)
                    : name);
                AutomationProperties.SetName(button, name);
                hoverColumn.Children.Add(button);
            }
        }

        void DrawHover(bool on)
        {
            // The column stays hidden whenever BuildHover left it empty, even when hover is on.
            hoverColumn.Visibility = on && hoverColumn.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        bool IsTicked => list.ticked.Contains(Key);

        /// <summary>
        /// Rows count as picking while any row in the list is ticked, unless the list is covered.
        /// </summary>
        bool IsPicking => list.ticked.Count > 0 && !list.IsCovered;

        // One row's line: tick, star, sender, subject with its preview, then
        // labels, badges and the date; the files' chips go below it.
        FrameworkElement LineContent(int count, bool isUnread)
        {
            var density = Look.Density;
            // Vertical padding by density: 6 for compact, 14 for roomy and 10 for any other value.
            var pad = density switch
            {
                ListDensity.Compact => 6.0,
                ListDensity.Roomy => 14.0,
                _ => 10.0
            };
            // Both the attachment flag and a non-empty name list are needed before a second row of
            // chips is added.
            var hasFiles = Message.HasAttachments && Message.AttachmentNames is { Count: > 0 };
            var showsRecipients = list.source.ShowsRecipients;

            var column = new StackPanel
            {
                Spacing = 6,
                Padding = new Thickness(24, pad, 24, pad),
                Height = 30 + (hasFiles ? 36 : 0) + pad * 2
            };

            // Columns are tick, star, picture, name, subject and end. The tick sets no column, so
            // it sits in column 0. The name column starts at 200 and is resized below.
            var line = new Grid { Height = NarrowTabWidth, ColumnSpacing = 10 };
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var nameColumn = new ColumnDefinition { Width = new GridLength(200) };
            line.ColumnDefinitions.Add(nameColumn);
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            tickHost = new ContentControl { IsTabStop = false, VerticalAlignment = VerticalAlignment.Center };
            var tick = new PlainButton(false) { Content = tickHost, VerticalAlignment = VerticalAlignment.Center };
            tick.Click += (_, _) => list.Tick(this);
            ToolTipService.SetToolTip(tick, "Select");
            AutomationProperties.SetName(tick, "Select");
            line.Children.Add(tick);

            var star = new PlainButton(false) { VerticalAlignment = VerticalAlignment.Center };
            star.Draw = (hovering, _, _) =>
            {
                var glyph = ObdevelIcons.View(ObdevelIcon.Star, 17,
                    Ui.Brush(Message.IsFlagged ? MessageList.Star : Ui.White(hovering ? 0.6 : 0.3)),
                    ObdevelIconBadge.None, null, 1.5);
                glyph.HorizontalAlignment = HorizontalAlignment.Center;
                glyph.VerticalAlignment = VerticalAlignment.Center;
                star.Content = new Grid
                {
                    Width = 20, Height = 20, Background = Ui.Brush(Colors.Transparent),
                    Children = { glyph }
                };
            };
            star.Click += (_, _) => list.Perform(SwipeAction.Flag, Message, star);
            ToolTipService.SetToolTip(star, Message.IsFlagged ? "Unstar" : "Star");
            AutomationProperties.SetName(star, Message.IsFlagged ? "Unstar" : "Star");
            Grid.SetColumn(star, 1);
            line.Children.Add(star);

            var weight = isUnread ? FontWeights.Bold : FontWeights.Normal;
            // In a list that shows recipients, the first recipient stands for the message when
            // there is one; otherwise the sender does.
            var person = showsRecipients && Message.To.Count > 0 ? Message.To[0] : Message.From;
            if (Look.ShowsSenderIcons)
            {
                var size = density == ListDensity.Roomy ? 30 : 26;
                var picture = Picture(person.Name, person.Email, size);
                picture.VerticalAlignment = VerticalAlignment.Center;
                picture.Margin = new Thickness(0, 0, 2, 0);
                Grid.SetColumn(picture, 2);
                line.Children.Add(picture);
            }

            var nameLine = NameLine(Who(Message, showsRecipients), count, weight, Ui.Primary);
            Grid.SetColumn(nameLine, 3);
            line.Children.Add(nameLine);

            var subject = new TextBlock
            {
                FontFamily = Ui.TextFont, FontSize = 14,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.NoWrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            subject.Inlines.Add(new Run
            {
                Text = Subject(Message),
                FontWeight = isUnread ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = Ui.Brush(Ui.Primary)
            });
            // The snippet is appended in the secondary colour only when the preview setting has a
            // non-default value and the snippet is not empty.
            if (Look.Preview != default && Message.Snippet.Length > 0)
            {
                subject.Inlines.Add(new Run
                {
                    Text = "  — " + Message.Snippet,
                    Foreground = Ui.Brush(Ui.Secondary)
                });
            }

            subject.Margin = new Thickness(0, 0, 12, 0);
            Grid.SetColumn(subject, 4);
            line.Children.Add(subject);

            var ends = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Center
            };
            foreach (var tag in LabelTags(Message))
            {
                ends.Children.Add(tag);
            }

            foreach (var badge in Badges(Message))
            {
                ends.Children.Add(badge);
            }

            var date = Ui.Text(ListDate(Message.Date.LocalDateTime), 13,
                isUnread ? FontWeights.SemiBold : FontWeights.Normal,
                isUnread ? Ui.Primary : Ui.Secondary);
            // The date shares OpenAt as its minimum width and is right-aligned within it.
            date.MinWidth = OpenAt;
            date.TextAlignment = TextAlignment.Right;
            date.VerticalAlignment = VerticalAlignment.Center;
            ends.Children.Add(date);
            // The info stack and the quick actions share a single grid cell. Both are kept in
            // fields, and quick starts collapsed, so switching between them is a visibility
            // change.
            endInfo = ends;

            var end = new Grid();
            end.Children.Add(ends);
            quick = QuickActions();
            quick.Visibility = Visibility.Collapsed;
            end.Children.Add(quick);
            Grid.SetColumn(end, 5);
            line.Children.Add(end);

            line.SizeChanged += (_, e) =>
            {
                // The name column is the line's width minus 440, held to 90–200: 600 gives 160,
                // 1000 gives 200, and 500 gives 90.
                var width = Math.Clamp(e.NewSize.Width - 440, 90, 200);
                // Changes of half a pixel or less are ignored, so the width is not reassigned, and
                // layout not redone, for rounding noise.
                if (Math.Abs(nameColumn.Width.Value - width) > 0.5)
                {
                    nameColumn.Width = new GridLength(width);
                }
            };
            column.Children.Add(line);

            if (hasFiles)
            {
                // The chip row's left inset adds the picture's width, its margin of 2 and the
                // column spacing of 10 only when sender pictures are shown. A roomy row with
                // pictures gets 60 + 42 + 10 = 112, and then 312 once the initial name width of
                // 200 is added.
                var before = 60 + (Look.ShowsSenderIcons ? (density == ListDensity.Roomy ? 30 : 26) + 2 + 10 : 0) + 10;
                var files = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    Height = NarrowTabWidth,
                    Margin = new Thickness(before + 200, 0, 0, 0)
                };
                // The inset is recomputed from the name column on every line resize, so the chips
                // follow the column when it shrinks or grows.
                line.SizeChanged += (_, _) =>
                    files.Margin = new Thickness(before + nameColumn.Width.Value, 0, 0, 0);
                foreach (var file in Message.AttachmentNames.Take(3))
                {
                    files.Children.Add(FileChip(file));
                }

                // At most three chips are shown; with five files the rest appear as "+2".
                if (Message.AttachmentNames.Count > 3)
                {
                    var more = Ui.Text($"+{Message.AttachmentNames.Count - 3}", 12, FontWeights.Medium, Ui.Secondary);
                    more.VerticalAlignment = VerticalAlignment.Center;
                    files.Children.Add(more);
                }

                column.Children.Add(files);
            }

            return column;
        }
    }
}
