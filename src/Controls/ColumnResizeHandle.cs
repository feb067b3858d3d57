/*
 * Turns an 8-pixel strip into a column resize grip that reports widths through callbacks the owner
 * supplies. On a left press it captures the pointer and records the window x position and
 * CurrentWidth; each move calls Resize with a new absolute width; release or capture loss ends the
 * drag once and calls Ended. A double-click calls Reset and then Ended. The nullable start width
 * doubles as the dragging flag, and together with hover state it sets the rail's opacity.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Obdevel.Onboarding;

namespace Obdevel.Controls;

/// <summary>
/// A drag handle on a column's edge: resizes it, reveals its faint rail
/// while hovered or dragging, and double-clicks back to the default.
/// </summary>
internal sealed class ColumnResizeHandle : Grid
{
    /// <summary>
    /// The handle hangs off the column's leading edge: dragging it resizes
    /// the column the other way.
    /// </summary>
    public bool IsOnLeadingEdge { get; init; }
    public required Func<double> CurrentWidth { get; init; }
    public required Action<double> Resize { get; init; }
    public required Action Ended { get; init; }
    public required Action Reset { get; init; }

    private readonly Border line;
    /// <summary>
    /// Non-null only while dragging, so Finish and PointerMoved can tell a drag from an idle state.
    /// </summary>
    private double? startWidth;
    private double startX;
    private bool isHovering;

    public ColumnResizeHandle()
    {
        Width = 8;
        // A transparent brush rather than none keeps the whole strip hit-testable.
        Background = Ui.Brush(Ui.White(0));
        ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.SizeWestEast);
        line = new Border
        {
            Width = 2,
            CornerRadius = new CornerRadius(1),
            Margin = new Thickness(0, 6, 0, 6),
            Background = Ui.Brush(Ui.White(1)),
            Opacity = 0,
            OpacityTransition = new ScalarTransition { Duration = TimeSpan.FromMilliseconds(120) },
            IsHitTestVisible = false,
        };
        Children.Add(line);
        ToolTipService.SetToolTip(this, "Drag to resize. Double-click for the default width.");

        PointerEntered += (_, _) => { isHovering = true; Update(); };
        PointerExited += (_, _) => { isHovering = false; Update(); };
        PointerPressed += (_, e) =>
        {
            // Positions are read relative to the window, so the handle moving as the column
            // resizes does not shift the reference point.
            var point = e.GetCurrentPoint(null);
            if (!point.Properties.IsLeftButtonPressed)
            {
                return;
            }
            // Capture keeps move events coming after the pointer leaves the narrow strip.
            CapturePointer(e.Pointer);
            startX = point.Position.X;
            startWidth = CurrentWidth();
            Update();
            e.Handled = true;
        };
        PointerMoved += (_, e) =>
        {
            if (startWidth is not { } start)
            {
                return;
            }
            var delta = e.GetCurrentPoint(null).Position.X - startX;
            // Example: start 300 and a 40-pixel move right gives 340 on a trailing edge and 260 on
            // a leading edge; no clamping happens here.
            Resize(start + (IsOnLeadingEdge ? -delta : delta));
            e.Handled = true;
        };
        // Release and capture loss can both arrive for one drag; the null check in Finish calls
        // Ended only once.
        PointerReleased += (_, e) => { ReleasePointerCapture(e.Pointer); Finish(); };
        PointerCaptureLost += (_, _) => Finish();
        // Ended follows Reset so the owner completes a reset the same way it completes a drag.
        DoubleTapped += (_, e) => { Reset(); Ended(); e.Handled = true; };
    }

    private void Finish()
    {
        if (startWidth is null)
        {
            return;
        }
        startWidth = null;
        Update();
        Ended();
    }

    private void Update()
    {
        // Dragging shows 0.35 even after the pointer leaves the strip, hovering shows 0.2,
        // otherwise the rail is hidden.
        line.Opacity = startWidth is not null ? 0.35 : isHovering ? 0.2 : 0;
    }
}
