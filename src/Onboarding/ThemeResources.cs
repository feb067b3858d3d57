using System;
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Obdevel.Platform;

namespace Obdevel.Onboarding;

/// <summary>Keeps a window in step with the app's scheme: its frame, caption buttons and content.</summary>
internal static class ThemeResources
{
    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    const int UseImmersiveDarkMode = 20;

    /// <summary>
    /// Dresses the window for the scheme now and again on every change of Look, running `changed`
    /// after, on the window's thread, until the window closes.
    /// </summary>
    public static void Follow(Window window, nint hwnd, Grid root, Action? changed)
    {
        void Apply()
        {
            var dark = Look.Dark ? 1 : 0;
            DwmSetWindowAttribute(hwnd, UseImmersiveDarkMode, ref dark, sizeof(int));
            var bar = window.AppWindow.TitleBar;
            bar.ButtonBackgroundColor = bar.ButtonInactiveBackgroundColor = Colors.Transparent;
            bar.ButtonForegroundColor = Ui.Primary;
            bar.ButtonInactiveForegroundColor = Ui.Tertiary;
            bar.ButtonHoverBackgroundColor = Ui.White(0.08);
            bar.ButtonHoverForegroundColor = Ui.Primary;
            bar.ButtonPressedBackgroundColor = Ui.White(0.14);
            bar.ButtonPressedForegroundColor = Ui.Primary;
        }
        EventHandler onChange = (_, _) => root.DispatcherQueue.TryEnqueue(() => { Apply(); changed?.Invoke(); });
        Look.Changed += onChange;
        window.Closed += (_, _) => Look.Changed -= onChange;
        Apply();
    }

    /// <summary>For content that recolours itself through the theme: hands `root` the scheme.</summary>
    public static Action RecolorsInPlace(Grid root) => () => root.RequestedTheme = Look.ElementTheme;
}
