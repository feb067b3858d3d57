using System.Net;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Obdevel.Platform.AI;
using UI = Obdevel.Onboarding.Ui;

namespace Obdevel.Compose;

/// <summary>The window's core: one window per request, the parts the other pieces draw into,
/// and the loading of what the request brings.</summary>
internal sealed partial class ComposeWindow : Window
{
    const double Margin = 16;

    readonly ComposeRequest request;
    readonly nint hwnd;
    readonly Grid root = new();
    readonly TextBlock titleText, draftStatus;
    readonly RecipientField to = new("To"), cc = new("Cc"), bcc = new("Bcc");
    readonly TextBox subject = new() { PlaceholderText = "Subject" };
    readonly RichEditBox editor = new()
    {
        AcceptsReturn = true,
        TextWrapping = TextWrapping.Wrap,
        FontSize = 14,
        MinHeight = 160,
        IsSpellCheckEnabled = true,
        Padding = new Thickness(Margin, 12, Margin, 12),
    };
    readonly SignatureText signatureText = new() { DefaultColor = UI.Primary };
    SavedSignature? signature;
    readonly FrameworkElement ccRow, bccRow, attachmentHost, formattingBar, sendingOverlay;
    readonly StackPanel revealButtons = new() { Orientation = Orientation.Horizontal, Spacing = 4 };
    readonly StackPanel attachmentRow = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
    readonly StackPanel quoteHost = new() { Padding = new Thickness(Margin, 0, Margin, 16) };
    readonly ScrollViewer messageScroll = new();
    readonly ContentControl aiHost = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(12, 6, 12, 0) };
    readonly PlainButton fromButton = new(false), sendButton;
    PlainButton? aiButton, signatureButton;
    ComposeAIBar? aiBar;
    readonly DispatcherQueueTimer autosave;
    readonly List<OutgoingAttachment> attachments = [];
    Guid? fromAccountId;
    ReplyContext? replyContext;
    string? quoteHtml, quoteText, inReplyTo;
    string messageId;
    List<string> references = [];
    (string Path, long Uid)? answering;
    bool hasSavedDraft, isDirty, isFinished, isLoading = true, isSavingDraft, isSaveQueued, isClosed;

    /// <summary>The account the message goes from, while it is still set up.</summary>
    MailAccount? Account => AccountStore.Shared.Accounts.FirstOrDefault(a => a.Id == fromAccountId);

    /// <summary>Opens a window for the request and keeps it in Open until it closes.</summary>
    internal static void Show(ComposeRequest request)
    {
        // The window goes into Open before it is activated, so it is listed there from the moment
        // it can be seen.
        var window = new ComposeWindow(request);
        Open.Add(window);
        window.Activate();
    }

    ComposeWindow(ComposeRequest request)
    {
        this.request = request;
        // The handle is taken once here; the signature bar further down reads it through a
        // callback.
        hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
        ExtendsContentIntoTitleBar = true;
        AppWindow.Resize(new Windows.Graphics.SizeInt32(760, 820));
        // A reply, forward, draft or outbox item sets its own account once it loads.
        fromAccountId = (request as ComposeRequest.New)?.AccountId ?? (request as ComposeRequest.Mailto)?.AccountId
            ?? AccountStore.Shared.Accounts.FirstOrDefault()?.Id;
        // The Message-ID is made before Load runs, so it uses the address of the account picked
        // above, not the one a reply or draft sets later.
        messageId = new OutgoingMessage(new("", Account?.Email ?? "")).MessageId;

        StripChrome(editor);
        UI.Plain(subject, 14);
        titleText = UI.Text("New Message", 13, color: UI.Secondary);
        titleText.HorizontalAlignment = HorizontalAlignment.Center;
        titleText.VerticalAlignment = VerticalAlignment.Center;
        draftStatus = UI.Text("", 12, color: UI.Tertiary);
        draftStatus.HorizontalAlignment = HorizontalAlignment.Right;
        draftStatus.VerticalAlignment = VerticalAlignment.Center;
        draftStatus.Margin = new Thickness(0, 0, Margin, 0);
        var titleBar = new Grid { Height = 36, Background = UI.Brush(Microsoft.UI.Colors.Transparent), Children = { titleText, draftStatus } };

        ccRow = FieldRow("Cc", cc);
        bccRow = FieldRow("Bcc", bcc);
        // Cc and Bcc start hidden; a reply that brings Cc addresses shows its row once it loads.
        ccRow.Visibility = bccRow.Visibility = Visibility.Collapsed;
        var toLine = new Grid { ColumnSpacing = 8 };
        toLine.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        toLine.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        revealButtons.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(revealButtons, 1);
        toLine.Children.Add(to);
        toLine.Children.Add(revealButtons);
        formattingBar = FormattingBar();
        // The setting is read once, when the window opens.
        formattingBar.Visibility = AppSettings.GetBool("compose.showsFormatting") ? Visibility.Visible : Visibility.Collapsed;
        var head = new StackPanel
        {
            Children = { FieldRow("From", fromButton), Hairline(), FieldRow("To", toLine), ccRow, bccRow,
                         FieldRow("Subject", subject), Hairline(), formattingBar, aiHost },
        };
        messageScroll.Content = new StackPanel { Children = { editor, quoteHost } };
        attachmentHost = new ScrollViewer
        {
            Content = attachmentRow,
            Padding = new Thickness(12, 6, 12, 0),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollMode = ScrollMode.Enabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollMode = ScrollMode.Disabled,
            Visibility = Visibility.Collapsed,
        };
        sendButton = SendButton();
        sendingOverlay = new Grid
        {
            Background = UI.Brush(Windows.UI.Color.FromArgb(96, 0, 0, 0)),
            Visibility = Visibility.Collapsed,
            Children = { new ProgressRing { IsActive = true, Width = 28, Height = 28 } },
        };

        root.Background = UI.Brush(Look.Reader);
        root.RequestedTheme = Look.ElementTheme;
        // The order of this array is the order of the grid rows.
        var parts = new FrameworkElement[] { titleBar, head, messageScroll, attachmentHost, BottomBar() };
        for (var row = 0; row < parts.Length; row++)
        {
            // Row 2, the message, takes all the height left over; every other row sizes to its
            // content.
            root.RowDefinitions.Add(new RowDefinition { Height = row == 2 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
            Grid.SetRow(parts[row], row);
            root.Children.Add(parts[row]);
        }
        // Added last and spanning every row, so the overlay covers the whole window above all
        // other parts.
        Grid.SetRowSpan(sendingOverlay, parts.Length);
        root.Children.Add(sendingOverlay);
        Content = root;
        // With the content extended into the title bar, this grid becomes the area that drags the
        // window.
        SetTitleBar(titleBar);

        autosave = DispatcherQueue.CreateTimer();
        autosave.Interval = TimeSpan.FromSeconds(3);
        // One-shot: a tick saves once and the timer stays stopped until it is started again.
        autosave.IsRepeating = false;
        // The save is started without being awaited, so the tick returns at once.
        autosave.Tick += (_, _) => _ = SaveDraft();
        foreach (var field in new[] { to, cc, bcc })
        {
            field.Changed += (_, _) => { UpdateSendState(); Edited(); };
            field.MoveRequested += (_, moved) => MoveRecipient(moved.Address, moved.Field);
        }
        subject.TextChanged += (_, _) => { UpdateTitle(); Edited(); };
        editor.TextChanged += (_, _) => Edited();
        editor.Paste += OnEditorPaste;
        AddShortcuts();
        // The slash commands of an email: rich text and links, without pictures or dividers.
        TypingMenu.Attach(editor, new SignatureFormatBar(editor, signatureText, () => root.XamlRoot, () => hwnd, Edited),
            SlashCommands.Email, false);
        Closed += OnClosed;
        // Drawn now for the request's first account, and drawn again after Load, which may change
        // the account.
        DrawFrom();
        DrawRevealButtons();
        UpdateTitle();
        UpdateSendState();
        // Not awaited: the constructor returns before a reply, forward or draft has loaded, and
        // isLoading stays true until Load ends.
        _ = Load();
    }

    /// <summary>Fills the window from its request, then puts in the signature.</summary>
    async Task Load()
    {
        try
        {
            switch (request)
            {
                case ComposeRequest.Reply reply: await PrepareReply(reply.Message, reply.All, reply.Text); break;
                case ComposeRequest.Forward forward: await PrepareForward(forward.Message); break;
                case ComposeRequest.EditDraft draft: await PrepareDraft(draft.Message); break;
                case ComposeRequest.Mailto mailto: ApplyMailto(mailto.Link); break;
                case ComposeRequest.FromOutbox outbox: Restore(outbox.Item); break;
            }
        }
        catch (Exception e)
        {
            // An account error shows its own message; any other failure shows a general one.
            // Either way the window stays open and is drawn below.
            await Alert("Couldn't Open the Email", e is AccountException ? e.Message : "It couldn't be downloaded.");
        }
        // These steps run whether or not loading failed.
        DrawFrom();
        DrawRevealButtons();
        DrawAttachments();
        SetUpSignature();
        UpdateTitle();
        UpdateSendState();
        // Cleared only after the fields and signature are in place.
        isLoading = false;
        // With no recipient yet, focus goes to To; otherwise it goes to the body.
        if (to.Addresses.Count == 0) to.FocusField();
        else editor.Focus(FocusState.Programmatic);
    }

    async Task PrepareReply(MessageSummary message, bool all, string? text)
    {
        // A reply goes out from the account the message came to, with the original quoted below
        // and the thread kept.
        fromAccountId = message.AccountId;
        var (mime, account) = await Original(message);
        replyContext = ComposeWindow.ContextOf(message, mime, forwarding: false);
        var (replyTo, replyCc) = ReplyRecipients(message, mime, account, all);
        to.Add(replyTo);
        cc.Add(replyCc);
        // The Cc row is shown only when the reply added Cc addresses.
        ccRow.Visibility = cc.Addresses.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        subject.Text = ComposeWindow.Prefixed("Re:", message.Subject);
        (quoteText, quoteHtml) = ReplyQuote(message, mime);
        inReplyTo = message.MessageId;
        // The list is replaced by the original's references rather than added to.
        references = ComposeWindow.ReferencesOf(mime);
        // The answered message goes last, after the thread's existing references.
        if (message.MessageId is not null) references.Add(message.MessageId);
        // The mailbox and UID of the message this reply answers.
        answering = (message.MailboxPath, message.Uid);
        if (text is not null)
            editor.Document.SetText(TextSetOptions.None, text.Replace("\r\n", "\r").Replace('\n', '\r'));
        ShowQuote();
    }

    /// <summary>The original under a reply: "On …, … wrote:" and each line after "> ", and the
    /// same as HTML in a cited blockquote.</summary>
    internal static (string Text, string Html) ReplyQuote(MessageSummary message, MimeMessage mime)
    {
        var intro = QuoteIntro(message);
        // Blank lines get a bare ">" with no trailing space.
        var text = intro + "\n" + string.Join("\n", Readable(TextOf(mime)).Split('\n').Select(l => l.Length == 0 ? ">" : "> " + l));
        // Only the intro is HTML-encoded; the body HTML goes into the blockquote as it is.
        var html = "<div class=\"obdevel-quote\">" + WebUtility.HtmlEncode(intro)
            + "<br><blockquote type=\"cite\" style=\"margin:0 0 0 .8ex;border-left:1px solid #ccc;padding-left:1ex\">"
            + BodyHtml(mime) + "</blockquote></div>";
        return (text, html);
    }

    /// <summary>What the AI bar is told about the message being answered or forwarded.</summary>
    internal static ReplyContext ContextOf(MessageSummary message, MimeMessage mime, bool forwarding)
    {
        // A blank or whitespace-only name counts as no name, so the sender is shown by address
        // alone. The sender address is lowercased.
        var named = !string.IsNullOrWhiteSpace(message.From.Name);
        return new(named ? $"{message.From.Name} <{message.From.Email}>" : message.From.Email,
            named ? message.From.Name : message.From.Email, message.Subject, Readable(TextOf(mime)),
            IsForward: forwarding, SenderEmail: message.From.Email.ToLowerInvariant());
    }
}
