using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Windows.UI;

namespace Obdevel.Mail;

/// <summary>
/// How a workspace is drawn: its mark (an emoji or one of the symbols) on its colour, as its
/// tab, its tile in the editor and its row in Settings show it.
/// </summary>
internal static class WorkspaceViews
{
    /// <summary>
    /// The symbols a workspace can wear: the name it is stored under, what it is called, and
    /// its stroke path in a 24 by 24 frame. The first two are the presets new workspaces start
    /// from (Workspaces.Preset).
    /// </summary>
    public static readonly IReadOnlyList<(string Symbol, string Name, string Data)> Icons =
    [
        ("briefcase.fill", "Work", "M3,8 L21,8 L21,19.5 L3,19.5 Z M8.5,8 L8.5,5 L15.5,5 L15.5,8 M3,13 L21,13"),
        ("house.fill", "Home", "M3.5,11 L12,4 L20.5,11 M5.5,9.5 L5.5,20 L18.5,20 L18.5,9.5 M10,20 L10,14.5 L14,14.5 L14,20"),
        ("person.fill", "Person", "M12,3.5 A4,4 0 1 1 11.99,3.5 Z M4.5,21 C4.5,16.5 7.8,14 12,14 C16.2,14 19.5,16.5 19.5,21"),
        ("person.2.fill", "People", "M9,4 A3.5,3.5 0 1 1 8.99,4 Z M2.5,20 C2.5,15.5 5.5,13.5 9,13.5 C12.5,13.5 15.5,15.5 15.5,20 M16,4.5 A3,3 0 1 1 15.99,4.5 M17.5,13.6 C20,14 21.5,16 21.5,19.5"),
        ("building.2.fill", "Company", "M4,21 L4,4 L13,4 L13,21 M13,10 L20,10 L20,21 M2.5,21 L21.5,21 M7,8 L10,8 M7,12 L10,12 M7,16 L10,16 M16,14 L17,14 M16,17.5 L17,17.5"),
        ("cart.fill", "Shopping", "M2.5,4 L5.5,4 L8,16 L18.5,16 L20.5,8 L6.5,8 M9,20 L9,20.1 M17,20 L17,20.1"),
        ("creditcard.fill", "Money", "M2.5,5.5 L21.5,5.5 L21.5,18.5 L2.5,18.5 Z M2.5,10 L21.5,10 M6,14.5 L10,14.5"),
        ("graduationcap.fill", "School", "M12,4.5 L22,9 L12,13.5 L2,9 Z M6,11 L6,16 C8,18.5 16,18.5 18,16 L18,11 M22,9 L22,14"),
        ("airplane", "Travel", "M10.5,3.5 L13.5,3.5 L13.5,9.5 L21,13.5 L21,15.5 L13.5,13.5 L13.5,18 L16,20 L16,21 L12,20 L8,21 L8,20 L10.5,18 L10.5,13.5 L3,15.5 L3,13.5 L10.5,9.5 Z"),
        ("heart.fill", "Family", "M12,20 C6,15.5 3,12.5 3,8.5 C3,5.8 5,4 7.5,4 C9.5,4 11,5.2 12,7 C13,5.2 14.5,4 16.5,4 C19,4 21,5.8 21,8.5 C21,12.5 18,15.5 12,20 Z"),
        ("star.fill", "Favourites", "M12,3 L14.7,8.6 L20.8,9.4 L16.4,13.6 L17.5,19.7 L12,16.8 L6.5,19.7 L7.6,13.6 L3.2,9.4 L9.3,8.6 Z"),
        ("hammer.fill", "Projects", "M13,4 L20,11 L17.5,13.5 L10.5,6.5 Z M12,9 L4,17 L7,20 L15,12"),
        ("paintbrush.fill", "Creative", "M20.5,3.5 L11,13 M9,12 C6,12 5,14 5,16 C5,18 4,19.5 3,20 C6.5,21 11,20.5 12,16 Z"),
        ("book.fill", "Reading", "M12,6 C10,4.5 6.5,4 3,4.5 L3,19 C6.5,18.5 10,19 12,20.5 C14,19 17.5,18.5 21,19 L21,4.5 C17.5,4 14,4.5 12,6 Z M12,6 L12,20.5"),
        ("globe", "World", "M12,3 A9,9 0 1 1 11.99,3 Z M3,12 L21,12 M12,3 C9,6 9,18 12,21 C15,18 15,6 12,3"),
        ("leaf.fill", "Nature", "M5,19 C5,10 10,5 20,4 C19,14 14,19 5,19 Z M5,19 L13,11"),
    ];

    /// <summary><paramref name="color"/> with its alpha set to <paramref name="alpha"/> (0 to 1).</summary>
    public static Color WithAlpha(Color color, double alpha) =>
        Color.FromArgb((byte)Math.Round(Math.Clamp(alpha, 0, 1) * 255), color.R, color.G, color.B);

    /// <summary>
    /// The workspace's emoji or symbol, centred in a square of <paramref name="size"/>; null when
    /// it has neither (or a symbol this list doesn't know), so the caller draws its pictures.
    /// </summary>
    public static FrameworkElement? Mark(AccountGroup group, double size)
    {
        FrameworkElement? glyph = null;
        if (!string.IsNullOrWhiteSpace(group.Emoji))
        {
            glyph = new TextBlock
            {
                Text = group.Emoji,
                FontSize = size * 0.5,
                FontFamily = new FontFamily("Segoe UI Emoji"),
                TextLineBounds = TextLineBounds.Tight,
                IsColorFontEnabled = true
            };
        }
        else if (Icons.FirstOrDefault(i => i.Symbol == group.Symbol) is { Data: not null } icon)
        {
            // White on the workspace's colour, or the scheme's ink without one.
            var ink = group.ColorIndex is { } index && LabelColors.Of(index) is not null ? Microsoft.UI.Colors.White : Ui.Primary;
            glyph = new Viewbox
            {
                Width = size * 0.5,
                Height = size * 0.5,
                Child = new Canvas { Width = 24, Height = 24, Children = { Ui.Stroke(icon.Data, 1.8, ink) } }
            };
        }
        if (glyph == null)
            return null;
        glyph.HorizontalAlignment = HorizontalAlignment.Center;
        glyph.VerticalAlignment = VerticalAlignment.Center;
        return new Grid { Width = size, Height = size, Children = { glyph } };
    }

    /// <summary>
    /// The workspace as a small tile, as its Settings row shows it: its mark on its colour, or
    /// its first account's picture when it has no mark.
    /// </summary>
    public static FrameworkElement SmallTile(AccountGroup group, double size = 24)
    {
        var tile = new Grid
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(size / 4),
            Background = Ui.Brush(group.ColorIndex is { } index && LabelColors.Of(index) is { } ink
                ? WithAlpha(ink, 0.45) : Ui.White(0.12))
        };
        if (Mark(group, size) is { } mark)
            tile.Children.Add(mark);
        else if (Workspaces.Shared.Members(group).FirstOrDefault() is { } first)
            tile.Children.Add(MailRail.AccountPicture(first.Email, size, size / 4));
        return tile;
    }
}
