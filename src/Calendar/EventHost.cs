namespace Obdevel.Calendar;

using System;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Obdevel.Platform.Calendar;

/// One sanctioned-view event on a calendar grid (EVENTS.md). It owns the two states the view
/// itself can't track: hover (redraws while the pointer is over it, unselected only) and
/// selection. The drawn view never takes hits; this host does.
internal sealed class EventHost : Grid
{
    readonly Func<bool, bool, FrameworkElement> make;
    bool isSelected;
    bool isHovering;

    public EventHost(CalendarOccurrence occurrence, bool isSelected, Func<bool, bool, FrameworkElement> make)
    {
        Occurrence = occurrence;
        this.make = make;
        this.isSelected = isSelected;
        // A transparent brush, not a null background, lets the empty host area receive pointer
        // events and hover.
        Background = CalendarUi.Brush(Microsoft.UI.Colors.Transparent);
        Draw();
        PointerEntered += (_, _) =>
        {
            isHovering = true;
            Draw();
        };
        PointerExited += (_, _) =>
        {
            isHovering = false;
            Draw();
        };
    }

    public CalendarOccurrence Occurrence { get; }

    public void SetSelected(bool selected)
    {
        // Skipping unchanged values avoids rebuilding the view for nothing.
        if (selected != isSelected)
        {
            isSelected = selected;
            Draw();
        }
    }

    void Draw()
    {
        // Each redraw replaces the single child with a new view from make, so nothing from the
        // previous state stays.
        Children.Clear();
        // The second argument is hover, passed only while unselected, so a selected event never
        // draws the hover tint.
        var view = make(isSelected, isHovering && !isSelected);
        // Forced off whatever make returned, so hits always land on the host and its handlers.
        view.IsHitTestVisible = false;
        Children.Add(view);
    }

    /// The per-place hover cursor (APPLE_UI.md: distinct pointers), set over ourselves rather than
    /// the surface beneath.
    public void SetCursor(InputSystemCursorShape? shape)
    {
        // A null shape clears the host's cursor.
        ProtectedCursor = shape is { } s ? InputSystemCursor.Create(s) : null;
    }
}
