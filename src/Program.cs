using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;
using Obdevel.Platform.CLI;
using Obdevel.Platform.MCP;

namespace Obdevel;

/// <summary>
/// The start. `--cli` and `--mcp` run without WinUI; anything else starts the app, or hands itself to the copy running.
/// </summary>
public static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        if (args.Contains(ObdevelCLI.Argument)) return ObdevelCLI.Run(args);
        if (args.Contains(MCPStdioBridge.Argument)) return MCPStdioBridge.Run();

        WinRT.ComWrappersSupport.InitializeComWrappers();
        // One copy runs: a second launch hands its activation to it, which comes forward, and ends.
        var instance = AppInstance.FindOrRegisterForKey("Obdevel.email");
        if (!instance.IsCurrent)
        {
            // Waited for off this thread, so the wait doesn't hold up the redirection.
            Task.Run(() => instance.RedirectActivationToAsync(AppInstance.GetCurrent().GetActivatedEventArgs()).AsTask()).Wait();
            return 0;
        }
        Application.Start(p =>
        {
            var dispatcher = DispatcherQueue.GetForCurrentThread();
            SynchronizationContext.SetSynchronizationContext(new DispatcherQueueSynchronizationContext(dispatcher));
            instance.Activated += (_, _) => dispatcher.TryEnqueue(App.BringToFront);
            _ = new App();
        });
        return 0;
    }
}
