using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Obdevel.Platform.CLI;
using Obdevel.Platform.MCP;

namespace Obdevel;

/// <summary>
/// The start. `--cli` and `--mcp` run without WinUI; anything else starts the app.
/// </summary>
public static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        if (args.Contains(ObdevelCLI.Argument)) return ObdevelCLI.Run(args);
        if (args.Contains(MCPStdioBridge.Argument)) return MCPStdioBridge.Run();

        WinRT.ComWrappersSupport.InitializeComWrappers();
        Application.Start(p =>
        {
            SynchronizationContext.SetSynchronizationContext(
                new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            _ = new App();
        });
        return 0;
    }
}
