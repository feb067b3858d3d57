using System;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.UI;

namespace Obdevel.Onboarding;

/// <summary>
/// The notification step's picture: a short stack of new-mail notifications from the sample
/// senders, and the avatar colours and initials the rest of the app draws people with.
/// </summary>
internal sealed class NotificationPreview : UserControl
{
    static readonly Color[] AvatarColors =
    {
        Color.FromArgb(255, 0x5E, 0x8B, 0xF7), Color.FromArgb(255, 0xF2, 0x7A, 0x5E), Color.FromArgb(255, 0x4C, 0xB8, 0x8A),
        Color.FromArgb(255, 0xB0, 0x7C, 0xE8), Color.FromArgb(255, 0xF0, 0xA9, 0x3C), Color.FromArgb(255, 0x3F, 0xB5, 0xC9),
        Color.FromArgb(255, 0xE8, 0x6A, 0x9A), Color.FromArgb(255, 0x8A, 0x9A, 0xAE),
    };

    public NotificationPreview()
    {
        IsTabStop = false;
        var stack = new StackPanel { Spacing = 8, Width = 360, HorizontalAlignment = HorizontalAlignment.Center };
        foreach (var mail in SampleMail.All.Take(3)) stack.Children.Add(Toast(mail));
        Content = stack;
    }

    // One notification as Windows shows it: the avatar, the sender and time, subject and preview.
    static FrameworkElement Toast(SampleMail mail)
    {
        var color = AvatarColor(mail.Address);
        var avatar = new Grid { Width = 32, Height = 32, VerticalAlignment = VerticalAlignment.Top };
        avatar.Children.Add(new Ellipse
        {
            Fill = new LinearGradientBrush
            {
                StartPoint = new Point(0.5, 0),
                EndPoint = new Point(0.5, 1),
                GradientStops =
                {
                    new GradientStop { Color = Mix(color, Colors.White, 0.12), Offset = 0 },
                    new GradientStop { Color = color, Offset = 1 },
                },
            },
        });
        var initials = Ui.Text(Initials(mail.Sender, mail.Address), 12.5, FontWeights.SemiBold, Colors.White);
        initials.HorizontalAlignment = HorizontalAlignment.Center;
        initials.VerticalAlignment = VerticalAlignment.Center;
        avatar.Children.Add(initials);

        var head = new Grid();
        head.ColumnDefinitions.Add(new ColumnDefinition());
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.Children.Add(Ui.Text(mail.Sender, 13, FontWeights.SemiBold));
        var time = Ui.Text(mail.Time, 11.5, null, Ui.Tertiary);
        Grid.SetColumn(time, 1);
        head.Children.Add(time);
        var subject = Ui.Text(mail.Subject, 12.5, FontWeights.Medium);
        var preview = Ui.Text(mail.Preview, 12.5, null, Ui.Secondary);
        subject.TextTrimming = preview.TextTrimming = TextTrimming.CharacterEllipsis;

        var words = new StackPanel { Spacing = 1, Children = { head, subject, preview } };
        var row = new Grid { ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.Children.Add(avatar);
        Grid.SetColumn(words, 1);
        row.Children.Add(words);
        return new Border
        {
            Padding = new Thickness(14, 12, 14, 12),
            CornerRadius = new CornerRadius(12),
            Background = Ui.Brush(Ui.Popover),
            BorderBrush = Ui.Brush(Ui.White(0.08)),
            BorderThickness = new Thickness(1),
            Child = row,
        };
    }

    /// <summary>A person's colour, the same for an address every time (case aside).</summary>
    public static Color AvatarColor(string email)
    {
        // FNV-1a: string.GetHashCode changes from run to run.
        uint hash = 2166136261;
        foreach (var c in email.Trim().ToLowerInvariant()) hash = (hash ^ c) * 16777619;
        return AvatarColors[hash % (uint)AvatarColors.Length];
    }

    /// <summary>
    /// Up to two letters: the first and last word of the name, or of the address's local part
    /// (split at dots, dashes, underscores and pluses) when there is no name.
    /// </summary>
    public static string Initials(string name, string email)
    {
        var source = string.IsNullOrWhiteSpace(name) ? email.Split('@')[0] : name;
        var words = source.Split(new[] { ' ', '.', '-', '_', '+' }, StringSplitOptions.RemoveEmptyEntries)
            .Where(w => char.IsLetterOrDigit(w[0])).ToArray();
        if (words.Length == 0) return "?";
        var letters = words.Length == 1 ? words[0][..1] : $"{words[0][0]}{words[^1][0]}";
        return letters.ToUpperInvariant();
    }

    /// <summary>
    /// Linear blend per channel; amount 0 gives a, 1 gives b. Alpha is always opaque.
    /// </summary>
    public static Color Mix(Color a, Color b, double amount) => Color.FromArgb(255,
        (byte)Math.Round(a.R + (b.R - a.R) * amount), (byte)Math.Round(a.G + (b.G - a.G) * amount),
        (byte)Math.Round(a.B + (b.B - a.B) * amount));
}
