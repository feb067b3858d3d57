using Obdevel.Mail;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace Obdevel.Settings;

// The pieces every settings page is laid out with: the page and its header, groups, cards and
// their rows.
internal static partial class SettingsPages
{
    /// <summary>The app's version, as its updater and About show it.</summary>
    private static string Version =>
        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version is { } v
            ? $"{v.Major}.{v.Minor}.{Math.Max(0, v.Build)}" : "1.0.0";

    /// <summary>A section's page: its header, when headers are on, then its groups.</summary>
    private static FrameworkElement Page(SettingsSection section, params FrameworkElement[] parts)
    {
        var page = new StackPanel { Spacing = 22, Padding = new Thickness(28, 8, 28, 28), MaxWidth = 680 };
        if (Preferences.ShowsSettingsHeader)
        {
            var tile = new Border
            {
                Width = 52, Height = 52, CornerRadius = new CornerRadius(13),
                Background = SettingsWindow.Gradient(section.Tint()),
                Child = SettingsWindow.Centered(section.Icon(30)),
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            var title = Ui.Text(section.Title(), 20, FontWeights.Bold, Ui.Primary);
            title.HorizontalAlignment = HorizontalAlignment.Center;
            var summary = Ui.Text(section.Summary(), 13, null, Ui.Secondary);
            summary.TextWrapping = TextWrapping.Wrap;
            summary.TextAlignment = TextAlignment.Center;
            summary.MaxWidth = 460;
            summary.HorizontalAlignment = HorizontalAlignment.Center;
            page.Children.Add(new StackPanel { Spacing = 8, Margin = new Thickness(0, 12, 0, 4), Children = { tile, title, summary } });
        }
        foreach (var part in parts) page.Children.Add(part);
        return page;
    }

    /// <summary>A card under an optional header, with an optional note under it. Unboxed, the card
    /// loses its background; without dividers, its rows lose the lines between them.</summary>
    private static FrameworkElement Group(string? header, FrameworkElement card, string? footer = null, bool boxed = true,
        string? usage = null, bool dividers = true)
    {
        if (card is Border { Child: StackPanel rows } box)
        {
            if (!boxed) { box.Background = null; box.Padding = new Thickness(0); }
            if (!dividers) foreach (var line in rows.Children.OfType<Border>().Where(b => b.Tag as string == Divider)) line.Visibility = Visibility.Collapsed;
        }
        var group = new StackPanel { Spacing = 6 };
        if (header is not null)
        {
            var title = Ui.Text(header, 13, FontWeights.SemiBold, Ui.Primary);
            title.Margin = new Thickness(12, 0, 12, 0);
            group.Children.Add(title);
        }
        group.Children.Add(card);
        foreach (var text in new[] { footer, usage })
            if (!string.IsNullOrEmpty(text)) group.Children.Add(FooterText(text));
        return group;
    }

    /// <summary>A group whose note under the card is an element of its own, such as a note with a button.</summary>
    private static FrameworkElement DataGroup(string? header, FrameworkElement card, FrameworkElement? footer)
    {
        var group = (StackPanel)Group(header, card);
        if (footer is not null) group.Children.Add(footer);
        return group;
    }

    /// <summary>A group's note, with a button at its end.</summary>
    private static FrameworkElement FooterWithButton(string text, FrameworkElement button)
    {
        var note = FooterText(text);
        note.Margin = new Thickness(12, 0, 0, 0);
        note.VerticalAlignment = VerticalAlignment.Center;
        button.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetColumn(button, 1);
        return new Grid
        {
            ColumnSpacing = 12,
            Margin = new Thickness(0, 0, 12, 0),
            ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }, new ColumnDefinition { Width = GridLength.Auto } },
            Children = { note, button },
        };
    }

    private static TextBlock FooterText(string text)
    {
        var note = Ui.Text(text, 12, null, Ui.Secondary);
        note.TextWrapping = TextWrapping.Wrap;
        note.Margin = new Thickness(12, 0, 12, 0);
        return note;
    }

    // The tag the lines between a card's rows carry, so a group can hide them.
    private const string Divider = "divider";

    /// <summary>Rows on one rounded card, a thin line between each two.</summary>
    private static FrameworkElement Card(params FrameworkElement[] rows)
    {
        var stack = new StackPanel();
        foreach (var row in rows)
        {
            if (stack.Children.Count > 0)
                stack.Children.Add(new Border { Tag = Divider, Height = 1, Margin = new Thickness(12, 0, 12, 0), Background = Ui.Brush(Ui.White(0.07)) });
            stack.Children.Add(row);
        }
        return new Border { CornerRadius = new CornerRadius(10), Background = Ui.Brush(CardColor), Child = stack };
    }

    /// <summary>One row of a card: an icon on its tile, the title with its detail under it, and
    /// the control at the end. With an action the whole row is a button; the footer sits under
    /// the title.</summary>
    private static FrameworkElement Row(FrameworkElement? icon = null, Color? tint = null, string title = "", string? detail = null,
        FrameworkElement? control = null, Action? action = null, FrameworkElement? footer = null)
    {
        var grid = new Grid
        {
            MinHeight = 44, ColumnSpacing = 10, Padding = new Thickness(12, 8, 12, 8),
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = GridLength.Auto },
            },
        };
        if (icon is not null)
        {
            FrameworkElement glyph = tint is { } color
                ? new Border
                {
                    Width = 24, Height = 24, CornerRadius = new CornerRadius(6),
                    Background = SettingsWindow.Gradient(color),
                    Child = SettingsWindow.Centered(icon),
                }
                : icon;
            glyph.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(glyph);
        }
        var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(Ui.Text(title, 13, null, Ui.Primary));
        if (!string.IsNullOrEmpty(detail))
        {
            var under = Ui.Text(detail, 12, null, Ui.Secondary);
            under.TextWrapping = TextWrapping.Wrap;
            text.Children.Add(under);
        }
        if (footer is not null) text.Children.Add(footer);
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        if (control is not null)
        {
            control.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(control, 2);
            grid.Children.Add(control);
        }
        if (action is null) return grid;
        var face = new Border { CornerRadius = new CornerRadius(10), Child = grid };
        var button = new PlainButton(false)
        {
            Content = face,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Draw = (hovering, pressed, _) => face.Background = Ui.Brush(Ui.White(pressed ? 0.08 : hovering ? 0.04 : 0)),
        };
        button.Click += (_, _) => action();
        AutomationProperties.SetName(button, title);
        return button;
    }

    /// <summary>Controls side by side at the end of a row.</summary>
    private static StackPanel Inline(params FrameworkElement[] parts)
    {
        var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        foreach (var part in parts)
        {
            part.VerticalAlignment = VerticalAlignment.Center;
            line.Children.Add(part);
        }
        return line;
    }

    /// <summary>A character drawn as a row's icon, `size` being its share of the tile.</summary>
    private static FrameworkElement Mark(string glyph, double size = 0.62, Color? color = null) => new TextBlock
    {
        Text = glyph,
        FontSize = 20 * size,
        FontWeight = FontWeights.Bold,
        Foreground = Ui.Brush(color ?? Colors.White),
        FontFamily = Ui.TextFont,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        TextAlignment = TextAlignment.Center,
        IsTextScaleFactorEnabled = false,
    };

    /// <summary>A setting's current value, shown at the end of its row.</summary>
    private static TextBlock Value(string text) => Ui.Text(text, 13, null, Ui.Secondary);

    /// <summary>A line of explanation in a card of its own.</summary>
    private static FrameworkElement Note(string text)
    {
        var note = Ui.Text(text, 13, null, Ui.Secondary);
        note.TextWrapping = TextWrapping.Wrap;
        note.Margin = new Thickness(12, 10, 12, 10);
        return note;
    }

    /// <summary>The arrow at the end of a row that opens a page.</summary>
    private static FrameworkElement Chevron() => MailTopBar.Stroked("M9,6 L15,12 L9,18", 11, Ui.Brush(Ui.Tertiary));

    /// <summary>How long ago, in words: "Just now", "5 minutes ago", "Yesterday".</summary>
    private static string Ago(DateTimeOffset when)
    {
        var gone = DateTimeOffset.Now - when;
        if (gone.TotalMinutes < 1) return "Just now";
        if (gone.TotalHours < 1) return (int)gone.TotalMinutes == 1 ? "1 minute ago" : $"{(int)gone.TotalMinutes} minutes ago";
        if (gone.TotalDays < 1) return (int)gone.TotalHours == 1 ? "1 hour ago" : $"{(int)gone.TotalHours} hours ago";
        if (gone.TotalDays < 2) return "Yesterday";
        return gone.TotalDays < 7 ? $"{(int)gone.TotalDays} days ago" : when.LocalDateTime.ToString("d", System.Globalization.CultureInfo.CurrentCulture);
    }

    /// <summary>A row on the AI page that opens one of the AI pages.</summary>
    private static FrameworkElement AIDoor(SettingsSection section, string title, string detail) =>
        Row(section.Icon(14), section.Tint(), title, detail, Chevron(), () => SettingsWindow.Show(section));

    /// <summary>A round well of `color` that opens a colour picker; `decorated` rings it with the
    /// colour wheel, `merged` draws it without a gap around it.</summary>
    private static FrameworkElement ColorWell(Color color, Action<Color> picked, string help, bool decorated, double dot, bool merged)
    {
        var fill = new Border { Width = dot, Height = dot, CornerRadius = new CornerRadius(dot / 2), Background = Ui.Brush(color) };
        var well = new Border
        {
            CornerRadius = new CornerRadius(dot / 2 + 3),
            Padding = new Thickness(merged ? 0 : 2),
            BorderThickness = new Thickness(decorated ? 1.5 : 0),
            BorderBrush = decorated ? new LinearGradientBrush
            {
                StartPoint = new Windows.Foundation.Point(0, 0), EndPoint = new Windows.Foundation.Point(1, 1),
                GradientStops =
                {
                    new GradientStop { Color = Palette.Red, Offset = 0 }, new GradientStop { Color = Palette.Yellow, Offset = 0.33 },
                    new GradientStop { Color = Palette.Green, Offset = 0.66 }, new GradientStop { Color = Palette.Blue, Offset = 1 },
                },
            } : null,
            Child = fill,
        };
        var picker = new ColorPicker { Color = color, IsAlphaEnabled = false, IsMoreButtonVisible = false };
        var flyout = new Flyout { Content = picker };
        // The colour is kept when the picker closes, so dragging through colours doesn't rebuild
        // the page under it.
        flyout.Closed += (_, _) => { if (picker.Color != color) picked(picker.Color); };
        var button = new PlainButton(false)
        {
            Content = well,
            Flyout = flyout,
            Draw = (hovering, _, _) => well.Opacity = hovering ? 0.85 : 1,
        };
        ToolTipService.SetToolTip(button, help);
        AutomationProperties.SetName(button, help);
        return button;
    }
}
