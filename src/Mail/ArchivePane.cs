using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Obdevel.Onboarding;
using Obdevel.Platform;

namespace Obdevel.Mail;

/// <summary>Where mail is filed away: the folders it can go to.</summary>
internal static class ArchivePane
{
    /// <summary>
    /// Asks for the name of a new folder in the account with <paramref name="email"/>, inside
    /// <paramref name="parent"/> or at the top. Gives the path the folder will have, or null when
    /// the person cancels (or there is no such account or window). Nothing is made on the server.
    /// </summary>
    public static async Task<string?> RequestNewFolder(string email, XamlRoot? root, string? parent)
    {
        if (root == null || AccountStore.Shared.Accounts.FirstOrDefault(a => a.Email == email) is not { } account)
            return null;
        var name = new TextBox { PlaceholderText = "Folder name", FontSize = 13, Width = 320 };
        var problem = Ui.Caption("", Ui.ErrorText);
        var content = new StackPanel { Spacing = 8, Children = { name, problem } };
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = "New Folder",
            Content = content,
            PrimaryButtonText = "Create",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            IsPrimaryButtonEnabled = false,
            RequestedTheme = Look.ElementTheme
        };
        // An empty name only disables Create; any other problem is said under the box.
        name.TextChanged += (_, _) =>
        {
            var wrong = MailFolders.NameProblem(name.Text, parent, account.Id);
            problem.Text = wrong ?? "";
            dialog.IsPrimaryButtonEnabled = wrong == null;
        };
        return await dialog.ShowAsync() == ContentDialogResult.Primary
            ? MailFolders.PathFor(name.Text, parent, account.Id) : null;
    }
}
