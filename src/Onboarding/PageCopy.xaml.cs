using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Obdevel.Controls;

namespace Obdevel.Onboarding;

/// <summary>One step's explanation: a heading and a body text.</summary>
public sealed partial class PageCopy : UserControl
{
    public PageCopy()
    {
        InitializeComponent();
    }

    /// <summary>The heading's reveal.</summary>
    internal RevealHost Title => TitleReveal;

    /// <summary>The body text's reveal.</summary>
    internal RevealHost Message => MessageReveal;

    /// <summary>
    /// Sets only the two texts; the reveals exposed as Title and Message are left untouched, so a
    /// caller animates them separately.
    /// </summary>
    internal void Show(string title, string message)
    {
        TitleText.Text = title;
        MessageText.Text = message;
    }
}
