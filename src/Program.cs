using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace Obdevel;

/// <summary>
/// The start. `--cli` and `--mcp` run without WinUI; anything else starts the app.
/// </summary>
public static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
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
