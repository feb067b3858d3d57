using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Obdevel;

/// <summary>The application: it creates the main window and starts what nothing else starts.</summary>
public sealed class App : Application
{
    MainWindow? window;

    public App()
    {
        Resources.MergedDictionaries.Add(new XamlControlsResources());
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        window = new MainWindow();
        window.Activate();
    }
}
