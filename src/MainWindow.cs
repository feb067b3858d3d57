using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Obdevel.Mail;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Windows.Graphics;
using WinRT.Interop;

namespace Obdevel;

/// <summary>The main window: the introduction on first run, then the mail window under a custom title bar.</summary>
public sealed class MainWindow : Window
{
    /// <summary>The window's handle, for pickers and dialogs that need an owner.</summary>
    public static nint Handle { get; private set; }

    public static MainWindow Shared { get; private set; } = null!;

    public Window Window => this;

    internal MailView? Mail { get; private set; }

    readonly Grid root = new();

    public MainWindow()
    {
        Shared = this;
        Handle = WindowNative.GetWindowHandle(this);
        Title = "Obdevel.email";
        ExtendsContentIntoTitleBar = true;
        AppIcon.Register(AppWindow);
        ThemeResources.Follow(this, Handle, root, ThemeResources.RecolorsInPlace(root));
        Content = root;
        if (ScreenshotMode.IsOn) WindowChrome.ResizeContent(AppWindow, Handle, ScreenshotMode.WindowWidth, ScreenshotMode.WindowHeight);
    }

    /// <summary>The introduction, in a window of its own size; when it finishes, the mail window.</summary>
    internal void ShowOnboarding()
    {
        var intro = new OnboardingView();
        intro.Finished += (_, _) =>
        {
            AppSettings.HasCompletedOnboarding = true;
            ShowMail();
        };
        root.Children.Clear();
        root.Children.Add(intro);
        WindowChrome.ResizeContent(AppWindow, Handle, (int)OnboardingStyle.WindowWidth, (int)OnboardingStyle.WindowHeight);
        WindowChrome.Center(AppWindow);
    }

    internal void ShowMail()
    {
        if (Mail is null)
        {
            Mail = new MailView();
            // The title bar's free space drags the window; what sits on it must still take clicks.
            Mail.TopBarChanged += (_, _) => UpdateTitleBar();
            Mail.SizeChanged += (_, _) => UpdateTitleBar();
        }
        root.Children.Clear();
        root.Children.Add(Mail);
    }

    void UpdateTitleBar()
    {
        if (Mail is null) return;
        var scale = WindowChrome.ScaleOf(Handle);
        Mail.CaptionInset = AppWindow.TitleBar.RightInset / scale;
        var rects = Mail.PassthroughRects.Select(r => new RectInt32((int)(r.X * scale), (int)(r.Y * scale),
            (int)(r.Width * scale), (int)(r.Height * scale))).ToList();
        // The top bar's items on the right take clicks too.
        var reserved = Mail.TopBarReserved * scale;
        rects.Add(new RectInt32((int)(Mail.ActualWidth * scale - reserved), 0, (int)reserved, (int)(MailView.TopBarHeight * scale)));
        InputNonClientPointerSource.GetForWindowId(AppWindow.Id).SetRegionRects(NonClientRegionKind.Passthrough, rects.ToArray());
    }
}
