using System.IO.Compression;
using Ui = Obdevel.Onboarding.Ui;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Obdevel.Platform.AI;
using Windows.Foundation;
using Windows.Storage.Streams;
using Windows.System;

namespace Obdevel.Compose;

/// <summary>
/// A message being written, its own OS window. Saves itself as a draft and hands
/// off to the outbox when asked to send, so it can be left open while others
/// continue.
/// </summary>
internal sealed partial class ComposeWindow : Window
{
    /// <summary>Schedule Send, from the arrow beside Send. Every option is wall-clock
    /// time, and the resulting UTC stamp keeps them right everywhere else.</summary>
    private MenuFlyout SendLaterMenu()
    {
        var menu = new MenuFlyout();
        var now = DateTime.Now;
        var options = new List<(string Label, DateTime Time)>();
        // This Evening is 18:00 today. It is offered only before 17:00, so it is never in the past
        // and never less than an hour away.
        if (now.Hour < 17) options.Add(("This Evening", now.Date.AddHours(18)));
        options.Add(("Tomorrow Morning", now.Date.AddDays(1).AddHours(8)));
        options.Add(("Tomorrow Afternoon", now.Date.AddDays(1).AddHours(13)));
        // Days until the next Monday: (1 - DayOfWeek + 7) % 7. A result of 0 means today is
        // Monday, so it becomes 7 and the option means next week. On a Wednesday (3) this gives (1
        // - 3 + 7) % 7 = 5, and at 08:00.
        var monday = now.Date.AddDays((1 - (int)now.DayOfWeek + 7) % 7 == 0
            ? 7 : (1 - (int)now.DayOfWeek + 7) % 7).AddHours(8);
        options.Add(("Monday Morning", monday));
        foreach (var (label, time) in options)
        {
            var at = time;
            var item = new MenuFlyoutItem
            {
                // Spaces, not tabs: a tab renders far wider than its width.
                Text = $"{label}    {at.ToString("ddd t", System.Globalization.CultureInfo.CurrentCulture)}",
            };
            // `at` comes from DateTime.Now and keeps the Local kind, so this DateTimeOffset takes
            // the computer's current offset. The result is the same instant wherever the stamp is
            // read later.
            item.Click += (_, _) => SendAsync(new DateTimeOffset(at));
            menu.Items.Add(item);
        }
        menu.Items.Add(new MenuFlyoutSeparator());
        var custom = new MenuFlyoutItem { Text = "Choose Date & Time…" };
        custom.Click += async (_, _) =>
        {
            if (await PickTime() is { } at) await SendAsync(at);
        };
        menu.Items.Add(custom);
        return menu;
    }

    /// <summary>A small picker for the time the message should go out at.</summary>
    private async Task<DateTimeOffset?> PickTime()
    {
        var date = new CalendarDatePicker
        {
            Date = DateTime.Now,
            Width = 240,
        };
        var time = new TimePicker
        {
            Time = DateTime.Now.AddHours(1).TimeOfDay,
            MinuteIncrement = 15,
        };
        var content = new StackPanel
        {
            Spacing = 6,
            Children =
            {
                Ui.Text("Pick the time the message should go out, on this computer's clock.", fontSize: 12),
                date,
                time,
            },
        };
        var dialog = new ContentDialog
        {
            XamlRoot = root.XamlRoot,
            Title = "Send Later",
            Content = content,
            PrimaryButtonText = "Schedule",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return null;
        // The picker's date is taken as a plain calendar day and the TimePicker's time of day is
        // added to it. With no date picked, today is used. The sum has no time zone, so
        // DateTimeOffset reads it as local time, the way the dialog text says.
        return new DateTimeOffset((date.Date ?? DateTime.Now.Date).Date + time.Time);
    }

    /// <summary>Shortcuts while writing: Ctrl+W closes, Ctrl+K adds a link.</summary>
    private void AddShortcuts()
    {
        void Key(VirtualKey key, VirtualKeyModifiers modifiers, Action action)
        {
            var accelerator = new KeyboardAccelerator { Key = key, Modifiers = modifiers };
            accelerator.Invoked += (_, args) => { action(); args.Handled = true; };
            root.KeyboardAccelerators.Add(accelerator);
        }
        Key(VirtualKey.W, VirtualKeyModifiers.Control, Close);
        Key(VirtualKey.K, VirtualKeyModifiers.Control, () => AddLink());
        // Send, attach, and AI work from anywhere in the window, the way they do
        // in Gmail and Outlook. Caught before whatever has focus acts on them, and
        // only while the window is writing.
        root.KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
        // handledEventsToo lets these shortcuts fire even when the focused control, such as the
        // editor, has already claimed the key.
        root.AddHandler(UIElement.PreviewKeyDownEvent, new KeyEventHandler((_, e) =>
        {
            var pressed = KeyCombo.From(e.Key, IsKeyDown(VirtualKey.Control), IsKeyDown(VirtualKey.Menu), IsKeyDown(VirtualKey.Shift));
            if (pressed is not { } combo) return;
            switch (Shortcuts.Action(combo, isTyping: true, inCompose: true))
            {
                case ShortcutAction.Send:
                    _ = SendAsync();
                    break;
                case ShortcutAction.Attach:
                    _ = PickFiles();
                    break;
                case ShortcutAction.WriteWithAI:
                    // With AI turned off the handler returns before Handled is set, so the key
                    // still goes to whatever has focus.
                    if (!AISettings.IsEnabled) return;
                    ToggleAIBar();
                    break;
                default:
                    // A combo that is not one of these shortcuts is left unhandled for the focused
                    // control.
                    return;
            }
            e.Handled = true;
        }), handledEventsToo: true);
    }

    /// <summary>
    /// Measured on the writing alone, so a body holding only a signature counts as empty.
    /// </summary>
    private bool IsEditorEmpty() => WrittenText().Trim().Length == 0;

    /// <summary>Whether there is anyone to send to, typed or not yet turned into a chip.</summary>
    private bool HasRecipients =>
        to.Addresses.Count + cc.Addresses.Count + bcc.Addresses.Count > 0
        || AddressBook.Parse(to.Typed).Count + AddressBook.Parse(cc.Typed).Count + AddressBook.Parse(bcc.Typed).Count > 0;

    /// <summary>Send is dark once the message can go out, and empty before that.</summary>
    private void UpdateSendState()
    {
        sendButton.IsEnabled = HasRecipients;
        sendButton.Draw?.Invoke(false, false, sendButton.IsEnabled);
    }

    private void UpdateTitle()
    {
        var name = subject.Text.Trim();
        titleText.Text = name.Length == 0 ? "New Message" : name;
        Title = titleText.Text;
    }

    private void Edited()
    {
        if (isLoading) return;
        isDirty = true;
        autosave.Stop();
        autosave.Start();
    }

    /// <summary>Nothing worth keeping: no recipients, subject, body, or files.</summary>
    private bool IsUnwritten =>
        IsEditorEmpty() && attachments.Count == 0 &&
        (quoteHtml != null || (!HasRecipients && subject.Text.Trim().Length == 0));

    private (OutgoingMessage Message, MailAccount Account, RichText.Written Body)? Build()
    {
        if (Account is not { } account) return null;
        to.Commit();
        cc.Commit();
        bcc.Commit();
        var (written, _, atts) = ReadWithSignature();
        var message = new OutgoingMessage(new MailAddress("", account.Email))
        {
            MessageId = messageId,
            To = to.Addresses.ToList(),
            Cc = cc.Addresses.ToList(),
            Bcc = bcc.Addresses.ToList(),
            Subject = subject.Text.Trim(),
            // The quoted message goes below what was written.
            PlainText = written.Plain + (quoteText != null ? "\n\n" + quoteText : ""),
            Html = RichText.Page(written.Html, quoteHtml),
            Attachments = attachments.Concat(atts).ToList(),
            InReplyTo = inReplyTo,
            References = references.ToList(),
        };
        return (message, account, written);
    }

    /// <summary>Parks the draft on the server, so the message is safe the moment it is written.</summary>
    private async Task SaveDraft()
    {
        if (!isDirty || isFinished) return;
        // One save at a time. An edit made during a save queues another one
        // right after it.
        if (isSavingDraft)
        {
            isSaveQueued = true;
            return;
        }
        // An empty window is not a draft worth keeping: a compose that was opened
        // and closed without anything typed must not leave an empty draft behind.
        if (IsUnwritten)
        {
            // Cleared so that closing the window does not save the empty state again.
            isDirty = false;
            if (hasSavedDraft && Account is { } account)
            {
                hasSavedDraft = false;
                // hasSavedDraft is reset before the await. A save that starts meanwhile then
                // creates a new draft instead of updating the one being removed.
                await Drafts.Remove(account, messageId);
            }
            return;
        }
        if (Build() is not { } built) return;
        isSavingDraft = true;
        // Cleared before the await, so an edit that arrives during the save sets it again. That
        // edit then gets saved too.
        isDirty = false;
        // Only a save that is actually slow says so.
        var showsSaving = DispatcherQueue.CreateTimer();
        showsSaving.Interval = TimeSpan.FromMilliseconds(600);
        // The status shows only if the save is still running when the timer fires, 600 ms later.
        showsSaving.Tick += (_, _) => { showsSaving.Stop(); if (isSavingDraft) draftStatus.Text = "Saving…"; };
        showsSaving.Start();
        try
        {
            await Drafts.Save(built.Account, WithQuoteMarker(built.Message, built.Body), hasSavedDraft);
            hasSavedDraft = true;
            draftStatus.Text = "Draft saved " + DateTime.Now.ToString("t", System.Globalization.CultureInfo.CurrentCulture);
        }
        catch (Exception)
        {
            // Marked dirty again so the next autosave, or the close, tries once more.
            isDirty = true;
            draftStatus.Text = "Couldn't save the draft";
        }
        finally
        {
            showsSaving.Stop();
            isSavingDraft = false;
        }
        if (isSaveQueued)
        {
            isSaveQueued = false;
            // One follow-up save picks up the edits made while the last save was running. If
            // nothing changed in the meantime, isDirty is false and it returns at once.
            await SaveDraft();
        }
    }

    /// <summary>Marks where the quoted message starts, so reopening the draft puts
    /// it back on the quote instead of into what gets typed.</summary>
    private OutgoingMessage WithQuoteMarker(OutgoingMessage message, RichText.Written written)
    {
        if (quoteText != null)
        {
            message.PlainText = written.Plain + "\n\n" + quoteText;
            // The offset counts characters of the plain text. For written text "Hi" the header is
            // "2", and the quote begins after the two line breaks.
            message.ExtraHeaders["X-Obdevel-Quote-Start"] =
                written.Plain.Length.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        return message;
    }

    private async Task ConfirmDiscard()
    {
        var dialog = new ContentDialog
        {
            XamlRoot = root.XamlRoot,
            Title = "Discard this message?",
            Content = "The draft will be thrown away.",
            PrimaryButtonText = "Discard",
            CloseButtonText = "Keep Editing",
            DefaultButton = ContentDialogButton.Close,
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        // Set before removing and closing, so OnClosed does not save the draft again.
        isFinished = true;
        if (hasSavedDraft && Account is { } account)
            await Drafts.Remove(account, messageId);
        Close();
    }

    private void OnClosed(object sender, WindowEventArgs args)
    {
        isClosed = true;
        Open.Remove(this);
        autosave.Stop();
        // Closing without discarding keeps the latest state as a draft, so nothing
        // typed is lost by accident.
        if (!isFinished && (isDirty || !hasSavedDraft) && !IsUnwritten)
        {
            if (Build() is { } built)
                Drafts.SaveQuietly(built.Account, WithQuoteMarker(built.Message, built.Body), hasSavedDraft);
        }
    }

#if false // the older Send, on an Outbox API that is gone; SendAsync (ComposeWindow.SaveAndSend.cs) is the one built
    private async Task Send(DateTimeOffset? at = null)
    {
        if (IsBusy) return;
        to.Commit();
        cc.Commit();
        bcc.Commit();
        subject.Text = Redact.Clean(subject.Text);
        if (Build() is not var (message, account, _))
        {
            if (Account == null) await Alert("Can't send yet", "Add an account first.");
            return;
        }
        // SendAt is stored in Unix seconds, UTC.
        if (at != null) message.SendAt = at.Value.ToUnixTimeSeconds();
        sendButton.Draw?.Invoke(false, false, false);
        DragArea.SetBusy(true);
        var placards = Placards.Start(message);
        var queued = false;
        try
        {
            await Outbox.Add(account, message);
            queued = true;
            // If the window closed while the outbox was being written, the rest is skipped. The
            // finally block still stops the placards.
            if (isClosed) return;
            // Set as soon as the outbox holds the message, so the close below does not turn it
            // back into a draft.
            isFinished = true;
            // The sent message is not a draft any more, so the draft copy goes.
            if (hasSavedDraft) await Drafts.Remove(account, message.MessageId);
            // Back in the folder the message was written from, as read and answered.
            if (answering is var (role, uid))
                await Mail.MarkAnswered(account, role, uid);
            // What it replaced goes out too, so one Undo resumes it through the
            // undo delay like any other send. Sent after the original, but the
            // outbox holds them until the undo window has passed for both.
            if (at == null && Outbox.TakeSupersede(messageId) is { } replaced)
            {
                replaced.Superseded ??= [];
                replaced.Superseded.AddRange(Outbox.TakeSuperseded(messageId));
                // A resumed grace send is still not on the server, so it carries its
                // Gmail original's store work with it.
                if (String.IsNullOrEmpty(replaced.Item.StoresOnSend) &&
                    Outbox.TakePendingStores(messageId) is [_, ..] stores)
                    replaced.Item.PendingStores ??= stores;
                await Outbox.Add(account, replaced.Item);
            }
            placards.Stop();
            Audio.PlaySend();
            Close();
        }
        catch (Exception error)
        {
            if (queued)
            {
                // The outbox already holds the message, so it stays sent and is not kept as a draft.
                isFinished = true;
                if (!isClosed) Close();
                return;
            }
            sendButton.Draw?.Invoke(false, false, true);
            DragArea.SetBusy(false);
            // The message did not reach the outbox, so it counts as unsent again and closing keeps
            // it as a draft.
            isFinished = false;
            if (!isClosed) await Alert("The message couldn't be sent", error.Message);
        }
        finally
        {
            placards.Stop();
        }
    }
#endif

#if false // a second copy of Alert (ComposeWindow.xaml.cs), which is the one built
    /// <summary>A dialog over this window, with its body in monospace. The box is
    /// peeled back to its own size only when it cannot fit: the dialog stretches a
    /// non-wrapping box wider than the window, so Ok is clipped off the edge.</summary>
    private async Task Alert(string title, string message)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = root.XamlRoot,
            Title = new TextBlock { Text = title, TextWrapping = TextWrapping.Wrap },
            Content = Ui.Text(message, mono: true),
            CloseButtonText = "OK",
            DefaultButton = ContentDialogButton.Close,
        };
        SingleLine(dialog.Content, root.ActualWidth);
        await dialog.ShowAsync();
    }
#endif

    /// <summary>Takes the theme's chrome off a rich edit box, so it shows the colors it is given.</summary>
    internal static void StripChrome(RichEditBox box)
    {
        // No background and no border, and light type on dark.
        foreach (var key in new[] { "TextControlBackground", "TextControlBackgroundPointerOver",
                                    "TextControlBackgroundFocused", "TextControlBackgroundDisabled" })
            box.Resources[key] = Ui.Brush(Colors.Transparent);
        foreach (var key in new[] { "TextControlBorderBrush", "TextControlBorderBrushPointerOver",
                                    "TextControlBorderBrushFocused", "TextControlBorderBrushDisabled" })
            box.Resources[key] = Ui.Brush(Colors.Transparent);
        box.Resources["TextControlForeground"] = Ui.Brush(Ui.Primary);
        box.Resources["TextControlForegroundPointerOver"] = Ui.Brush(Ui.Primary);
        box.Resources["TextControlForegroundFocused"] = Ui.Brush(Ui.Primary);
        box.Resources["TextControlSelectionHighlightColor"] = Ui.Brush(Ui.Accent);
        box.Resources["TextControlBorderThemeThicknessFocused"] = new Thickness(0);
        box.Resources["TextControlBorderThemeThickness"] = new Thickness(0);
    }

    /// <summary>Whether the message is a reply or forward, which the From picker puts up front.</summary>
    private bool IsReplyOrForward => quoteHtml != null || answering != null || inReplyTo != null;

    /// <summary>The editor's whole text, one character per position.</summary>
    private string EditorAll()
    {
        editor.Document.GetText(TextGetOptions.None, out var text);
        return text;
    }

    /// <summary>Where the current signature block sits in the editor, when there is one.</summary>
    private (int Start, int End)? SignatureRange()
    {
        if (Signatures.Block(signature) is not { } block) return null;
        return Find(block);
    }

    /// <summary>Where a signature block sits in the editor, with or without its pictures.</summary>
    private (int Start, int End)? Find(string block)
    {
        var (text, map, _) = SignatureText.Visible(editor);
        // The editor marks line breaks with '\r', so the block's '\n' breaks are converted before
        // searching.
        var needle = block.Replace('\n', '\r');
        var at = text.IndexOf(needle, StringComparison.Ordinal);
        if (at < 0)
        {
            needle = Signatures.WithoutPictures(needle);
            at = text.IndexOf(needle, StringComparison.Ordinal);
        }
        // An empty needle would match at position 0 and produce a range that makes no sense, so it
        // counts as not found.
        if (at < 0 || needle.Length == 0) return null;
        // map turns positions in the visible text into editor positions. The end is one past the
        // last matched character: a match of 5 characters at visible 10 to 14 ends at map[14] + 1.
        return (map[at], map[at + needle.Length - 1] + 1);
    }

    /// <summary>Where the signature block begins, when there is one.</summary>
    private int? SignatureStart() => SignatureRange() is var (start, _) ? start : null;

    /// <summary>The text being written (no signature), for the AI and the draft.</summary>
    private string WrittenText()
    {
        var (text, map, _) = SignatureText.Visible(editor);
        var end = text.Length;
        if (SignatureStart() is { } start)
        {
            // The first visible character at or past the signature's editor position marks where
            // the writing ends.
            end = Array.FindIndex(map, i => i >= start);
            end = end < 0 ? text.Length : Math.Min(end, text.Length);
        }
        // Pictures are not text, so their marks are dropped.
        return Signatures.WithoutPictures(text[..end]).Replace("\r\n", "\n").Replace('\r', '\n').TrimEnd('\n', ' ');
    }

    /// <summary>Where the writing ends, before any signature.</summary>
    private int WrittenEnd()
    {
        var src = EditorAll();
        int last;
        if (SignatureStart() is { } start) last = start;
        else last = src.TrimEnd('\r').Length;
        while (last > 0 && src[last - 1] == '\r') last--;
        return last;
    }

    /// <summary>Replaces what was written, leaving the signature, and puts the
    /// cursor at the end of the new text.</summary>
    private void ReplaceWritten(string text)
    {
        var range = editor.Document.GetRange(0, WrittenEnd());
        // Line breaks are normalized to the editor's '\r'.
        range.SetText(TextSetOptions.None, text.Replace("\r\n", "\r").Replace('\n', '\r'));
        editor.Document.Selection.SetRange(range.EndPosition, range.EndPosition);
    }

    /// <summary>Puts the chosen signature at the foot of the body, the way
    /// Outlook's signature menu does.</summary>
    private void SetUpSignature()
    {
        // Removed before adding, so setting up twice does not subscribe twice.
        Signatures.Changed -= OnSignaturesChanged;
        Signatures.Changed += OnSignaturesChanged;
        // The handler is detached on close, so the event holds no reference to a closed window.
        Closed += (_, _) => Signatures.Changed -= OnSignaturesChanged;
        switch (request)
        {
            case ComposeRequest.EditDraft or ComposeRequest.FromOutbox:
                // The draft and the outbox item were saved with the signature
                // already in the body, so it is found there rather than added.
                if (Signatures.Found(SignatureText.Visible(editor).Text.Replace('\r', '\n'), fromAccountId) is { } saved)
                {
                    signature = saved;
                    // A draft is saved without its media, so the reopened copy
                    // is re-inserted from the live list, picture and all.
                    if (request is ComposeRequest.EditDraft && Signatures.Block(saved) is { } block &&
                        Find(Signatures.WithoutPictures(block)) is var (draftStart, draftEnd))
                    {
                        editor.Document.GetRange(draftStart, draftEnd).SetText(TextSetOptions.None, "");
                        // Inserted at the position of the old block, without leading breaks,
                        // because the breaks in front of it were kept.
                        PutSignature(saved, draftStart, false);
                    }
                }
                else
                {
                    // An outbox item with no markup, or one that was signed, gets
                    // the preferred signature back.
                    if (request is ComposeRequest.FromOutbox { Item: { } item } &&
                        (item.Html is null || item.Html.Contains("obdevel-signature", StringComparison.Ordinal)))
                        UseSignature(Signatures.Preferred(fromAccountId, IsReplyOrForward), force: true);
                }
                break;
            default:
                UseSignature(Signatures.Preferred(fromAccountId, IsReplyOrForward), force: true);
                // A new message starts with the cursor at the end of the writing, above the
                // signature.
                editor.Document.Selection.SetRange(WrittenEnd(), WrittenEnd());
                break;
        }
        DrawSignatureButton();
    }

    /// <summary>A signature changed elsewhere, from Settings or the Signatures button.</summary>
    private void OnSignaturesChanged(object? sender, Guid account) =>
        DispatcherQueue.TryEnqueue(DrawSignatureButton);

    /// <summary>Swaps the signature at the end of the body for `next`, leaving what
    /// was written.</summary>
    private void UseSignature(SavedSignature? next, bool force)
    {
        // A signature the writer deleted is not put back unless asked to.
        var range = SignatureRange();
        if (range == null && signature is not null && !force) return;
        var holding = isLoading;
        // isLoading keeps the removal and the insertion below from each counting as an edit. The
        // caller's value is restored afterwards.
        isLoading = true;
        if (range is var (removeStart, removeEnd))
        {
            var src = EditorAll();
            // Removes at most the two breaks in front of the signature, the pair PutSignature adds
            // with leadingBreaks, so the writer's own blank lines stay.
            while (removeStart > 0 && src[removeStart - 1] == '\r' &&
                   range.Value.Start - removeStart < 2) removeStart--;
            editor.Document.GetRange(removeStart, removeEnd).SetText(TextSetOptions.None, "");
        }
        signature = next;
        if (next is not null && Signatures.Block(next) is not null)
            PutSignature(next, WrittenEnd(), leadingBreaks: true);
        isLoading = holding;
        DrawSignatureButton();
        // A signature swap made by the writer counts as an edit and is autosaved. A swap made
        // while loading does not.
        if (!isLoading) Edited();
    }

    private void PutSignature(SavedSignature saved, int at, bool leadingBreaks)
    {
        var pieces = new List<SignaturePiece>
        {
            // Headed by the signature rule itself, one line down from the text,
            // so a signed message reads the same in every client.
            new() { Text = (leadingBreaks ? "\n\n" : "") + "-- \n" },
        };
        // Edges are trimmed as pieces rather than at the parser, so a signature
        // made of nothing but a picture keeps it.
        pieces.AddRange(TrimmedPieces(saved.Pieces));
        signatureText.Insert(editor, at, pieces);
    }

    /// <summary>Copies of the pieces with blank text trimmed off both ends;
    /// pictures and dividers stay.</summary>
    private static IEnumerable<SignaturePiece> TrimmedPieces(List<SignaturePiece> pieces)
    {
        // The pieces are copied so that trimming never changes the saved signature.
        var list = pieces.Select(p => p.Copy()).ToList();
        // Leading pieces that are blank text are dropped. The first remaining text piece then has
        // its leading whitespace trimmed.
        while (list.Count > 0 && list[0].Picture == null && !list[0].IsDivider && list[0].Text.Trim().Length == 0)
            list.RemoveAt(0);
        if (list.Count > 0 && list[0].Picture == null && !list[0].IsDivider)
            list[0].Text = list[0].Text.TrimStart();
        // The same trimming is applied at the end of the list. A picture or divider always stops
        // the trimming, so it is never removed.
        while (list.Count > 0 && list[^1].Picture == null && !list[^1].IsDivider && list[^1].Text.Trim().Length == 0)
            list.RemoveAt(list.Count - 1);
        if (list.Count > 0 && list[^1].Picture == null && !list[^1].IsDivider)
            list[^1].Text = list[^1].Text.TrimEnd();
        return list;
    }

    /// <summary>A change of account swaps in that account's signature, unless the
    /// writer took the signature out.</summary>
    private void AccountChanged()
    {
        var preferred = Signatures.Preferred(fromAccountId, IsReplyOrForward);
        // The preferred one can be a fresh copy, so what it puts in is compared,
        // not the copy itself.
        if (preferred?.Id == signature?.Id &&
            Signatures.Block(preferred) == Signatures.Block(signature)) return;
        // force is false, so a signature the writer deleted stays deleted after an account change.
        UseSignature(preferred, force: false);
    }

    /// <summary>The written text and its HTML, the signature's included. The
    /// signature chosen under the From line travels as markup, and its pictures
    /// go as attachments marked to display inline.</summary>
    private (RichText.Written Body, string Plain, List<OutgoingAttachment> Attachments) ReadWithSignature()
    {
        if (SignatureStart() is int start && signature is not null)
        {
            // The writing stops where the signature starts, so the HTML, the plain
            // text, and every break around them are one read of the writing and
            // cannot disagree.
            var written = RichText.Read(editor, WrittenEnd());
            var (sigHtml, atts, sigPlain) = Signatures.Sending(signature);
            // With nothing written, the plain text is the signature alone, without leading blank
            // lines.
            var plain = written.IsEmpty ? sigPlain : written.Plain + "\n\n" + sigPlain;
            var html = written.Html + Signatures.HtmlBlock(sigHtml);
            // The third item is the writing's plain text without the signature. Build ignores it.
            return (new RichText.Written(plain, html, written.IsEmpty), written.Plain, atts);
        }
        var body = RichText.Read(editor);
        return (body, body.Plain, new List<OutgoingAttachment>());
    }

    private PlainButton SignatureButton()
    {
        // A plain floating pill, like Attach beside it, so the pair sit in
        // one row.
        signatureButton = new PlainButton(false);
        DrawSignatureButton();
        return signatureButton;
    }
}
