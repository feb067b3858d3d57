/*
 * An inline reply area for the open message that redraws itself as action pills, an AI suggestion
 * card, or a rich-text reply box, depending on whether it is open, whether a suggestion was picked
 * and what the writer reports. SetMessage parks the current reply in a static dictionary keyed by
 * account, mailbox and UID, restores any reply parked for the new message, and then StartAI resets
 * the writer and may ask for suggestions. Prepare downloads and parses the original email once per
 * message, and Recompute derives the To and Cc lists from it. Build combines the editor text,
 * signature, quote and threading headers into an outgoing message that Send, KeepUnsent and
 * OpenInWindow all use. Draw clears the host and rebuilds it from the fields each time, and the
 * writer's Changed event queues a Draw on the UI thread.
 */
namespace Obdevel.Compose;

using System;
using System.Threading.Tasks;
using Windows.UI;
using ColorHelper = Microsoft.UI.ColorHelper;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using System.Collections.Generic;
using System.Linq;
using Platform;
using Platform.AI;
using Onboarding;

/// <summary>An inline reply for the open message, in the same place its replies appear.</summary>
internal sealed class ReplyBox : UserControl
{
    /// <summary>
    /// Raised once a reply has been delivered or queued in the outbox, and again when the Undo
    /// banner takes a queued reply back out.
    /// </summary>
    public event EventHandler? Sent;
    /// <summary>
    /// Carries a message plus an error flag. It is raised when a file can't be read or would push
    /// the attachments past the 25 MB cap.
    /// </summary>
    public event EventHandler<(string Message, bool Error)>? Notice;
    /// <summary>
    /// Title of the last row in the suggestion list, which writes a reply by hand. When
    /// pickedSuggestion holds this exact string, the card header reads "Your reply" instead of the
    /// title.
    /// </summary>
    private const string OwnReply = "Type your own";

    /// <summary>
    /// Unsent replies, so going to another message and back doesn't lose them the way a window's closing confirm
    /// protects a written message.
    /// </summary>
    private static readonly Dictionary<string, Kept> Unsent = [];

    /// <summary>
    /// Static, so it is shared by every reply box. Send appends one entry per reply, carrying its
    /// outbox item id, and the Undo callback removes the entries with that id.
    /// </summary>
    public static List<SentReply> SentReplies { get; } = [];

    /// <summary>
    /// Loaded asynchronously by StartAI for the sending account. While it is null, writes use
    /// VoiceProfile.Empty for that account.
    /// </summary>
    private VoiceProfile? voice;

    /// <summary>Whether the card was closed for this message, restored like an unsent reply.</summary>
    private bool dismissedSuggestions;
    /// <summary>Whether the open reply is a suggestion being written out, so a message reloading restores it.</summary>
    private bool hasReplied;
    /// <summary>
    /// Title of the suggestion being written out, or OwnReply. While it is set and the box is open,
    /// Draw wraps the reply box in the AI card instead of showing it bare.
    /// </summary>
    private string? pickedSuggestion;
    /// <summary>
    /// Set by the Write with AI panel's close icon. Close and StartAI clear it, so reopening the
    /// reply brings the panel back.
    /// </summary>
    private bool hidesWriteWithAI;
    /// <summary>
    /// The last suggestion list drawn, joined with newlines. The rows animate in only when a redraw
    /// shows a different list, so redraws of the same list don't replay the entrance.
    /// </summary>
    private string? shownSuggestions;
    /// <summary>
    /// The Grid that currently holds the shared instruction TextBox. A XAML element can only have
    /// one parent, so the box has to be removed from this row before it is added to a new one.
    /// </summary>
    private Grid? instructionRow;
    /// <summary>
    /// The Write link in the most recently built panel. The instruction's TextChanged handler
    /// toggles its visibility without a full redraw.
    /// </summary>
    private PlainButton? writeButton;
    /// <summary>
    /// Replaced on every StartAI through AttachWriter, so each message starts with no suggestions
    /// and no writer state.
    /// </summary>
    private ReplyWriter writer = new();
    /// <summary>
    /// Reused across redraws, which keeps typed instructions while Draw rebuilds the panel around
    /// it.
    /// </summary>
    private readonly TextBox instruction = new();
    private readonly Grid host = new();
    /// <summary>
    /// Created once and moved between rebuilt panels, so its document, and with it the reply,
    /// survives every Draw.
    /// </summary>
    private readonly RichEditBox editor = new();
    private readonly TextBlock placeholder = Ui.Text("Write your reply…", 14, color: Ui.Tertiary);
    private readonly TextBlock error = Ui.Text("", 12, color: Ui.ErrorText);
    /// <summary>
    /// The editor and the placeholder share this grid's single cell, so the placeholder lies on top
    /// of the editor text.
    /// </summary>
    private readonly Grid editorArea = new() { Padding = new(16, 8, 16, 8) };
    private readonly Border formattingBar;
    private readonly Border attachmentArea = new() { Padding = new(16, 0, 16, 8) };
    private readonly Obdevel.Mail.WrapPanel attachmentRow = new() { Spacing = 8 };
    /// <summary>
    /// Replaced each time Box runs. DrawSend always restyles the newest circle, and it enables the
    /// button only once the circle sits inside one.
    /// </summary>
    private Border sendCircle = new() { Width = 32, Height = 32, CornerRadius = new(16) };
    /// <summary>
    /// The panel built by the previous Box call. Box empties it first, which frees the reused
    /// editor area, formatting bar, attachment area and error text from their old parent.
    /// </summary>
    private StackPanel? lastBox;
    /// <summary>
    /// The message being answered. While it is null, Draw shows nothing and most actions return
    /// early.
    /// </summary>
    private MessageSummary? message;
    /// <summary>
    /// Parsed original email, null until Prepare finishes for this message. Build, Context and
    /// Recompute all need it and do nothing without it.
    /// </summary>
    private MimeMessage? original;
    private MailAccount? originalAccount;
    /// <summary>
    /// The account the reply is sent from. It starts as the message's own account, can be changed
    /// from the From menu and is restored from a parked reply.
    /// </summary>
    private Guid? fromAccountId;
    /// <summary>
    /// Reply-all mode. Recompute passes it to ReplyRecipients, and Build and OpenInWindow drop Cc
    /// entirely when it is off.
    /// </summary>
    private bool all;
    private bool isOpen;
    private bool isSending;
    /// <summary>
    /// Set only while Prepare is downloading, so overlapping calls (open, pick, send) don't start a
    /// second download of the same email.
    /// </summary>
    private bool isPreparing;
    /// <summary>
    /// Whether a copy of this reply has been saved to Drafts. Later saves replace it, and
    /// discarding or emptying the reply removes it by messageId.
    /// </summary>
    private bool hasDraft;
    /// <summary>
    /// The reply's Message-ID. It is empty until Prepare creates one, and it is carried through
    /// parking so the same saved draft keeps being addressed.
    /// </summary>
    private string messageId = "";
    private readonly List<OutgoingAttachment> attachments = [];
    /// <summary>
    /// Filled by Recompute. Both stay empty until the email has been prepared, and until then the
    /// To chip shows the original sender.
    /// </summary>
    private List<MailAddress> to = [], cc = [];

    /// <summary>
    /// The reused editor is configured and wired once here. The host stays empty until SetMessage
    /// sets a message and draws.
    /// </summary>
    public ReplyBox()
    {
        // Nothing is tabbable until the cursor is in the box, so Tab in the email moves to the next message instead of
        // dumping the cursor here.
        IsTabStop = false;

        editor.Background = Ui.Brush(Microsoft.UI.Colors.Transparent);
        editor.BorderThickness = new(0);
        editor.FontSize = 14;
        editor.FontFamily = new("Segoe UI Variable Text, Segoe UI");
        editor.MinHeight = 72;
        editor.MaxHeight = 220;
        editor.AcceptsReturn = true;
        editor.TextWrapping = TextWrapping.Wrap;
        editor.IsSpellCheckEnabled = true;
        AutomationProperties.SetName(editor, "Reply");
        ComposeWindow.StripChrome(editor);
        // Keeps the placeholder and the send button in step with every edit without rebuilding the
        // whole box.
        editor.TextChanged += (_, _) => { placeholder.Visibility = IsEmpty ? Visibility.Visible : Visibility.Collapsed; DrawSend(); };
        // Files on the clipboard become attachments, and text is inserted unformatted. Any other
        // clipboard content falls through to the editor's own paste.
        editor.Paste += async (_, e) =>
        {
            var package = Windows.ApplicationModel.DataTransfer.Clipboard.GetContent();
            if (package.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems))
            {
                // Handled is set before the first await because the event has already returned by
                // the time the await resumes, and the default paste would run as well.
                e.Handled = true;

                foreach (var item in await package.GetStorageItemsAsync())
                    if (item is Windows.Storage.StorageFile file) await AttachFile(file);

                return;
            }

            // Pasting carries whatever style the source was in, so it's taken as plain text. Typing takes its style
            // from wherever the cursor is.
            if (package.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.Text))
            {
                e.Handled = true;
                var text = await package.GetTextAsync();
                // The rich edit document separates paragraphs with a lone \r, so CRLF is collapsed
                // first and stray LFs are converted after it. For example, "a\r\nb\nc" becomes
                // "a\rb\rc".
                editor.Document.Selection.TypeText(text.Replace("\r\n", "\r").Replace('\n', '\r'));
            }
        };

        // Ctrl+Enter sends, Escape closes the box.
        editor.PreviewKeyDown += (_, e) =>
        {
            // The Control key's state is read from the current thread's keyboard while the key
            // event is being handled, which tells Ctrl+Enter apart from a plain Enter that adds a
            // new line.
            var control = Microsoft.UI.Input.InputKeyboardSource
                .GetKeyStateForCurrentThread(Windows.System.VirtualKey.Control)
                .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);

            // Close keeps the text and the attachments, so Escape only hides the box, and the pill
            // row then offers Continue Reply.
            if (e.Key == Windows.System.VirtualKey.Escape) { Close(); e.Handled = true; return; }
            if (e.Key == Windows.System.VirtualKey.Enter && control) { Send(); e.Handled = true; }
        };

        // Built once and re-added to each new panel by Box, so its visibility setting carries over
        // across redraws.
        formattingBar = FormattingBar();

        // Clicks pass through the overlaid placeholder to the editor beneath it.
        placeholder.IsHitTestVisible = false;
        editorArea.Children.Add(editor);
        editorArea.Children.Add(placeholder);
        attachmentArea.Child = attachmentRow;
        error.TextWrapping = TextWrapping.Wrap;
        error.Margin = new(16, 0, 16, 6);

        Content = host;

        // Hooks up the instruction box and attaches the first writer before any message is set.
        InitAI();

        // Kept for when this message is shown again.
        Unloaded += (_, _) => KeepUnsent();
    }

    /// <summary>
    /// Attachments alone make a reply non-empty, so a reply carrying only a file can still be sent
    /// and is still parked.
    /// </summary>
    private bool IsEmpty
    {
        get
        {
            editor.Document.GetText(TextGetOptions.None, out string content);

            return content.Trim().Length == 0 && attachments.Count == 0;
        }
    }

    /// <summary>
    /// The account Guid in "N" format (32 hex digits, no hyphens), then the mailbox path and the
    /// UID. For example "{32 hex}/INBOX/42". Two messages share a key only when all three parts
    /// match.
    /// </summary>
    private static string KeyOf(MessageSummary message) => $"{message.AccountId:N}/{message.MailboxPath}/{message.Uid}";

    /// <summary>Shows the replies for another message and restores what was kept for it.</summary>
    public void SetMessage(MessageSummary? latest)
    {
        // Setting the same message again does nothing, so the open box, the writer and any
        // suggestions stay untouched.
        if (message is not null && latest is not null && KeyOf(message) == KeyOf(latest)) return;

        // The outgoing message's reply has to be parked before the fields below are reset, since
        // KeepUnsent reads them.
        KeepUnsent();

        message = latest;
        original = null;
        isOpen = false;
        attachments.Clear();
        error.Text = "";
        editor.Document.SetText(TextSetOptions.None, "");
        all = false;
        hasDraft = false;
        messageId = "";
        fromAccountId = latest?.AccountId;

        // Remove takes the entry out as it restores it, so a parked reply comes back only once.
        // Leaving the message again parks it afresh.
        if (latest is not null && Unsent.Remove(KeyOf(latest), out var kept))
        {
            // Loading the rich text before the cached raw email arrives, so restoring doesn't wait on a fetch: the
            // editor shows the text and the to line at once.
            editor.Document.SetText(TextSetOptions.FormatRtf, kept.Rtf);
            attachments.AddRange(kept.Attachments);
            all = kept.All;
            messageId = kept.MessageId;
            hasDraft = kept.HasDraft;
            // A parked reply with no sending account falls back to the message's own account.
            fromAccountId = kept.FromAccount ?? latest.AccountId;
        }

        Draw();
        // StartAI runs after the restore so its !IsEmpty check sees restored text and skips
        // suggestions for a reply already under way.
        StartAI();
    }

    /// <summary>Opens the reply box for the current message.</summary>
    public void Open(bool replyAll, MessageSummary? target = null)
    {
        // Asked with a specific email, so switching to it doesn't wait for the click to land before honoring it.
        if (target is not null && (message is null || KeyOf(target) != KeyOf(message))) SetMessage(target);
        // SetMessage may have been called with null, or never called, so the message is checked
        // after any switch.
        if (message is null) return;

        // Recipients are recomputed here only when the original is already parsed. Otherwise
        // Prepare's Recompute reads the new mode from all once the download finishes.
        if (all != replyAll && original is not null)
        {
            all = replyAll;
            Recompute();
        }

        all = replyAll;
        isOpen = true;
        Draw();
        // Not awaited: the box is drawn open right away, and focus moves to the editor once the
        // download and parse finish.
        _ = PrepareAndFocus();
    }

    private async Task PrepareAndFocus()
    {
        await Prepare();
        editor.Focus(FocusState.Programmatic);
    }

    /// <summary>Downloads the email and works out who the reply goes to, once per message.</summary>
    private async Task Prepare()
    {
        // Returns at once if the email is already parsed or a download is already running, so this
        // is a no-op after the first successful call for a message.
        if (message is null || original is not null || isPreparing) return;

        isPreparing = true;
        // The message is captured because the user can switch messages during the awaits below.
        var answering = message;

        try
        {
            var account = AccountStore.Shared.Accounts.FirstOrDefault(a => a.Id == answering.AccountId);
            if (account is null) return;

            var raw = await MessageStore.Shared.Raw(account, answering);
            // Parsing runs on the thread pool, so a large message doesn't block the UI thread.
            var body = await Task.Run(() => MimeMessage.Parse(raw));

            // The reader moved on while this was downloading, so the result is dropped. The early
            // return also skips the Draw at the end, though finally still clears isPreparing.
            if (message != answering) return;

            original = body;
            originalAccount = account;
            // A Message-ID is created only when none was restored, so a parked reply keeps its
            // own. The outgoing message is built here only for the ID it generates.
            if (messageId.Length == 0) messageId = new OutgoingMessage(new("", account.Email)).MessageId;
            Recompute();
        }
        catch (Exception exception)
        {
            // An account error's own message is shown as it is, and any other failure gets a
            // generic line. The Draw below then shows the text inside the box.
            error.Text = exception is AccountException account ? account.Message : "The email couldn't be downloaded to reply to it.";
        }
        finally
        {
            isPreparing = false;
        }

        Draw();
    }

    /// <summary>
    /// Needs the summary, the parsed original and its account. Until all three are set, to and cc
    /// keep their previous values.
    /// </summary>
    private void Recompute()
    {
        if (message is null || original is null || originalAccount is null) return;

        (to, cc) = ComposeWindow.ReplyRecipients(message, original, originalAccount, all);
    }

    /// <summary>
    /// Toggles reply-all from the To row's link and redraws, so the chip and the link's label
    /// change together.
    /// </summary>
    private async Task SwitchAll()
    {
        all = !all;
        Recompute();

        Draw();
        await Task.CompletedTask;
    }

    /// <summary>Closes the box without sending or keeping anything.</summary>
    private void Close()
    {
        if (writer.IsWriting) writer.Stop();

        isOpen = false;
        pickedSuggestion = null;
        hidesWriteWithAI = false;
        instruction.Text = "";
        Draw();
    }

    /// <summary>
    /// Picks one view: the card wrapping the box while a suggestion is open, the bare box plus any
    /// writer note while open, the suggestion card while closed, or else the pill row.
    /// </summary>
    private void Draw()
    {
        host.Children.Clear();
        if (message is null) return;

        try
        {
            // Read once, because AICard builds a new record on each access.
            var card = AICard;

            if (isOpen && pickedSuggestion is not null && card is not null) host.Children.Add(AICardView(card));
            else if (isOpen)
            {
                var stack = new StackPanel { Spacing = 10 };
                stack.Children.Add(Box());
                if (WriterNote() is { } note) stack.Children.Add(note);
                host.Children.Add(stack);
            }
            else if (card is not null) host.Children.Add(AICardView(card));
            else host.Children.Add(Buttons());

            DrawSend();
        }
        catch (Exception exception)
        {
            // Draw failures are appended to crash.log in the settings folder instead of being
            // thrown, which leaves whatever was added to the host so far.
            System.IO.File.AppendAllText(System.IO.Path.Combine(AppSettings.Folder, "crash.log"),
                $"{DateTimeOffset.Now:o} reply box {exception}{Environment.NewLine}{Environment.NewLine}");
        }
    }

    private Microsoft.UI.Xaml.FrameworkElement Buttons()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };

        // Written text or attachments turn the pill row into a single Continue Reply, which
        // reopens the box in the current reply-all mode.
        if (!IsEmpty)
        {
            row.Children.Add(Pill("Continue Reply", ReplyIcon, () => Open(all)));
        }
        else
        {
            row.Children.Add(Pill("Reply", ReplyIcon, () => Open(false)));

            // Captured so the Forward pill forwards the message the row was drawn for, even if
            // message changes before the click.
            var current = message!;
            row.Children.Add(Pill("Forward", ForwardIcon, () => ComposeWindow.Show(new ComposeRequest.Forward(current))));

            if (ShowsSuggestButton)
            {
                var suggest = Pill("Suggest Replies", null, SuggestAgain);
                ToolTipService.SetToolTip(suggest, "Show replies the AI suggests");
                row.Children.Add(suggest);
            }
        }

        return row;
    }

    /// <summary>
    /// Builds a rounded pill with an optional stroked icon. Its background is 6% white, rising to
    /// 11% while hovered.
    /// </summary>
    private static PlainButton Pill(string title, string? icon, Action action)
    {
        var label = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7, VerticalAlignment = VerticalAlignment.Center };
        if (icon is not null)
        {
            var glyph = Obdevel.Mail.MailTopBar.Stroked(icon, 15, Ui.Brush(Ui.White(0.85)));
            glyph.VerticalAlignment = VerticalAlignment.Center;
            label.Children.Add(glyph);
        }
        var text = Ui.Text(title, 13.5, color: Ui.White(0.85));
        text.VerticalAlignment = VerticalAlignment.Center;
        label.Children.Add(text);

        var pill = new Border
        {
            Height = 34,
            Padding = new(14, 0, 14, 0),
            CornerRadius = new(17),
            BorderBrush = Ui.Brush(Ui.White(0.08)),
            BorderThickness = new(1),
            Child = label
        };

        var button = new PlainButton(pointer: false)
        {
            Content = pill,
            Draw = (hovering, _, _) => pill.Background = Ui.Brush(Ui.White(hovering ? 0.11 : 0.06))
        };
        button.Click += (_, _) => action();
        AutomationProperties.SetName(button, title);

        return button;
    }

    private Microsoft.UI.Xaml.FrameworkElement Box(bool inCard = false)
    {
        // The reused elements can hold only one parent, so the previous panel is emptied before
        // any of them are added to the new one.
        lastBox?.Children.Clear();

        var panel = new StackPanel();
        lastBox = panel;

        var header = new Grid { Padding = new(16, 10, 8, 0), ColumnSpacing = 6 };
        header.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

        var recipients = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        recipients.Children.Add(Center(Ui.Text("To", 12.5, color: Ui.Tertiary)));

        var chip = Ui.Text("", 12.5, color: Ui.Accent);
        // Before the email is prepared, to and cc are empty and the chip shows the sender.
        // Afterwards names are preferred over addresses: to [Ann <a@x>] and cc [b@y with no name]
        // give "Ann, b@y".
        chip.Text = to.Count + cc.Count == 0
            ? string.IsNullOrWhiteSpace(message!.From.Name) ? message.From.Email : message.From.Name
            : string.Join(", ", to.Concat(cc).Select(a => string.IsNullOrWhiteSpace(a.Name) ? a.Email : a.Name));

        chip.TextTrimming = TextTrimming.CharacterEllipsis;
        chip.MaxWidth = 260;

        var chipBox = new Border { Padding = new(8, 3, 8, 3), CornerRadius = new(10), Background = Ui.Brush(Ui.White(0.06)), Child = chip };
        // The tooltip always lists bare addresses, so hovering the chip shows who the named
        // recipients really are.
        ToolTipService.SetToolTip(chipBox, string.Join(", ", to.Concat(cc).Select(a => a.Email)));

        recipients.Children.Add(Center(chipBox));
        recipients.Children.Add(Center(Ui.Text("From", 12.5, color: Ui.Tertiary)));
        recipients.Children.Add(Center(FromButton()));

        if (hasDraft)
        {
            var savedAs = Ui.Text("Draft", 12.5, color: Ui.Secondary);
            ToolTipService.SetToolTip(savedAs, "Saved in Drafts");
            recipients.Children.Add(Center(savedAs));
        }

        header.Children.Add(recipients);

        var icons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 0, VerticalAlignment = VerticalAlignment.Center };

        // Counts the original's To plus Cc, or only the summary's To before the download. The
        // toggle appears when the total exceeds one: for example, To 1 plus Cc 2 gives 3, which
        // shows it.
        var total = (original?.To.Count ?? message!.To.Count) + (original?.Cc.Count ?? 0);

        if (total > 1)
        {
            // The label names the mode a click switches to, not the current one.
            var replyAll = LinkButton(all ? "Reply" : "Reply All", () => _ = SwitchAll(), size: 12);
            ToolTipService.SetToolTip(replyAll, all ? "Reply only to the sender" : "Reply to everyone on the email");
            replyAll.Margin = new(0, 0, 6, 0);
            icons.Children.Add(Center(replyAll));
        }

        // Inside the card the header has its own Open in Window and Discard, so the box leaves out
        // those icons and the suggest mark.
        if (!inCard)
        {
            if (SuggestMark() is { } suggest) icons.Children.Add(suggest);

            icons.Children.Add(IconButton("M14,4 L20,4 L20,10 M20,4 L13,11 M10,20 L4,20 L4,14 M4,20 L11,13", "Open in Window", OpenInWindow));
        }

        if (!inCard) icons.Children.Add(IconButton("M4,7 L20,7 M10,11 L10,17 M14,11 L14,17 M5,7 L6,19 C6,20.1 6.9,21 8,21 L16,21 C17.1,21 18,20.1 18,19 L19,7 M9,7 L9,4 C9,3.4 9.4,3 10,3 L14,3 C14.6,3 15,3.4 15,4 L15,7", "Discard Reply", () => _ = Discard()));

        Grid.SetColumn(icons, 1);
        header.Children.Add(icons);

        panel.Children.Add(header);

        // The visibility is read from settings on each build, so the toggle below keeps its choice
        // across redraws and across messages.
        formattingBar.Visibility = AppSettings.GetBool("reply.showsFormatting") ? Visibility.Visible : Visibility.Collapsed;
        panel.Children.Add(formattingBar);

        placeholder.Visibility = IsEmpty ? Visibility.Visible : Visibility.Collapsed;
        // While the writer is producing text into an empty editor, the placeholder reads "Writing
        // a reply…".
        placeholder.Text = writer.IsWriting ? "Writing a reply…" : "Write your reply…";
        panel.Children.Add(editorArea);

        DrawAttachments();
        // The attachment strip and the error line are added only when there is something to show
        // in them.
        if (attachments.Count > 0) panel.Children.Add(attachmentArea);
        if (error.Text.Length > 0) panel.Children.Add(error);
        if (ShowsWriteWithAI) panel.Children.Add(WriteWithAI());

        var bottom = new Grid { Padding = new(10, 0, 10, 10) };
        bottom.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        bottom.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        bottom.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

        var left = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        left.Children.Add(IconButton("M20.5,11.2 L12.3,19.4 C10.3,21.4 7.1,21.4 5.1,19.4 C3.1,17.4 3.1,14.2 5.1,12.2 L13.3,4 C14.6,2.7 16.8,2.7 18.1,4 C19.4,5.3 19.4,7.5 18.1,8.8 L10,16.9 C9.4,17.5 8.3,17.5 7.7,16.9 C7.1,16.3 7.1,15.2 7.7,14.6 L15.2,7.1", "Attach Files", () => _ = PickFiles()));
        left.Children.Add(IconButton("M4,19 L9,5 L14,19 M6,14 L12,14 M15,19 L18,11 L21,19 M16,16.5 L20,16.5", "Show or Hide Formatting", () =>
        {
            var show = formattingBar.Visibility != Visibility.Visible;
            formattingBar.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            AppSettings.Set("reply.showsFormatting", show);
        }));
        left.Children.Add(TemplatesButton());
        bottom.Children.Add(left);

        // A new circle replaces the field each time, and DrawSend then styles this one and enables
        // the button that holds it.
        sendCircle = new Border { Width = 32, Height = 32, CornerRadius = new(16) };
        var send = new PlainButton(pointer: false) { Content = sendCircle, VerticalAlignment = VerticalAlignment.Bottom };
        send.Click += (_, _) => Send();
        ToolTipService.SetToolTip(send, "Send (Ctrl+Enter)");
        AutomationProperties.SetName(send, "Send");

        var right = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Bottom };
        // Stop sits to the left of Send, and only while the writer is writing.
        if (StopButton() is { } stop) right.Children.Add(stop);
        right.Children.Add(send);
        Grid.SetColumn(right, 2);
        bottom.Children.Add(right);

        panel.Children.Add(bottom);

        // The box's background is the reader's background mixed 5% toward white, so it stands
        // slightly off the message behind it.
        return new Border
        {
            CornerRadius = new(12),
            Background = Ui.Brush(NotificationPreview.Mix(ReaderBackground, Ui.White(1), 0.05)),
            BorderBrush = Ui.Brush(Ui.White(0.14)),
            BorderThickness = new(1),
            Child = panel
        };
    }

    /// <summary>The send circle: an arrow when ready, dimmed when not, a spinner while sending.</summary>
    private void DrawSend()
    {
        // Sending needs content, a message, no send already running and no AI writing in progress,
        // so a draft can't go out half-written.
        var ready = !IsEmpty && !isSending && message is not null && !writer.IsWriting;
        sendCircle.Background = Ui.Brush(ready ? Ui.Accent : Ui.White(0.08));

        if (!isSending)
        {
            // The arrow is white on the accent color when ready and secondary-colored when dimmed.
            // While sending, a spinner replaces it.
            sendCircle.Child = Center(Obdevel.Mail.MailTopBar.Stroked("M12,19 L12,5 M6,11 L12,5 L18,11", 15, Ui.Brush(ready ? Microsoft.UI.Colors.White : Ui.Secondary)));
        }
        else
        {
            sendCircle.Child = new ProgressRing { IsActive = true, Width = 16, Height = 16, Foreground = Ui.Brush(Microsoft.UI.Colors.White) };
        }

        // The circle is only inside a button after Box has run. Before that, only its looks are
        // updated.
        if (sendCircle.Parent is PlainButton button) button.IsEnabled = ready;
    }

    /// <summary>
    /// Writes a reply using the instruction in the box under the AI mark.
    ///
    /// With text already written, it rewrites that text to follow the instruction.
    /// </summary>
    private async void WriteFromInstruction()
    {
        // Returns without doing anything on a blank instruction, while the writer is busy, or with
        // no message.
        var asked = instruction.Text.Trim();
        if (asked.Length == 0 || writer.IsBusy || message is null) return;

        // The instruction is cleared before the await, so a second Enter finds it empty and
        // doesn't start another write.
        instruction.Text = "";
        // The original has to be parsed first, because Context and the recipients come from it.
        await Prepare();

        var current = message;
        if (current is null) return;

        // The current editor text is handed to the writer, so with text already written the
        // instruction rewrites it. Each draft the writer reports replaces the editor's contents.
        var rewriting = EditorText();
        writer.Write(asked, Context(), [.. to, .. cc], current.Subject,
            voice ?? VoiceProfile.Empty(fromAccountId), rewriting, draft => SetEditorText(draft),
            false, rewriting);
    }

    /// <summary>Stops the writing that's in progress, keeping what it got as far as it got.</summary>
    private FrameworkElement? StopButton()
    {
        // Only shown while the writer is writing. Stopping keeps whatever text has already been
        // placed in the editor.
        if (!writer.IsWriting) return null;

        var stop = LinkButton("Stop", () => writer.Stop(), size: 12.5);
        stop.Margin = new(0, 0, 6, 0);

        return Center(stop);
    }

    /// <summary>Why the AI couldn't run, under the open box.</summary>
    private FrameworkElement? WriterNote()
    {
        // Writer problems are only explained under the open box. A closed box falls back to the
        // pill row or the card.
        if (!isOpen) return null;

        // Failed shows its message as a note, Unavailable shows the shared problem view, and every
        // other state shows nothing.
        return writer.State switch
        {
            ReplyWriter.WriterState.Failed f => Note(f.Message),
            ReplyWriter.WriterState.Unavailable u => new Border
            {
                Padding = new(4, 0, 0, 0),
                Child = Mail.AISummaryBox.ProblemView(u.Problem, 12)
            },
            _ => null
        };

        FrameworkElement Note(string text)
        {
            var result = Ui.Text(text, 12, color: Ui.Secondary);
            result.TextWrapping = TextWrapping.Wrap;
            result.Margin = new(4, 0, 0, 0);

            return result;
        }
    }

    /// <summary>
    /// Returns the editor text with LF line breaks and no trailing newlines. For example, the
    /// document's "Hi\rthere\r" becomes "Hi\nthere".
    /// </summary>
    private string EditorText()
    {
        editor.Document.GetText(TextGetOptions.None, out string text);
        return text.Replace("\r\n", "\n").Replace('\r', '\n').TrimEnd('\n');
    }

    private void SetEditorText(string text)
    {
        // Converts back to the document's \r separators, the reverse of EditorText.
        editor.Document.SetText(TextSetOptions.None, text.Replace("\r\n", "\r").Replace('\n', '\r'));
        // Moves the cursor to the end of the written text so typing continues after it.
        editor.Document.Selection.SetRange(int.MaxValue, int.MaxValue);
        // SetText here doesn't go through TextChanged for these updates, so the placeholder and
        // the send button are refreshed directly.
        placeholder.Visibility = IsEmpty ? Visibility.Visible : Visibility.Collapsed;
        DrawSend();
    }

    private void InitAI()
    {
        Ui.Plain(instruction);

        instruction.KeyDown += (_, e) =>
        {
            // Enter in the instruction box writes. Any other key types as normal.
            if (e.Key != Windows.System.VirtualKey.Enter) return;

            WriteFromInstruction();
            e.Handled = true;
        };

        instruction.TextChanged += (_, _) =>
        {
            // Shows Write only for a non-blank instruction while the writer is idle. writeButton
            // is null until the panel has been built once.
            if (writeButton is not null)
                writeButton.Visibility = instruction.Text.Trim().Length > 0 && !writer.IsBusy ? Visibility.Visible : Visibility.Collapsed;
        };

        AttachWriter(new ReplyWriter());
    }

    /// <summary>Switches writers, stopping the old one and listening to the new one.</summary>
    private void AttachWriter(ReplyWriter next)
    {
        // The old writer is stopped and unsubscribed, so its late Changed events no longer reach
        // this box.
        writer.Stop();
        writer.Changed -= OnWriterChanged;

        writer = next;
        writer.Changed += OnWriterChanged;
    }

    /// <summary>
    /// Queued on the control's dispatcher queue, so Draw runs on the UI thread whichever thread
    /// raised Changed.
    /// </summary>
    private void OnWriterChanged(object? sender, EventArgs e) => DispatcherQueue.TryEnqueue(Draw);

    private static bool IsAIEnabled => AISettings.IsEnabled;

    private async void StartAI()
    {
        // Each message starts with a fresh writer and cleared AI flags, so suggestions and writing
        // state never carry over from the previous message.
        AttachWriter(new ReplyWriter());
        voice = null;
        dismissedSuggestions = false;
        hasReplied = false;
        pickedSuggestion = null;
        hidesWriteWithAI = false;
        shownSuggestions = null;
        instruction.Text = "";

        var current = message;
        // No suggestions are made, and the voice profile isn't loaded, when AI is off, the message
        // counts as answered, the sender is a no-reply address, or restored text is already
        // present.
        if (current is null || !IsAIEnabled || IsAnswered || ReplyWriter.IsNoReply(current.From.Email) || !IsEmpty) return;

        // Only mail that suits automatic suggestions is downloaded and asked about up front.
        if (AISettings.SuggestsReplies && ReplyWriter.SuggestsAutomatically(current))
        {
            await Prepare();

            // The box may have moved on to another message meanwhile.
            if (message == current)
            {
                var context = Context();
                // Suggests only if none exist yet and the writer is idle. Context is null when the
                // download failed.
                if (context is not null && writer.Suggestions.Count == 0 && !writer.IsBusy) writer.Suggest(context);
            }
        }

        // The voice profile belongs to the sending account, and it is kept only if the box still
        // shows the same message once it has loaded.
        var learned = await VoiceProfile.Load(fromAccountId);
        if (message == current) voice = learned;
    }

    private ReplyContext? Context()
    {
        if (message is null || original is null) return null;

        // The display name is preferred, falling back to the address.
        var recipient = string.IsNullOrWhiteSpace(message.From.Name) ? message.From.Email : message.From.Name;
        var body = ComposeWindow.Readable(ComposeWindow.TextOf(original));
        // The sender is written as "Name <address>", or as the bare address when there is no name.
        // For example, Ann at a@x gives "Ann <a@x>" and the recipient "Ann". The address is
        // lowercased as the last argument.
        return new(string.IsNullOrWhiteSpace(message.From.Name) ? message.From.Email : $"{message.From.Name} <{message.From.Email}>", recipient, message.Subject, body, false, false, message.From.Email.ToLowerInvariant());
    }

    private bool IsAnswered
    {
        get
        {
            // No message, a reply already sent from this box, or the message's answered flag all
            // count as answered, and they suppress suggestions.
            if (message is null || hasReplied || message.IsAnswered) return true;

            var account = AccountStore.Shared.Accounts.FirstOrDefault(a => a.Id == message.AccountId);
            return account is not null && string.Equals(message.From.Email, account.Email, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>The suggestion card to show in the reply area: loading, the suggestions, the open reply, or nothing.</summary>
    private abstract record AICardContent
    {
        public sealed record Loading : AICardContent;
        public sealed record Suggestions(List<string> Replies) : AICardContent;
        public sealed record Reply(string Title) : AICardContent;
    }

    /// <summary>The suggestion card to show in the reply area, when there's anything for it to show.</summary>
    private AICardContent? AICard
    {
        get
        {
            // With AI off there is never a card, and Draw falls through to the box or the pills.
            if (!IsAIEnabled) return null;
            // Checked first, so an open picked reply keeps its card even while the writer is
            // suggesting.
            if (isOpen && pickedSuggestion is not null) return new AICardContent.Reply(pickedSuggestion);
            if (writer.IsSuggesting) return new AICardContent.Loading();

            // Ready suggestions are shown only while the reply is empty and the card hasn't been
            // dismissed. Typing anything hides the card.
            return writer.Suggestions.Count > 0 && !dismissedSuggestions && IsEmpty ? new AICardContent.Suggestions(writer.Suggestions) : null;
        }
    }

    /// <summary>
    /// Whether the actions row shows a Suggest Replies button, which is exactly when the request behind one is worth
    /// making. The automatic suggestions only run on messages that suit them, so this is what asks on the rest.
    /// </summary>
    private bool ShowsSuggestButton => IsAIEnabled && AICard is null && !IsAnswered && message is not null && !ReplyWriter.IsNoReply(message.From.Email) && writer.State is not ReplyWriter.WriterState.Unavailable && !writer.IsBusy;

    /// <summary>Suggests replies again, which is what the card's Discard does when there are replies to go back to.</summary>
    private async void SuggestAgain()
    {
        // Clearing both flags lets the card show existing suggestions again, even after a send set
        // hasReplied.
        dismissedSuggestions = false;
        hasReplied = false;
        Draw();

        // A new request goes out only when no suggestions exist and the writer is idle. Otherwise
        // the redraw above already shows the old ones.
        if (writer.Suggestions.Count == 0 && !writer.IsBusy)
        {
            await Prepare();

            var context = Context();
            if (context is not null) writer.Suggest(context);
        }
    }

    /// <summary>Suggests replies straight from the mark by the draft box, which is what it stays to do once reading.</summary>
    private void SuggestFromBox()
    {
        // Suggestions are only for an empty reply, which matches the mark being disabled once text
        // exists.
        if (!IsEmpty) return;

        // The box is closed first, because AICard never shows suggestions while the box is open
        // without a picked suggestion.
        Close();
        SuggestAgain();
    }

    private FrameworkElement AICardView(AICardContent content)
    {
        var loading = content is AICardContent.Loading;
        var title = (content as AICardContent.Reply)?.Title;
        // Drives the animated mark and the animated border while suggesting or writing.
        var working = loading || writer.IsWriting;

        var column = new StackPanel();

        var header = new Grid { Height = 42, Padding = new(14, 0, 14, 0), ColumnSpacing = 10 };
        header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

        if (title is not null)
        {
            var back = HeaderIcon("M15,6 L9,12 L15,18", "Back to Suggested Replies", BackToSuggestions);
            back.Margin = new(-6, 0, -4, 0);
            header.Children.Add(back);
        }

        var mark = Center(new Obdevel.Controls.AIMark(working));
        Grid.SetColumn(mark, 1);
        header.Children.Add(mark);

        // The header reads "Suggesting reply" while loading, "Suggested replies" for the list,
        // "Your reply" for the hand-written row, or the picked suggestion's own text.
        var titleText = Ui.Text(loading ? "Suggesting reply" : content is AICardContent.Suggestions ? "Suggested replies" : title == OwnReply ? "Your reply" : title!, 13, color: Ui.Secondary);
        titleText.TextTrimming = TextTrimming.CharacterEllipsis;
        titleText.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(titleText, 2);
        header.Children.Add(titleText);

        if (title is not null)
        {
            var open = HeaderIcon("M14,4 L20,4 L20,10 M20,4 L13,11 M10,20 L4,20 L4,14 M4,20 L11,13", "Open in Window", OpenInWindow);
            Grid.SetColumn(open, 3);
            header.Children.Add(open);
        }

        // While loading, Cancel stops the writer. With a reply open, Discard throws away the
        // reply. Over the list, it only hides the suggestions until SuggestAgain.
        var dismiss = loading ? LinkButton("Cancel", () => writer.Stop(), 13) : LinkButton("Discard", title is not null ? () => _ = DiscardFromCard() : DismissSuggestions, 13);
        ToolTipService.SetToolTip(dismiss, loading ? "Stop suggesting replies" : title is not null ? "Discard Reply" : "Hide the suggested replies");
        Grid.SetColumn(dismiss, 4);
        header.Children.Add(Center(dismiss));

        column.Children.Add(header);

        if (content is AICardContent.Suggestions suggestions)
        {
            var replies = suggestions.Replies;
            var shown = string.Join("\n", replies);
            // A different list animates in. A redraw of the same list appears at once.
            var animate = shownSuggestions != shown;
            shownSuggestions = shown;

            var list = new StackPanel { Spacing = 2, Padding = new(6), Margin = new(4, 0, 4, 4) };
            for (var index = 0; index < replies.Count; index++)
            {
                // Declared inside the loop body, so each row's click picks its own suggestion
                // text.
                var reply = replies[index];
                list.Children.Add(SuggestionRow(index, reply, null, () => Pick(reply), animate));
            }
            // The hand-written row takes the next index, so it animates in last, and it shows a
            // pencil glyph instead of a number.
            list.Children.Add(SuggestionRow(replies.Count, OwnReply, "M4,20 L8,19 L19,8 L16,5 L5,16 Z M14,7 L17,10", WriteOwn, animate));

            column.Children.Add(list);
        }
        else if (title is not null)
        {
            // The card wraps the real reply box without its own Discard or Open in Window, since
            // the card's header provides those.
            var reply = Box(inCard: true);
            reply.Margin = new(4, 0, 4, 4);
            column.Children.Add(reply);
        }

        return new Grid
        {
            CornerRadius = new(14),
            Background = Ui.Brush(ReaderBackground),
            Children = { column, new Obdevel.Controls.AIBorder(cornerRadius: 14, isAnimating: working) }
        };
    }

    private FrameworkElement SuggestionRow(int index, string text, string? symbol, Action action, bool animate)
    {
        Color accent = Ui.Accent;

        // Numbered rows show index plus one. A row with a symbol gets a glyph instead and no badge
        // text.
        var badgeText = symbol is null ? Ui.Text($"{index + 1}", 13, FontWeights.Medium) : null;
        var badge = new Border { Width = 26, Height = 26, CornerRadius = new(7), Child = badgeText is not null ? Center(badgeText) : Center(Obdevel.Mail.MailTopBar.Stroked(symbol!, 12, Ui.Brush(Ui.White(0.8)))) };

        var label = Ui.Text(text, 13.5, color: Ui.Secondary);
        label.TextTrimming = TextTrimming.CharacterEllipsis;
        label.VerticalAlignment = VerticalAlignment.Center;

        var inner = new Grid { Height = 40, Padding = new(8, 0, 8, 0), ColumnSpacing = 12 };
        inner.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        inner.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        inner.Children.Add(Center(badge));
        Grid.SetColumn(label, 1);
        inner.Children.Add(label);

        var face = new Border { CornerRadius = new(9), Child = inner };

        // While lit, the badge stays accent-tinted after the row comes in, until Settle clears it.
        var lit = animate && !Obdevel.Controls.Motion.ReducesMotion;

        void Draw(bool hovering)
        {
            var highlighted = hovering || lit;
            // Accent tints with alpha 20 of 255 for the hovered row and 41 for the badge, so the
            // badge reads stronger than the row behind it.
            face.Background = Ui.Brush(hovering ? ColorHelper.FromArgb(20, accent.R, accent.G, accent.B) : Microsoft.UI.Colors.Transparent);
            badge.Background = Ui.Brush(highlighted ? ColorHelper.FromArgb(41, accent.R, accent.G, accent.B) : Ui.White(0.06));

            // Only the numbered rows have text to recolor; the symbol row's glyph keeps its color.
            var foreground = highlighted ? accent : Ui.White(0.8);
            if (badgeText is not null) badgeText.Foreground = Ui.Brush(foreground);
            // The label turns accent-colored only while hovered, never from lit alone.
            label.Foreground = Ui.Brush(hovering ? accent : Ui.Secondary);
        }

        var button = new PlainButton(pointer: false) { Content = face, HorizontalAlignment = HorizontalAlignment.Stretch };

        button.Draw = (hovering, _, _) => Draw(hovering);
        button.Click += (_, _) => action();
        AutomationProperties.SetName(button, text);
        Draw(false);

        // Rows slide and fade in one after another, their badges popping in.
        if (animate && !Obdevel.Controls.Motion.ReducesMotion)
        {
            // Rows start one after another, 0.11 s apart after 0.18 s. For example, the third row
            // (index 2) waits 0.18 + 0.22 = 0.40 s.
            var delay = TimeSpan.FromSeconds(0.18 + (index * 0.11));

            button.Loaded += (_, _) =>
            {
                var slide = Obdevel.Controls.Motion.TranslatableVisualOf(button);
                var compositor = slide.Compositor;

                // Each row starts transparent and 14 px higher. SetInitialValueAfterDelay keeps it
                // there until its delay ends, instead of snapping to the animation's start value.
                slide.Opacity = 0;
                slide.Properties.InsertVector3("Translation", new(0, -14, 0));

                var fade = Obdevel.Controls.Motion.SmoothScalar(compositor, 1, duration: 0.5);
                fade.DelayTime = delay;
                fade.DelayBehavior = Microsoft.UI.Composition.AnimationDelayBehavior.SetInitialValueAfterDelay;
                slide.StartAnimation("Opacity", fade);

                var move = Obdevel.Controls.Motion.SmoothVector(compositor, System.Numerics.Vector3.Zero, duration: 0.5);
                move.DelayTime = delay;
                move.DelayBehavior = Microsoft.UI.Composition.AnimationDelayBehavior.SetInitialValueAfterDelay;
                slide.StartAnimation("Translation", move);

                var pop = Obdevel.Controls.Motion.VisualOf(badge);
                // 13,13 is the middle of the 26 px badge, so it grows from its center.
                pop.CenterPoint = new(13, 13, 0);
                pop.Scale = new(0.4f, 0.4f, 1);

                var burst = Obdevel.Controls.Motion.SmoothVector(compositor, System.Numerics.Vector3.One, duration: 0.45);
                // The badge pops 0.08 s after its row starts sliding.
                burst.DelayTime = delay + TimeSpan.FromSeconds(0.08);
                burst.DelayBehavior = Microsoft.UI.Composition.AnimationDelayBehavior.SetInitialValueAfterDelay;
                pop.StartAnimation("Scale", burst);
            };

            // The highlight fades once the row has come in.
            _ = Settle(delay + TimeSpan.FromSeconds(0.35), () =>
            {
                lit = false;
                button.Redraw();
                // When the row isn't loaded, its colors are reset directly as well, so it doesn't
                // stay lit.
                if (!button.IsLoaded) Draw(false);
            });
        }

        return button;
    }

    /// <summary>
    /// Waits the given time and then runs the action once. Nothing cancels it, so the action runs
    /// even if the row has left the tree.
    /// </summary>
    private static async Task Settle(TimeSpan after, Action action)
    {
        await Task.Delay(after);
        action();
    }

    /// <summary>
    /// A 26 px transparent square holding a 12.5 px stroked glyph, with the help text used as both
    /// tooltip and accessible name.
    /// </summary>
    private PlainButton HeaderIcon(string data, string help, Action action)
    {
        var icon = new Border { Width = 26, Height = 26, Child = Center(Obdevel.Mail.MailTopBar.Stroked(data, 12.5, Ui.Brush(Ui.Secondary))), Background = Ui.Brush(Microsoft.UI.Colors.Transparent) };
        var button = new PlainButton(pointer: false) { Content = icon, VerticalAlignment = VerticalAlignment.Center };
        button.Click += (_, _) => action();
        ToolTipService.SetToolTip(button, help);
        AutomationProperties.SetName(button, help);

        return button;
    }

    private async void Pick(string suggestion)
    {
        // The card with the suggestion's title shows at once, before the download finishes.
        pickedSuggestion = suggestion;
        isOpen = true;
        Draw();

        await Prepare();

        // Nothing to reply to once the message is gone.
        if (message is null) return;

        var current = message;

        editor.Focus(FocusState.Programmatic);
        // The suggestion serves as the instruction, along with the current editor text. Each
        // reported draft replaces the editor text.
        writer.Write(suggestion, Context(), [.. to, .. cc], current.Subject,
            voice ?? VoiceProfile.Empty(fromAccountId), EditorText(), draft => SetEditorText(draft), true, null);
    }

    private void WriteOwn()
    {
        // Uses the hand-written sentinel, so Draw shows the card titled "Your reply" around an
        // empty box.
        pickedSuggestion = OwnReply;
        Open(all);
    }

    private void BackToSuggestions()
    {
        // Leaving a picked reply throws away what was written under it and returns to the
        // suggestion list.
        writer.Stop();
        editor.Document.SetText(TextSetOptions.None, "");
        pickedSuggestion = null;       // The card owns the lifecycle, so what was typed under a suggestion doesn't outlive it.
        isOpen = false;
        Draw();
    }

    private void DismissSuggestions()
    {
        // Only hides the card. SuggestAgain or the Suggest Replies pill clears the flag.
        dismissedSuggestions = true;
        Draw();
    }

    private async Task DiscardFromCard()
    {
        // The flags are set before the discard so its Close redraws without the card coming back.
        writer.Stop();
        pickedSuggestion = null;
        dismissedSuggestions = true;

        await Discard();
    }

    private FrameworkElement? SuggestMark()
    {
        // Hidden with AI off, and also when both the original and the message are null.
        if (!IsAIEnabled || (original is null && message is null)) return null;

        var empty = IsEmpty;
        var mark = new Obdevel.Controls.AIMark(writer.IsSuggesting);
        // Full opacity and enabled only for an empty reply. Dimmed to 0.4 and disabled otherwise,
        // with a tooltip saying why.
        var circle = new Border { Width = 30, Height = 30, Child = Center(mark), Background = Ui.Brush(Microsoft.UI.Colors.Transparent), Opacity = empty ? 1 : 0.4 };

        var button = new PlainButton(pointer: false) { Content = circle, IsEnabled = empty };
        button.Click += (_, _) => SuggestFromBox();
        ToolTipService.SetToolTip(button, empty ? "Suggest Replies" : "Suggestions are for an empty reply");
        AutomationProperties.SetName(button, "Suggest Replies");

        return button;
    }

    /// <summary>Whether the Write with AI panel is showing, which it can be dismissed from until the reply is reopened.</summary>
    private bool ShowsWriteWithAI => IsAIEnabled && isOpen && !hidesWriteWithAI && writer.State is not ReplyWriter.WriterState.Unavailable;

    /// <summary>Writes with AI: an instruction box and Write, with the sparkles animating while it writes.</summary>
    private FrameworkElement WriteWithAI()
    {
        var links = new Grid { Height = 36, Padding = new(12, 0, 8, 0), ColumnSpacing = 10, Margin = new(10, 0, 10, 4) };
        links.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        links.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        links.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        links.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        links.CornerRadius = new(10);
        // A faint purple tint (alpha 20) behind the row.
        links.Background = Ui.Brush(ColorHelper.FromArgb(20, 191, 90, 242));

        // While writing, the animated AI mark replaces the static sparkle glyph.
        var mark = writer.IsWriting
            ? new Obdevel.Controls.AIMark(true)
            : Obdevel.Mail.MailTopBar.Stroked("M10,4 C10.6,7.6 12.4,9.4 16,10 C12.4,10.6 10.6,12.4 10,16 C9.4,12.4 7.6,10.6 4,10 C7.6,9.4 9.4,7.6 10,4 Z M18,3 C18.2,4.4 18.6,4.8 20,5 C18.6,5.2 18.2,5.6 18,7 C17.8,5.6 17.4,5.2 16,5 C17.4,4.8 17.8,4.4 18,3 Z M17,15 C17.25,16.75 17.75,17.25 19.5,17.5 C17.75,17.75 17.25,18.25 17,20 C16.75,18.25 16.25,17.75 14.5,17.5 C16.25,17.25 16.75,16.75 17,15 Z",
                14, Ui.Brush(ColorHelper.FromArgb(255, 255, 214, 10)));

        links.Children.Add(Center(mark));

        // The instruction box is reused, so it's taken out of the row it was last in.
        instructionRow?.Children.Remove(instruction);
        instructionRow = links;

        // The hint depends on whether there is text to change or a reply to write from nothing.
        instruction.PlaceholderText = EditorText().Trim().Length == 0
            ? "Say what to reply, like “yes, but next week”…"
            : "Say how to change it, like “shorter” or “more friendly”…";

        // Disabled while the writer is busy, so a second instruction can't start mid-write.
        instruction.IsEnabled = !writer.IsBusy;
        instruction.HorizontalAlignment = HorizontalAlignment.Stretch;
        Grid.SetColumn(instruction, 1);
        links.Children.Add(instruction);

        writeButton = LinkButton("Write", () => WriteFromInstruction(), 13);
        // Matches the rule in InitAI's TextChanged handler, so the link is right from the first
        // build.
        writeButton.Visibility = instruction.Text.Trim().Length > 0 && !writer.IsBusy ? Visibility.Visible : Visibility.Collapsed;
        Grid.SetColumn(writeButton, 2);
        links.Children.Add(Center(writeButton));

        var close = HeaderIcon("M7,7 L17,17 M17,7 L7,17", "Close", () =>
        {
            hidesWriteWithAI = true;
            Draw();
        });
        AutomationProperties.SetName(close, "Close Write with AI");
        Grid.SetColumn(close, 3);
        links.Children.Add(close);

        return links;
    }

    // MARK: Box

    private PlainButton FromButton()
    {
        // Shows the sending account's address with a chevron, and opens a menu of every account.
        var button = new PlainButton(pointer: false);

        // Empty when the chosen account is no longer in the store.
        var label = Ui.Text(AccountStore.Shared.Accounts.FirstOrDefault(a => a.Id == fromAccountId)?.Email ?? "", 12.5);
        label.TextTrimming = TextTrimming.CharacterEllipsis;
        label.MaxWidth = 220;

        var face = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        face.Children.Add(Center(label));
        face.Children.Add(Center(Obdevel.Mail.MailTopBar.Stroked("M6,9 L12,15 L18,9", 8, Ui.Brush(Ui.Secondary))));

        var capsule = new Border { Padding = new(8, 3, 8, 3), CornerRadius = new(10), Child = face };
        button.Content = capsule;
        button.Draw = (hovering, _, _) => capsule.Background = Ui.Brush(Ui.White(hovering ? 0.1 : 0.06));
        // Paints the resting background before the first pointer event.
        button.Draw(false, false, true);

        var menu = new MenuFlyout();

        foreach (var account in AccountStore.Shared.Accounts)
        {
            // Copied per account, so each menu item's click sets its own id.
            var id = account.Id;

            var item = new ToggleMenuFlyoutItem { Text = account.Email, IsChecked = id == fromAccountId };
            // Changing the account redraws. Build uses the new account to send the reply and to
            // pick its signature.
            item.Click += (_, _) => { fromAccountId = id; Draw(); };
            menu.Items.Add(item);
        }

        button.Flyout = menu;
        ToolTipService.SetToolTip(button, "Reply from another account");

        return button;
    }

    // MARK: Formatting

    private Border FormattingBar()
    {
        // The buttons act on the editor's selection, or on the insertion point when nothing is
        // selected.
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, Padding = new(4, 3, 4, 3) };

        bar.Children.Add(FormatButton("B", "Bold (Ctrl+B)", () => Current().Bold = FormatEffect.Toggle, bold: true));
        bar.Children.Add(FormatButton("I", "Italic (Ctrl+I)", () => Current().Italic = FormatEffect.Toggle, italic: true));
        // Underline has no toggle value here, so it is toggled by hand: None, or Undefined for a
        // mixed selection, becomes Single, and anything else becomes None.
        bar.Children.Add(FormatButton("U", "Underline (Ctrl+U)", () => Current().Underline = Current().Underline is UnderlineType.None or UnderlineType.Undefined ? UnderlineType.Single : UnderlineType.None, underline: true));
        bar.Children.Add(FormatButton("S", "Strikethrough", () => Current().Strikethrough = FormatEffect.Toggle, strike: true));
        bar.Children.Add(FormatButton("•", "Bulleted List", () =>
        {
            var paragraph = editor.Document.Selection.ParagraphFormat;
            // Turns bullets on, or off again if the paragraph is already bulleted.
            paragraph.ListType = paragraph.ListType == MarkerType.Bullet ? MarkerType.None : MarkerType.Bullet;
        }));
        bar.Children.Add(FormatButton("1.", "Numbered List", () =>
        {
            var paragraph = editor.Document.Selection.ParagraphFormat;
            // The same toggle with Arabic numbers. The style is always set to a trailing period,
            // as in "1.".
            paragraph.ListType = paragraph.ListType == MarkerType.Arabic ? MarkerType.None : MarkerType.Arabic;
            paragraph.ListStyle = MarkerStyle.Period;
        }));

        return new Border { CornerRadius = new(16), Background = Ui.Brush(Ui.White(0.05)), Margin = new(10, 8, 10, 0), HorizontalAlignment = HorizontalAlignment.Left, Child = bar };
    }

    /// <summary>
    /// Each label previews its own effect (bold, italic, underline or strikethrough) in a Georgia
    /// face, and ignores text scaling so the 28 × 26 boxes stay the same size.
    /// </summary>
    private PlainButton FormatButton(string label, string help, Action action, bool bold = false, bool italic = false, bool underline = false, bool strike = false)
    {
        var text = new TextBlock
        {
            Text = label,
            FontSize = 12.5,
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
            FontStyle = italic ? Windows.UI.Text.FontStyle.Italic : Windows.UI.Text.FontStyle.Normal,
            TextDecorations = (underline ? Windows.UI.Text.TextDecorations.Underline : Windows.UI.Text.TextDecorations.None) | (strike ? Windows.UI.Text.TextDecorations.Strikethrough : Windows.UI.Text.TextDecorations.None),
            Foreground = Ui.Brush(Ui.White(0.8)),
            FontFamily = new("Georgia, Segoe UI"),
            IsTextScaleFactorEnabled = false
        };

        var box = new Border { Width = 28, Height = 26, CornerRadius = new(7), Child = Center(text) };

        var button = new PlainButton(pointer: false) { Content = box, Draw = (hovering, _, _) => box.Background = Ui.Brush(Ui.White(hovering ? 0.08 : 0)) };
        // Focus returns to the editor after each action, so the user can keep typing with the new
        // format.
        button.Click += (_, _) => { action(); editor.Focus(FocusState.Programmatic); };
        ToolTipService.SetToolTip(button, help);
        AutomationProperties.SetName(button, help);

        return button;
    }

    /// <summary>
    /// The selection's character format. Setting a property on it applies to the selection, or to
    /// text typed at the cursor.
    /// </summary>
    private ITextCharacterFormat Current() => editor.Document.Selection.CharacterFormat;

    /// <summary>
    /// A 30 px round icon button with a 14 px stroked glyph, which is rebuilt on each hover redraw.
    /// </summary>
    private static PlainButton IconButton(string data, string help, Action action)
    {
        var box = new Border { Width = 30, Height = 30, CornerRadius = new(15) };

        var button = new PlainButton(pointer: false)
        {
            Content = box,
            Draw = (hovering, _, _) =>
            {
                box.Background = Ui.Brush(Ui.White(hovering ? 0.08 : 0));
                box.Child = Center(Obdevel.Mail.MailTopBar.Stroked(data, 14, Ui.Brush(Ui.Secondary)));
            }
        };

        button.Click += (_, _) => action();
        ToolTipService.SetToolTip(button, help);
        AutomationProperties.SetName(button, help);

        return button;
    }

    /// <summary>
    /// Accent-colored text that dims to 80% opacity while hovered. It uses PlainButton's default
    /// constructor, unlike the other builders here.
    /// </summary>
    private static PlainButton LinkButton(string title, Action action, double size = 12)
    {
        var text = Ui.Text(title, size, color: Ui.Accent);

        var button = new PlainButton { Content = text, Draw = (hovering, _, _) => text.Opacity = hovering ? 0.8 : 1 };
        button.Click += (_, _) => action();

        return button;
    }

    // MARK: Helpers
    /// <summary>Takes the element out of whatever holds it.</summary>
    private static void Detach(FrameworkElement element)
    {
        // Handles the three parent kinds an element can sit in here: a panel's children, a
        // border's child or a control's content.
        switch (element.Parent)
        {
            case Panel panel: panel.Children.Remove(element); break;
            case Border border: border.Child = null; break;
            case ContentControl content: content.Content = null; break;
        }
    }

    private static FrameworkElement Center(FrameworkElement element)
    {
        element.VerticalAlignment = VerticalAlignment.Center;
        // Stretch becomes Left so the element sizes to its content. Any other horizontal alignment
        // is left as it is.
        element.HorizontalAlignment = element.HorizontalAlignment == HorizontalAlignment.Stretch ? HorizontalAlignment.Left : element.HorizontalAlignment;

        return element;
    }

    /// <summary>
    /// The message list's background, shared so the card and the box match the reader behind them.
    /// </summary>
    private static Windows.UI.Color ReaderBackground => Obdevel.Mail.MessageList.Background;

    private const string ReplyIcon = "M9,7 L4,12 L9,17 M4,12 L15,12 C18,12 20,14 20,17 L20,19";
    private const string ForwardIcon = "M15,7 L20,12 L15,17 M20,12 L9,12 C6,12 4,14 4,17 L4,19";

    /// <summary>What the box held for a message, parked while it's open on another one.</summary>
    private sealed record Kept(string Rtf, bool All, List<OutgoingAttachment> Attachments, string MessageId, bool HasDraft, Guid? FromAccount);

    private async Task PickFiles()
    {
        var picker = new Windows.Storage.Pickers.FileOpenPicker();
        // "*" allows every file type in the picker.
        picker.FileTypeFilter.Add("*");
        // In a desktop WinUI app the picker has to be tied to a window handle before it can be
        // shown.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, MainWindow.Handle);

        foreach (var file in await picker.PickMultipleFilesAsync())
            await AttachFile(file);
    }

    private async Task AttachFile(Windows.Storage.StorageFile file)
    {
        try
        {
            // Reads the whole file into memory, since the attachment keeps its bytes in Data.
            var buffer = await Windows.Storage.FileIO.ReadBufferAsync(file);
            byte[] data = new byte[buffer.Length];
            using (var reader = Windows.Storage.Streams.DataReader.FromBuffer(buffer)) reader.ReadBytes(data);

            // The new file's size is added to the total already attached, and anything over
            // 25,000,000 bytes is refused. For example, 20 MB attached plus a 6 MB file gives
            // 26,000,000, so it is refused.
            if (attachments.Sum(a => a.Data.Length) + data.Length > 25_000_000)
            {
                Notice?.Invoke(this, ($"{file.Name} would take the reply over 25 MB.", true));
                return;
            }

            attachments.Add(new(file.Name, OutgoingAttachment.TypeFor(file.Name), data));

            // Attaching a file, whether picked, pasted or from a template, opens the box so the
            // file can be seen.
            if (!isOpen) isOpen = true;
            Draw();
        }
        catch (Exception) { Notice?.Invoke(this, ($"{file.Name} couldn't be read.", true)); }
    }

    private void DrawAttachments()
    {
        // Rebuilt from the attachments list on each Box call, so the chips always match the list.
        attachmentRow.Children.Clear();

        foreach (var file in attachments)
        {
            var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };

            var name = Ui.Text(file.Filename, 12);
            name.MaxWidth = 200;
            name.TextTrimming = TextTrimming.CharacterEllipsis;
            content.Children.Add(Center(name));

            var close = Obdevel.Mail.MailTopBar.Stroked("M7,7 L17,17 M17,7 L7,17", 9, Ui.Brush(Ui.Secondary));
            var remove = new PlainButton(pointer: false) { Content = new Grid { Width = 16, Height = 16, Background = Ui.Brush(Microsoft.UI.Colors.Transparent), Children = { Center(close) } } };
            // Each remove button closes over its own attachment, so removing one doesn't depend on
            // its position in the list.
            var taken = file;
            remove.Click += (_, _) => { attachments.Remove(taken); Draw(); };
            AutomationProperties.SetName(remove, "Remove " + file.Filename);
            content.Children.Add(Center(remove));

            attachmentRow.Children.Add(new Border { Padding = new(10, 5, 8, 5), CornerRadius = new(7), Background = Ui.Brush(Ui.White(0.06)), Child = content });
        }
    }

    // MARK: Building and sending

    /// <summary>
    /// Builds the reply's message, or null while the email is still downloading or the sending account is gone.
    ///
    /// The plain text quotes the original with <c>&gt; </c> lines after the attribution line; the HTML quotes it in a
    /// <c>blockquote</c>.
    /// </summary>
    private (OutgoingMessage Outgoing, MailAccount Account, RichText.Written Spoken, string QuoteHtml, string QuoteText)? Build()
    {
        // Null while the original is still downloading or failed to download. Callers then skip
        // sending or saving.
        if (message is null || original is null) return null;

        var account = AccountStore.Shared.Accounts.FirstOrDefault(a => a.Id == fromAccountId);
        // Null when the chosen sending account has been removed.
        if (account is null) return null;

        var spoken = RichText.Read(editor);
        var added = new List<OutgoingAttachment>();

        // The signature is added only to a reply with text. The signature's files join the
        // attachments when the message is assembled.
        if (!spoken.IsEmpty && Signatures.Preferred(account.Id, true) is { } signature)
        {
            var (html, signatureFiles, text) = Signatures.Sending(signature);
            // The signature's plain text follows a blank line, and its HTML is appended as a
            // block.
            spoken = new(spoken.Plain + "\n\n" + text, spoken.Html + Signatures.HtmlBlock(html), false);
            added = signatureFiles;
        }

        var attribution = ComposeWindow.QuoteIntro(message);
        var readableOriginal = ComposeWindow.Readable(ComposeWindow.TextOf(original));
        // Each line of the original becomes "> line", and an empty line becomes a bare ">". For
        // example, "Hi\n\nBye" after the attribution line becomes "> Hi", ">" and "> Bye".
        var quoted = attribution + "\n" + string.Join("\n", readableOriginal.Split('\n').Select(l => l.Length == 0 ? ">" : "> " + l));
        // The attribution is HTML-encoded, while the original's body HTML goes inside the
        // blockquote as it is.
        var quotedHtml = "<div class=\"obdevel-quote\">" + System.Net.WebUtility.HtmlEncode(attribution)
            + "<br><blockquote type=\"cite\" style=\"margin:0 0 0 .8ex;border-left:1px solid #ccc;padding-left:1ex\">"
            + ComposeWindow.BodyHtml(original) + "</blockquote></div>";

        // The thread's references, followed by the message being answered.
        var references = ComposeWindow.ReferencesOf(original);
        // A message without a Message-ID adds nothing here, and InReplyTo is left null.
        if (message.MessageId is not null) references.Add(message.MessageId);

        // The reply uses this box's messageId, so it matches any saved draft. Cc is left empty
        // unless the reply is to all, and the written attachments come before the signature's.
        var outgoing = new OutgoingMessage(new("", account.Email))
        {
            MessageId = messageId,
            To = [.. to],
            Cc = all ? [.. cc] : [],
            Subject = ComposeWindow.Prefixed("Re:", message.Subject),
            PlainText = spoken.Plain + "\n\n" + quoted,
            Html = RichText.Page(spoken.Html, quotedHtml),
            Attachments = [.. attachments, .. added],
            InReplyTo = message.MessageId,
            References = references
        };

        return (outgoing, account, spoken, quotedHtml, quoted);
    }

    /// <summary>
    /// <paramref name="checkedAttachment"/> is set once this has been asked whether the reply is missing a file the
    /// text says is attached, so sending again after answering doesn't ask again about the same thing.
    /// </summary>
    private async Task Send(bool checkedAttachment = false)
    {
        // Guards against a second send while one is running, and against an empty reply.
        if (isSending || IsEmpty || message is null) return;

        // Usually a no-op. It downloads the email if the user sends before preparing finished.
        await Prepare();

        // Returns without a message when Build can't produce a reply, for example while the email
        // couldn't be downloaded.
        if (Build() is not var (outgoing, account, spoken, quoteHtml, quoteText)) return;

        if (outgoing.AllRecipients.Count == 0)
        {
            error.Text = "There's no one to reply to.";
            Draw();
            return;
        }

        // Catches the "forgot to attach" mistake before delivery, since that's the one worth confirming.
        if (!checkedAttachment && attachments.Count == 0 && AttachmentReminder.Mention(spoken.Plain) is { } mentioned && XamlRoot is not null)
        {
            // Only asked when nothing is attached, the text mentions an attachment, and the box is
            // in a XAML tree that can host the dialog.
            var answer = await new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = "Forgot an attachment?",
                Content = $"Your message says “{mentioned}”, but nothing is attached.",
                PrimaryButtonText = "Attach Files",
                SecondaryButtonText = "Send Anyway",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary,
                RequestedTheme = Look.ElementTheme
            }.ShowAsync();

            // Attach Files opens the picker and stops without sending, so the user can look and
            // send again. Cancel also stops. Only Send Anyway goes on.
            if (answer == ContentDialogResult.Primary) await PickFiles();
            if (answer != ContentDialogResult.Secondary) return;
        }

        // The editor's RTF is stored with the outbox item as WrittenRtf.
        editor.Document.GetText(TextGetOptions.FormatRtf, out string editorRtf);
        // The undo window in seconds. Zero means send immediately with no Undo.
        int delay = Outbox.UndoDelay;
        var answering = message;

        var item = new OutboxItem
        {
            AccountId = account.Id,
            SendAt = DateTimeOffset.Now.AddSeconds(delay),
            MessageId = outgoing.MessageId,
            From = outgoing.From,
            To = outgoing.To,
            Cc = outgoing.Cc,
            Subject = outgoing.Subject,
            PlainText = outgoing.PlainText,
            Html = outgoing.Html,
            WrittenRtf = editorRtf,
            QuoteHtml = quoteHtml,
            QuoteText = quoteText,
            Attachments = outgoing.Attachments,
            InReplyTo = outgoing.InReplyTo,
            References = outgoing.References,
            AnsweringPath = answering.MailboxPath,
            AnsweringUid = answering.Uid,
            HasSavedDraft = hasDraft,
        };

        // With no undo window, the reply is delivered now, and the send circle shows a spinner
        // until delivery finishes or fails.
        if (delay == 0)
        {
            isSending = true;
            DrawSend();

            try { await Outbox.Deliver(item); }
            catch (Exception exception)
            {
                // On failure the text stays in the box with an error, so the user can retry.
                isSending = false;
                error.Text = exception is AccountException ? exception.Message : "The reply couldn't be sent. Check your connection and try again.";
                Draw();
                return;
            }

            isSending = false;
            App.ShowBanner("Message sent", action: "Undo");
        }
        else
        {
            // Queued for delivery once the undo window has passed.
            Outbox.Shared.Add(item);

            var sentId = item.Id;
            App.ShowBanner("Message sent", () =>
            {
                // Take returns null once the item has left the outbox, in which case Undo does
                // nothing.
                var taken = Outbox.Shared.Take(sentId);
                if (taken is null) return;

                // An undone reply leaves the sent list, and Sent fires again so listeners update.
                // The reply then reopens in a compose window.
                SentReplies.RemoveAll(r => r.OutboxId == sentId);
                Sent?.Invoke(this, EventArgs.Empty);
                ComposeWindow.Show(new ComposeRequest.FromOutbox(taken));
            }, action: "Undo", seconds: delay);
        }

        // Records the reply against the thread along with its outbox id, which lets Undo remove
        // exactly this entry.
        SentReplies.Add(new(account.Id, answering.ThreadKey, outgoing.MessageId, account.Email, spoken.Plain, DateTimeOffset.Now, item.Id));
        // The box is cleared once the reply is queued or delivered.
        editor.Document.SetText(TextSetOptions.None, "");
        attachments.Clear();
        error.Text = "";

        // The next reply isn't this one, so builds a fresh Message-ID rather than reusing the parked one.
        hasDraft = false;
        // A fresh Message-ID is generated for the next reply.
        messageId = new OutgoingMessage(new("", account.Email)).MessageId;
        // After sending, suggestions are cleared and hasReplied makes IsAnswered true, so no card
        // or Suggest pill comes back for this message.
        writer.ClearSuggestions();
        hasReplied = true;
        pickedSuggestion = null;
        dismissedSuggestions = true;
        isOpen = false;
        Draw();

        Sent?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Empties the box and removes this reply's saved draft on the server.</summary>
    private async Task Discard()
    {
        // The saved draft is removed from the server first. If its account has gone, only the
        // local reply is cleared.
        if (hasDraft)
        {
            var account = AccountStore.Shared.Accounts.FirstOrDefault(a => a.Id == fromAccountId);
            if (account is not null) Drafts.Remove(account, messageId);
        }

        hasDraft = false;
        editor.Document.SetText(TextSetOptions.None, "");
        attachments.Clear();
        error.Text = "";

        // Also drops any parked copy, so returning to the message doesn't bring the discarded
        // reply back.
        if (message is not null) Unsent.Remove(KeyOf(message));

        Close();

        await Task.CompletedTask;
    }

    /// <summary>
    /// Keeps an unsent reply for the message it belongs to, in RAM, so going to another message and back doesn't lose
    /// it, and saves it quietly to Drafts. An emptied one has its saved draft on the server removed.
    /// </summary>
    private void KeepUnsent()
    {
        // Nothing is parked while a send is in flight, because the reply is already on its way.
        if (message is null || isSending) return;

        // An emptied reply is not parked. Its draft is removed from the server, and hasDraft is
        // cleared only when that account still exists.
        if (IsEmpty)
        {
            if (hasDraft)
            {
                var draftAccount = AccountStore.Shared.Accounts.FirstOrDefault(a => a.Id == fromAccountId);
                if (draftAccount is not null)
                {
                    Drafts.Remove(draftAccount, messageId);
                    hasDraft = false;
                }
            }

            return;
        }

        // The RTF keeps the formatting for the restore in SetMessage.
        editor.Document.GetText(TextGetOptions.FormatRtf, out string editorRtf);

        // Build is null before the email has been downloaded. The reply is then parked in memory
        // only and not saved to Drafts.
        var keep = Build();
        // Overwrites any earlier parked copy. HasDraft becomes true once a save is about to
        // happen.
        Unsent[KeyOf(message)] = new(editorRtf, all, [.. attachments], messageId, keep is not null || hasDraft, fromAccountId);

        if (keep is not { Account: var account } reply) return;

        // Marks where the quoted copy starts in the saved draft's text.
        reply.Outgoing.ExtraHeaders["X-Obdevel-Quote-Start"] = reply.Spoken.Plain.Length.ToString(System.Globalization.CultureInfo.InvariantCulture);

        // The saved draft carries a header giving the length of the written part. For example,
        // "Thanks" gives "6". replacesSaved asks the save to replace the existing draft when there
        // is one.
        Drafts.SaveQuietly(account, reply.Outgoing, replacesSaved: hasDraft);
    }

    /// <summary>Opens the reply in its own window instead.</summary>
    private void OpenInWindow()
    {
        // Hands the reply to a compose window and empties the inline box.
        if (message is null) return;

        editor.Document.GetText(TextGetOptions.FormatRtf, out string editorRtf);

        var answering = message;

        // Filled from what is known without the email: the sending account, the ID, the
        // recipients, the subject and the written RTF. An empty reply opens with no RTF.
        var item = new OutboxItem
        {
            AccountId = fromAccountId ?? answering.AccountId,
            MessageId = messageId,
            To = to,
            Cc = all ? cc : [],
            Subject = ComposeWindow.Prefixed("Re:", answering.Subject),
            WrittenRtf = IsEmpty ? null : editorRtf,
            Attachments = [.. attachments],
            HasSavedDraft = hasDraft
        };

        // Built when the email's loaded, so the window's send delivers the same reply without redoing it.
        if (Build() is { } reply)
        {
            // Once the email has loaded, the quote and the threading headers are copied in, so the
            // window doesn't need to rebuild them.
            item = item with
            {
                QuoteHtml = reply.QuoteHtml, QuoteText = reply.QuoteText,
                InReplyTo = reply.Outgoing.InReplyTo, References = reply.Outgoing.References,
                AnsweringPath = answering.MailboxPath, AnsweringUid = answering.Uid,
            };
        }

        ComposeWindow.Show(new ComposeRequest.FromOutbox(item));

        // The window now owns the reply, so the inline copy, its parked entry and hasDraft are
        // cleared, and the server draft is left in place.
        editor.Document.SetText(TextSetOptions.None, "");
        attachments.Clear();
        hasDraft = false;

        Unsent.Remove(KeyOf(answering));
        Close();
    }

    /// <summary>The Templates control for the reply box's own row.</summary>
    private PlainButton TemplatesButton()
    {
        // Outlined rather than filled, to match the row's other icons even though they're two different kinds.
        var box = new Border
        {
            Width = 30,
            Height = 30,
            CornerRadius = new(15),
            Child = Center(Obdevel.Mail.ObdevelIcons.View(Obdevel.Mail.ObdevelIcon.Document, 16, Ui.Brush(Ui.Secondary)))
        };

        var button = new PlainButton(pointer: false)
        {
            Content = box,
            Draw = (hovering, _, _) => box.Background = Ui.Brush(Ui.White(hovering ? 0.08 : 0))
        };

        var menu = new MenuFlyout();
        // The menu is refilled each time it opens, so added or edited templates show up without
        // recreating the button.
        menu.Opening += (_, _) =>
        {
            menu.Items.Clear();
            TemplateMenus.Fill(menu, UseTemplate);

            menu.Items.Add(new MenuFlyoutSeparator());

            var manage = new MenuFlyoutItem { Text = "Manage Templates" };
            manage.Click += (_, _) => Obdevel.Settings.SettingsWindow.Show(Obdevel.Settings.SettingsSection.Templates);
            menu.Items.Add(manage);
        };

        button.Flyout = menu;
        ToolTipService.SetToolTip(button, "Reply with a Template");
        AutomationProperties.SetName(button, "Templates");

        return button;
    }

    /// <summary>Adds a template's text after what's already written, and its files to the attachments.</summary>
    private void UseTemplate(EmailTemplate template)
    {
        // The first To recipient, if any, fills the template's recipient fields. Null is passed
        // when there are no recipients yet.
        var recipient = to.FirstOrDefault();
        var sender = EmailTemplates.SenderName(fromAccountId);
        // Uses the template's styled pieces when there are any. Otherwise it falls back to one
        // plain piece of the filled body, with its surrounding line breaks trimmed.
        var styled = TemplateFields.FilledStyles(template, recipient, sender) ?? [new() { Text = TemplateFields.Fill(template.Body, recipient, sender).Trim('\n', '\r') }];

        editor.Document.GetText(TextGetOptions.None, out string existing);
        // Inserts after the existing text, ignoring its trailing \r paragraph marks, so the
        // template follows the last visible character.
        int at = existing.TrimEnd('\r').Length;

        if (SignaturePiece.PlainText(styled).Trim().Length > 0)
        {
            List<SignaturePiece> pieces = [];
            // A blank line separates the template from text already written. An empty reply starts
            // with the template directly.
            if (existing.Trim().Length > 0) pieces.Add(new() { Text = "\n\n" });
            pieces.AddRange(styled);

            int end = new SignatureText { DefaultColor = Ui.Primary }.Insert(editor, at, pieces);
            // The cursor moves to the end of the inserted template.
            editor.Document.Selection.SetRange(end, end);
        }

        // The template's files are added to the attachments even when the template has no text.
        foreach (var file in template.Attachments) attachments.Add(file.Attachment);

        Draw();
        editor.Focus(FocusState.Programmatic);
    }
}
