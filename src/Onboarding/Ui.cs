using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Path = Microsoft.UI.Xaml.Shapes.Path;
using Obdevel.Platform;
using Windows.System;
using Windows.UI;
using Windows.UI.Text;

namespace Obdevel.Onboarding;

/// <summary>
/// The shared dress of every screen: the text colours, which follow the open scheme (white
/// ink on dark, black ink on light), the fonts, and small builders for text, strokes and rows.
/// </summary>
internal static class Ui
{
    /// <summary>The scheme asked for right now.</summary>
    public static bool Dark => Look.Dark;

    /// <summary>The ink of the scheme at `alpha`: white on dark, black on light.</summary>
    public static Color White(double alpha)
    {
        var a = (byte)Math.Round(Math.Clamp(alpha, 0, 1) * 255);
        return Dark ? Color.FromArgb(a, 255, 255, 255) : Color.FromArgb(a, 0, 0, 0);
    }

    /// <summary>White at `alpha`, whatever the scheme: ink on a coloured fill.</summary>
    public static Color OnColor(double alpha = 1) => Color.FromArgb((byte)Math.Round(Math.Clamp(alpha, 0, 1) * 255), 255, 255, 255);

    /// <summary>`dark` while the scheme is dark, `light` otherwise.</summary>
    public static Color Pick(Color dark, Color light) => Dark ? dark : light;

    public static Color Primary => White(0.9);
    public static Color Label => White(1);
    public static Color Secondary => White(0.6);
    public static Color Tertiary => White(0.35);
    public static Color Accent => Look.AccentColor;
    public static Color Red => Pick(Color.FromArgb(255, 255, 69, 58), Color.FromArgb(255, 255, 59, 48));
    public static Color ErrorText => Pick(Color.FromArgb(255, 255, 120, 110), Color.FromArgb(255, 200, 30, 30));
    public static Color Popover => Pick(Color.FromArgb(255, 44, 44, 46), Color.FromArgb(255, 255, 255, 255));
    public static readonly Color Lavender = Color.FromArgb(255, 0xC9, 0xBE, 0xFF);

    public static readonly FontFamily DisplayFont = new("Segoe UI Variable Display, Segoe UI");
    /// <summary>The interface font picked in Settings; System is the app's own text font.</summary>
    public static FontFamily TextFont => Look.Family(Look.Font) ?? (FontFamily)Application.Current.Resources["ObdevelTextFont"];
    static readonly FontFamily MonoFont = new("Cascadia Mono, Consolas");

    public static SolidColorBrush Brush(Color color) => new(color);

    /// <summary>
    /// A one-line label. Its colour may be given under any of the names callers use for it
    /// (color, foreground, secondary, Color); `fontSize` stands for `size`, `mono` picks the
    /// fixed-width font.
    /// </summary>
    public static TextBlock Text(string text, double size = 13, FontWeight? weight = null, Color? color = null,
        FontFamily? font = null, Color? foreground = null, Color? secondary = null, Color? Color = null,
        double? fontSize = null, bool mono = false, TextAlignment? alignment = null)
    {
        var block = new TextBlock
        {
            Text = text,
            FontSize = fontSize ?? size,
            FontWeight = weight ?? FontWeights.Normal,
            FontFamily = font ?? (mono ? MonoFont : TextFont),
            Foreground = Brush(color ?? foreground ?? secondary ?? Color ?? Primary),
        };
        if (alignment is { } a) block.TextAlignment = a;
        return block;
    }

    /// <summary>A label placed along its row by `alignment`.</summary>
    public static TextBlock Text(string text, double size, FontWeight? weight, Color? color, HorizontalAlignment alignment)
    {
        var block = Text(text, size, weight, color);
        block.HorizontalAlignment = alignment;
        return block;
    }

    /// <summary>A wrapping line of smaller, quieter text.</summary>
    public static TextBlock Caption(string text, Color? color = null, double size = 12)
    {
        var block = Text(text, size, null, color ?? Secondary);
        block.TextWrapping = TextWrapping.Wrap;
        return block;
    }

    /// <summary>A number, centred, as a badge shows it.</summary>
    public static TextBlock Count(int n, double size, Color color)
    {
        var block = Text(n.ToString(), size, FontWeights.SemiBold, color);
        block.HorizontalAlignment = HorizontalAlignment.Center;
        block.VerticalAlignment = VerticalAlignment.Center;
        block.Margin = new Thickness(5, 0, 5, 0);
        return block;
    }

    /// <summary>One Segoe Fluent Icons glyph.</summary>
    public static FrameworkElement Glyph(string glyph, double size, Color color) => new FontIcon
    {
        Glyph = glyph,
        FontSize = size,
        FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
        Foreground = Brush(color),
    };

    /// <summary>Path mini-language made into a geometry.</summary>
    public static Geometry Geometry(string data) => (Geometry)XamlBindingHelper.ConvertValue(typeof(Geometry), data);

    /// <summary>`data` drawn as round-capped lines `width` wide, at its own coordinates.</summary>
    public static Path Stroke(string data, double width, Color color) => new()
    {
        Data = Geometry(data),
        Stroke = Brush(color),
        StrokeThickness = width,
        StrokeStartLineCap = PenLineCap.Round,
        StrokeEndLineCap = PenLineCap.Round,
        StrokeLineJoin = PenLineJoin.Round,
        IsHitTestVisible = false,
    };

    /// <summary>
    /// Takes the chrome off a text box: no fill or border in any state, no padding, the scheme's
    /// ink. A `border` colour draws a one-pixel outline in it instead, as a box asking for
    /// attention has.
    /// </summary>
    public static void Plain(TextBox box, double? size = null, Color? border = null)
    {
        var clear = Brush(Colors.Transparent);
        var edge = border is { } c ? Brush(c) : clear;
        foreach (var state in new[] { "", "PointerOver", "Focused", "Disabled" })
        {
            box.Resources["TextControlBackground" + state] = clear;
            box.Resources["TextControlBorderBrush" + state] = edge;
            box.Resources["TextControlForeground" + state] = Brush(Primary);
        }
        box.Resources["TextControlBorderThemeThicknessFocused"] = border == null ? new Thickness(0) : new Thickness(1);
        box.Background = clear;
        box.BorderBrush = edge;
        box.BorderThickness = border == null ? new Thickness(0) : new Thickness(1);
        box.Padding = border == null ? new Thickness(0) : new Thickness(6, 3, 6, 3);
        box.MinHeight = 0;
        box.Foreground = Brush(Primary);
        box.PlaceholderForeground = Brush(Tertiary);
        box.FontFamily = TextFont;
        if (size is { } s) box.FontSize = s;
    }

    /// <summary>Brings `element` in from transparent over `seconds`.</summary>
    public static void FadeIn(UIElement element, double seconds = 0.25)
    {
        var fade = new DoubleAnimation { From = 0, To = 1, Duration = TimeSpan.FromSeconds(seconds) };
        Storyboard.SetTarget(fade, element);
        Storyboard.SetTargetProperty(fade, "Opacity");
        var story = new Storyboard();
        story.Children.Add(fade);
        story.Begin();
    }

    /// <summary>A horizontal nudge, as Windows uses for input it won't accept.</summary>
    public static void Shake(FrameworkElement element)
    {
        var offset = new TranslateTransform();
        element.RenderTransform = offset;
        var nudge = new DoubleAnimationUsingKeyFrames();
        double time = 0;
        foreach (double x in new[] { -5, 5, -4, 4, -2, 0 })
        {
            time += 0.05;
            nudge.KeyFrames.Add(new LinearDoubleKeyFrame { Value = x, KeyTime = TimeSpan.FromSeconds(time) });
        }
        Storyboard.SetTarget(nudge, offset);
        Storyboard.SetTargetProperty(nudge, "X");
        var story = new Storyboard();
        story.Children.Add(nudge);
        story.Begin();
    }

    /// <summary>Opens a link in the default browser.</summary>
    public static void Open(Uri link) => _ = Launcher.LaunchUriAsync(link);

    public static void Open(string link) => Open(new Uri(link));

    /// <summary>
    /// A row that turns a choice on or off: a check in a circle, the title and, below it, an
    /// optional detail. Choosing runs `choose`, which redraws what it changes.
    /// </summary>
    public static UIElement ChoiceRow(bool isOn, string title, Action choose, string? detail = null)
    {
        var words = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        words.Children.Add(Text(title, 13));
        if (detail != null) words.Children.Add(Caption(detail));
        var row = new Grid { ColumnSpacing = 10, Background = Brush(Colors.Transparent) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.Children.Add(Mark(isOn));
        Grid.SetColumn(words, 1);
        row.Children.Add(words);
        var button = new PlainButton { Content = row, HorizontalAlignment = HorizontalAlignment.Stretch };
        button.Draw = (hovering, _, _) => row.Opacity = hovering ? 0.85 : 1;
        button.Click += (_, _) => choose();
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(button, title);
        return button;
    }

    /// <summary>
    /// Rows of which one is picked, set in by `leftInset`: choosing one moves the mark to it at
    /// once and runs its action.
    /// </summary>
    public static UIElement ChoiceRows(IEnumerable<(string Label, bool Selected, Action Choose)> rows, double leftInset = 0)
    {
        var list = new StackPanel { Spacing = 2, Margin = new Thickness(leftInset, 0, 0, 0) };
        var marks = new List<Grid>();
        foreach (var (label, selected, choose) in rows.ToList())
        {
            var mark = new Grid();
            marks.Add(mark);
            var line = new Grid { ColumnSpacing = 10, Background = Brush(Colors.Transparent) };
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            line.ColumnDefinitions.Add(new ColumnDefinition());
            line.Children.Add(mark);
            var words = Text(label, 13);
            words.TextTrimming = TextTrimming.CharacterEllipsis;
            Grid.SetColumn(words, 1);
            line.Children.Add(words);
            mark.Children.Add(Mark(selected));
            var button = new PlainButton { Content = line, HorizontalAlignment = HorizontalAlignment.Stretch };
            button.Draw = (hovering, _, _) => line.Opacity = hovering ? 0.85 : 1;
            button.Click += (_, _) =>
            {
                foreach (var other in marks) { other.Children.Clear(); other.Children.Add(Mark(other == mark)); }
                choose();
            };
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(button, label);
            list.Children.Add(button);
        }
        return list;
    }

    // The round mark of a choice: an accent disc with a check when on, an empty ring otherwise.
    static FrameworkElement Mark(bool isOn)
    {
        var mark = new Grid { Width = 18, Height = 18, VerticalAlignment = VerticalAlignment.Center };
        mark.Children.Add(isOn
            ? new Ellipse { Fill = Brush(Accent) }
            : new Ellipse { Stroke = Brush(White(0.3)), StrokeThickness = 1.5 });
        if (isOn)
        {
            var check = Stroke("M5,9.2 L7.8,12 L13,6.4", 1.8, OnColor());
            mark.Children.Add(check);
        }
        return mark;
    }
}
