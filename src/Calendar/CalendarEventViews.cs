namespace Obdevel.Calendar;

using System.Numerics;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using Obdevel.Platform.Calendar;

/// The sanctioned views Calendar paints events with. Every month chip, week bar, and time block
/// runs through these, so they all draw by the same hierarchy (EVENTS.md: sanctioned views only).
internal static class CalendarEventViews
{
    const double RingGap = 1;
    const double RingWidth = 1.5;
    public const double Radius = 5;

    /// The accent selection ring, shown on a selected event and offset a gap outside the fill so
    /// the event's own colour is untouched. Inset by -2.5 so it shows at 1.5 with a 1 gap; square
    /// on the edges that continue off this span when bridged.
    static Border Ring(bool squaredLeading = false, bool squaredTrailing = false)
    {
        // Ring stroke plus the gap to the fill: 1.5 + 1 = 2.5, so the negative margin pushes the
        // ring 2.5 outside the fill on every side.
        const double inset = RingWidth + RingGap;
        // The ring's corners follow the fill's 5 radius offset by 2.5, giving 7.5, so the gap
        // stays even around each curve.
        const double outerRadius = Radius + inset;
        return new Border
        {
            Margin = new Thickness(-inset),
            BorderThickness = new Thickness(RingWidth),
            BorderBrush = CalendarUi.Brush(CalendarUi.Accent),
            CornerRadius = new CornerRadius(
                squaredLeading ? 0 : outerRadius,
                squaredTrailing ? 0 : outerRadius,
                squaredTrailing ? 0 : outerRadius,
                squaredLeading ? 0 : outerRadius),
            IsHitTestVisible = false,
        };
    }

    /// An all-day event for the month cells and the all-day row: the screenshots' soft tint with
    /// the colour as ink, the event's own colour as its calendar identity (EVENTS.md).
    /// Self-contained so it draws correctly wrapped in an EventHost at any position.
    public static FrameworkElement Bar(CalendarOccurrence occurrence, bool continuesBefore, bool continuesAfter, bool isSelected, bool isHovering = false)
    {
        var color = CalendarColors.For(occurrence);
        // CornerRadius runs top-left, top-right, bottom-right, bottom-left, so the leading pair
        // squares the left edge and the trailing pair the right edge where the span runs on.
        var corners = new CornerRadius(
            continuesBefore ? 0 : Radius,
            continuesAfter ? 0 : Radius,
            continuesAfter ? 0 : Radius,
            continuesBefore ? 0 : Radius);
        // The wrapper never takes hits, so a surrounding EventHost receives pointer input for the
        // whole bar, ring included.
        var grid = new Grid { IsHitTestVisible = false };
        var fill = new Border
        {
            CornerRadius = corners,
            Background = CalendarUi.Brush(isSelected ? color : CalendarUi.WithAlpha(color, isHovering ? 0.30 : 0.20)),
            Padding = new Thickness(6, 0, 6, 0),
        };
        var stack = CalendarUi.Text(occurrence.Event.Title, 11.5, CalendarUi.Semibold, isSelected ? Colors.White : color, false);
        stack.VerticalAlignment = VerticalAlignment.Center;
        fill.Child = stack;
        grid.Children.Add(fill);
        // The ring is added after the fill so it draws on top, and it takes the same squared edges
        // as the fill so a bridged span reads as one ring.
        if (isSelected) { grid.Children.Add(Ring(continuesBefore, continuesAfter)); }
        return grid;
    }

    /// A dated event for the week/day canvases: the screenshots' full-strength tint, a 3px left
    /// border and semibold ink in the colour's mixed tone. Fills whatever host it is given.
    public static FrameworkElement Block(CalendarOccurrence occurrence, double height, bool isSelected, bool isHovering = false)
    {
        var color = CalendarColors.For(occurrence);
        // Text in the colour mixed 30% toward white, switching to white on a selected block's
        // solid fill.
        var deep = isSelected ? Colors.White : CalendarUi.Mix(color, Colors.White, 0.30);
        var grid = new Grid { IsHitTestVisible = false };
        var fill = new Grid
        {
            CornerRadius = new CornerRadius(Radius),
            Background = CalendarUi.Brush(isSelected ? color : CalendarUi.WithAlpha(color, isHovering ? 0.28 : 0.18)),
        };
        fill.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3) });
        fill.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // With no column set, this stripe sits in the 3px column 0 as the calendar-colour left
        // border.
        fill.Children.Add(new Border { Background = CalendarUi.Brush(color) });
        // Top padding drops from 3 to 2 below 26 high so the title fits in short blocks.
        var stack = new StackPanel { Spacing = 1, Padding = new Thickness(5, height < 26 ? 2 : 3, 3, 0) };
        var title = CalendarUi.Text(occurrence.Event.Title, 12, CalendarUi.Semibold, deep, false);
        // Thresholds add content as the block grows: title wraps to two lines from 44, start time
        // from 32, place from 58 when one is present.
        if (height >= 44) { title.TextWrapping = TextWrapping.WrapWholeWords; title.MaxLines = 2; }
        stack.Children.Add(title);
        if (height >= 32)
        {
            var time = CalendarUi.Text(CalendarTime.Time(occurrence.Start), 11, CalendarUi.Medium, deep, true);
            time.Opacity = 0.85;
            stack.Children.Add(time);
        }
        if (height >= 58 && occurrence.PlaceText is { } place)
        {
            var placeText = CalendarUi.Text(place, 11, null, deep, false);
            placeText.Opacity = 0.85;
            stack.Children.Add(placeText);
        }
        // The text goes in the star column, to the right of the 3px stripe.
        Grid.SetColumn(stack, 1);
        fill.Children.Add(stack);
        grid.Children.Add(fill);
        // Timed blocks have no bridged edges, so the ring is rounded on all four corners.
        if (isSelected) { grid.Children.Add(Ring()); }
        return grid;
    }

    /// The ghost painted while an event drags (EVENTS.md's drag brief) — a timed block. A
    /// move (isNew false) lifts a ThemeShadow and a 1.02 scale off the page so it is unmistakably
    /// the object being placed; creation stays flat and quiet, per its own brief. Both hit-test
    /// off, so the grid beneath keeps the drop's slot math.
    public static FrameworkElement DragBlock(string title, string time, Color color, double height, bool isNew)
    {
        var grid = new Grid
        {
            CornerRadius = new CornerRadius(Radius),
            Background = CalendarUi.Brush(isNew ? CalendarUi.Mix(CalendarUi.PanelColor, color, 0.30) : CalendarUi.WithAlpha(color, 0.92)),
            BorderBrush = isNew ? CalendarUi.Brush(CalendarUi.WithAlpha(color, 0.6)) : null,
            BorderThickness = new Thickness(isNew ? 1 : 0),
            IsHitTestVisible = false,
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(new Border { Background = CalendarUi.Brush(color) });
        var deep = isNew ? CalendarUi.Mix(color, Colors.White, 0.30) : Colors.White;
        var stack = new StackPanel { Spacing = 1, Padding = new Thickness(5, height < 26 ? 2 : 3, 3, 0) };
        // A short move ghost shows only its time, but a new event always shows its title as well.
        if (height >= 32 || isNew)
        {
            stack.Children.Add(CalendarUi.Text(title, 12, CalendarUi.Semibold, deep, false));
        }
        stack.Children.Add(CalendarUi.Text(time, 11, CalendarUi.Medium, deep, true));
        Grid.SetColumn(stack, 1);
        grid.Children.Add(stack);
        // Only a move lifts; creation stays flat.
        if (!isNew) { Lift(grid); }
        return grid;
    }

    /// The ghost for an all-day event — a bar, shadowed and scaled like the timed one.
    public static FrameworkElement DragBar(string title, Color color, bool isNew)
    {
        var bar = new Border
        {
            CornerRadius = new CornerRadius(Radius),
            Background = CalendarUi.Brush(isNew ? CalendarUi.Mix(CalendarUi.PanelColor, color, 0.30) : CalendarUi.WithAlpha(color, 0.92)),
            BorderBrush = isNew ? CalendarUi.Brush(CalendarUi.WithAlpha(color, 0.6)) : null,
            BorderThickness = new Thickness(isNew ? 1 : 0),
            Padding = new Thickness(6, 0, 6, 0),
            IsHitTestVisible = false,
        };
        var label = CalendarUi.Text(title, 11.5, CalendarUi.Semibold, isNew ? color : Colors.White, false);
        label.VerticalAlignment = VerticalAlignment.Center;
        bar.Child = label;
        if (!isNew) { Lift(bar); }
        return bar;
    }

    static void Lift(UIElement element)
    {
        // The ThemeShadow needs the Z translation of 24 to give it depth to cast from.
        element.Shadow = new ThemeShadow();
        element.Translation = new Vector3(0, 0, 24);
        // Centring the origin makes the 1.02 scale grow evenly from the middle instead of from the
        // top-left corner.
        element.RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5);
        element.RenderTransform = new ScaleTransform { ScaleX = 1.02, ScaleY = 1.02 };
    }
}
