using Microsoft.UI.Xaml;
using WinRT.Interop;

namespace Obdevel;

/// <summary>The main window.</summary>
public sealed class MainWindow : Window
{
    /// <summary>The window's handle, for pickers and dialogs that need an owner.</summary>
    public static nint Handle { get; private set; }

    public static MainWindow Shared { get; private set; } = null!;

    public Window Window => this;

    public MainWindow()
    {
        Shared = this;
        Handle = WindowNative.GetWindowHandle(this);
        Title = "Obdevel.email";
    }
}
