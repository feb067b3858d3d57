/*
 * Builds the Appearance and Font settings pages from controls that read their starting state from
 * Look and write the user's choice back to it. Theme, accent, surface-colour and font choices also
 * call window.Refresh; the Picker dropdowns and the switches only set the Look property. The
 * Appearance page has one of two shapes, picked by Look.Layout. Theme thumbnails are drawn as bars
 * on small canvases, and the Auto thumbnail lays 44 one-pixel strips of a Light copy over a Dark
 * one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Button = Microsoft.UI.Xaml.Controls.Button;
using Grid = Microsoft.UI.Xaml.Controls.Grid;
using Color = Windows.UI.Color;
using static Obdevel.Onboarding.Ui;
using HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment;
using VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment;
using Orientation = Microsoft.UI.Xaml.Controls.Orientation;

namespace Obdevel.Settings;

static partial class SettingsPages
{
    // How the mailbox and reader look: the colour theme and accent, each part of the window's colour,
    // the message preview under each subject, where narrow emails sit, and when an email is marked as read.
    static FrameworkElement ThemePage(SettingsWindow window)
    {
        // Read once, so every thumbnail's selected state is judged against the theme in effect
        // when the page is built.
        var theme = Look.Theme;
        // One choice per ColorTheme value, each with its title, whether it is the current theme, a
        // click that stores it and refreshes, and a factory that draws its miniature.
        FrameworkElement thumbnails = Thumbnails(Enum.GetValues<ColorTheme>().Select(each => ThumbnailChoice(Look.Title(each), each == theme, true, () => { Look.Theme = each; window.Refresh(); }, () => ColorThemeThumbnail(each))));
        thumbnails.HorizontalAlignment = HorizontalAlignment.Center;
        var rows = new List<FrameworkElement>
        {
            new Grid { Padding = new Thickness(12, 14, 12, 10), Children = { thumbnails } },
            Row(null, null, "Colour", "Fills Compose and colours buttons and selections. The taskbar icon takes it too.", AccentPicker(window))
        };
        // One row per ThemeSurface value, in enum order, each with its own colour well and, when
        // overridden, a Reset link.
        foreach (var each in Enum.GetValues<ThemeSurface>())
        {
            // This decides both whether the Reset link appears and which detail line the row
            // shows.
            bool hasOwn = Look.HasOwnColor(each);
            // Reset to the chosen theme's shade of this layer.
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            if (hasOwn)
            {
                var resetText = Text("Reset", 12, FontWeights.Medium, Accent);
                var reset = new PlainButton { Content = resetText, VerticalAlignment = VerticalAlignment.Center };
                // Only the hover flag is used: the link text dims to 0.8 opacity while the pointer
                // is over it.
                reset.Draw = (hovering, _, _) => resetText.Opacity = hovering ? 0.8 : 1;
                // Null clears this surface's own colour.
                reset.Click += (_, _) => { Look.SetSurfaceColor(each, null); window.Refresh(); };
                AutomationProperties.SetName(reset, "Reset " + Look.Title(each));
                actions.Children.Add(reset);
            }
            // The well is added after any Reset link, so an overridden row shows the link then the
            // well, and any other row shows only the well.
            actions.Children.Add(ColorWell(Look.SurfaceColor(each), picked => { Look.SetSurfaceColor(each, picked); window.Refresh(); }, Look.Title(each), false, 22, false));
            rows.Add(Row(null, null, Look.Title(each), hasOwn ? "Your own colour, over the theme." : Look.Detail(each), actions));
        }
        // A single call to Look.ResetAll puts back every appearance setting the tooltip lists.
        var restore = Button("Reset Appearance", () => { Look.ResetAll(); window.Refresh(); });
        ToolTipService.SetToolTip(restore, "Dark theme, Multicolour, and every section back to the theme's colour");
        rows.Add(RowEnd(restore));
        // Only two of the MessagePreview values are offered.
        var preview = Picker(new[] { MessagePreview.None, MessagePreview.OneLine }, Look.Preview,
            each => each == MessagePreview.None ? "None" : "1 Line", each => Look.Preview = each);
        var alignment = Picker(new[] { ReaderAlignment.Left, ReaderAlignment.Center }, Look.Alignment,
            each => Look.Title(each), each => Look.Alignment = each);
        // delayDetail is one TextBlock shared by the picker's handler and the row, so a new delay
        // rewrites the note in place without a refresh.
        var delay = Look.ReadDelay;
        var delayDetail = Text(DelayDetail(delay), 11.5, null, Secondary);
        var readSpeed = Picker(Enum.GetValues<MarkReadDelay>(), delay, each => Look.Title(each),
            each => { Look.ReadDelay = each; delayDetail.Text = DelayDetail(each); });
        // In the wide layout only the theme group, the alignment and read-delay pickers and their
        // note go to WideAppearanceGroups; the preview picker and the switches are passed on only
        // in the other layout.
        if (Look.Layout == MailLayoutStyle.Wide)
            return Page(SettingsSection.Appearance, WideAppearanceGroups(window,
                Group("Theme", Card(rows.ToArray())),
                alignment, readSpeed, delayDetail));
        return Page(SettingsSection.Appearance,
            Group("Theme", Card(rows.ToArray())),
            Group("Mailbox", Card(
                Row(null, null, "Message preview", "Lines of each message shown under its subject.", preview),
                Row(null, null, "Sender icons", "A picture or initials beside each message in the list. Off, rows start with the sender's name.", Switch(Look.ShowsSenderIcons, on => Look.ShowsSenderIcons = on)),
                Row(null, null, "Sender pictures", "Company logos and Gravatar photos instead of initials, in the list and when reading. Turning this off means senders' websites, DuckDuckGo and Gravatar aren't contacted.", Switch(Look.ShowsSenderImages, on => Look.ShowsSenderImages = on)),
                Row(null, null, "Email alignment", "Where newsletters and other emails narrower than the reader sit: at the left, in line with the subject and Reply, or centred as their sender laid them out.", alignment),
                Row(null, null, "Mark as read", null, readSpeed, null, delayDetail),
                Row(null, null, "Group conversations", "Each conversation is one row under its newest email, with how many it holds beside the sender. Off, every email has a row of its own.", Switch(Look.GroupsConversations, on => Look.GroupsConversations = on)),
                Row(null, null, "Newest email first", "Conversations start with their latest email, so a long one needs no scrolling.", Switch(Look.NewestFirst, on => Look.NewestFirst = on)))));
    }

    // The note under Mark as read for the chosen delay.
    static string DelayDetail(MarkReadDelay delay) => delay == MarkReadDelay.Never
        ? "Opening an email leaves it unread until you mark it as read."
        : "How long an email stays open before it's marked as read. Moving on sooner leaves it unread.";

    // A dropdown over a preference: choosing an item sets that value.
    static ComboBox Picker<T>(IEnumerable<T> options, T selected, Func<T, string> title, Action<T> changed)
    {
        // FontSize is pinned: a ComboBox's glyphs otherwise take the 14px of the control template they
        // ship with rather than Obdevel.email's 13px.
        var picker = new ComboBox { MinWidth = 150, FontSize = 13 };
        // Items keep the order of options. If none matches selected, SelectedIndex keeps its
        // default of -1; if several match, the last one is selected. For example, options {None,
        // OneLine} with OneLine selected gives index 1.
        foreach (var each in options)
        {
            picker.Items.Add(new ComboBoxItem { Content = title(each), Tag = each });
            // The initial selection is set before SelectionChanged is subscribed, so building the
            // picker never calls changed.
            if (EqualityComparer<T>.Default.Equals(each, selected)) picker.SelectedIndex = picker.Items.Count - 1;
        }
        picker.SelectionChanged += (_, _) =>
        {
            // The typed value rides in Tag; if there is no selected item or its Tag is not a T,
            // nothing is called.
            if (picker.SelectedItem is ComboBoxItem { Tag: T chosen }) changed(chosen);
        };
        return picker;
    }

    // The accent swatches, each in its own colour; Multicolour is a gradient dot under a ring in Windows'
    // accent colour, and the well at the end picks a custom colour.
    static FrameworkElement AccentPicker(SettingsWindow window)
    {
        // Read once; it marks one swatch, decides which one is named, and whether the custom well
        // gets a border.
        var chosen = Look.Accent;
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5, Padding = new Thickness(0, 0, 0, 14) };
        // Custom is left out here because the colour well after the loop stands for it.
        foreach (var each in Enum.GetValues<AppAccent>().Where(a => a != AppAccent.Custom))
        {
            FrameworkElement control;
            // An accent with a swatch colour becomes a plain dot. An accent without one gets the
            // gradient button, whose click always stores Multicolour.
            if (Look.Swatch(each) is { } colour)
            {
                control = Dot(colour, chosen == each, Look.Title(each), 18, () => { Look.Accent = each; window.Refresh(); });
            }
            else
            {
                // The gradient runs from top-left to bottom-right through five fixed stops.
                var body = new Ellipse { Width = 18, Height = 18, Fill = new LinearGradientBrush
                {
                    StartPoint = new Windows.Foundation.Point(0, 0), EndPoint = new Windows.Foundation.Point(1, 1),
                    GradientStops =
                    {
                        new GradientStop { Color = Color.FromArgb(255, 255, 59, 48), Offset = 0 },
                        new GradientStop { Color = Color.FromArgb(255, 255, 204, 0), Offset = 0.3 },
                        new GradientStop { Color = Color.FromArgb(255, 52, 199, 89), Offset = 0.55 },
                        new GradientStop { Color = Color.FromArgb(255, 10, 132, 255), Offset = 0.8 },
                        new GradientStop { Color = Color.FromArgb(255, 191, 90, 242), Offset = 1 }
                    }
                } };
                // The ring is always there but transparent unless Multicolour is chosen, so
                // choosing it does not shift the row.
                var ring = new Ellipse { Width = 24, Height = 24, Stroke = Ui.Brush(Look.SystemAccent), StrokeThickness = 2, Opacity = chosen == each ? 1 : 0 };
                // A transparent background, unlike a null one, makes the whole 24-pixel square
                // respond to clicks, not just the ring and dot.
                var button = new PlainButton { Content = new Grid { Width = 24, Height = 24, Background = Ui.Brush(Colors.Transparent), Children = { ring, SettingsWindow.Centered(body) } } };
                button.Click += (_, _) => { Look.Accent = AppAccent.Multicolour; window.Refresh(); };
                ToolTipService.SetToolTip(button, "Multicolour: Windows' accent colour");
                AutomationProperties.SetName(button, "Multicolour");
                control = button;
            }
            // Only the chosen accent gets a label; the others are wrapped with no name.
            row.Children.Add(Named(control, chosen == each ? Look.Title(each) : null));
        }
        var custom = ColorWell(Look.CustomAccent, picked => { Look.CustomAccent = picked; window.Refresh(); }, "Custom colour", true, 20, chosen != AppAccent.Custom);
        // The casts expect ColorWell to return a PlainButton whose Content is a Border; the chosen
        // custom well then gets a 2-pixel border in its own colour.
        if (chosen == AppAccent.Custom) { ((Border)((PlainButton)custom).Content).BorderBrush = Ui.Brush(Look.CustomAccent); ((Border)((PlainButton)custom).Content).BorderThickness = new Thickness(2); }
        // Together with the row's 5-pixel spacing, this leaves a 9-pixel gap before the custom
        // well.
        custom.Margin = new Thickness(4, 0, 0, 0);
        row.Children.Add(Named(custom, chosen == AppAccent.Custom ? "Custom" : null));
        return row;
    }

    /// <summary>
    /// Sets the accessible name and returns the same control, so the call can sit inside an
    /// expression.
    /// </summary>
    static FrameworkElement WithName(FrameworkElement control, string name)
    {
        AutomationProperties.SetName(control, name);
        return control;
    }

    // A swatch with its name beneath; only the chosen one is given a name.
    static FrameworkElement Named(FrameworkElement dot, string? name)
    {
        // Top alignment keeps every dot on one line, whether or not it carries a label.
        var named = new Grid { VerticalAlignment = VerticalAlignment.Top };
        named.Children.Add(dot);
        if (name != null)
        {
            var label = Text(name, 10.5, null, Secondary);
            label.HorizontalAlignment = HorizontalAlignment.Center;
            label.VerticalAlignment = VerticalAlignment.Top;
            // The -40 side margins let the label grow wider than the dot without wrapping. The top
            // margin of 28 puts it below the dot, and the bottom margin of -18 keeps it from
            // making the grid taller; the row's 14-pixel bottom padding leaves room for it.
            label.Margin = new Thickness(-40, 28, -40, -18);
            label.TextAlignment = TextAlignment.Center;
            named.Children.Add(label);
        }
        return named;
    }

    /// <summary>Each theme's window in miniature: its frame, sidebar and list in the theme's colours, with
    /// small bars for folders and lines. The system theme shows Dark and Light split diagonally.</summary>
    static FrameworkElement ColorThemeThumbnail(ColorTheme theme)
    {
        // DiagonalDark asks only for Dark and Light, so this never recurses more than one level.
        if (theme == ColorTheme.Auto) return DiagonalDark();
        // Any theme other than Light and Auto is drawn with dark colours and white ink.
        var light = theme == ColorTheme.Light;
        var frame = Look.ThemeColor(ThemeSurface.Frame, !light);
        var sidebar = Look.ThemeColor(ThemeSurface.Sidebar, !light);
        var list = Look.ThemeColor(ThemeSurface.List, !light);
        var ink = light ? Colors.Black : Colors.White;
        // Ink turns an opacity from 0 to 1 into the alpha byte, for example 0.2 × 255 = 51.
        Color Ink(double opacity) => Color.FromArgb((byte)System.Math.Round(opacity * 255), ink.R, ink.G, ink.B);
        // The canvas background stands for the window frame; every bar below is drawn on it.
        var thumbnail = new Microsoft.UI.Xaml.Controls.Canvas { Width = 68, Height = 44, Background = Ui.Brush(frame) };
        Bar(thumbnail, 2.5, 9, 6, 6, Ink(0.7), 1.5);
        Bar(thumbnail, 2.5, 17.5, 6, 6, Ink(0.2), 1.5);
        // Children are stacked in the order they are added, so the list bar added later covers
        // part of this sidebar bar.
        Bar(thumbnail, 11, 6, 55, 36, sidebar, 3);
        // The accent-coloured bar stands out from the two faint bars under it.
        Bar(thumbnail, 14, 10, 12, 2, Accent, 1);
        Bar(thumbnail, 14, 14.5, 10, 2, Ink(0.18), 1);
        Bar(thumbnail, 14, 19, 11, 2, Ink(0.18), 1);
        Bar(thumbnail, 31, 8, 33, 32, list, 2.5);
        // Four faint lines at y 12, 16, 20 and 24 stand for messages in the list.
        for (int i = 0; i < 4; i++) Bar(thumbnail, 35, 12 + i * 4, 22, 1.5, Ink(0.14), 0.75);
        return thumbnail;
    }

    /// <summary>The Dark and Light thumbnails split diagonally: Light covers the upper-left triangle and
    /// Dark the lower-right, cut along the top-right → bottom-left diagonal.</summary>
    static FrameworkElement DiagonalDark()
    {
        // The full Dark miniature lies underneath; only the strips added below replace parts of
        // it.
        var dark = ColorThemeThumbnail(ColorTheme.Dark);
        var root = new Grid { Width = 68, Height = 44 };
        root.Children.Add(dark);
        // Each one-pixel row shows the same row of the Light thumbnail, narrower the lower it sits,
        // painted over the Dark one.
        var border = new Microsoft.UI.Xaml.Controls.Canvas { Width = 68, Height = 44, IsHitTestVisible = false };
        const int Steps = 44;
        for (int k = 0; k < Steps; k++)
        {
            var y = k;
            // The width shrinks with depth: row 0 is 68 wide, row 22 is 34, and row 43 is about
            // 1.5. Light therefore fills the upper-left triangle.
            var width = 68 * (Steps - k) / (double)Steps;
            // The clip shows only this strip's width by one pixel of the Light copy inside it.
            var band = new Grid { Width = width, Height = 1, Clip = new Microsoft.UI.Xaml.Media.RectangleGeometry { Rect = new Windows.Foundation.Rect(0, 0, width, 1) } };
            // A fresh copy for each strip, because a XAML element can have only one parent; that
            // makes 44 Light thumbnails.
            var light = ColorThemeThumbnail(ColorTheme.Light);
            // Shifting the copy up by y lines up its row y with the strip's single pixel.
            light.Margin = new Thickness(0, -y, 0, 0);
            light.Width = 68;
            light.Height = 44;
            light.HorizontalAlignment = HorizontalAlignment.Left;
            light.VerticalAlignment = VerticalAlignment.Top;
            band.Children.Add(new Microsoft.UI.Xaml.Controls.Canvas { Children = { light } });
            // The strip's top on the overlay canvas matches the row of Light it shows.
            Microsoft.UI.Xaml.Controls.Canvas.SetTop(band, y);
            border.Children.Add(band);
        }
        root.Children.Add(border);
        return root;
    }

    // The typeface Obdevel.email writes in — the mailbox, compose, Settings and Ask AI — and the text
    // size sliders. Emails keep the typefaces they were written in; this only changes Obdevel.email's own.
    static FrameworkElement FontPage(SettingsWindow window)
    {
        // Built by hand rather than with Picker, so each item can be shown in its own typeface and
        // a change can refresh the window.
        var picker = new ComboBox { MinWidth = 170, FontSize = 13 };
        foreach (var each in Enum.GetValues<AppFontChoice>())
        {
            picker.Items.Add(new ComboBoxItem { Content = Look.Title(each), Tag = each,
                FontFamily = Look.Family(each) ?? (FontFamily)Application.Current.Resources["ObdevelTextFont"] });
            // The current font is selected before the handler is attached, so it does not fire
            // while the page is built.
            if (each == Look.Font) picker.SelectedIndex = picker.Items.Count - 1;
        }
        picker.SelectionChanged += (_, _) =>
        {
            // Choosing the font already in effect stores nothing and skips the refresh.
            if (picker.SelectedItem is ComboBoxItem { Tag: AppFontChoice chosen } && chosen != Look.Font)
            { Look.Font = chosen; window.Refresh(); }
        };
        // All three sliders pass their current value, a number, a setter and the window; Email
        // text size passes 2 where the other two pass 1.6.
        return Page(SettingsSection.Font,
            Group("Font", Card(Row(null, null, "Font",
                "The typeface of Obdevel.email's text: the mailbox, compose, Ask AI and Settings. Emails keep their own fonts.", picker))),
            Group("Text size", Card(
                SizeSlider("Zoom", "How large everything in Obdevel.email's mailbox is: text, icons and spacing together. Also Zoom In (Ctrl+Plus), Zoom Out (Ctrl+Minus) and Actual Size (Ctrl+0).",
                    Look.Zoom, 1.6, v => Look.Zoom = v, window),
                SizeSlider("Text size", "How large Obdevel.email's text is, apart from the zoom.",
                    Look.TextScale, 1.6, v => Look.TextScale = v, window),
                SizeSlider("Email text size", "How large the text of emails is, on top of the text size, so emails can be easy to read while the sidebar and list stay small. Also Email Text Bigger (Ctrl+Alt+Plus), Email Text Smaller (Ctrl+Alt+Minus) and Email Text Actual Size (Ctrl+Alt+0).",
                    Look.EmailScale, 2, v => Look.EmailScale = v, window))));
    }
}
