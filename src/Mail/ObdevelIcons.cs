/*
 * Turns a named symbol into a scalable WinUI element. Data maps each ObdevelIcon to path markup,
 * and any symbol without its own entry gets the default path. View draws that markup as a stroked
 * Path on a canvas in frame units, layers an optional badge over it, and wraps the result in a
 * Viewbox so the whole drawing, stroke widths included, scales to the size asked for. Line is the
 * one stroke builder shared by the symbol and the badge marks, so they all get the same round caps
 * and joins. Chosen is a fixed list read by callers, and nothing here uses it.
 */
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Path = Microsoft.UI.Xaml.Shapes.Path;
using Obdevel.Onboarding;

namespace Obdevel.Mail;

/// <summary>
/// The app's line icons: each symbol is stroke path data in a 24 by 24 frame, drawn with round
/// caps and scaled to the size asked for, with an optional badge over it.
/// </summary>
internal static class ObdevelIcons
{
    /// <summary>The symbols a custom inbox tab can wear.</summary>
    public static IReadOnlyList<ObdevelIcon> Chosen { get; } =
    [
        ObdevelIcon.Tag, ObdevelIcon.Star, ObdevelIcon.Folder, ObdevelIcon.People, ObdevelIcon.Person,
        ObdevelIcon.Bell, ObdevelIcon.Newspaper, ObdevelIcon.Receipt, ObdevelIcon.Megaphone, ObdevelIcon.Document,
        ObdevelIcon.Bookmark, ObdevelIcon.Message, ObdevelIcon.Calendar, ObdevelIcon.Shield,
    ];

    /// <summary>A question mark in a circle, for help.</summary>
    public const string ComposerHelp =
        "M12,2.5 A9.5,9.5 0 1 1 11.99,2.5 Z M9.3,9.4 C9.5,8 10.6,7 12.1,7 C13.7,7 14.8,8 14.8,9.4 C14.8,11.4 12.1,11.6 12.1,13.6 M12.1,16.8 L12.1,16.9";

    /// <summary>The symbol's stroke path data.</summary>
    public static string Data(ObdevelIcon icon) => icon switch
    {
        ObdevelIcon.Inbox => "M3,13 L6,4.5 L18,4.5 L21,13 L21,19.5 L3,19.5 Z M3,13 L8,13 L9.5,15.5 L14.5,15.5 L16,13 L21,13",
        ObdevelIcon.InboxFull => "M3,13 L6,4.5 L18,4.5 L21,13 L21,19.5 L3,19.5 Z M3,13 L8,13 L9.5,15.5 L14.5,15.5 L16,13 L21,13 M8,8 L16,8 M7.5,10.5 L16.5,10.5",
        ObdevelIcon.Draft => "M6,2.5 L14,2.5 L19,7.5 L19,21.5 L6,21.5 Z M14,2.5 L14,7.5 L19,7.5 M9,12 L16,12 M9,15.5 L16,15.5 M9,19 L13,19",
        ObdevelIcon.Trash => "M4,6.5 L20,6.5 M9.5,6.5 L9.5,4 L14.5,4 L14.5,6.5 M6,6.5 L7,20.5 L17,20.5 L18,6.5 M10,10.5 L10,16.5 M14,10.5 L14,16.5",
        ObdevelIcon.Send => "M3,11.5 L21,3 L14.5,21 L11,13 Z M11,13 L21,3",
        ObdevelIcon.Archive => "M3,4 L21,4 L21,8 L3,8 Z M4.5,8 L4.5,20 L19.5,20 L19.5,8 M10,12 L14,12",
        ObdevelIcon.Spam => "M8,3 L16,3 L21,8 L21,16 L16,21 L8,21 L3,16 L3,8 Z M12,7.5 L12,13 M12,16.5 L12,16.6",
        ObdevelIcon.Star => "M12,3 L14.7,8.6 L20.8,9.4 L16.4,13.6 L17.5,19.7 L12,16.8 L6.5,19.7 L7.6,13.6 L3.2,9.4 L9.3,8.6 Z",
        ObdevelIcon.Folder => "M3,6 L3,19 L21,19 L21,8 L11.5,8 L9.5,5 L3,5 Z",
        ObdevelIcon.FolderOpen => "M3,19 L3,5 L9.5,5 L11.5,8 L19,8 L19,11 M3,19 L6,11 L22,11 L19,19 Z",
        ObdevelIcon.MoveToFolder => "M3,6 L3,19 L21,19 L21,8 L11.5,8 L9.5,5 L3,5 Z M8.5,13.5 L15.5,13.5 M13,11 L15.5,13.5 L13,16",
        ObdevelIcon.Tag => "M3,3 L11,3 L21,13 L13,21 L3,11 Z M7.5,7.5 L7.5,7.6",
        ObdevelIcon.Info => "M12,2.5 A9.5,9.5 0 1 1 11.99,2.5 Z M12,11 L12,17 M12,7.5 L12,7.6",
        ObdevelIcon.Waiting => "M12,2.5 A9.5,9.5 0 1 1 11.99,2.5 Z M8,12 L8,12.1 M12,12 L12,12.1 M16,12 L16,12.1",
        ObdevelIcon.Reply => "M9,5 L3,11 L9,17 M3,11 L14,11 C18,11 21,14 21,19",
        ObdevelIcon.Snooze => "M12,4 A8.5,8.5 0 1 1 11.99,4 Z M12,8 L12,12.5 L15,14.5 M4,4.5 L7,2 M20,4.5 L17,2",
        ObdevelIcon.Calendar => "M3.5,5.5 L20.5,5.5 L20.5,20.5 L3.5,20.5 Z M3.5,10 L20.5,10 M8,3 L8,7.5 M16,3 L16,7.5",
        ObdevelIcon.ChevronLeft => "M15,5 L8,12 L15,19",
        ObdevelIcon.ChevronRight => "M9,5 L16,12 L9,19",
        ObdevelIcon.Envelope => "M3,5.5 L21,5.5 L21,18.5 L3,18.5 Z M3,6.5 L12,13 L21,6.5",
        ObdevelIcon.TrackerBlocked => "M12,2.5 L20,5.5 L20,11.5 C20,16.5 16.5,19.8 12,21.5 C7.5,19.8 4,16.5 4,11.5 L4,5.5 Z M9,9 L15,15 M15,9 L9,15",
        ObdevelIcon.TrackerBlockedShade => "M12,2.5 L20,5.5 L20,11.5 C20,16.5 16.5,19.8 12,21.5 C7.5,19.8 4,16.5 4,11.5 L4,5.5 Z M12,2.5 L12,21.5",
        ObdevelIcon.ImageDownload => "M3,4 L21,4 L21,16 L3,16 Z M3,13 L8,9 L12,12.5 L15,10.5 L21,14.5 M12,17.5 L12,22 M9.5,19.5 L12,22 L14.5,19.5",
        ObdevelIcon.ImageHidden => "M3,4 L21,4 L21,20 L3,20 Z M3,16 L8,11.5 L12,15 L15,12.5 L21,17 M3,2 L21,22",
        ObdevelIcon.Image => "M3,4 L21,4 L21,20 L3,20 Z M3,16 L8,11.5 L12,15 L15,12.5 L21,17 M15.5,8.5 L15.5,8.6",
        ObdevelIcon.Clock => "M12,2.5 A9.5,9.5 0 1 1 11.99,2.5 Z M12,7 L12,12 L15.5,14",
        ObdevelIcon.Copy => "M8,8 L20,8 L20,20.5 L8,20.5 Z M16,8 L16,3.5 L4,3.5 L4,16 L8,16",
        ObdevelIcon.Tick => "M4.5,12.5 L9.5,17.5 L19.5,6.5",
        ObdevelIcon.Pencil => "M4,20 L4.8,15.7 L15.8,4.7 L19.3,8.2 L8.3,19.2 Z M13.5,7 L17,10.5",
        ObdevelIcon.Compose => "M20,13 L20,20.5 L3.5,20.5 L3.5,4 L11,4 M10,14 L10.6,11 L18.8,2.8 L21.2,5.2 L13,13.4 Z",
        ObdevelIcon.Gear => "M12,8.8 A3.2,3.2 0 1 1 11.99,8.8 Z M12,2.5 L12,5 M12,19 L12,21.5 M2.5,12 L5,12 M19,12 L21.5,12 M5.3,5.3 L7,7 M17,17 L18.7,18.7 M5.3,18.7 L7,17 M17,7 L18.7,5.3 M12,5 A7,7 0 1 1 11.99,5 Z",
        ObdevelIcon.Receipt => "M5,2.5 L19,2.5 L19,21.5 L16.5,19.5 L14,21.5 L12,19.5 L10,21.5 L7.5,19.5 L5,21.5 Z M8.5,8 L15.5,8 M8.5,12 L15.5,12 M8.5,16 L12.5,16",
        ObdevelIcon.Megaphone => "M3.5,9.5 L3.5,14.5 L7.5,14.5 L17.5,19.5 L17.5,4.5 L7.5,9.5 Z M7.5,14.5 L9,20.5 L11.5,20.5 L10.5,15.5 M20.5,10 L20.5,14",
        ObdevelIcon.Shield => "M12,2.5 L20,5.5 L20,11.5 C20,16.5 16.5,19.8 12,21.5 C7.5,19.8 4,16.5 4,11.5 L4,5.5 Z",
        ObdevelIcon.People => "M9,4 A3.5,3.5 0 1 1 8.99,4 Z M2.5,20 C2.5,15.5 5.5,13.5 9,13.5 C12.5,13.5 15.5,15.5 15.5,20 M16,4.5 A3,3 0 1 1 15.99,4.5 M17.5,13.6 C20,14 21.5,16 21.5,19.5",
        ObdevelIcon.Bell => "M6,16.5 L6,10.5 C6,7 8.5,4.5 12,4.5 C15.5,4.5 18,7 18,10.5 L18,16.5 L20,18.5 L4,18.5 Z M10,21 L14,21 M12,2.5 L12,4.5",
        ObdevelIcon.Newspaper => "M3,4.5 L17.5,4.5 L17.5,19.5 L5,19.5 C3.9,19.5 3,18.6 3,17.5 Z M17.5,9 L21,9 L21,17.5 C21,18.6 20.1,19.5 19,19.5 L17.5,19.5 M6.5,8.5 L14,8.5 M6.5,12 L14,12 M6.5,15.5 L11,15.5",
        ObdevelIcon.Document => "M6,2.5 L14,2.5 L19,7.5 L19,21.5 L6,21.5 Z M14,2.5 L14,7.5 L19,7.5",
        ObdevelIcon.Contacts => "M5,2.5 L19,2.5 L19,21.5 L5,21.5 Z M12,7 A2.8,2.8 0 1 1 11.99,7 Z M8,17.5 C8,14.8 9.8,13.5 12,13.5 C14.2,13.5 16,14.8 16,17.5 M3,7 L5,7 M3,12 L5,12 M3,17 L5,17",
        ObdevelIcon.Notes => "M4.5,3 L19.5,3 L19.5,21 L4.5,21 Z M8,8 L16,8 M8,12 L16,12 M8,16 L13,16",
        ObdevelIcon.Bookmark => "M6,3 L18,3 L18,21 L12,16.5 L6,21 Z",
        ObdevelIcon.Person => "M12,3.5 A4,4 0 1 1 11.99,3.5 Z M4.5,21 C4.5,16.5 7.8,14 12,14 C16.2,14 19.5,16.5 19.5,21",
        ObdevelIcon.Message => "M3.5,4.5 L20.5,4.5 L20.5,16.5 L10,16.5 L5.5,20.5 L5.5,16.5 L3.5,16.5 Z",
        ObdevelIcon.Loudspeaker => "M3.5,9 L7.5,9 L13,4.5 L13,19.5 L7.5,15 L3.5,15 Z M16.5,9 C17.5,10.5 17.5,13.5 16.5,15 M19,6.5 C21.5,9.5 21.5,14.5 19,17.5",
        ObdevelIcon.PersonPair => "M8.5,4.5 A3.5,3.5 0 1 1 8.49,4.5 Z M2.5,20 C2.5,16 5,14 8.5,14 C12,14 14.5,16 14.5,20 M15.5,4.5 A3.5,3.5 0 1 1 15.49,4.5 M16.5,14 C19.5,14.3 21.5,16.3 21.5,20",
        ObdevelIcon.Camera => "M3,7.5 L7.5,7.5 L9,5 L15,5 L16.5,7.5 L21,7.5 L21,19 L3,19 Z M12,9.5 A3.5,3.5 0 1 1 11.99,9.5 Z",
        _ => "M12,2.5 A9.5,9.5 0 1 1 11.99,2.5 Z",
    };

    /// <summary>
    /// `icon` at `size` in `brush`, with `badge` over it; `badgeFill` is the colour behind the
    /// icon, which the badge is cut out of. The stroke width may be given under any of the names
    /// callers use for it (stroke, variant, strokeWidth, weight).
    /// </summary>
    public static FrameworkElement View(ObdevelIcon icon, double size, Brush brush, ObdevelIconBadge badge = ObdevelIconBadge.None,
        Brush? badgeFill = null, double stroke = 1.7, double? variant = null, double? strokeWidth = null, double? weight = null)
    {
        // The first non-null of variant, strokeWidth and weight wins, else stroke, which defaults
        // to 1.7; for example, strokeWidth: 2 with weight: 1.2 gives 2. The width is in frame
        // units, so at size 12 the Viewbox halves it and 1.7 shows as 0.85 pixels.
        var width = variant ?? strokeWidth ?? weight ?? stroke;
        // The canvas matches the 24-unit frame the path data is written in, so every coordinate
        // below is in frame units until the Viewbox scales it.
        var canvas = new Canvas { Width = 24, Height = 24 };
        // The symbol goes in first because a Canvas paints its children in order, which puts every
        // badge shape on top of it.
        canvas.Children.Add(Line(Data(icon), brush, width));
        // With no badgeFill, the cut colour is transparent, so the rings and cut lines drawn in it
        // cover nothing beneath them.
        var cut = badgeFill ?? Ui.Brush(Microsoft.UI.Colors.Transparent);
        // ObdevelIconBadge.None, and any other value without a case, adds nothing and leaves the
        // symbol alone.
        switch (badge)
        {
            // Dot and Unread share size, place and ring. Only the fill differs: the accent colour
            // for Unread and the icon's own brush for Dot.
            case ObdevelIconBadge.Dot:
            case ObdevelIconBadge.Unread:
                // A dot at the top right, ringed in the background so it reads apart from the lines.
                var dot = new Ellipse { Width = 9, Height = 9, Fill = badge == ObdevelIconBadge.Unread ? Ui.Brush(Ui.Accent) : brush, Stroke = cut, StrokeThickness = 2 };
                // The 9-unit dot spans x 15.5 to 24.5 and y 1.5 to 10.5, so it runs half a unit
                // past the frame's right edge.
                Canvas.SetLeft(dot, 15.5);
                Canvas.SetTop(dot, 1.5);
                canvas.Children.Add(dot);
                break;
            // A disc for the minus mark, sitting in the bottom-right corner of the frame.
            case ObdevelIconBadge.Minus:
                // At left and top 13 with size 11, it spans 13 to 24 on both axes, so its centre
                // is at 18.5, 18.5.
                var disc = new Ellipse { Width = 11, Height = 11, Fill = brush, Stroke = cut, StrokeThickness = 1.5 };
                Canvas.SetLeft(disc, 13);
                Canvas.SetTop(disc, 13);
                canvas.Children.Add(disc);
                // The bar is drawn in the cut colour after the disc, so it reads as a gap through
                // it. It runs at the disc's centre height of 18.5, from 15.8 to 21.2, which is 2.7
                // either side of the centre.
                canvas.Children.Add(Line("M15.8,18.5 L21.2,18.5", cut, 1.6));
                break;
            // Two lines on the same corner-to-corner diagonal make the slash. The wider one is
            // drawn first in the cut colour, and the visible one goes on top of it.
            case ObdevelIconBadge.Slash:
                // The slash is cut out of the icon by a wider line in the background.
                canvas.Children.Add(Line("M3.5,3.5 L20.5,20.5", cut, width + 2.4));
                // Drawn after the cut line at the icon's own width. At 1.7 the cut line is 4.1
                // wide, which leaves a 1.2-unit gap in the symbol on each side of the slash.
                canvas.Children.Add(Line("M3.5,3.5 L20.5,20.5", brush, width));
                break;
        }
        // The Viewbox scales the 24-unit canvas to size by size; at size 20, each frame unit
        // becomes 20/24 of a pixel.
        return new Viewbox { Width = size, Height = size, Child = canvas };
    }

    /// <summary>
    /// Parses the markup through Ui.Geometry and strokes it without fill. Round caps also give a
    /// segment only a fraction of a unit long a round mark as wide as the stroke, and round joins
    /// soften each corner of the polylines.
    /// </summary>
    static Path Line(string data, Brush brush, double width) => new()
    {
        Data = Ui.Geometry(data),
        Stroke = brush,
        StrokeThickness = width,
        StrokeStartLineCap = PenLineCap.Round,
        StrokeEndLineCap = PenLineCap.Round,
        StrokeLineJoin = PenLineJoin.Round,
    };
}
