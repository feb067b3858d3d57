// Stand-in, for builds off Windows only: what the WinUI XAML compiler (a Windows program) would generate
// for src/Onboarding/PageCopy.xaml. InitializeComponent loads the page itself with Application.LoadComponent
// and finds the named elements. On Windows the .xaml is a Page item and the real generated code is used instead.
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Obdevel.Controls;

namespace Obdevel.Onboarding;

partial class PageCopy
{
    internal RevealHost TitleReveal = null!;
    internal TextBlock TitleText = null!;
    internal RevealHost MessageReveal = null!;
    internal TextBlock MessageText = null!;

    bool contentLoaded;

    public void InitializeComponent()
    {
        if (contentLoaded) return;
        contentLoaded = true;
        Application.LoadComponent(this, new System.Uri("ms-appx:///Onboarding/PageCopy.xaml"));
        TitleReveal = (RevealHost)FindName(nameof(TitleReveal));
        TitleText = (TextBlock)FindName(nameof(TitleText));
        MessageReveal = (RevealHost)FindName(nameof(MessageReveal));
        MessageText = (TextBlock)FindName(nameof(MessageText));
    }
}
