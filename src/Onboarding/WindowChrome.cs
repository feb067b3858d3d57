using System;
using System.Runtime.InteropServices;
using Microsoft.UI.Windowing;
using Windows.Graphics;

namespace Obdevel.Onboarding;

/// <summary>Sizing, placing and raising the app's own windows, in view units scaled to the display.</summary>
internal static class WindowChrome
{
    [DllImport("user32.dll")]
    static extern uint GetDpiForWindow(nint hwnd);

    [DllImport("user32.dll")]
    static extern bool SetForegroundWindow(nint hwnd);

    /// <summary>The display scale of the window: 1 at 96 DPI.</summary>
    public static double ScaleOf(nint hwnd) => GetDpiForWindow(hwnd) is var dpi and > 0 ? dpi / 96.0 : 1;

    /// <summary>Gives the window a client area of `width` by `height` view units.</summary>
    public static void ResizeContent(AppWindow window, nint hwnd, int width, int height)
    {
        var scale = ScaleOf(hwnd);
        window.ResizeClient(new SizeInt32((int)Math.Round(width * scale), (int)Math.Round(height * scale)));
    }

    /// <summary>Centres the window in the work area of its display.</summary>
    public static void Center(AppWindow window)
    {
        var area = DisplayArea.GetFromWindowId(window.Id, DisplayAreaFallback.Nearest).WorkArea;
        window.Move(new PointInt32(area.X + (area.Width - window.Size.Width) / 2, area.Y + (area.Height - window.Size.Height) / 2));
    }

    /// <summary>Restores the window if it is minimised, shows it and makes it the foreground window.</summary>
    public static void BringToFront(AppWindow window, nint hwnd)
    {
        if (window.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized } presenter) presenter.Restore();
        window.Show();
        SetForegroundWindow(hwnd);
    }
}
