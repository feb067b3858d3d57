using System.Text.Json;
using System.Text.Json.Serialization;
using Windows.System;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Obdevel.Onboarding;
using Obdevel.Mail;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace Obdevel.Notes;

// The building blocks Notes and Reminders are written from. Both columns share
// one measure and one vocabulary of marks, drawn as outline paths.
internal static class PageKit
{
    // One inset both columns answer to.
    public const double Gap = 8;

    // The smaller inset beside it.
    public const double EdgeGap = 4;

    // Outline symbols. Each is a path in a 24x24 box, stroked at the weight
    // the caller gives.
    public const string SquareAndPencil = "M11,4.5 L6.5,4.5 C5.1,4.5 4,5.6 4,7 L4,17.5 C4,18.9 5.1,20 6.5,20 L17,20 C18.4,20 19.5,18.9 19.5,17.5 L19.5,13 M17.6,3.6 C18.4,2.8 19.6,2.8 20.4,3.6 C21.2,4.4 21.2,5.6 20.4,6.4 L12.5,14.3 L9.5,15 L10.2,12 Z";
    public const string Magnifier = "M10.5,3 C14.6,3 18,6.4 18,10.5 C18,14.6 14.6,18 10.5,18 C6.4,18 3,14.6 3,10.5 C3,6.4 6.4,3 10.5,3 Z M16,16 L21,21";
    public const string NoteText = "M6.5,3 L17.5,3 C18.9,3 20,4.1 20,5.5 L20,18.5 C20,19.9 18.9,21 17.5,21 L6.5,21 C5.1,21 4,19.9 4,18.5 L4,5.5 C4,4.1 5.1,3 6.5,3 Z M4,7.5 L20,7.5 M7.5,11 L16.5,11 M7.5,14.5 L16.5,14.5 M7.5,18 L13,18";
    public const string Pin = "M9,3 L15,3 M10,3.2 L10,9 L7,13.2 L17,13.2 L14,9 L14,3.2 M12,13.2 L12,21";
    public const string PinSlash = "M9,3 L15,3 M10,3.2 L10,9 L7,13.2 L17,13.2 L14,9 L14,3.2 M12,13.2 L12,21 M4,4 L20,20";

    // The pinned state is the pin head filled in. Filling needs a closed
    // geometry of its own.
    public const string PinFill = "M8.6,2.2 L15.4,2.2 L14.4,3.4 L14.4,8.7 L17.8,13.4 L6.2,13.4 L9.6,8.7 L9.6,3.4 Z";
    public const string Needle = "M12,13 L12,21.5";
    public const string Trash = "M4,6.5 L20,6.5 M9.5,6.5 L9.5,4.5 C9.5,3.9 9.9,3.5 10.5,3.5 L13.5,3.5 C14.1,3.5 14.5,3.9 14.5,4.5 L14.5,6.5 M6,6.5 L7,19 C7.1,20.1 7.9,21 9,21 L15,21 C16.1,21 16.9,20.1 17,19 L18,6.5 M10,10.5 L10,17 M14,10.5 L14,17";

    public const string Plus = "M12,5 L12,19 M5,12 L19,12";
    public const string Xmark = "M6.5,6.5 L17.5,17.5 M17.5,6.5 L6.5,17.5";
    public const string Link = "M10,13.5 C11.1,14.9 13.2,15.1 14.5,13.8 L17.6,10.7 C19,9.3 19,7 17.6,5.6 C16.2,4.2 13.9,4.2 12.5,5.6 L11.3,6.8 M14,10.5 C12.9,9.1 10.8,8.9 9.5,10.2 L6.4,13.3 C5,14.7 5,17 6.4,18.4 C7.8,19.8 10.1,19.8 11.5,18.4 L12.7,17.2";
    public const string Bookmark = "M7,3.5 L17,3.5 C17.6,3.5 18,3.9 18,4.5 L18,20.5 L12,16.2 L6,20.5 L6,4.5 C6,3.9 6.4,3.5 7,3.5 Z";
    public const string BookmarkSlash = "M7,3.5 L17,3.5 C17.6,3.5 18,3.9 18,4.5 L18,20.5 L12,16.2 L6,20.5 L6,4.5 C6,3.9 6.4,3.5 7,3.5 Z M3.5,3.5 L20.5,20.5";
    public const string Envelope = "M5,5 L19,5 C20.1,5 21,5.9 21,7 L21,17 C21,18.1 20.1,19 19,19 L5,19 C3.9,19 3,18.1 3,17 L3,7 C3,5.9 3.9,5 5,5 Z M3.5,6.5 L12,13 L20.5,6.5";
    public const string EnvelopeOpen = "M3,10.2 L12,4 L21,10.2 L21,18.5 C21,19.9 19.9,21 18.5,21 L5.5,21 C4.1,21 3,19.9 3,18.5 Z M3.5,10.5 L12,16 L20.5,10.5";
    public const string Safari = "M12,3 C17,3 21,7 21,12 C21,17 17,21 12,21 C7,21 3,17 3,12 C3,7 7,3 12,3 Z M15.5,8.5 L13.4,13.4 L8.5,15.5 L10.6,10.6 Z";
    public const string DocOnDoc = "M9,7 L9,5.5 C9,4.4 9.9,3.5 11,3.5 L18,3.5 C19.1,3.5 20,4.4 20,5.5 L20,14.5 C20,15.6 19.1,16.5 18,16.5 L16.5,16.5 M6,7.5 L13,7.5 C14.1,7.5 15,8.4 15,9.5 L15,18.5 C15,19.6 14.1,20.5 13,20.5 L6,20.5 C4.9,20.5 4,19.6 4,18.5 L4,9.5 C4,8.4 4.9,7.5 6,7.5 Z";

    // One separator tone for every hairline in either column.
    public static Windows.UI.Color Separator => Ui.White(0.08);

    // An icon stroked in the given colour and weight. A Viewbox rather than a
    // resized Path: Path has no size of its own. It centres vertically where
    // it sits.
    public static FrameworkElement Symbol(string data, double size, Windows.UI.Color color, double thickness = 1.7)
    {
        var path = new Path
        {
            Data = Obdevel.Onboarding.Ui.Geometry(data),
            Stroke = Obdevel.Onboarding.Ui.Brush(color),
            StrokeThickness = thickness,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
        };
        // The Viewbox scales the 24-unit canvas to `size`. A stroke weight given in box units
        // scales along with it, so at size 12 a 1.7 stroke draws at about 0.85.
        return new Viewbox
        {
            Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center,
            Child = new Microsoft.UI.Xaml.Controls.Canvas { Width = 24, Height = 24, Children = { path } },
        };
    }

    // A filled pin: one colour carries both the solid head and the needle
    // through it.
    public static FrameworkElement PinFilled(double size, Windows.UI.Color color)
    {
        // Stroking the head in its own fill colour rounds its corners and grows it slightly, so it
        // stays flush with the needle.
        var head = new Path { Data = Obdevel.Onboarding.Ui.Geometry(PinFill), Fill = Obdevel.Onboarding.Ui.Brush(color), Stroke = Obdevel.Onboarding.Ui.Brush(color), StrokeThickness = 1, StrokeLineJoin = PenLineJoin.Round };
        var needle = new Path { Data = Obdevel.Onboarding.Ui.Geometry(Needle), Stroke = Obdevel.Onboarding.Ui.Brush(color), StrokeThickness = 2.2, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
        return new Viewbox
        {
            Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center,
            Child = new Microsoft.UI.Xaml.Controls.Canvas { Width = 24, Height = 24, Children = { head, needle } },
        };
    }

    // The search box's clear mark: one filled disc with a drawn ex, so it
    // reads as a solid circle rather than two loose hairline strokes.
    public static FrameworkElement XmarkCircleFill(double size, Windows.UI.Color color)
    {
        // A 20-unit disc set 2 units in from each edge, centred in the 24-unit box.
        var disc = new Ellipse { Width = 20, Height = 20, Fill = Obdevel.Onboarding.Ui.Brush(color) };
        Microsoft.UI.Xaml.Controls.Canvas.SetLeft(disc, 2);
        Microsoft.UI.Xaml.Controls.Canvas.SetTop(disc, 2);

        // The ex is stroked in the window colour, so it looks cut out of the disc wherever the
        // disc sits on that background.
        var mark = new Path { Data = Obdevel.Onboarding.Ui.Geometry("M8.6,8.6 L15.4,15.4 M15.4,8.6 L8.6,15.4"), Stroke = Obdevel.Onboarding.Ui.Brush(MessageList.Background), StrokeThickness = 2.2, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
        return new Viewbox
        {
            Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center,
            Child = new Microsoft.UI.Xaml.Controls.Canvas { Width = 24, Height = 24, Children = { disc, mark } },
        };
    }

    // A panel's face: one window colour, one corner radius, wherever a panel
    // sits.
    public static Border Panel(Microsoft.UI.Xaml.UIElement child) => new()
    {
        Background = Ui.Brush(MessageList.Background),
        CornerRadius = new CornerRadius(8),
        Child = child,
    };

    // A panel's heading: the title over its tally, with one button pinned at
    // the trailing edge. One measure for the same marginalia in both columns.
    public static Grid Heading(string title, string count, FrameworkElement button)
    {
        var heading = new Grid
        {
            Padding = new Thickness(12, 10, 12, 10), ColumnSpacing = Gap,
        };
        heading.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        heading.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var text = new Microsoft.UI.Xaml.Controls.StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(Ui.Text(title, 15, FontWeights.SemiBold));
        text.Children.Add(Ui.Text(count, 11.5, color: Ui.Secondary));
        heading.Children.Add(text);

        // The button is placed in the auto-width trailing column and the caller's
        // VerticalAlignment is overridden. The title takes the remaining star width.
        Grid.SetColumn(button, 1);
        button.VerticalAlignment = VerticalAlignment.Center;
        heading.Children.Add(button);
        return heading;
    }

    // A single hairline, in the separator tone.
    public static FrameworkElement Rule() => new Microsoft.UI.Xaml.Shapes.Rectangle
    {
        Height = 1, Fill = Ui.Brush(Separator),
    };

    // A borderless round button at the panel heading's own scale.
    public static PlainButton RoundButton(string symbol, string help, Action action, bool isOn = false)
    {
        var circle = new Border
        {
            Width = 32, Height = 32, CornerRadius = new CornerRadius(16),
            BorderThickness = new Thickness(1), BorderBrush = Ui.Brush(Ui.White(0.06)),
        };
        var button = new PlainButton(false)
        {
            Content = circle,
            Draw = (hovering, _, _) =>
            {
                // Hover and the on state add the same lift, from 0.04 to 0.12 white, and don't
                // stack.
                circle.Background = Ui.Brush(Ui.White(0.04 + (hovering || isOn ? 0.08 : 0)));
                // A fresh glyph is built on every redraw, because its colour changes with hover
                // and with isOn.
                var glyph = Symbol(symbol, 15, isOn ? Ui.Accent : Ui.White(hovering ? 0.95 : 0.8), 1.8);
                glyph.HorizontalAlignment = HorizontalAlignment.Center;
                circle.Child = glyph;
            },
        };
        button.Click += (_, _) => action();
        ToolTipService.SetToolTip(button, help);
        AutomationProperties.SetName(button, help);
        return button;
    }

    // A rounded button carrying an optional icon and a word: prominent in the
    // accent, destructive in red, and in a smaller size where space is short.
    public static PlainButton PushButton(string? symbol, string title, Action action, bool prominent = false, bool destructive = false, bool small = false)
    {
        // White takes precedence: if both prominent and destructive are set, the text is white on
        // the accent.
        var colour = prominent ? Microsoft.UI.Colors.White : destructive ? Ui.Red : Ui.Primary;
        var content = new Microsoft.UI.Xaml.Controls.StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = small ? 4 : 6, VerticalAlignment = VerticalAlignment.Center,
        };
        if (symbol != null) content.Children.Add(Symbol(symbol, small ? 11 : 13, colour, 1.9));
        var label = Ui.Text(title, small ? 11.5 : 13, FontWeights.Medium, colour);
        label.VerticalAlignment = VerticalAlignment.Center;
        content.Children.Add(label);
        var face = new Border
        {
            Height = small ? 22 : 28,
            Padding = new Thickness(small ? 8 : 12, 0, small ? 8 : 12, 0),
            CornerRadius = new CornerRadius(small ? 6 : 7),
            Child = content,
        };
        var button = new PlainButton(false)
        {
            Content = face, VerticalAlignment = VerticalAlignment.Center,
            Draw = (hovering, pressed, enabled) =>
            {
                // Prominent faces lighten the accent toward white, by 10% on hover and 20% when
                // pressed. A disabled face gets no hover lift, but the pressed shade doesn't check
                // enabled.
                face.Background = prominent
                    ? Ui.Brush(Onboarding.NotificationPreview.Mix(Ui.Accent, Microsoft.UI.Colors.White, pressed ? 0.2 : hovering && enabled ? 0.1 : 0))
                    : Ui.Brush(Ui.White(pressed ? 0.2 : hovering && enabled ? 0.16 : 0.11));
                face.Opacity = enabled ? 1 : 0.45;
            },
        };
        button.Click += (_, _) => action();
        AutomationProperties.SetName(button, title);
        return button;
    }

    // The search capsule both columns keep in their panes: a magnifier, a
    // field and a clear mark inside one rounded face. The caller hands in its
    // own handlers; Escape clears a nonempty query first and only an empty
    // field leaves.
    public static (FrameworkElement View, TextBox Field) SearchField(string placeholder, Action<string> changed, Action leave)
    {
        var field = new TextBox { PlaceholderText = placeholder };
        Obdevel.Onboarding.Ui.Plain(field, 13);
        var clear = new PlainButton(false) { Visibility = Microsoft.UI.Xaml.Visibility.Collapsed, VerticalAlignment = VerticalAlignment.Center, Content = XmarkCircleFill(14, Obdevel.Onboarding.Ui.Tertiary) };
        ToolTipService.SetToolTip(clear, "Clear Search");
        AutomationProperties.SetName(clear, "Clear Search");
        // Goes through TextChanged, so the mark hides itself and the caller is told of the empty
        // query.
        clear.Click += (_, _) => field.Text = "";

        var row = new Grid { ColumnSpacing = Gap, Padding = new Thickness(10, 0, 10, 0) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(Symbol(Magnifier, 14, Obdevel.Onboarding.Ui.Secondary, 2));
        Grid.SetColumn(field, 1); row.Children.Add(field);
        Grid.SetColumn(clear, 2); row.Children.Add(clear);

        var capsule = new Border
        {
            Height = 32, CornerRadius = new CornerRadius(16), BorderThickness = new Thickness(1),
            BorderBrush = Obdevel.Onboarding.Ui.Brush(Obdevel.Onboarding.Ui.White(0.06)),
            Background = Obdevel.Onboarding.Ui.Brush(Obdevel.Onboarding.Ui.White(0.04)),
            Margin = new Thickness(EdgeGap * 3, 0, EdgeGap * 3, 10), Child = row,
        };
        field.GotFocus += (_, _) => capsule.Background = Obdevel.Onboarding.Ui.Brush(Obdevel.Onboarding.Ui.White(0.07));
        field.LostFocus += (_, _) => capsule.Background = Obdevel.Onboarding.Ui.Brush(Obdevel.Onboarding.Ui.White(0.04));
        // The clear mark shows only while there is text. Setting Text from code, as the clear
        // button and Escape do, raises this too, so `changed` also hears "".
        field.TextChanged += (_, _) => { clear.Visibility = field.Text.Length == 0 ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible; changed(field.Text); };
        field.KeyDown += (_, e) =>
        {
            // Only Escape is handled here. Every other key passes through to the text box
            // untouched.
            if (e.Key != VirtualKey.Escape) return;
            // Escape empties a nonempty query, and leaves only once the field
            // is already clean
            if (field.Text.Length == 0) leave();
            else field.Text = "";
            // Marked handled in both cases, so the Escape doesn't also reach the enclosing page.
            e.Handled = true;
        };
        // Tapping anywhere inside the capsule puts the caret in this field.
        capsule.Tapped += (_, _) => field.Focus(FocusState.Pointer);
        return (capsule, field);
    }

    // A row's face: stronger when selected, fainter under the pointer.
    public static Windows.UI.Color RowFill(bool isSelected, bool isHovered) => Ui.White(isSelected ? 0.08 : isHovered ? 0.045 : 0);

    // A centred mark over its line of explanation.
    public static Microsoft.UI.Xaml.Controls.StackPanel EmptyState(string symbol, double symbolSize, string title, double titleSize, Windows.UI.Color titleColor, Windows.UI.Text.FontWeight? weight = null)
    {
        var column = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Padding = new Thickness(24) };
        var glyph = Symbol(symbol, symbolSize, Ui.Tertiary, 1.2);
        glyph.HorizontalAlignment = HorizontalAlignment.Center;
        column.Children.Add(glyph);
        var text = Ui.Text(title, titleSize, weight, titleColor);
        text.HorizontalAlignment = HorizontalAlignment.Center;
        column.Children.Add(text);
        return column;
    }

    // A menu item, in red when it is destructive.
    public static MenuFlyoutItem MenuItem(string title, Action action, bool destructive = false)
    {
        var item = new MenuFlyoutItem { Text = title };
        if (destructive) item.Foreground = Ui.Brush(Ui.Red);
        item.Click += (_, _) => action();
        return item;
    }

    // Whether `text` carries `word` at all: current culture, case-insensitive,
    // with diacritics and width variants ignored.
    public static bool Contains(string text, string word) => System.Globalization.CultureInfo.CurrentCulture.CompareInfo.IndexOf(text, word, System.Globalization.CompareOptions.IgnoreCase | System.Globalization.CompareOptions.IgnoreNonSpace | System.Globalization.CompareOptions.IgnoreWidth) >= 0;

    // Splits a query into its own words on spaces, dropping empty runs.
    public static string[] Words(string query) => query.Split(' ', StringSplitOptions.RemoveEmptyEntries);

    // A localized calendar date: the locale's own field order with its weekday
    // left out, and `abbreviated` shortening the month name.
    public static string LongDate(DateTime date, bool abbreviated = false)
    {
        var pattern = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.LongDatePattern;
        // Removes the weekday and the comma and spacing after it, then trims any stray separators
        // the removal leaves at the ends. A pattern with no "dddd" passes through unchanged.
        var text = System.Text.RegularExpressions.Regex.Replace(pattern, @"dddd,?\s*", "").Trim(' ', ',');
        // A plain substring swap. It only shortens a pattern that spells the month as exactly
        // "MMMM".
        if (abbreviated) text = text.Replace("MMMM", "MMM");
        return date.ToString(text, System.Globalization.CultureInfo.CurrentCulture);
    }

    // The calendar date followed by its short time of day.
    public static string DateAndTime(DateTime date, bool abbreviated = false) =>
        LongDate(date, abbreviated) + " at " + date.ToString("t", System.Globalization.CultureInfo.CurrentCulture);

    // How long ago `date` was, in short words.
    public static string Relative(DateTime date)
    {
        var now = DateTime.Now;
        var seconds = (now - date).TotalSeconds;
        // A date in the future gives negative seconds and so always reads "now".
        if (seconds < 60) return "now";
        if (seconds < 3600) return $"{(int)(seconds / 60)} min. ago";
        // Days come from calendar dates, not elapsed hours. A time 61 minutes back that fell
        // before midnight already reads "yesterday", not "1 hr. ago".
        var days = (now.Date - date.Date).Days;
        if (days == 0) return $"{(int)(seconds / 3600)} hr. ago";
        if (days == 1) return "yesterday";
        if (days < 7) return $"{days} days ago";
        if (days < 14) return "last week";
        // Counts whole calendar months, one fewer when today's day of the month hasn't reached the
        // date's day. From 31 January to 28 February gives 0 months, so that span reads in weeks.
        var months = (now.Year - date.Year) * 12 + now.Month - date.Month - (now.Day < date.Day ? 1 : 0);
        // This branch only sees 14 or more days under a month, so it gives 2 to 4 weeks. 20 days
        // is "2 wk. ago".
        if (months < 1) return $"{days / 7} wk. ago";
        if (months == 1) return "last month";
        if (months < 12) return $"{months} mo. ago";
        // Integer division: 23 months reads "last year" and 24 reads "2 yr. ago".
        var years = months / 12;
        return years == 1 ? "last year" : $"{years} yr. ago";
    }

    // Reads a JSON file, or nothing when it is missing or unreadable.
    public static T Load<T>(string file) where T : class
    {
        // A missing file, unreadable text, malformed JSON and a literal null all come back as
        // null. Callers must handle null, whatever T is.
        try { return File.Exists(file) ? JsonSerializer.Deserialize<T>(File.ReadAllText(file), Json) : null; }
        catch (Exception) { return null; }
    }

    // Writes beside the file and moves into place, so a save never leaves a
    // half-written file behind.
    public static void Save<T>(string file, T value)
    {
        try
        {
            // Creates the folder on first save. A bare file name has no directory part to
            // create, and is written where it stands.
            var folder = System.IO.Path.GetDirectoryName(file);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            var temporary = file + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(value, Json));
            // Overwrites the target in one move. If the write fails before this point, the old
            // file is left as it was.
            File.Move(temporary, file, true);
        }
        catch (Exception error) { App.ShowBanner("Couldn't save your changes: " + error.Message); }
    }

    // The Reminders accent.
    public static readonly Windows.UI.Color Orange = Windows.UI.Color.FromArgb(255, 255, 159, 10);

    // Dates are written as seconds since 1 January 2001 and read back from
    // either that number or a date string; identifiers are written as
    // uppercase GUIDs.
    public static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new AppleDateConverter(), new UpperGuidConverter() },
    };

    sealed class AppleDateConverter : JsonConverter<DateTimeOffset>
    {
        static readonly DateTimeOffset Reference = new DateTimeOffset(2001, 1, 1, 0, 0, 0, TimeSpan.Zero);

        public override DateTimeOffset Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // A number is seconds after the reference instant, fractions included. 86400 reads
            // back as 2 January 2001 at midnight UTC, then shifts to the local offset.
            if (reader.TokenType == JsonTokenType.Number) return Reference.AddSeconds(reader.GetDouble()).ToLocalTime();
            // A string that fails to parse, or a null token, falls back to the current time rather
            // than failing the whole load.
            return DateTimeOffset.TryParse(reader.GetString(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var at) ? at : DateTimeOffset.Now;
        }

        /// <summary>
        /// Always written as a number, even when it was read from a string, so a load and save
        /// turns string dates into seconds. Instants before the reference come out negative.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, DateTimeOffset value, JsonSerializerOptions options) => writer.WriteNumberValue((value - Reference).TotalSeconds);
    }

    sealed class UpperGuidConverter : JsonConverter<Guid>
    {
        /// <summary>
        /// An unparseable or null identifier becomes a fresh random GUID, so such an item gets a
        /// new identity on every load.
        /// </summary>
        public override Guid Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => Guid.TryParse(reader.GetString(), out var id) ? id : Guid.NewGuid();

        /// <summary>
        /// "D" is the hyphenated 36-character form. Uppercasing it has no effect on what reads
        /// back, because parsing ignores case.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, Guid value, JsonSerializerOptions options) => writer.WriteStringValue(value.ToString("D").ToUpperInvariant());
    }
}
