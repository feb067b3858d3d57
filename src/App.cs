using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Obdevel.Mail;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Obdevel.Platform.AI;
using Obdevel.Platform.Backups;
using Obdevel.Platform.MCP;

namespace Obdevel;

/// <summary>The application: it creates the main window and starts what nothing else starts.</summary>
public sealed class App : Application, IXamlMetadataProvider
{
    static MainWindow? window;

    // What a generated App.xaml would do: hand XAML the type information of the pages, which the XAML compiler
    // writes on Windows, and of WinUI's own controls.
    readonly IXamlMetadataProvider? pages = typeof(App).Assembly.GetType("Obdevel.Obdevel_XamlTypeInfo.XamlMetaDataProvider") is { } type
        ? (IXamlMetadataProvider?)Activator.CreateInstance(type) : null;
    readonly Microsoft.UI.Xaml.XamlTypeInfo.XamlControlsXamlMetaDataProvider controls = new();

    public IXamlType GetXamlType(Type type) => pages?.GetXamlType(type) ?? controls.GetXamlType(type);
    public IXamlType GetXamlType(string fullName) => pages?.GetXamlType(fullName) ?? controls.GetXamlType(fullName);
    public XmlnsDefinition[] GetXmlnsDefinitions() => pages?.GetXmlnsDefinitions() ?? controls.GetXmlnsDefinitions();

    public App()
    {
        // ObdevelTextFont and InlineLinkButtonStyle are read by key (LicenseKeyField, NotificationStatusLabel).
        Resources.MergedDictionaries.Add(new XamlControlsResources());
        Resources["ObdevelTextFont"] = new FontFamily("Segoe UI Variable Text, Segoe UI");
        // A link that sits inside a line of text: the text-block button, without padding.
        var inlineLink = new Style(typeof(Button));
        if (Resources.TryGetValue("TextBlockButtonStyle", out var textBlockButton)) inlineLink.BasedOn = (Style)textBlockButton;
        inlineLink.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
        Resources["InlineLinkButtonStyle"] = inlineLink;
    }

    /// <summary>The mail window, once it is showing.</summary>
    internal static MailView Mail => window?.Mail ?? throw new InvalidOperationException("The mail window isn't open.");

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        var arguments = Environment.GetCommandLineArgs();
        // Opened by the MCP bridge or the command line: the engine runs, and no window comes forward until asked.
        var openedForAI = arguments.Contains(MCPStdioBridge.OpenedForAIArgument);
        // Started at sign-in by LaunchAtLogin: mail syncs and notifies without a window in the way.
        var background = arguments.Contains("--background");

        // Each of these takes the UI thread's dispatcher the first time it runs.
        if (ScreenshotMode.IsOn) ScreenshotMode.Seed();
        Look.Start();
        _ = Outbox.Shared;
        // Without a licence or a running trial the introduction, whose licence step is the gate, shows instead of the
        // mail window, and neither the MCP server nor the inbox watcher is started.
        var hasAccess = LicenseManager.Shared.HasAccess;
        if (!openedForAI) AppSettings.Set(MCPService.QuitByPersonKey, false);
        if (hasAccess) MCPService.Shared.Update();
        // They start once the introduction's licence step gives access.
        else LicenseManager.Shared.Changed += (_, _) => { if (LicenseManager.Shared.HasAccess) { MCPService.Shared.Update(); InboxWatcher.Shared.Start(); } };
        NotificationPermission.Shared.RegisterIfAllowed();
        if (hasAccess) InboxWatcher.Shared.Start();
        AutoBackup.Shared.Start();
        ReplyMemory.Shared.Start();
        LinkHost.Shared.Start();
        AppUpdater.Shared.Start();

        window = new MainWindow();
        window.Closed += (_, _) =>
        {
            // Closing the window is a person's quit: the MCP bridge then doesn't open the app again by itself.
            AppSettings.Set(MCPService.QuitByPersonKey, true);
            AppUpdater.Shared.InstallOnQuit();
        };
        if (!AppSettings.HasCompletedOnboarding || !hasAccess) window.ShowOnboarding();
        else window.ShowMail();
        if (!openedForAI && !background) window.Activate();
        // Opened by one of our notifications: it is handed on once the window is there.
        MailToasts.HandleLaunch();
    }

    /// <summary>A short message at the bottom of the mail window, with an optional action such as Undo.</summary>
    internal static void ShowBanner(string text, Action? undo = null, int seconds = 0, string action = "Undo") =>
        window?.Mail?.ShowBanner(text, isError: false, undo, seconds, action);

    /// <summary>Shows the main window and puts it in front.</summary>
    internal static void BringToFront()
    {
        if (window is null) return;
        window.Activate();
        WindowChrome.BringToFront(window.AppWindow, MainWindow.Handle);
    }

    /// <summary>Brings the mail window forward and hands it to `act`.</summary>
    internal static void ShowInMail(Action<MailView> act)
    {
        BringToFront();
        if (window?.Mail is { } mail) act(mail);
    }

    internal static void ShowAddAccount() => window?.Mail?.ShowAddAccount();

    /// <summary>Signs a saved account in again.</summary>
    internal static void ShowAddAccount(Guid accountId, string password)
    {
        if (AccountStore.Shared.Accounts.FirstOrDefault(a => a.Id == accountId) is { } account)
            ShowSheet(AccountSheet.SignInAgain(account));
    }

    /// <summary>Opens a saved account's settings for editing.</summary>
    internal static void ShowAddAccount(MailAccount configured) => ShowSheet(AccountSheet.Edit(configured));

    static void ShowSheet(AccountSheet sheet)
    {
        BringToFront();
        window?.Mail?.ShowSheet(sheet);
    }

    /// <summary>Goes through the introduction again. The accounts stay as they are.</summary>
    internal static void ShowWelcomeAgain()
    {
        BringToFront();
        window?.ShowOnboarding();
    }

    internal static void RemoveAccount(Guid id)
    {
        if (AccountStore.Shared.Accounts.FirstOrDefault(a => a.Id == id) is { } account)
            AccountStore.Shared.Remove(account);
    }
}
