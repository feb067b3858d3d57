/*
 * Saves the window's contents as a reusable template and sends or schedules the message. Saving
 * reads only the written part of the editor, drops trailing blank pieces, and leaves out people,
 * subject and account when replying or forwarding. Sending runs checks in order: a usable build,
 * recipients, address validity, then the attachment reminder. It then either delivers at once when
 * there is no undo delay, or queues an outbox item and offers undo through the banner. The shared
 * isFinished flag makes later calls return without doing anything once a send has gone through or
 * been queued.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Obdevel.Platform;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.UI.Text;
using WinRT.Interop;
using static Obdevel.Onboarding.Ui;

namespace Obdevel.Compose;

/// <summary>One compose window, used for a new message, a reply and a forward.</summary>
internal sealed partial class ComposeWindow : Window
{
    /// <summary>
    ///     Asks for a name, then saves what's been typed as a template.
    /// </summary>
    private async Task SaveAsTemplateAsync()
    {
        // The name box starts with the trimmed subject, so a template made from a new email can be
        // saved without typing a name.
        var name = new TextBox
        {
            PlaceholderText = "Name, like Intro Call or Follow-up",
            Text = subject.Text.Trim(),
            Width = 340,
        };
        var explanation = Text("Its text and files, and for a new email its people and subject, to use again from this menu.",
            size: 12.5, color: Secondary);
        explanation.TextWrapping = TextWrapping.Wrap;
        explanation.MaxWidth = 340;

        var result = await new ContentDialog
        {
            XamlRoot = root.XamlRoot,
            Title = "Save as Template",
            Content = new StackPanel { Spacing = 10, Children = { explanation, name } },
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            RequestedTheme = Look.ElementTheme,
        }.ShowAsync();

        if (result == ContentDialogResult.Primary)
        {
            // For a reply or forward, To, Cc, Bcc, subject and account are left empty, so the
            // template carries only the body and the files.
            bool replying = IsReplyOrForward;

            // Only what was written, without trailing empty lines.
            var signature = signatureText.Read(editor, 0, WrittenEnd());
            // Pieces at the end with no picture and only whitespace are dropped. For example, a
            // body ending in two blank lines keeps everything before them.
            while (signature.Count > 0 && signature[^1].Picture == null
                && signature[^1].Text.Trim().Length == 0)
                signature.RemoveAt(signature.Count - 1);
            string plain = SignaturePiece.PlainText(signature).TrimEnd();

            // Styles are kept only when some piece is styled and the untrimmed plain text equals
            // the trimmed Body, meaning trimming changed nothing. Otherwise Styles is null.
            var template = new EmailTemplate
            {
                Name = name.Text.Trim(),
                To = replying ? [] : [.. to.Addresses.Select(TemplateAddress.From)],
                Cc = replying ? [] : [.. cc.Addresses.Select(TemplateAddress.From)],
                Bcc = replying ? [] : [.. bcc.Addresses.Select(TemplateAddress.From)],
                Subject = replying ? "" : subject.Text.Trim(),
                Body = plain,
                Styles = signature.Any(p => p.IsStyled) && SignaturePiece.PlainText(signature) == plain
                    ? signature : null,
                Attachments = [.. attachments.Select(TemplateFile.From)],
                FromAccountId = replying ? null : fromAccountId,
            };
            // The banner shows the stored template's Title from the value Add returns, not the
            // text typed into the name box.
            var saved = EmailTemplates.Shared.Add(template);
            App.ShowBanner($"Saved as “{saved.Title}”");
        }
    }

    /// <summary>
    ///     Sends the message, or asks first if the wording says something should be attached
    ///     but nothing is.
    /// </summary>
    public async Task SendAsync(DateTimeOffset? at = null)
    {
        if (isFinished) return;
        // The deconstruction needs both a message and an account. If Build gives anything else,
        // the method returns with no message to the user.
        if (Build() is not (OutgoingMessage message, MailAccount account, _)) return;
        if (message.AllRecipients.Count == 0) return;

        // Anything the fields wrote but couldn't be checked gets caught here, with a word to fix it.
        string[] candidates = [to.Typed, cc.Typed, bcc.Typed];
        // Any non-empty leftover text in a field's Typed counts as invalid whatever it says. It is
        // listed along with parsed addresses that fail the email check.
        List<string> invalid = [.. message.To.Concat(message.Cc).Concat(message.Bcc)
            .Where(a => !ServerDiscovery.IsValidEmail(a.Email)).Select(a => a.Email)
            .Concat(candidates.Where(t => t.Length > 0))];
        if (invalid.Count > 0)
        {
            await Alert("Couldn't Send", $"Check these addresses: {string.Join(", ", invalid)}");
            return;
        }

        // The reminder runs only when nothing is attached and Mention returns a word.
        if (attachments.Count == 0 && AttachmentReminder.Mention(WrittenText()) is { } word)
        {
            var choice = await new ContentDialog
            {
                XamlRoot = root.XamlRoot,
                Title = "Forgot an attachment?",
                Content = $"Your message says “{word}”, but nothing is attached.",
                PrimaryButtonText = "Attach Files",
                SecondaryButtonText = "Send Anyway",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary,
                RequestedTheme = Look.ElementTheme,
            }.ShowAsync();
            // Attach Files opens the picker and stops without sending, so the user has to send
            // again. Cancel or dismissing the dialog also stops.
            if (choice == ContentDialogResult.Primary)
            {
                await PickFiles();
                return;
            }
            if (choice != ContentDialogResult.Secondary) return;
        }

        // What's typed as RTF goes as-is.
        editor.Document.GetText(Microsoft.UI.Text.TextGetOptions.FormatRtf, out string rtf);

        // The delay is in seconds. Unless a time is given, SendAt is now plus the delay; with a
        // delay of 5, the item is due 5 seconds from now.
        int delay = Outbox.UndoDelay;
        var item = new OutboxItem
        {
            AccountId = account.Id,
            SendAt = at ?? DateTimeOffset.Now.AddSeconds(delay),
            IsScheduled = at.HasValue,
            MessageId = message.MessageId,
            From = message.From,
            To = message.To,
            Cc = message.Cc,
            Bcc = message.Bcc,
            Subject = message.Subject,
            PlainText = message.PlainText,
            Html = message.Html,
            WrittenRtf = rtf,
            QuoteHtml = quoteHtml,
            QuoteText = quoteText,
            Attachments = message.Attachments,
            InReplyTo = message.InReplyTo,
            References = message.References,
            AnsweringPath = answering?.Path,
            AnsweringUid = answering?.Uid,
            HasSavedDraft = hasSavedDraft,
        };

        autosave.Stop();

        // Delivery happens here only when nothing is scheduled and undo is off.
        if (at == null && delay == 0)
        {
            // Undo is off, so there's nothing to wait for. Hold on until the server accepts it,
            // and either close here or say why not with the draft intact.
            sendingOverlay.Visibility = Visibility.Visible;
            try
            {
                await Outbox.Deliver(item);
            }
            catch (Exception e)
            {
                sendingOverlay.Visibility = Visibility.Collapsed;
                await Alert("Couldn't Send", e is AccountException ? e.Message
                    : "Check your connection and try again.");
                return;
            }
            // isFinished is set only after a successful delivery, so a failure leaves the window
            // open and SendAsync can run again.
            isFinished = true;
            App.ShowBanner("Message sent");
            Close();
            return;
        }

        // Setting isFinished before queuing makes any further SendAsync call return at the first
        // check.
        isFinished = true;
        // A scheduled message no longer needs its saved draft.
        if (at.HasValue && hasSavedDraft)
        {
            // A copy is made with HasSavedDraft cleared, and the draft is removed before the item
            // is queued.
            item = item with { HasSavedDraft = false };
            Drafts.Remove(account, messageId);
        }
        Outbox.Shared.Add(item);

        // The id is captured for the undo action. When Take gives back the item, a compose window
        // is reopened from it; when it doesn't, nothing happens.
        Guid id = item.Id;
        if (at is { } when)
            App.ShowBanner($"Scheduled for {when.LocalDateTime.ToString("g", System.Globalization.CultureInfo.CurrentCulture)}");
        else
            App.ShowBanner("Message sent", () =>
            {
                if (Outbox.Shared.Take(id) is { } taken) Show(new ComposeRequest.FromOutbox(taken));
            }, delay);

        Close();
    }
}
