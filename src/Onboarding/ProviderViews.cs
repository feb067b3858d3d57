using System;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Obdevel.Mail;
using Obdevel.Platform;

namespace Obdevel.Onboarding;

/// <summary>How mail providers are pictured: their mark, the tiles to pick one, the people badge.</summary>
internal static class ProviderViews
{
    /// <summary>
    /// The provider's logo from Assets at `size`; a provider without one (Other) shows an
    /// envelope.
    /// </summary>
    public static FrameworkElement Mark(MailProvider provider, double size = 16)
    {
        if (provider.IconAsset() is not { } asset)
            return ObdevelIcons.View(ObdevelIcon.Envelope, size, Ui.Brush(Ui.Secondary));
        return new Image
        {
            Width = size,
            Height = size,
            Source = new BitmapImage(new Uri(System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", asset + ".png"))),
        };
    }

    /// <summary>The accounts page's hero: a person in a disc, with a check once an account is in.</summary>
    public static FrameworkElement PersonBadge(bool hasAccounts)
    {
        var badge = new Grid { Width = 72, Height = 72, HorizontalAlignment = HorizontalAlignment.Center };
        badge.Children.Add(new Ellipse { Fill = Ui.Brush(Ui.White(0.08)) });
        var person = ObdevelIcons.View(ObdevelIcon.Person, 34, Ui.Brush(Ui.White(0.85)));
        person.HorizontalAlignment = HorizontalAlignment.Center;
        person.VerticalAlignment = VerticalAlignment.Center;
        badge.Children.Add(person);
        if (hasAccounts)
        {
            var check = new Grid { Width = 24, Height = 24, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom };
            check.Children.Add(new Ellipse { Fill = Ui.Brush(Ui.Lavender) });
            check.Children.Add(Ui.Stroke("M7.2,12.4 L10.4,15.6 L16.8,8.8", 2, Windows.UI.Color.FromArgb(255, 0x36, 0x36, 0x36)));
            badge.Children.Add(check);
        }
        return badge;
    }

    /// <summary>
    /// A square tile of `size` with the provider's mark and, with `showLabel`, its name under it;
    /// clicking runs `onClick`.
    /// </summary>
    public static PlainButton Tile(MailProvider provider, bool showLabel, double size, double cornerRadius, Action onClick)
    {
        var face = new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(Math.Min(cornerRadius, size / 2)),
            Child = new Grid { Children = { Center(Mark(provider, size * 0.42)) } },
        };
        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(face);
        if (showLabel)
        {
            var label = Ui.Text(provider.Name(), 12, FontWeights.Medium, Ui.Secondary);
            label.HorizontalAlignment = HorizontalAlignment.Center;
            stack.Children.Add(label);
        }
        var tile = new PlainButton(true)
        {
            Content = stack,
            Draw = (hovering, pressed, enabled) =>
            {
                face.Background = Ui.Brush(Ui.White(pressed ? 0.16 : hovering && enabled ? 0.12 : 0.08));
                stack.Opacity = enabled ? 1 : 0.45;
            },
        };
        tile.Click += (_, _) => onClick();
        AutomationProperties.SetName(tile, provider.Name());
        return tile;
    }

    static FrameworkElement Center(FrameworkElement element)
    {
        element.HorizontalAlignment = HorizontalAlignment.Center;
        element.VerticalAlignment = VerticalAlignment.Center;
        return element;
    }
}
