using System;
using System.Linq;
using System.Threading.Tasks;
using Obdevel.Platform;
using Obdevel.Platform.AI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using WinRT.Interop;
using static Obdevel.Onboarding.Ui;

namespace Obdevel.Mail;

internal sealed partial class AIChatView : UserControl
{
#if false // second copy; Starter (AIChatView.WaitingCards.cs) and Key (AIChatView.Messages.cs) are built
    /// A pinned start prompt.
    private sealed partial record Starter
    {
        public string Prompt { get; init; }
        public string Icon { get; init; }
        public Windows.UI.Color Tint { get; init; }
    }

    private enum Key { Confirm, SendNow, Cancel }
#endif

#if false // second copy; WorkingLabel's Tick (AIChatView.Messages.cs) is built
    /// Refreshes the working row: the mark, the cycling word and the elapsed time with the
    /// output token count, or the waiting state while a reply is asked of the user.
    void UpdateWorkingRow(TextBlock mark, TextBlock word, TextBlock stats, bool isWaiting)
    {
        // With no start time the elapsed time stays zero, which keeps the mark and word on their
        // first entries.
        var elapsed = chat.RespondingSince is { } since ? (DateTimeOffset.Now - since).TotalSeconds : 0d;
        if (isWaiting)
        {
            mark.Text = "·";
            word.Text = "Waiting for you";
            word.Foreground = Brush(Secondary);
        }
        else
        {
            // Advances eight marks per second; the modulo wraps the index, so at 2.5 s with ten
            // marks it shows mark 0.
            mark.Text = Marks[(int)(elapsed * 8) % Marks.Length];
            // The word changes every four seconds, offset by workingStart so each run can begin on
            // a different word.
            word.Text = Words[(workingStart + (int)(elapsed / 4)) % Words.Length] + "…";
            // Phase runs 0 to 1 over a 2.2 s cycle; the sine lifts opacity from 0.75 to 1 and back
            // in the first half.
            var phase = elapsed % 2.2 / 2.2;
            word.Foreground = Brush(White(0.75 + 0.25 * Math.Max(0d, Math.Sin(phase * Math.PI))));
        }
        var tokens = chat.LiveOutputTokens > 0 ? " · ↓ " + TokenCount(chat.LiveOutputTokens) + " tokens" : "";
        stats.Text = "(" + Time(elapsed) + tokens + ")";
    }
#endif

    /// Opens or closes an e-mail list and redraws the message that holds it.
    void ToggleEmailList(Guid partId)
    {
        // Remove reports whether the id was open, so one set serves as the toggle.
        if (!openEmailLists.Remove(partId))
            openEmailLists.Add(partId);
        // Bumping the owning message's version lets Sync redraw only that message; an unknown id
        // just redraws.
        var owner = chat.Messages.LastOrDefault(m => m.Parts.Any(p => p.Id == partId));
        if (owner is not null)
            owner.Version++;
        Sync();
    }

    void ScrollToBottom() =>
        transcript.ChangeView(null, transcript.ScrollableHeight, null, true);

    // The Compose account scope.
    bool InScope(MailAccount account) => accountScope is { } scope && account.Id == scope;

    static void HoverCapsule(Border capsule, bool hovering) =>
        capsule.Background = Brush(White(hovering ? 0.1 : 0.07));

    void AddScopeItem(MenuFlyout menu, string title, Guid? id)
    {
        var item = new ToggleMenuFlyoutItem { Text = title, IsChecked = accountScope == id };
        item.Click += (_, _) =>
        {
            accountScope = id;
            DrawControls();
        };
        menu.Items.Add(item);
    }

    /// Lets the user pick files to attach, up to five in all.
    async Task PickFilesAsync()
    {
        // A reply in progress or five attached files blocks the picker.
        if (chat.IsResponding || files.Count >= 5) return;
        var picker = new FileOpenPicker();
        foreach (var extension in ChatAttachments.Extensions)
            picker.FileTypeFilter.Add(extension);
        // A desktop app must give the picker its window handle before showing it.
        InitializeWithWindow.Initialize(picker, MainWindow.Handle);
        var picked = await picker.PickMultipleFilesAsync();
        foreach (var file in picked)
        {
            // The cap is checked again per file, since one pick may return more than the remaining
            // room.
            if (files.Count >= 5) break;
            try
            {
                var buffer = await FileIO.ReadBufferAsync(file);
                var bytes = new byte[(int)buffer.Length];
                using (var reader = DataReader.FromBuffer(buffer))
                    reader.ReadBytes(bytes);
                var attachment = ChatAttachments.Load(file.Name, bytes);
                // Files that Load rejects, or that fail to read, are skipped without notice.
                if (attachment is not null)
                    files.Add(attachment);
            }
            catch (Exception)
            {
            }
        }
        DrawFiles();
        DrawSend();
        field.Focus(FocusState.Programmatic);
    }
}
