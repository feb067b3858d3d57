using Obdevel.Platform;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using WinRT.Interop;
namespace Obdevel.Settings;

/// <summary>What the settings window is showing — one of the side-bar pages or one
/// account's detail page.</summary>
internal abstract record SettingsPage
{
    /// <summary>One of the fixed side-bar sections.</summary>
    public sealed record Section(SettingsSection Kind) : SettingsPage;
    /// <summary>Details of a single connected mail account (<see cref="MailAccount.Id"/>).</summary>
    public sealed record Account(Guid Id) : SettingsPage;
}
