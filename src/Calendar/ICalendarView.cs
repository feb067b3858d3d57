using Microsoft.UI.Xaml;

namespace Obdevel.Calendar;

/// <summary>
/// A view the calendar window can display.
/// </summary>
internal interface ICalendarView
{
    /// <summary>The mode this view shows.</summary>
    CalendarMode Mode { get; }

    /// <summary>This view's root element, for the window to swap in and out.</summary>
    FrameworkElement Element { get; }

    /// <summary>Repaints the view.</summary>
    void Refresh();

    /// <summary>
    /// Abandons an in-progress drag. Returns whether something was
    /// cancelled, so the caller knows to refresh.
    /// </summary>
    bool CancelDrag();

    /// <summary>Brings the selection back into view.</summary>
    void ShowSelection();
}
