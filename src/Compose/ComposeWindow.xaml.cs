using System;
using System.Linq;
using System.Threading.Tasks;
using WinRT.Interop;
using Microsoft.UI.Xaml.Controls;
using Obdevel.Platform;
using UiWindow = Microsoft.UI.Xaml.Window;

namespace Obdevel.Compose;

/// A window that writes one email.
sealed partial class ComposeWindow : UiWindow
{
    /// Ask for a link and put it on the selected text. When nothing is selected
    /// the link itself is typed into the text and linked.
    async Task AddLink()
    {
        var selection = editor.Document.Selection;
        selection.GetText(Microsoft.UI.Text.TextGetOptions.None, out string selected);
        var box = new TextBox
        {
            PlaceholderText = "https://",
            Text = selected.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? selected.Trim() : "",
            Width = 340,
        };
        var dialog = new ContentDialog
        {
            XamlRoot = root.XamlRoot,
            Title = "Add Link",
            Content = box,
            PrimaryButtonText = "Add",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            RequestedTheme = Look.ElementTheme,
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

        string url = box.Text.Trim();
        if (url.Length == 0) return;
        if (!url.Contains("://") && !url.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
            url = (url.Contains('@') ? "mailto:" : "https://") + url;

        if (selection.Length == 0)
        {
            selection.TypeText(box.Text.Trim());
            // After typing, the caret sits at the end of the inserted text, so stepping back by
            // its length selects exactly what was typed; the displayed text is the trimmed entry,
            // not the prefixed url.
            selection.SetRange(selection.StartPosition - box.Text.Trim().Length, selection.StartPosition);
        }
        // The link value is wrapped in double quotes, the form the rich text document expects for
        // a link target.
        selection.Link = "\"" + url + "\"";
        selection.Collapse(false);
    }

    /// Show a message in a dialog of the window.
    async Task Alert(string title, string message)
    {
        if (root.XamlRoot == null) return;
        await new ContentDialog
        {
            XamlRoot = root.XamlRoot,
            Title = title,
            Content = message,
            CloseButtonText = "OK",
            RequestedTheme = Look.ElementTheme,
        }.ShowAsync();
    }

    /// Attach one file picked by the reader. Too large files get a word instead
    /// of awaiting a send that every mail server will refuse.
    async Task AttachFile(Windows.Storage.StorageFile file)
    {
        try
        {
            var buffer = await Windows.Storage.FileIO.ReadBufferAsync(file);
            // The cast to int holds because anything near int range is far past the limit checked
            // below.
            byte[] data = new byte[(int)buffer.Length];
            using (var reader = Windows.Storage.Streams.DataReader.FromBuffer(buffer))
                reader.ReadBytes(data);
            const int limit = 25_000_000;   // under the 25 MB most mail services accept
            // The limit counts raw file bytes of every attachment so far plus this one; three 9 MB
            // files stop at the third, since 27,000,000 is over 25,000,000.
            if (attachments.Sum(a => a.Data.Length) + data.Length > limit)
            {
                await Alert("Too Large to Attach", $"{file.Name} would take the email over 25 MB, the most most mail services accept. Share a link to it instead.");
                return;
            }
            attachments.Add(new OutgoingAttachment(file.Name, OutgoingAttachment.TypeFor(file.Name), data));
            DrawAttachments();
            Edited();
        }
        catch (Exception) { await Alert("Couldn't Attach", $"{file.Name} couldn't be read."); }
    }

    /// Let the reader pick files and attach each of them.
    async Task PickFiles()
    {
        var picker = new Windows.Storage.Pickers.FileOpenPicker { FileTypeFilter = { "*" } };
        InitializeWithWindow.Initialize(picker, hwnd);
        var files = await picker.PickMultipleFilesAsync();
        // Files are attached one at a time, so each size check sees the attachments already added;
        // a cancelled picker gives an empty list.
        foreach (var file in files) await AttachFile(file);
    }

#if false // a second copy of ConfirmDiscard (ComposeWindow.DraftAndSignature.cs), which is the one built
    /// Delete this draft when the reader chooses to throw the email away.
    async Task ConfirmDelete()
    {
        var dialog = new ContentDialog
        {
            XamlRoot = root.XamlRoot,
            Title = "Delete this draft?",
            PrimaryButtonText = "Delete Draft",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            RequestedTheme = Look.ElementTheme,
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        // Marked finished and autosave stopped before removing the draft, so no pending save
        // writes it back.
        isFinished = true;
        autosave.Stop();
        // Only a draft that was actually saved, with an account still set, is removed from
        // storage.
        if (hasSavedDraft && Account is { } savedIn) Drafts.Remove(savedIn, messageId);
        Close();
    }
#endif

    /// Read a stored email in full, together with the account it belongs to.
    static async Task<(MimeMessage Message, MailAccount Account)> Original(MessageSummary message)
    {
        // Accounts match by id; none matching means the account was removed.
        var account = AccountStore.Shared.Accounts.FirstOrDefault(a => a.Id == message.AccountId)
            ?? throw new AccountException("That email's account has been removed.", null);
        byte[] raw = await MessageStore.Shared.Raw(account, message);
        // Parsing runs off the UI thread since a raw message can be large.
        return (await Task.Run(() => MimeMessage.Parse(raw)), account);
    }

#if false // a second copy of PickTime (ComposeWindow.DraftAndSignature.cs), which is the one built
    /// Ask when the email should go out. Gives null when the reader cancels or
    /// picks a time that has already passed.
    async Task<DateTimeOffset?> AskSendTime()
    {
        var day = new Microsoft.UI.Xaml.Controls.DatePicker { Date = DateTimeOffset.Now.AddDays(1) };
        var hour = new TimePicker
        {
            Time = new TimeSpan(8, 0, 0),
            MinuteIncrement = 5,
        };
        var dialog = new ContentDialog
        {
            XamlRoot = root.XamlRoot,
            Title = "Send Later",
            Content = new StackPanel { Spacing = 12, Children = { day, hour } },
            PrimaryButtonText = "Schedule",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            RequestedTheme = Look.ElementTheme,
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return null;
        // Only the calendar day is kept from the picker, then the chosen time of day is added; the
        // result is local time.
        var date = day.Date.Date + hour.Time;
        // A time equal to now also counts as passed.
        if (date <= DateTime.Now)
        {
            await Alert("That Time Has Passed", "Choose a time from now on.");
            return null;
        }
        return new DateTimeOffset(date);
    }
#endif
}
