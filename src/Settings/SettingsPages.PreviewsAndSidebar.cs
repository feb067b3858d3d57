/*
 * Builds parts of the settings window: generic form rows, clickable preview choices, thumbnails
 * drawn from plain rectangles, and the sidebar settings page. Each thumbnail is a 68×44 canvas
 * filled by Bar, the same size as the preview frame in ThumbnailChoice that shows it. A
 * ThumbnailChoice runs its action only when it is enabled and not already chosen. The sidebar page
 * reads the account list and the mailbox order once while building, so its Reset Order button
 * calls window.Refresh after changing the order.
 */
using Obdevel.Onboarding;
using Obdevel.Platform;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using static Obdevel.Onboarding.Ui;

namespace Obdevel.Settings;

/// <summary>The settings window's pages.</summary>
internal static partial class SettingsPages
{
    #region Form Rows

    /// <summary>A control with its title and a note under it.</summary>
    private static FrameworkElement Labeled(string title, string detail, FrameworkElement content)
    {
        // The note wraps so that a long explanation stays inside the card's width instead of
        // widening the row.
        var note = Text(detail, 11.5, foreground: Secondary);
        note.TextWrapping = TextWrapping.Wrap;
        return new StackPanel
        {
            Spacing = 10,
            Padding = new Thickness(14, 12, 14, 14),
            Children =
            {
                new StackPanel
                {
                    // Title and note sit 1 apart as one block, while the outer spacing of 10
                    // separates that block from the control below.
                    Spacing = 1,
                    Children =
                    {
                        Text(title, 13),
                        note
                    }
                },
                content
            }
        };
    }

    /// <summary>A control pushed to the trailing edge of its card, as the Switches are.</summary>
    private static FrameworkElement RowEnd(FrameworkElement control)
    {
        // This sets alignment on the caller's control itself; the surrounding Grid fills the
        // card's width, so Right alignment moves the control to the trailing edge.
        control.HorizontalAlignment = HorizontalAlignment.Right;
        return new Grid
        {
            Padding = new Thickness(12, 8, 12, 8),
            Children = { control }
        };
    }

    /// <summary>Choices shown as small previews side by side, as in the appearance settings of other applications.</summary>
    private static FrameworkElement Thumbnails(IEnumerable<FrameworkElement> choices)
    {
        // Choices are added in the order they are enumerated, and an empty sequence gives an empty
        // row.
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };
        foreach (var choice in choices) row.Children.Add(choice);
        return row;
    }

    /// <summary>One preview and its title, the preview being framed in the accent when it is the chosen one.</summary>
    private static FrameworkElement ThumbnailChoice(string title, bool isSelected, bool isEnabled, Action action,
        Func<FrameworkElement> thumbnail, string? help = null)
    {
        // The frame is 68×44, matching the canvases built by LayoutSkeleton and DensityThumbnail;
        // the thumbnail factory is called once, here.
        var preview = new Border
        {
            Width = 68,
            Height = 44,
            CornerRadius = new CornerRadius(5),
            BorderBrush = Brush(White(0.15)),
            BorderThickness = new Thickness(0.5),
            Child = thumbnail()
        };
        // The ring always has a 2.5 border and is only transparent when unselected, so choosing an
        // item never changes its size; the −2.5 margin cancels that border's extra width.
        var ring = new Border
        {
            Padding = new Thickness(3),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(2.5),
            BorderBrush = Brush(isSelected ? Accent : Colors.Transparent),
            Child = preview,
            Margin = new Thickness(-2.5)
        };
        var caption = Text(title, 11,
            weight: isSelected ? FontWeights.SemiBold : FontWeights.Normal,
            foreground: isSelected ? Primary : Secondary);
        caption.HorizontalAlignment = HorizontalAlignment.Center;

        // A disabled choice stays visible at 40% opacity rather than being hidden.
        var content = new StackPanel
        {
            Spacing = 5,
            Children = { ring, caption },
            Opacity = isEnabled ? 1 : 0.4
        };
        // In XAML a Transparent background, unlike a null one, receives pointer input, so the gaps
        // around the preview and caption are also clickable.
        var button = new PlainButton(isEnabled)
        {
            Content = new Grid { Background = Brush(Colors.Transparent), Children = { content } }
        };
        // Clicking the current choice or a disabled one does nothing, so the action never
        // re-applies the value that is already set.
        button.Click += (_, _) => { if (isEnabled && !isSelected) action(); };
        // Screen readers get the title as the button's name, and "Selected" marks the current
        // choice, since the accent ring is visual only.
        AutomationProperties.SetName(button, title);
        if (isSelected) AutomationProperties.SetItemStatus(button, "Selected");
        if (help != null) ToolTipService.SetToolTip(button, help);
        return button;
    }

    #endregion

    #region Previews

    /// <summary>A small filled shape in absolute coordinates of a preview canvas.</summary>
    private static Microsoft.UI.Xaml.Shapes.Rectangle Bar(Canvas canvas, double x, double y, double width,
        double height, Windows.UI.Color color, double radius = 0.75)
    {
        // The corner radius defaults to 0.75, and calls that pass 0 draw square-cornered panels.
        var bar = new Microsoft.UI.Xaml.Shapes.Rectangle
        {
            Width = width,
            Height = height,
            Fill = Brush(color),
            RadiusX = radius,
            RadiusY = radius
        };
        // Positions are absolute canvas units, so every coordinate in the previews is measured
        // within the 68×44 area.
        Canvas.SetLeft(bar, x);
        Canvas.SetTop(bar, y);
        canvas.Children.Add(bar);
        return bar;
    }

    /// <summary>The accent held at a fraction of its strength.</summary>
    private static Windows.UI.Color Tint(double opacity) => Windows.UI.Color.FromArgb(
        (byte)Math.Round(opacity * 255), Accent.R, Accent.G, Accent.B);

    /// <summary>The skeleton of one mail layout as a thumbnail.</summary>
    private static FrameworkElement LayoutSkeleton(MailLayoutStyle style)
    {
        // All coordinates below are in this 68×44 space.
        var canvas = new Canvas { Width = 68, Height = 44, Background = Brush(Look.Frame) };
        var dark = White(0.16);

        void Sidebar(double x)
        {
            Bar(canvas, x + 2, 9.5, 9, 1.5, dark);
            Bar(canvas, x + 2, 13, 7, 1.5, dark);
            Bar(canvas, x + 2, 16.5, 8, 1.5, dark);
        }

        var line = White(0.12);

        // The window's title bar.
        for (var light = 0; light < 3; light++) Bar(canvas, 3 + light * 4, 2.25, 2.5, 2.5, White(0.25), 1.25);
        Bar(canvas, 17, 2, 34, 3, line, 1.5);

        // A bright and a dim square in the strip from x 2 to 7, which every layout draws left of
        // its sidebar at x 9.
        Bar(canvas, 2, 8, 5, 5, White(0.85), 1.2);
        Bar(canvas, 2, 15, 5, 5, White(0.25), 1.2);

        // Any style other than Panels, Wide or Spark falls to the default drawing.
        switch (style)
        {
            case MailLayoutStyle.Panels:
                // One rounded panel spans x 9 to 66, and the list and reader are drawn as inset
                // panels on top of it.
                Bar(canvas, 9, 7, 57, 35, Look.Sidebar, 2);
                Sidebar(9);
                Bar(canvas, 24.5, 8.5, 18, 32, Look.List, 1.5);
                Bar(canvas, 24.5, 8.5, 18, 6, Tint(0.2), 1.5); // the selected row
                for (var row = 0; row < 4; row++)
                {
                    Bar(canvas, 26.5, 9.5 + row * 6, 9, 1.5, White(0.18));
                    Bar(canvas, 26.5, 12 + row * 6, 13, 1.5, line);
                }

                var reader = 44.0;
                // The width is 66 − 44 − 1.5 = 20.5, so the reader ends at 64.5, 1.5 inside the
                // panel's right edge, matching its 1.5 inset from the top.
                Bar(canvas, reader, 8.5, 66 - reader - 1.5, 32, Look.Reader, 1.5);
                Bar(canvas, reader + 3, 11.5, 18, 1.5, White(0.2));
                Bar(canvas, reader + 3, 14.5, 10, 1.5, line);
                Bar(canvas, reader + 3, 19, 16, 1.5, White(0.08));
                Bar(canvas, reader + 3, 22, 14, 1.5, White(0.08));
                break;

            case MailLayoutStyle.Wide:
                Bar(canvas, 9, 7, 14, 35, Look.WideSidebar, 0);
                Sidebar(9);
                Bar(canvas, 23.5, 7, 22, 35, Look.List, 0);
                for (var row = 0; row < 6; row++)
                {
                    // Only the first of the six rows, spaced 5 apart, gets the accent highlight
                    // across the full 22-wide list.
                    if (row == 0) Bar(canvas, 23.5, 8, 22, 5, Tint(0.3), 0);
                    Bar(canvas, 25.5, 9.75 + row * 5, 2, 2, dark, 1);
                    Bar(canvas, 28.5, 10 + row * 5, 7, 1.5, White(0.25));
                    Bar(canvas, 37, 10 + row * 5, 7, 1.5, dark);
                }

                // A third column runs from x 46 to the right edge at 66 in the Assistant surface
                // colour.
                Bar(canvas, 46, 7, 20, 35, Look.SurfaceColor(ThemeSurface.Assistant), 0);
                Bar(canvas, 48, 9, 12, 3.5, dark, 1);
                Bar(canvas, 55, 14.5, 9, 3, Tint(0.6), 1);
                break;

            case MailLayoutStyle.Spark:
                Bar(canvas, 9, 7, 14, 35, Look.WideSidebar, 0);
                Sidebar(9);
                Bar(canvas, 23.5, 7, 42.5, 35, Look.List, 0);
                Bar(canvas, 26.5, 9.25, 10, 1.5, White(0.35));
                for (var row = 0; row < 6; row++)
                {
                    // Rows 3 to 5 move down 4.5 to make room for a group label; row 2 spans 23 to
                    // 28, the label sits at 29.5, and row 3 starts at 13 + 15 + 4.5 = 32.5.
                    var y = 13 + row * 5 + (row >= 3 ? 4.5 : 0);
                    if (row == 3) Bar(canvas, 26.5, 29.5, 7, 1.5, line);
                    if (row == 0) Bar(canvas, 25, y, 39, 5, Tint(0.2), 1);
                    Bar(canvas, 26.5, y + 1.25, 2.5, 2.5, dark, 1.25);
                    Bar(canvas, 30.5, y + 1.75, 7, 1.5, White(0.3));
                    // row * 7 % 10 is evaluated as (row * 7) % 10, giving widths 12, 19, 16, 13,
                    // 20 and 17 so the lines differ in length.
                    Bar(canvas, 39,   y + 1.75, 12 + row * 7 % 10, 1.5, White(0.17));
                    Bar(canvas, 59,   y + 1.75, 4, 1.5, line);
                }
                break;

            default:
                Bar(canvas, 9, 7, 14, 35, Look.Sidebar, 0);
                Sidebar(9);
                Bar(canvas, 24.5, 8.5, 40, 32, Look.List, 1.5);
                Bar(canvas, 32.5, 13.5, 22, 1.5, White(0.3));
                Bar(canvas, 32.5, 17, 30, 1.5, White(0.17));
                // Each group has a label and then two items, each 3.5 below the last: labels at 22
                // and 32.5, items at 25.5, 29, 36 and 39.5, with item widths 14, 20, 20 and 26.
                var top = 22.0;
                for (var group = 0; group < 2; group++)
                {
                    Bar(canvas, 32.5, top, 6, 1.5, line);
                    top += 3.5;
                    for (var item = 0; item < 2; item++)
                    {
                        Bar(canvas, 32.5, top - 0.5, 2.5, 2.5, dark, 1.25);
                        Bar(canvas, 36.5, top, 14 + (item + group) * 6, 1.5, White(0.16));
                        top += 3.5;
                    }
                }
                break;
        }
        return canvas;
    }

    /// <summary>The list rows of one view density as a thumbnail.</summary>
    private static FrameworkElement DensityThumbnail(ListDensity density)
    {
        var canvas = new Canvas
        {
            Width = 68,
            Height = 44,
            Background = Brush(Pick(Look.Gray(0.12), Look.Gray(1)))
        };

        // Compact rows are 6.5 tall, Standard rows 9.5, and any other density 13.
        double rowHeight = density == ListDensity.Compact ? 6.5 : density == ListDensity.Standard ? 9.5 : 13;
        const double left = 4;
        // The dot leaves 2.5 of room and is capped at 6, giving 4, 6 and 6 for the three heights.
        double dot = Math.Min(rowHeight - 2.5, 6);
        // The count is floored to fit in 40 units: 6, 4 or 3 rows; for Compact the last row starts
        // at 2 + 5 × 6.5 = 34.5 and ends at 41.
        var rows = (int)(40 / rowHeight);
        for (var row = 0; row < rows; row++)
        {
            var y = 2 + row * rowHeight;
            if (row == 0) Bar(canvas, 0, y, 68, rowHeight, Tint(0.25), 0);

            Bar(canvas, left, y + (rowHeight - dot) / 2, dot, dot, White(0.18), dot / 2);
            var textLeft = left + dot + 3;
            var details = density == ListDensity.Compact ? 1 : density == ListDensity.Standard ? 2 : 3;
            // This is the height of the block of detail lines, 1.5, 4.2 or 6.9, so it can be
            // centred; the lines are offset 0, 2.7 and 5.4 from lineY.
            var half = details * 1.5 + (details - 1) * 1.2;
            var lineY = y + (rowHeight - half) / 2;
            Bar(canvas, textLeft, lineY, 16, 1.5, White(0.32));
            if (details >= 2) Bar(canvas, textLeft, lineY + 2.7, 34, 1.3, White(0.16));
            if (details >= 3) Bar(canvas, textLeft, lineY + 5.4, 28, 1.3, White(0.16));
            // Compact has a single text line, so a second line is drawn from x 38 on the same row,
            // centred on it.
            if (density == ListDensity.Compact) Bar(canvas, 38, y + rowHeight / 2 - 0.65, 26, 1.3, White(0.16));
            // A 0.5-high separator runs from x 4 to 64 along the bottom of each row.
            Bar(canvas, left, y + rowHeight - 0.5, 68 - left - 4, 0.5, White(0.07), 0);
        }
        return canvas;
    }

    #endregion

    #region Sidebar

    /// <summary>The sidebar's page: the account at its top, the mailboxes' order and listing, and the account colours.</summary>
    private static FrameworkElement SidebarPage(SettingsWindow window)
    {
        var groups = new List<FrameworkElement>
        {
            Group(null, Card(new FrameworkElement[]
            {
                Row(SettingsSections.Stroke("M12,3 A9,9 0 1 1 11.99,3 Z M12,8 A3,3 0 1 1 11.99,8 Z M6.5,18.5 C8,16 16,16 17.5,18.5", 14),
                    Palette.Purple, "Show the account at the top",
                    "When you're in one account, its picture, name and address sit above Compose, with a button to copy the address.",
                    Switch(SidebarMailboxes.ShowsAccountProfile, on => SidebarMailboxes.ShowsAccountProfile = on), null, null)
            }), null, false)
        };

        // The order is read once and passed to every row along with the accounts.
        var accounts = AccountStore.Shared.Accounts;
        var order = SidebarMailboxes.Order;
        var mailboxRows = order
            .Select<string, FrameworkElement>(entry => MailboxSettingsRow(entry, order, accounts, window))
            .ToArray();

        var header = new Grid { Margin = new Thickness(10, 0, 0, 0) };
        var heading = Text("Mailboxes", 13, weight: FontWeights.SemiBold, foreground: Secondary);
        heading.VerticalAlignment = VerticalAlignment.Bottom;
        header.Children.Add(heading);
        // The Reset Order button appears only when the order has been customised; after resetting,
        // it asks the window to refresh so the page is rebuilt.
        if (SidebarMailboxes.IsCustomOrder)
        {
            var reset = Button("Reset Order", () =>
            {
                SidebarMailboxes.ResetOrder();
                window.Refresh();
            }, RefreshIcon);
            reset.HorizontalAlignment = HorizontalAlignment.Right;
            header.Children.Add(reset);
        }
        groups.Add(GroupWithHeader(header, Card(mailboxRows),
            "With two or more accounts, each mailbox can list them under it: Open shows them, Folded keeps them behind the mailbox's chevron, and Don't List shows every account's mail together only. Click an account there to see just its mail without leaving All Inboxes. The Inbox lists its accounts under All Inboxes already. A mailbox switched off waits under More, at the end of the mailboxes. Drag a mailbox by its handle, or right-click it, to put them in the order you like."));

        // The colour group appears only with at least one account: one row per account, then the
        // list-colour switch as the last row.
        if (accounts.Count > 0)
        {
            var colourRows = accounts
                .Select<MailAccount, FrameworkElement>(account => AccountColorRow(account, window))
                .ToList();
            colourRows.Add(Row(SettingsSections.Stroke("M4,7 L20,7 M4,12 L20,12 M4,17 L20,17", 14),
                Palette.Blue, "Show colours in the message list",
                "In All Inboxes and the other combined views, each email has its account's colour beside it, so you can tell at a glance which account it came to.",
                Switch(SidebarMailboxes.ShowsListColors, on => SidebarMailboxes.ShowsListColors = on), null, null));
            groups.Add(Group("Account Colours", Card(colourRows.ToArray()),
                "The bar beside each account's name under a mailbox, and beside its emails in the list.", false));
        }
        // The groups appear in the order they were added: the account switch, then the mailboxes,
        // then the colours when present.
        return Page(SettingsSection.Sidebar, groups.ToArray());
    }

    /// <summary>A card under a header of its own, with an optional note below it.</summary>
    private static FrameworkElement GroupWithHeader(FrameworkElement header, FrameworkElement card, string? footer)
    {
        // The header, the card and the optional note are stacked in that order; a null footer adds
        // nothing.
        var group = new StackPanel { Spacing = 6 };
        group.Children.Add(header);
        group.Children.Add(card);
        if (footer != null)
        {
            var note = Text(footer, 12, foreground: Secondary);
            note.TextWrapping = TextWrapping.Wrap;
            // The note is indented 10 on each side, lining up with the 10 left margin given to the
            // Mailboxes header.
            note.Margin = new Thickness(10, 0, 10, 0);
            group.Children.Add(note);
        }
        return group;
    }

    #endregion
}
