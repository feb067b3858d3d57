/*
 * Builds the calendar's colors, labels, line icons, buttons, menus and date strings as static
 * helpers layered on the app-wide `Ui` helpers. Icons flow from `IconData`, which maps a name to
 * 24-unit path data, into `Icon`, which scales it with a `Viewbox`; `FilledIcon` reuses `Icon`,
 * and `MenuItem` reuses the path data. Every button goes through `Button`, which wires a
 * `PlainButton` to a draw callback. `GlassCircle`, `Capsule` and `HoverRow` pass closures that
 * restyle the elements they captured whenever that callback runs. The formatting helpers use the
 * current culture, and take wall time and the 12/24-hour choice from `CalendarTime`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Obdevel.Mail;
using Obdevel.Onboarding;
using Obdevel.Platform.Calendar;
using Windows.UI;
using Windows.UI.Text;

namespace Obdevel.Calendar;

/// <summary>The calendar surface's dress: near-black panels, hairlines and translucent hover wells,
/// built on the same runtime colors the rest of the app's chrome resolves.</summary>
static class CalendarUi
{
    // System accent colors used by the calendar.
    public static readonly Color Green = Color.FromArgb(255, 48, 209, 88);
    public static readonly Color Orange = Color.FromArgb(255, 255, 159, 10);
    public static readonly Color Red = Color.FromArgb(255, 255, 69, 58);

    /// <summary>
    /// Expression-bodied, so each read calls `Ui.White` again rather than caching one value at type
    /// initialization, like the other computed colors below.
    /// </summary>
    public static Color Separator => Ui.White(0.08);
    public static Color PanelColor => MessageList.Background;
    /// <summary>
    /// Chooses between a dark grey and opaque white through `Ui.Pick`; which of the two is used is
    /// decided there, not here.
    /// </summary>
    public static Color Card => Ui.Pick(
        Color.FromArgb(255, 42, 42, 44), // secondarySystemGroupedBackground
        Color.FromArgb(255, 255, 255, 255));
    public static Color Raised => Ui.White(0.14);
    public static Color Accent => Ui.Accent;
    public static Color Quaternary => Ui.White(0.10);

    public static SolidColorBrush Brush(Color color) => Ui.Brush(color);

    /// <summary>A single-line, ellipsized label; large sizes take the display font and `digits`
    /// switches to tabular numerals.</summary>
    public static TextBlock Text(string value, double size, FontWeight? weight = null, Color? color = null,
        bool digits = false)
    {
        // Sizes of 20 and above get `Ui.DisplayFont`: a 24-point title uses it, while a 13-point
        // label passes null and keeps the default font.
        var text = Ui.Text(value, size, weight, color, size >= 20 ? Ui.DisplayFont : null);
        text.TextTrimming = TextTrimming.CharacterEllipsis;
        // Tabular numerals give every digit the same width, so a changing number such as a clock
        // or day count does not shift its neighbours.
        if (digits)
            Microsoft.UI.Xaml.Documents.Typography.SetNumeralAlignment(text, FontNumeralAlignment.Tabular);
        return text;
    }

    public static FontWeight Medium => Microsoft.UI.Text.FontWeights.Medium;
    public static FontWeight Semibold => Microsoft.UI.Text.FontWeights.SemiBold;
    public static FontWeight Bold => Microsoft.UI.Text.FontWeights.Bold;
    public static FontWeight Regular => Microsoft.UI.Text.FontWeights.Normal;

    /// <summary>A one-pixel divider, horizontal unless `vertical`.</summary>
    public static Border Hairline(bool vertical = false, Color? color = null)
    {
        // The divider is not hit-testable, so pointer input passes through to whatever lies
        // beneath it.
        if (!vertical)
            return new Border { Height = 1, Background = Brush(color ?? Separator), IsHitTestVisible = false };
        return new Border { Width = 1, Background = Brush(color ?? Separator), IsHitTestVisible = false };
    }

    public static Color Mix(Color a, Color b, double amount) => NotificationPreview.Mix(a, b, amount);

    /// <summary>
    /// Replaces the color's alpha and keeps its RGB. Alpha is clamped to 0–1 before scaling, so 1.4
    /// gives 255, and 0.5 gives 127.5, which `Math.Round` rounds to even, 128.
    /// </summary>
    public static Color WithAlpha(Color color, double alpha)
        => Color.FromArgb((byte)Math.Round(Math.Clamp(alpha, 0, 1) * 255), color.R, color.G, color.B);

    /// <summary>Stroke path data for the calendar's line glyphs, in a 24-unit coordinate frame.</summary>
    public static string IconData(string name) => name switch
    {
        "sidebar.left" => "M5 4.5 h14 a2.5 2.5 0 0 1 2.5 2.5 v10 a2.5 2.5 0 0 1 -2.5 2.5 h-14 a2.5 2.5 0 0 1 -2.5 -2.5 v-10 a2.5 2.5 0 0 1 2.5 -2.5 z M9.5 4.5 v15 M5.5 8 h1.5 M5.5 11 h1.5",
        "slider.horizontal.3" => "M4 6 h9 M17 6 h3 M15 3.8 v4.4 M4 12 h3 M11 12 h9 M9 9.8 v4.4 M4 18 h11 M19 18 h1 M17 15.8 v4.4",
        "magnifyingglass" => "M10.5 4 a6.5 6.5 0 1 0 0.01 0 z M15.4 15.4 L20 20",
        "plus" => "M12 5 v14 M5 12 h14",
        "minus" => "M5 12 h14",
        "plusminus" => "M12 4 v9 M7.5 8.5 h9 M7.5 18 h9",
        "checkmark" => "M5 12.5 l4.5 4.5 L19 7.5",
        "xmark" => "M6.5 6.5 L17.5 17.5 M17.5 6.5 L6.5 17.5",
        "questionmark" => "M9 9 a3 3 0 1 1 4.5 2.6 c-1 0.6 -1.5 1.2 -1.5 2.4 M12 17.5 v0.3",
        "chevron.down" => "M6 9 l6 6 l6 -6",
        "chevron.up" => "M6 15 l6 -6 l6 6",
        "chevron.right" => "M9 5.5 l6.5 6.5 l-6.5 6.5",
        "chevron.left" => "M15 5.5 l-6.5 6.5 l6.5 6.5",
        "clock" => "M12 3 a9 9 0 1 0 0.01 0 z M12 7 v5 l3.2 2",
        "mappin.and.ellipse" => "M12 17 s-5.5 -4.8 -5.5 -9 a5.5 5.5 0 0 1 11 0 c0 4.2 -5.5 9 -5.5 9 z M12 6.3 a1.8 1.8 0 1 0 0.01 0 z M7 18.5 c-2 0.4 -3 1 -3 1.5 c0 1.1 3.6 2 8 2 s8 -0.9 8 -2 c0 -0.5 -1 -1.1 -3 -1.5",
        "person" => "M12 4 a3.5 3.5 0 1 0 0.01 0 z M5 20 c0 -4 3 -6.5 7 -6.5 s7 2.5 7 6.5",
        "person.2" => "M9 5 a3 3 0 1 0 0.01 0 z M3 19 c0 -3.5 2.6 -5.5 6 -5.5 s6 2 6 5.5 M16 5.5 a2.6 2.6 0 1 1 0 5.2 M17.5 13.6 c2.2 0.5 3.5 2.3 3.5 5",
        "video" => "M3 7.5 a1.5 1.5 0 0 1 1.5 -1.5 h9 a1.5 1.5 0 0 1 1.5 1.5 v9 a1.5 1.5 0 0 1 -1.5 1.5 h-9 a1.5 1.5 0 0 1 -1.5 -1.5 z M15 10.5 l6 -3.5 v10 l-6 -3.5",
        "repeat" => "M4 11.5 v-1.5 a3.5 3.5 0 0 1 3.5 -3.5 h11.5 M16 3.5 l3 3 l-3 3 M20 12.5 v1.5 a3.5 3.5 0 0 1 -3.5 3.5 h-11.5 M8 20.5 l-3 -3 l3 -3",
        "text.alignleft" => "M4 6 h16 M4 10 h10 M4 14 h16 M4 18 h10",
        "trash" => "M4 7 h16 M9 7 V4.5 h6 V7 M6 7 l1 13 h10 l1 -13 M10 11 v6 M14 11 v6",
        "arrow.up.forward.app" => "M10 4 H6.5 a2.5 2.5 0 0 0 -2.5 2.5 v11 a2.5 2.5 0 0 0 2.5 2.5 h11 a2.5 2.5 0 0 0 2.5 -2.5 V14 M14 4 h6 v6 M20 4 l-8.5 8.5",
        "calendar.badge.plus" => "M4 7 a2 2 0 0 1 2 -2 h10 a2 2 0 0 1 2 2 v4 M4 7 v11 a2 2 0 0 0 2 2 h6 M4 9.5 h14 M8 3 v4 M14 3 v4 M18 14 v7 M14.5 17.5 h7",
        "sparkles" => "M11 3 l1.8 5.2 L18 10 l-5.2 1.8 L11 17 l-1.8 -5.2 L4 10 l5.2 -1.8 z M18.5 15 l0.7 1.8 l1.8 0.7 l-1.8 0.7 l-0.7 1.8 l-0.7 -1.8 l-1.8 -0.7 l1.8 -0.7 z",
        "arrow.uturn.backward" => "M9 14 l-5 -5 l5 -5 M4 9 h10.5 a5.5 5.5 0 0 1 0 11 H11",
        "globe" => "M12 3 a9 9 0 1 0 0.01 0 z M3 12 h18 M12 3 c3 3.5 3 14.5 0 18 M12 3 c-3 3.5 -3 14.5 0 18",
        "pencil" => "M4 20 l1 -4 L16 5 l3 3 L8 19 z M14 7 l3 3",
        "exclamationmark.triangle" => "M12 4 L21 19.5 H3 z M12 10 v4.5 M12 17 v0.3",
        "arrow.right" => "M5 12 h14 M13 6 l6 6 l-6 6",
        "arrow.left" => "M19 12 H5 M11 6 l-6 6 l6 6",
        "info.circle" => "M12 3 a9 9 0 1 0 0.01 0 z M12 11 v5.5 M12 7.8 v0.3",
        "doc.on.doc" => "M8.5 8 h9 a1.5 1.5 0 0 1 1.5 1.5 v9 a1.5 1.5 0 0 1 -1.5 1.5 h-9 a1.5 1.5 0 0 1 -1.5 -1.5 v-9 a1.5 1.5 0 0 1 1.5 -1.5 z M5 15.5 V5.5 a1.5 1.5 0 0 1 1.5 -1.5 h9.5",
        "plus.square.on.square" => "M8.5 8 h9 a1.5 1.5 0 0 1 1.5 1.5 v9 a1.5 1.5 0 0 1 -1.5 1.5 h-9 a1.5 1.5 0 0 1 -1.5 -1.5 v-9 a1.5 1.5 0 0 1 1.5 -1.5 z M5 15.5 V5.5 a1.5 1.5 0 0 1 1.5 -1.5 h9.5 M13 11 v6 M10 14 h6",
        "scissors" => "M6.5 4 a2.5 2.5 0 1 0 0.01 0 z M6.5 15 a2.5 2.5 0 1 0 0.01 0 z M8.5 8 L20 18 M8.5 16 L20 6",
        "lock.open" => "M5 11 h14 v9 H5 z M8 11 V7.5 a4 4 0 0 1 7.8 -1.2",
        "gearshape" => "M12 9 a3 3 0 1 0 0.01 0 z M12 2.8 l1.6 2.4 l2.8 -0.7 l0.7 2.8 l2.4 1.6 l-1.2 2.6 l1.2 2.6 l-2.4 1.6 l-0.7 2.8 l-2.8 -0.7 l-1.6 2.4 l-1.6 -2.4 l-2.8 0.7 l-0.7 -2.8 l-2.4 -1.6 l1.2 -2.6 l-1.2 -2.6 l2.4 -1.6 l0.7 -2.8 l2.8 0.7 z",
        "return" => "M19 5 v6 a3 3 0 0 1 -3 3 H6 M10 10 l-4 4 l4 4",
        "arrow.clockwise" => "M19 12 a7 7 0 1 1 -2.1 -5 M19 4 v4 h-4",
        "person.crop.circle" => "M12 3 a9 9 0 1 0 0.01 0 z M12 7.5 a3 3 0 1 0 0.01 0 z M6.5 18.5 c1 -2.3 3 -3.5 5.5 -3.5 s4.5 1.2 5.5 3.5",
        "circle" => "M12 4 a8 8 0 1 0 0.01 0 z",
        // The app's own bespoke glyphs, shared with every other surface.
        "envelope" => ObdevelIcons.Data(ObdevelIcon.Envelope),
        "calendar" => ObdevelIcons.Data(ObdevelIcon.Calendar),
        "number" => "M9 4 L7 20 M17 4 L15 20 M4.5 9 h16 M3.5 15 h16",
        "calendar.day.timeline.left" =>
            "M4 7 a2 2 0 0 1 2 -2 h12 a2 2 0 0 1 2 2 v11 a2 2 0 0 1 -2 2 h-12 a2 2 0 0 1 -2 -2 z M4 9.5 h16 M8 13 h8 M8 16.5 h5",
        "xmark.circle" => "M12 3 a9 9 0 1 0 0.01 0 z M9 9 l6 6 M15 9 l-6 6",
        _ => ""
    };

    /// <summary>Draws one of the glyphs as a round-capped monoline stroke. `size` is the whole glyph;
    /// the 24-unit artwork is scaled uniformly to fit it.</summary>
    public static FrameworkElement Icon(string name, double size, Color color, double stroke = 1.8)
    {
        // The path data comes from `IconData`, so the name must be one of its keys. The stroke
        // width is given in the 24-unit frame, not in pixels.
        var path = new Microsoft.UI.Xaml.Shapes.Path
        {
            Data = Ui.Geometry(IconData(name)),
            Stroke = Brush(color),
            StrokeThickness = stroke,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
        };
        // The fixed 24×24 canvas gives the `Viewbox` a stable frame to scale uniformly, and the
        // stroke scales with the artwork. For example, size 15 scales by 0.625, so a 1.8 stroke
        // draws about 1.1 pixels wide. The glyph is not hit-testable, so clicks reach the
        // enclosing button.
        return new Viewbox
        {
            Width = size,
            Height = size,
            Stretch = Stretch.Uniform,
            Child = new Canvas { Width = 24, Height = 24, Children = { path } },
            IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Center,
        };
    }

    /// <summary>The filled artwork: a dot of the color with the glyph drawn through it in ink.</summary>
    public static FrameworkElement FilledIcon(string mark, double size, Color fill, Color ink)
    {
        // A Grid stacks its children in one cell, so the ellipse and the glyph overlap and share
        // the same center.
        var holder = new Grid
        {
            Width = size,
            Height = size,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
        };
        // The ellipse has no size of its own and stretches to fill the square holder, giving a
        // circle of diameter `size`.
        holder.Children.Add(new Microsoft.UI.Xaml.Shapes.Ellipse { Fill = Brush(fill) });
        // The glyph takes 62% of the dot with a heavier 3-unit stroke. For size 20 that is a
        // 12.4-pixel glyph whose stroke draws 3 × 12.4 / 24 ≈ 1.55 pixels.
        var mark_ = Icon(mark, size * 0.62, ink, 3);
        // `Icon` only sets vertical centering, so horizontal centering is added here to place the
        // glyph in the middle of the dot.
        mark_.HorizontalAlignment = HorizontalAlignment.Center;
        holder.Children.Add(mark_);
        return holder;
    }

    public static void Help(FrameworkElement element, string help)
    {
        // An empty help string sets neither a tooltip nor an accessible name.
        if (help.Length == 0) return;
        ToolTipService.SetToolTip(element, help);
        AutomationProperties.SetName(element, help);
    }

    /// <summary>A chromeless button: the caller draws backgrounds and indicators with `Draw`
    /// from the hover and enabled state, and `help` becomes its tooltip and accessible name.</summary>
    public static PlainButton Button(
        FrameworkElement content, Action<bool, bool, bool> draw, Action action, string help = "")
    {
        // The buttons are not tab stops. `Draw` receives three flags; the closures in this class
        // treat the first as hovering and the third as enabled.
        var button = new PlainButton(false) { Content = content, IsTabStop = false, Draw = draw };
        // The action runs on every Click.
        button.Click += (_, _) => action();
        Help(button, help);
        return button;
    }

    /// <summary>A circular glass control with a centered glyph, lit on hover or while `isOn`.</summary>
    public static PlainButton GlassCircle(string icon, double size, double iconSize, string help,
        Action action, Func<bool>? isOn = null, double stroke = 1.8)
    {
        // The corner radius is half the size, which makes the square grid a circle with a faint
        // one-pixel ring.
        var circle = new Grid
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(size / 2),
            BorderThickness = new Thickness(1),
            BorderBrush = Brush(Ui.White(0.08)),
        };
        // The closure rebuilds the glyph on every draw because its color depends on both hover and
        // `isOn`. `isOn` is polled only when the button draws, so a change in its state shows at
        // the next draw.
        return Button(circle, (hovering, _, _) =>
        {
            // Without an `isOn` callback the control is never lit.
            var on = isOn?.Invoke() == true;
            // The well is white at 6% at rest and 12% when hovered or on.
            circle.Background = Brush(Ui.White(0.06 + ((hovering || on) ? 0.06 : 0)));
            // Clearing first keeps exactly one glyph in the circle across repeated draws.
            circle.Children.Clear();
            var glyph = Icon(icon, iconSize,
                on ? Accent : Ui.White(hovering ? 0.95 : 0.8), stroke);
            glyph.HorizontalAlignment = HorizontalAlignment.Center;
            circle.Children.Add(glyph);
        }, action, help);
    }

    /// <summary>A dark-mode capsule button with an optional leading glyph.</summary>
    public static PlainButton Capsule(string title, string? icon, Action action, string help = "",
        Color? ink = null, double height = 32, bool stretch = false)
    {
        // `ink` colors both the leading glyph and the label, and defaults to `Ui.Primary`.
        var color = ink ?? Ui.Primary;
        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        if (icon is not null) content.Children.Add(Icon(icon, 15, color, 1.7));
        // At 13 points the label stays below the 20-point display-font threshold in `Text`.
        var label = CalendarUi.Text(title, 13, Medium, color);
        label.VerticalAlignment = VerticalAlignment.Center;
        content.Children.Add(label);
        // Half-height corners turn the border into a pill: the default height of 32 gives a radius
        // of 16.
        var face = new Border
        {
            Height = height,
            Padding = new Thickness(14, 0, 14, 0),
            CornerRadius = new CornerRadius(height / 2),
            BorderThickness = new Thickness(1),
            BorderBrush = Brush(Ui.White(0.06)),
            Child = content,
            HorizontalAlignment = stretch ? HorizontalAlignment.Stretch : HorizontalAlignment.Left,
        };
        var button = Button(face, (hovering, _, enabled) =>
        {
            // Hover brightens the face only while the button is enabled, and a disabled capsule
            // draws at half opacity.
            face.Background = Brush(Ui.White(hovering && enabled ? 0.07 : 0.04));
            face.Opacity = enabled ? 1 : 0.5;
        }, action, help);
        // Stretch must be set on the button as well as the face, or the button would keep its own
        // alignment and the face could not fill the width.
        if (stretch) button.HorizontalAlignment = HorizontalAlignment.Stretch;
        return button;
    }

    /// <summary>A row that lights up a whole-width translucent well on hover.</summary>
    public static PlainButton HoverRow(FrameworkElement content, Border fill, Action action,
        string help = "", double lit = 0.06)
    {
        // Any child already on `fill` is replaced by `content`, and `fill` itself becomes the
        // button's content.
        fill.Child = content;
        // When not hovered, the well is white at zero alpha, which is fully transparent. `lit`
        // sets how strong it is on hover.
        return Button(fill, (hovering, _, _) =>
            fill.Background = Brush(Ui.White(hovering ? lit : 0)), action, help);
    }

    /// <summary>A context-menu entry with one of the calendar's line icons.</summary>
    public static MenuFlyoutItem MenuItem(string title, string? icon, Action action,
        bool enabled = true, bool destructive = false)
    {
        var item = new MenuFlyoutItem { Text = title, IsEnabled = enabled };
        // An icon is attached only when the name maps to non-empty path data, so an unknown name
        // leaves the item without an icon.
        if (icon is not null && IconData(icon).Length > 0)
            item.Icon = new PathIcon { Data = Ui.Geometry(IconData(icon)) };
        // Destructive entries draw their text in the calendar's red.
        if (destructive) item.Foreground = Brush(Red);
        item.Click += (_, _) => action();
        return item;
    }

    public static ToggleMenuFlyoutItem ToggleItem(string title, bool isOn, Action action,
        bool enabled = true)
    {
        // `isOn` sets only the starting check state; the action runs on each click.
        var item = new ToggleMenuFlyoutItem { Text = title, IsChecked = isOn, IsEnabled = enabled };
        item.Click += (_, _) => action();
        return item;
    }

    public static MenuFlyout Menu(params MenuFlyoutItemBase[] items)
    {
        var menu = new MenuFlyout();
        foreach (var item in items) menu.Items.Add(item);
        return menu;
    }

    /// <summary>The solid list leaf — a filled rounded square in the calendar's own color.</summary>
    public static IconElement Swatch(Color color)
    {
        // A 14-unit square from (3,3) to (17,17) with radius-2 corners. `PathIcon` fills it with
        // its foreground, so the color set below becomes the swatch color.
        var pie = new PathIcon { Data = Ui.Geometry(
            "M5 3 h10 a2 2 0 0 1 2 2 v10 a2 2 0 0 1 -2 2 h-10 a2 2 0 0 1 -2 -2 v-10 a2 2 0 0 1 2 -2 z") };
        pie.Foreground = Brush(color);
        return pie;
    }

    /// <summary>
    /// Uses the current culture's names and digits for the pattern, with no zone conversion.
    /// </summary>
    public static string Format(DateTime date, string pattern)
        => date.ToString(pattern, System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// The offset is first turned into a wall-clock time by `CalendarTime.Wall` and only then
    /// formatted.
    /// </summary>
    public static string Format(DateTimeOffset date, string pattern)
        => CalendarTime.Wall(date).ToString(pattern, System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>Seven day names in the calendar's week order.</summary>
    public static List<string> WeekdayNames(bool shortest)
    {
        // The day order comes from `CalendarTime.WeekdaysInOrder`, and the names come from the
        // current culture.
        var format = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat;
        // In the shortest form only the first character of the culture's shortest name is kept and
        // upper-cased, so an English "Su" becomes "S".
        return CalendarTime.WeekdaysInOrder()
            .Select(d => shortest
                ? format.GetShortestDayName(d).Substring(0, 1)
                    .ToUpper(System.Globalization.CultureInfo.CurrentCulture)
                : format.GetAbbreviatedDayName(d))
            .ToList();
    }

    /// <summary>
    /// Only the month number is read, so the year and day of `date` do not matter.
    /// </summary>
    public static string MonthName(DateTime date)
        => System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(date.Month);

    public static string HourLabel(int hour)
    {
        // In 12-hour mode hour 12 is spelled "Noon", and the other hours are formatted from a
        // fixed date: 15 gives "3 PM" and 0 gives "12 AM". Here `hour` must lie in 0–23 for the
        // DateTime constructor. In 24-hour mode 9 gives "09:00".
        if (CalendarTime.UsesAmPm)
            return hour == 12 ? "Noon" : new DateTime(2000, 1, 1, hour, 0, 0)
                .ToString("h tt", System.Globalization.CultureInfo.CurrentCulture);
        return $"{hour:00}:00";
    }

    /// <summary>An instant rendered in another zone.</summary>
    public static string ZoneTime(DateTimeOffset date, TimeZoneInfo zone, bool exact = false)
    {
        // The instant is shifted into `zone`, and `.DateTime` then drops the offset so only that
        // zone's wall time is formatted.
        var time = TimeZoneInfo.ConvertTime(date, zone).DateTime;
        var ampm = CalendarTime.UsesAmPm;
        // `exact` always shows minutes and omits AM/PM. Otherwise 12-hour whole hours drop the
        // minutes: 9:00 gives "9 AM" and 9:30 gives "9:30 AM", while 24-hour output is always
        // "HH:mm".
        var pattern = exact ? (ampm ? "h:mm" : "HH:mm")
            : ampm ? (time.Minute == 0 ? "h tt" : "h:mm tt") : "HH:mm";
        return time.ToString(pattern, System.Globalization.CultureInfo.CurrentCulture);
    }

    /// <summary>This calendar's clock for event times — short, with no zone suffix.</summary>
    public static string Clock(DateTimeOffset date)
    {
        // There is no AM/PM designator even in 12-hour mode, so 14:05 shows as "2:05".
        var time = CalendarTime.Wall(date);
        return time.ToString(CalendarTime.UsesAmPm ? "h:mm" : "HH:mm",
            System.Globalization.CultureInfo.CurrentCulture);
    }
}
