/*
 * Builds the small visual parts of the contact views: theme colors, scalable symbol icons,
 * avatars, buttons, placeholder bars, menu items and text. Icon and CircleMark draw path data on a
 * fixed 24-unit canvas and let a Viewbox scale it to the requested size, with hit testing off so
 * pointer input reaches the surrounding control. Avatar shows stored photo bytes, decoded
 * asynchronously into a bitmap that is already in the tree, and otherwise falls back to the
 * monogram picture from MessageList. The buttons are PlainButton instances whose Draw callback
 * restyles their content from hover, press and enabled flags.
 */
using System;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Streams;
using Windows.UI;
using Windows.UI.Text;
using Obdevel.Mail;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace Obdevel.People;

internal static class ContactPieces
{
    public static readonly Color Yellow = Color.FromArgb(255, 255, 214, 10);

    /// <summary>
    /// Reuses the message list background so contact panels match it.
    /// </summary>
    public static Color Panel => MessageList.Background;

    public static Color Window => Ui.Pick(Color.FromArgb(255, 17, 17, 17), Look.Gray(0.955));

    /// <summary>
    /// Separator and Quaternary differ only in white alpha, 0.08 against 0.1.
    /// </summary>
    public static Color Separator => Ui.White(0.08);

    public static Color Quaternary => Ui.White(0.1);

    /// <summary>Symbol outlines in a 24-unit viewbox.
    /// StarFill and Ellipsis are the only two with a fill; the rest are strokes with
    /// round caps and joins.</summary>
    private static string Data(ContactSymbol symbol) => symbol switch
    {
        ContactSymbol.Person2 =>
            "M5.5,7.5 A3.5,3.5 0 1 1 12.5,7.5 A3.5,3.5 0 1 1 5.5,7.5 Z " +
            "M2.5,20 C2.5,16.4 5.4,14 9,14 C12.6,14 15.5,16.4 15.5,20 Z " +
            "M15.5,4.3 C17.2,4.5 18.5,5.9 18.5,7.6 C18.5,9.3 17.2,10.7 15.5,10.9 " +
            "M17.5,14.2 C20,14.8 21.5,16.9 21.5,19.5",
        ContactSymbol.Star or ContactSymbol.StarFill =>
            "M12,3 L14.7,8.6 L20.8,9.4 L16.4,13.6 L17.5,19.7 L12,16.8 L6.5,19.7 L7.6,13.6 L3.2,9.4 L9.3,8.6 Z",
        ContactSymbol.ArrowUpMessage =>
            "M12,3.5 C17,3.5 21,6.8 21,11 C21,15.2 17,18.5 12,18.5 C11,18.5 10,18.4 9.1,18.1 L5,20.5 L5.8,16.6 " +
            "C4,15.2 3,13.2 3,11 C3,6.8 7,3.5 12,3.5 Z M12,14.5 L12,7.5 M9,10.5 L12,7.5 L15,10.5",
        ContactSymbol.Clock =>
            "M3,12 A9,9 0 1 1 21,12 A9,9 0 1 1 3,12 Z M12,7 L12,12 L15.5,14",
        ContactSymbol.Envelope =>
            "M5.5,5 L18.5,5 C19.6,5 20.5,5.9 20.5,7 L20.5,17 C20.5,18.1 19.6,19 18.5,19 L5.5,19 C4.4,19 3.5,18.1 3.5,17 " +
            "L3.5,7 C3.5,5.9 4.4,5 5.5,5 Z M4,6.5 L12,12.5 L20,6.5",
        ContactSymbol.TrayFull =>
            "M3.5,13 L3.5,18 C3.5,19.1 4.4,20 5.5,20 L18.5,20 C19.6,20 20.5,19.1 20.5,18 L20.5,13 L15.5,13 " +
            "C15.5,14.9 13.9,16.3 12,16.3 C10.1,16.3 8.5,14.9 8.5,13 Z M6.5,4 L17.5,4 M6.5,7 L17.5,7 M6.5,10 L17.5,10",
        ContactSymbol.SidebarLeft =>
            "M5,4 L19,4 C20.7,4 22,5.3 22,7 L22,17 C22,18.7 20.7,20 19,20 L5,20 C3.3,20 2,18.7 2,17 L2,7 C2,5.3 3.3,4 5,4 Z " +
            "M9,4 L9,20 M4.5,7.5 L6.5,7.5 M4.5,10.5 L6.5,10.5",
        ContactSymbol.Plus => "M12,5 L12,19 M5,12 L19,12",
        ContactSymbol.ArrowUpArrowDown => "M7,20 L7,4 M3.5,7.5 L7,4 L10.5,7.5 M17,4 L17,20 M13.5,16.5 L17,20 L20.5,16.5",
        ContactSymbol.Magnifier => "M10.5,3 C14.6,3 18,6.4 18,10.5 C18,14.6 14.6,18 10.5,18 C6.4,18 3,14.6 3,10.5 C3,6.4 6.4,3 10.5,3 Z M16,16 L21,21",
        ContactSymbol.Pencil => "M4,20 L4.6,16.4 L15.8,5.2 C16.6,4.4 17.9,4.4 18.8,5.2 C19.6,6.1 19.6,7.4 18.8,8.2 L7.6,19.4 Z M14.5,6.5 L17.5,9.5",
        ContactSymbol.PersonBadgePlus =>
            "M6.2,7.2 A3.8,3.8 0 1 1 13.8,7.2 A3.8,3.8 0 1 1 6.2,7.2 Z M3,20 C3,16.5 6.1,14 10,14 C11.5,14 12.9,14.4 14,15 " +
            "M18.5,13 L18.5,20 M15,16.5 L22,16.5",
        ContactSymbol.Ellipsis =>
            "M3.6,12 A1.7,1.7 0 1 1 7,12 A1.7,1.7 0 1 1 3.6,12 Z M10.3,12 A1.7,1.7 0 1 1 13.7,12 A1.7,1.7 0 1 1 10.3,12 Z " +
            "M17,12 A1.7,1.7 0 1 1 20.4,12 A1.7,1.7 0 1 1 17,12 Z",
        ContactSymbol.Photo =>
            "M5,5 L19,5 C20.1,5 21,5.9 21,7 L21,17 C21,18.1 20.1,19 19,19 L5,19 C3.9,19 3,18.1 3,17 L3,7 C3,5.9 3.9,5 5,5 Z " +
            "M3.5,16 L8,11.5 L12,15.5 L15,12.5 L20.5,18 M14.3,8.8 A1.3,1.3 0 1 1 16.9,8.8 A1.3,1.3 0 1 1 14.3,8.8 Z",
        ContactSymbol.XMark => "M6,6 L18,18 M18,6 L6,18",
        ContactSymbol.Checkmark => "M5,12.5 L10,17.5 L19,6.5",
        ContactSymbol.ChevronUpDown => "M7.5,9.5 L12,5 L16.5,9.5 M7.5,14.5 L12,19 L16.5,14.5",
        ContactSymbol.ArrowUp => "M12,20 L12,4 M6,10 L12,4 L18,10",
        ContactSymbol.ArrowDown => "M12,4 L12,20 M6,14 L12,20 L18,14",
        ContactSymbol.Return => "M19,5 L19,11 C19,12.7 17.7,14 16,14 L5,14 M9,10 L5,14 L9,18",
        _ => "M8.5,5 L19,5 C20.1,5 21,5.9 21,7 L21,17 C21,18.1 20.1,19 19,19 L8.5,19 L2.5,12 Z M11,9 L16,14 M16,9 L11,14",
    };

    /// <summary>
    /// Icon uses this to choose between fill and stroke, so it must agree with the fill note on
    /// Data.
    /// </summary>
    private static bool IsFilled(ContactSymbol symbol) => symbol is ContactSymbol.StarFill or ContactSymbol.Ellipsis;

    /// <summary>
    /// Weight is a stroke thickness in 24-unit canvas space, so the drawn line scales with size: at
    /// size 14 the default 1.7 shows as about 1.7 × 14 / 24 ≈ 1 pixel.
    /// </summary>
    public static FrameworkElement Icon(ContactSymbol symbol, double size, Color color, double weight = 1.7)
    {
        Path path = new() { Data = Ui.Geometry(Data(symbol)) };
        if (IsFilled(symbol))
        {
            path.Fill = Ui.Brush(color);
            // StarFill is also stroked so its corners are rounded and it covers the same area as
            // the stroked Star; Ellipsis gets fill only.
            if (symbol == ContactSymbol.StarFill)
            {
                path.Stroke = Ui.Brush(color);
                path.StrokeThickness = weight;
                path.StrokeLineJoin = PenLineJoin.Round;
            }
        }
        else
        {
            path.Stroke = Ui.Brush(color);
            path.StrokeThickness = weight;
            // Round caps soften the open ends of sub-paths such as chevrons, arrows and the cross.
            path.StrokeStartLineCap = path.StrokeEndLineCap = PenLineCap.Round;
            path.StrokeLineJoin = PenLineJoin.Round;
        }
        // The canvas's fixed 24×24 size makes the Viewbox scale the whole viewbox rather than the
        // path's own bounds, which keeps off-center glyphs in place.
        Canvas symbolCanvas = new() { Width = 24, Height = 24, Children = { path } };
        return new Viewbox
        {
            Width = size,
            Height = size,
            Child = symbolCanvas,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
        };
    }

    /// <summary>A 22-unit disc in the fill color with a plus, minus or cross stroked in the
    /// ink color.</summary>
    public static FrameworkElement CircleMark(double size, Color fill, string mark, Color ink)
    {
        // Any mark other than "plus" or "minus" draws the cross.
        string glyph = mark switch
        {
            "plus" => "M12,7.5 L12,16.5 M7.5,12 L16.5,12",
            "minus" => "M7.5,12 L16.5,12",
            _ => "M8.8,8.8 L15.2,15.2 M15.2,8.8 L8.8,15.2",
        };
        Canvas symbolCanvas = new() { Width = 24, Height = 24 };
        // A 1-unit margin on each side centers the 22-unit disc in the 24-unit canvas (1 + 22 + 1
        // = 24).
        symbolCanvas.Children.Add(new Ellipse { Width = 22, Height = 22, Fill = Ui.Brush(fill), Margin = new Thickness(1) });
        symbolCanvas.Children.Add(Ui.Stroke(glyph, 2.4, ink));
        return new Viewbox
        {
            Width = size,
            Height = size,
            Child = symbolCanvas,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
        };
    }

    /// <summary>One pixel, 8% white, hit-test disabled.</summary>
    public static Rectangle Divider()
    {
        // With no width set, the rectangle stretches to whatever width its container gives it.
        return new Rectangle { Height = 1, Fill = Ui.Brush(Separator), IsHitTestVisible = false };
    }

    /// <summary>The stored photo clipped to a circle under a faint white outline, or the
    /// monogram picture when there is none.</summary>
    public static FrameworkElement Avatar(ContactPerson person, double size)
    {
        // A missing email becomes an empty string, which the other overload replaces with the
        // name.
        return Avatar(person.Card?.Photo, person.DisplayName, person.PrimaryEmail ?? "", size);
    }

    public static FrameworkElement Avatar(byte[]? photo, string name, string email, double size)
    {
        // An empty array is treated the same as no photo.
        if (photo != null && photo.Length > 0)
        {
            // Decodes at twice the display size, rounded up: size 28.5 gives 57 pixels, which
            // stays sharp at 2× scaling without decoding the full image.
            BitmapImage image = new() { DecodePixelWidth = (int)Math.Ceiling(size * 2) };
            Ellipse clip = new() { Width = size, Height = size, Fill = new ImageBrush { ImageSource = image, Stretch = Stretch.UniformToFill } };
            // Not awaited: the element is returned at once and the image appears when decoding
            // finishes. SetSource catches every exception, so the discarded task does not fault.
            _ = SetSource(image, photo);
            // As the later Grid child, the outline is drawn above the clipped photo.
            Ellipse outline = new() { Width = size, Height = size, Stroke = Ui.Brush(Ui.White(0.08)), StrokeThickness = 0.5 };
            return new Grid { Width = size, Height = size, Children = { clip, outline }, IsHitTestVisible = false };
        }
        // When the email is empty, the name is passed as the second argument instead.
        FrameworkElement picture = MessageList.Picture(name, email.Length > 0 ? email : name, size);
        picture.IsHitTestVisible = false;
        return picture;
    }

    /// <summary>
    /// Copies the bytes into an in-memory stream and hands it to the bitmap decoder.
    /// </summary>
    private static async Task SetSource(BitmapImage image, byte[] data)
    {
        try
        {
            InMemoryRandomAccessStream stream = new();
            try
            {
                DataWriter writer = new(stream.GetOutputStreamAt(0));
                try
                {
                    writer.WriteBytes(data);
                    await writer.StoreAsync();
                    await writer.FlushAsync();
                    // Detaching keeps the writer's Dispose from closing the underlying stream,
                    // which the decoder still has to read.
                    writer.DetachStream();
                }
                finally
                {
                    writer.Dispose();
                }
                // Rewinds to the start so the decoder reads from the first byte.
                stream.Seek(0);
                await image.SetSourceAsync(stream);
            }
            finally
            {
                stream.Dispose();
            }
        }
        catch (Exception)
        {
            // Undecodable bytes leave the circle empty.
        }
    }

    /// <summary>
    /// A 32-unit circle with a 14-unit icon. With no isOn callback the button is never shown as on.
    /// </summary>
    public static PlainButton RoundButton(ContactSymbol symbol, string help, Action action, Func<bool>? isOn = null)
    {
        Border face = new()
        {
            Width = 32,
            Height = 32,
            CornerRadius = new CornerRadius(16),
            BorderBrush = Ui.Brush(Ui.White(0.08)),
            BorderThickness = new Thickness(1),
        };
        PlainButton button = new(false)
        {
            Content = face,
            VerticalAlignment = VerticalAlignment.Center,
            Draw = (hover, pressed, enabled) =>
            {
                // isOn is read only when Draw runs, so a change in its value shows up only at the
                // next redraw.
                bool on = isOn?.Invoke() ?? false;
                // Background alpha is 0.06, plus 0.08 when hovered or on, plus 0.04 when pressed:
                // hovered and pressed gives 0.18, and on alone gives 0.14.
                face.Background = Ui.Brush(Ui.White(0.06 + (hover || on ? 0.08 : 0) + (pressed ? 0.04 : 0)));
                // The icon is rebuilt on each Draw so its color can follow the current hover and
                // on state.
                FrameworkElement icon = Icon(symbol, 14, on ? Ui.Accent : Ui.White(hover ? 0.95 : 0.8));
                icon.HorizontalAlignment = HorizontalAlignment.Center;
                face.Child = icon;
                face.Opacity = enabled ? 1 : 0.4;
            },
        };
        button.Click += (_, _) => action();
        // The help text serves as both the tooltip and the accessible name.
        ToolTipService.SetToolTip(button, help);
        AutomationProperties.SetName(button, help);
        return button;
    }

    /// <summary>
    /// The icon is optional, and the label color defaults to the accent.
    /// </summary>
    public static PlainButton LinkButton(string title, FrameworkElement? icon, double size, Action action, Color? color = null)
    {
        StackPanel line = new() { Orientation = Orientation.Horizontal, Spacing = 5 };
        if (icon != null)
        {
            line.Children.Add(icon);
        }
        TextBlock label = Ui.Text(title, size, FontWeights.Medium, color ?? Ui.Accent);
        label.VerticalAlignment = VerticalAlignment.Center;
        line.Children.Add(label);
        // Left alignment keeps the button as wide as its content, so the clickable area does not
        // stretch across the row.
        PlainButton button = new(true)
        {
            Content = line,
            HorizontalAlignment = HorizontalAlignment.Left,
            Draw = (hover, pressed, _) => line.Opacity = pressed ? 0.6 : hover ? 0.85 : 1,
        };
        button.Click += (_, _) => action();
        AutomationProperties.SetName(button, title);
        return button;
    }

    /// <summary>A bar rounded to half its height in the quaternary color.</summary>
    public static Border Bar(double width, double height, double opacity = 1)
    {
        // A corner radius of half the height gives fully rounded ends; height 10 gives radius 5.
        return new Border
        {
            Width = width,
            Height = height,
            CornerRadius = new CornerRadius(height / 2),
            Background = Ui.Brush(Quaternary),
            Opacity = opacity,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
    }

    /// <summary>Puts plain text on the clipboard.</summary>
    public static void Copy(string text)
    {
        DataPackage package = new();
        package.SetText(text);
        // Replaces whatever the clipboard held with a package holding only this text.
        Clipboard.SetContent(package);
    }

    public static MenuFlyoutItem MenuItem(string title, Action action, bool destructive = false)
    {
        MenuFlyoutItem item = new() { Text = title };
        if (destructive)
        {
            // Destructive items are shown in red; otherwise the default foreground is kept.
            item.Foreground = Ui.Brush(Ui.Red);
        }
        item.Click += (_, _) => action();
        return item;
    }

    public static TextBlock Wrapped(string value, double size, Color color, FontWeight? weight = null)
    {
        // A null weight is passed on to Ui.Text unchanged.
        TextBlock text = Ui.Text(value, size, weight, color);
        text.TextWrapping = TextWrapping.Wrap;
        return text;
    }
}
