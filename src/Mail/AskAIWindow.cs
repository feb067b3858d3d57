/*
 * AskAIWindow is a single-instance window that hosts an AIChat in an AIChatView, with an optional
 * sidebar listing archived chats. The static open field holds the one instance. Show creates or
 * raises it, Request and Toggle route hotkey presses between this window and a caller-supplied
 * action, and Closed clears the field and drops subscriptions. Settings, archive and chat change
 * events are posted to the window's dispatcher and run Apply or DrawChats. OpenEmailContext,
 * handed to the chat view, builds a text context from the message the host reports through
 * OpenMessage.
 */
using Obdevel.Onboarding;
using Obdevel.Platform;
using Obdevel.Platform.AI;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Input;
using Windows.System;
using Microsoft.UI.Xaml.Media;
using WinRT.Interop;

namespace Obdevel.Mail;

/// The Ask AI window: the global hotkey's home, also reachable from the tray menu.
sealed class AskAIWindow : Window
{
    /// <summary>
    /// The constructor is private, so Show is the only way a window gets created and stored in
    /// open.
    /// </summary>
    AskAIWindow()
    {
        Title = "Ask AI";
        hwnd = WindowNative.GetWindowHandle(this);
        AppWindow.SetIcon(System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "Obdevel.ico"));
        ThemeResources.Follow(this, hwnd, root, ThemeResources.RecolorsInPlace(root));
        WindowChrome.ResizeContent(AppWindow, hwnd, 900, 680);
        WindowChrome.Center(AppWindow);

        // An Auto column sizes to the sidebar, so collapsing the sidebar gives the chat the full
        // width.
        root.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        root.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        sidebar = new()
        {
            Width = 220, Content = chatList, Padding = new(8, 10, 8, 10),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        root.Children.Add(sidebar);
        var column = new AIChatView(chat, false, false)
        {
            Margin = new(0, 4, 4, 4), MainWindowEmail = OpenEmailContext,
        };
        Grid.SetColumn(column, 1);
        root.Children.Add(column);
        Content = root;

        // The handlers queue their work on the window's dispatcher rather than running on the
        // raising thread. chat.Changed also redraws the list, so the bold current row follows the
        // open chat.
        EventHandler changed = (_, _) => DispatcherQueue.TryEnqueue(Apply);
        EventHandler listChanged = (_, _) => DispatcherQueue.TryEnqueue(DrawChats);
        AskAISettings.Changed += changed;
        AIChatArchive.Changed += listChanged;
        chat.Changed += listChanged;
        Closed += (_, _) =>
        {
            AskAISettings.Changed -= changed;
            AIChatArchive.Changed -= listChanged;
            chat.Changed -= listChanged;
            chat.Stop(true);
            // Clearing open lets the next Show build a fresh window instead of activating a closed
            // one.
            open = null;
        };
        Apply();
    }

    /// Opens the window, or brings the open one forward.
    public static void Show()
    {
        open ??= new();
        open.Activate();
        WindowChrome.BringToFront(open.AppWindow, open.hwnd);
    }

    /// Shows the window for a hotkey press when the setting asks for it or Control is held;
    /// otherwise the press does its usual work.
    public static void Request(Action inMain)
    {
        // Holding Control during the press opens the window even when the setting is off.
        bool bypass = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control)
            .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
        if (AskAISettings.OpensWindow || bypass) { Show(); return; }
        inMain();
    }

    /// Toggling for the hotkey: with the setting on, a press closes the open window.
    public static void Toggle(Action inMain)
    {
        // The press closes the window only when the setting is on. Otherwise it goes through
        // Request: with the setting off and Control held, an open window is brought forward.
        if (AskAISettings.OpensWindow && open != null) { open.Close(); return; }
        Request(inMain);
    }

    /// Follows the Ask AI settings: floating on top and the sidebar's visibility.
    void Apply()
    {
        // IsAlwaysOnTop is set only when the presenter is an OverlappedPresenter.
        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.IsAlwaysOnTop = AskAISettings.Floats;
        }
        sidebar.Visibility = AskAISettings.ShowsSidebar ? Visibility.Visible : Visibility.Collapsed;
        DrawChats();
    }

    void DrawChats()
    {
        // The hidden list is not rebuilt. Apply calls this right after showing the sidebar, so the
        // list catches up when the setting is turned on.
        if (!AskAISettings.ShowsSidebar)
        {
            return;
        }
        // The whole list is rebuilt from the archive on every change.
        chatList.Children.Clear();
        var heading = Ui.Text("Chats", 12, FontWeights.SemiBold, Ui.Secondary);
        heading.Margin = new(8, 0, 8, 6);
        chatList.Children.Add(heading);
        var saved = AIChatArchive.List();
        if (saved.Count == 0)
        {
            var empty = Ui.Text("No Earlier Chats", 13, color: Ui.Tertiary);
            empty.Margin = new(8, 0, 8, 0);
            chatList.Children.Add(empty);
        }
        // At most the first 100 archived chats are shown.
        foreach (var chatSummary in saved.Take(100))
        {
            // The id is captured per row, while chat.Id is read each time a row draws or is
            // clicked, so highlighting follows whichever chat is open then.
            var id = chatSummary.Id;
            var row = new StackPanel { Spacing = 1, Padding = new(8, 6, 8, 6) };
            var title = Ui.Text(chatSummary.Title, 13,
                id == chat.Id ? FontWeights.SemiBold : FontWeights.Normal);
            title.TextTrimming = TextTrimming.CharacterEllipsis;
            row.Children.Add(title);
            row.Children.Add(Ui.Text(
                chatSummary.Updated.LocalDateTime.ToString("g", System.Globalization.CultureInfo.CurrentCulture),
                11, color: Ui.Tertiary));
            // The open chat's row is highlighted, and a row lightens under the pointer.
            var face = new Border { CornerRadius = new(8), Child = row };
            var item = new PlainButton(false) { Content = face, HorizontalAlignment = HorizontalAlignment.Stretch };
            item.Draw = (hovering, _, _) =>
                face.Background = Ui.Brush(Ui.White(id == chat.Id ? 0.1 : (hovering ? 0.05 : 0)));
            item.Click += (_, _) =>
            {
                // Clicking the open chat does nothing, and nothing happens if the archive returns
                // no chat for the id.
                if (id != chat.Id && AIChatArchive.Load(id) is { } loaded)
                {
                    chat.Open(loaded);
                }
            };
            chatList.Children.Add(item);
        }
    }

    /// Fetches the message currently being read in the main window, body included.
    static async Task<AIEmailContext?> OpenEmailContext()
    {
        // The result is null when no host delegate is set, no message is open, or its account is
        // not found.
        var message = OpenMessage?.Invoke();
        var account = message is null ? null
            : AccountStore.Shared.Accounts.FirstOrDefault(a => a.Id == message.AccountId);
        if (account is null)
        {
            return null;
        }
        string body;
        try
        {
            // If fetching or parsing the raw message throws, the context falls back to the
            // message's snippet.
            var raw = await MessageStore.Shared.Raw(account, message);
            body = await Task.Run(() =>
                Compose.ComposeWindow.Readable(Compose.ComposeWindow.TextOf(MimeMessage.Parse(raw))).Trim());
        }
        catch (Exception) { body = message.Snippet; }
        // The body is capped at 12000 characters; a 20000-character body keeps only its first
        // 12000.
        if (body.Length > 12000)
        {
            body = body[..12000];
        }
        string who = string.IsNullOrWhiteSpace(message.From.Name) ? message.From.Email
                     : $"{message.From.Name} <{message.From.Email}>";
        // The context lists the encoded id, subject, sender, and date and time in the current
        // culture, then a blank line and the body. The same encoded id is passed as the context's
        // first value.
        string text = $"This question is about an email they received.\nId: {MailToolbox.EncodeId(message)}\n" +
            $"Subject: {message.Subject}\nFrom: {who}\n" +
            $"Date: {message.Date.LocalDateTime.ToString("D", System.Globalization.CultureInfo.CurrentCulture)} " +
            $"{message.Date.LocalDateTime.ToString("t", System.Globalization.CultureInfo.CurrentCulture)}\n\n{body}";
        return new(MailToolbox.EncodeId(message), message.Subject, text);
    }

    /// Supplies the message open in the main window, so the window can bring the mail in.
    public static Func<MessageSummary?>? OpenMessage { get; set; }

    static AskAIWindow? open;

    readonly nint hwnd;
    readonly AIChat chat = new();
    readonly Grid root = new() { Background = Ui.Brush(MailRail.Chrome) };
    readonly StackPanel chatList = new() { Spacing = 2 };
    readonly ScrollViewer sidebar;
}
