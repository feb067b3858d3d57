using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Windows.UI;
using Windows.System;
using Windows.ApplicationModel.DataTransfer;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Obdevel.Platform.AI;
using Obdevel.Settings;
using AIChat = Obdevel.Platform.AI.AIChat;
using DispatcherQueuePriority = Microsoft.UI.Dispatching.DispatcherQueuePriority;

namespace Obdevel.Mail;

// The AI chat panel: a transcript drawn from AIChat and a composer with command hints.
internal sealed partial class AIChatView : UserControl
{
    private IReadOnlyList<MailAccount> Accounts => accountScope is { } id ? AccountStore.Shared.Accounts.Where( a => a.Id == id ).ToList() : AccountStore.Shared.Accounts;

    // Suggestions for what has been typed, grouped by whether they ask the AI
    // or go to the team; the highlighted one follows up and down.
    private void DrawHints()
    {
        hints.Children.Clear();
        var matching = CommandHints;
        hintsCard.Visibility = matching.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Keeps the highlight within range when the list shrinks as more is typed, and resets it
        // to 0 when nothing matches.
        hintIndex = matching.Count == 0 ? 0 : Math.Clamp( hintIndex, 0, matching.Count - 1 );
        bool? groupObdevel = null;
        for ( int i = 0; i < matching.Count; i++ )
        {
            var hint = matching[ i ];
            // Labels the group the hint belongs to, where the group changes.
            if ( hint.IsObdevel != ( groupObdevel ?? !hint.IsObdevel ) )
            {
                groupObdevel = hint.IsObdevel;
                var heading = Ui.Text( hint.IsObdevel ? "Send to the Obdevel team" : "Ask AI", 11.5, FontWeights.SemiBold, Ui.Tertiary );
                // The first heading gets less top margin because nothing sits above it.
                heading.Margin = new( 8, i == 0 ? 2 : 8, 8, 4 );
                hints.Children.Add( heading );
            }
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Padding = new( 8, 0, 8, 0 ), Height = 30 };
            row.Children.Add( Centered( Ui.Text( hint.Name, 13, FontWeights.Medium, hint.IsObdevel ? Palette.Orange : Palette.Purple ) ) );
            if ( hint.Argument != null ) row.Children.Add( Centered( Ui.Text( "[" + hint.Argument + "]", 12.5, null, Ui.Tertiary ) ) );
            row.Children.Add( Centered( Ui.Text( hint.Detail, 12.5, null, Ui.Secondary ) ) );
            // Copied into a local so the highlight check uses this row's own position.
            int index = i;
            var surface = new Border { CornerRadius = new( 8 ), Child = row, Background = Ui.Brush( Ui.White( index == hintIndex ? 0.08 : 0 ) ) };
            var point = new PlainButton( false ) { Content = surface, HorizontalAlignment = HorizontalAlignment.Stretch };
            point.Click += ( _, _ ) => Complete( hint );
            hints.Children.Add( point );
        }
    }

    // Places the hint in the composer: commands with nothing more to give run
    // straight away, the rest wait for what comes after.
    private void Complete( AIChat.Command.Info hint )
    {
        // Obdevel commands always wait for more text, even when they take no named argument.
        if ( hint.Argument != null || hint.IsObdevel )
        {
            field.Text = hint.Name + " "; field.SelectionStart = field.Text.Length; field.Focus( FocusState.Programmatic );
        }
        else Send( hint.Name );
    }

    private void OnFieldKey( object sender, KeyRoutedEventArgs e )
    {
        bool control = InputKeyboardSource.GetKeyStateForCurrentThread( VirtualKey.Control ).HasFlag( Windows.UI.Core.CoreVirtualKeyStates.Down );
        bool shift = InputKeyboardSource.GetKeyStateForCurrentThread( VirtualKey.Shift ).HasFlag( Windows.UI.Core.CoreVirtualKeyStates.Down );
        var matching = CommandHints;
        switch ( e.Key )
        {
            // Choosing an answer: while the field is empty and a question waits,
            // 1-9 picks that numbered choice. Once something is typed the number
            // is plain text again.
            case >= VirtualKey.Number1 and <= VirtualKey.Number9:
                if ( field.Text.Length == 0 && chat.WaitingQuestion is { } waitingQuestion )
                {
                    // Number1 to Number9 are consecutive keys, so this gives 0 to 8; a number
                    // beyond the choices offered is ignored and not handled.
                    int index = e.Key - VirtualKey.Number1;
                    if ( index < waitingQuestion.Choices.Count && chat.WaitingCard is { } card )
                    {
                        chat.Answer( card.Id, waitingQuestion.Choices[ index ] ); e.Handled = true;
                    }
                }
                break;
            // Wraps around: Up from the first hint goes to the last. Adding Count keeps the value
            // from going negative before the modulo.
            case VirtualKey.Up when matching.Count > 0: hintIndex = ( hintIndex - 1 + matching.Count ) % matching.Count; DrawHints(); e.Handled = true; break;
            case VirtualKey.Down when matching.Count > 0: hintIndex = ( hintIndex + 1 ) % matching.Count; DrawHints(); e.Handled = true; break;
            case VirtualKey.Tab when matching.Count > 0:
                var hint = matching[ Math.Clamp( hintIndex, 0, matching.Count - 1 ) ];
                // Tab fills in the command without running it. The trailing space is added only
                // where Complete would also wait for more text, so the two stay consistent.
                field.Text = hint.Name + ( ( hint.Argument == null && !hint.IsObdevel ) ? "" : " " );
                field.SelectionStart = field.Text.Length; e.Handled = true; break;
            // Enter sends or takes the selected hint, and shift+enter keeps the newline.
            // With nothing typed, Enter confirms the waiting card and ctrl+enter sends it now.
            case VirtualKey.Enter when !shift:
                e.Handled = true;
                if ( matching.Count > 0 ) Complete( matching[ Math.Clamp( hintIndex, 0, matching.Count - 1 ) ] );
                else if ( field.Text.Trim().Length == 0 && files.Count == 0 ) Press( control ? Key.SendNow : Key.Confirm );
                else Send( field.Text );
                break;
            // Only when the field is empty, so Escape while typing is left to the field. It is
            // marked handled only if a waiting card took the cancel.
            case VirtualKey.Escape when field.Text.Length == 0: e.Handled = Press( Key.Cancel ); break;
        }
    }

    // Click and keyboard both land here, so they cannot drift apart.
    private enum Key { Confirm, SendNow, Cancel }

    private bool Press( Key key )
    {
        // Returns false when nothing waits, so callers can leave the key unhandled.
        if ( chat.WaitingCard is not { } card ) return false;
        switch ( card.Kind )
        {
            // An action card accepts only Confirm or Cancel, and a sending card only SendNow or
            // Cancel. Any other key returns false and leaves that card alone.
            case AIChat.PartKind.Action:
                if ( key == Key.Confirm ) chat.Decide( card.Id, true );
                else if ( key == Key.Cancel ) chat.Decide( card.Id, false );
                else return false;
                return true;
            case AIChat.PartKind.Sending:
                if ( key == Key.SendNow ) chat.Decide( card.Id, true );
                else if ( key == Key.Cancel ) chat.Decide( card.Id, false );
                else return false;
                return true;
            case AIChat.PartKind.Question when key == Key.Cancel: chat.Answer( card.Id, null ); return true;
            case AIChat.PartKind.Feedback when key == Key.Confirm: SendFeedback( card ); return true;
            case AIChat.PartKind.Feedback when key == Key.Cancel: chat.SetFeedback( card.Id, AIChat.FeedbackState.Cancelled, null, null ); return true;
            default: return false;
        }
    }

    // Sends what is in the box, unless it answers a waiting question or is a
    // command - those are handled here instead. Files waiting to ride along
    // with the message travel with it.
    public void Send( string text, string asking = null )
    {
        var typed = text.Trim();
        // A waiting question takes any typed text as its answer, ahead of command parsing, so even
        // text starting with a command goes in as the answer. Passing asking skips this, because
        // that text is already a prompt.
        if ( asking == null && typed.Length > 0 && chat.WaitingCard is { Kind: AIChat.PartKind.Question } ask )
        {
            field.Text = ""; chat.Answer( ask.Id, typed ); return;
        }
        // Commands are not run while a response is in progress. They fall through to the check
        // below, which shows the problem instead.
        if ( asking == null && AIChat.Command.Parse( text ) is { } command && !chat.IsResponding )
        {
            Run( command, typed );
            return;
        }
        // Nothing to send, or a setup problem: show what to fix.
        if ( AISettings.Problem( Provider, "chat" ) != null || chat.IsResponding || typed.Length == 0 && files.Count == 0 ) { DrawProblem(); return; }
        // The files ride along with the message and are drawn as chips above it.
        var added = files.ToList();
        field.Text = ""; files.Clear(); DrawFiles();
        SendAbout( text, asking, added );
    }

    // Collects the open email, then hands the message to the chat.
    private async void SendAbout( string text, string asking, List<OutgoingAttachment> added )
    {
        AIEmailContext email = null;
        // Include Email off sends only the message, without the open email.
        if ( AskAISettings.IncludesEmail && MainWindowEmail != null )
        {
            // A failure to load the open email is swallowed, so the message still goes out without
            // the email attached.
            try { email = await MainWindowEmail(); } catch ( Exception ) { }
        }
        // The first account is passed separately from the scoped list, so it is used even when the
        // view is scoped to another account.
        chat.Send( text, asking, email, Accounts, AccountStore.Shared.Accounts.FirstOrDefault()?.Id, added );
    }

    // Ask shortcuts become a prompt; "/reply" needs an open email, so here it
    // only leaves a note. Other commands go to the chat with any waiting files.
    private void Run( AIChat.Command command, string typed )
    {
        if ( command is AIChat.Command.Ask ask )
        {
            var shortcut = ask.Shortcut; var extra = ask.Extra;
            if ( shortcut == AIChat.Shortcut.Reply )
            {
                field.Text = ""; chat.Note( "Open an email first, then type `/reply` with what to say.", typed ); return;
            }
            // Calls Send back with asking set, which stops the question and command checks from
            // catching the same text again.
            Send( typed, AIChat.ShortcutPrompt( shortcut, extra, false ) );
            return;
        }
        field.Text = ""; var added = files.ToList(); files.Clear(); DrawFiles();
        chat.Run( command, typed, added );
    }

    private void Sync()
    {
        LayoutBody();
        DrawHeader(); DrawSend();
        if ( !ReferenceEquals( drawnMessages, chat.Messages ) )
        {
            // A different Messages list means the conversation was replaced, not edited, so every
            // cached view is dropped and redrawn from scratch; keeping them would mix old views
            // into the new transcript.
            drawnMessages = chat.Messages; drawn.Clear(); messagesPanel.Children.Clear(); shownEmails.Clear(); openSteps.Clear();
        }
        // Only scroll when already at the end, so reading back yourself is left alone.
        bool atEnd = transcript.ScrollableHeight - transcript.VerticalOffset < 60;
        var alive = chat.Messages.Select( m => m.Id ).ToHashSet();
        // Views for messages no longer in the chat are removed first, so the insert positions used
        // below line up with the surviving messages.
        foreach ( var id in drawn.Keys.Where( k => !alive.Contains( k ) ).ToList() )
        {
            messagesPanel.Children.Remove( drawn[ id ].View );
            drawn.Remove( id );
        }
        // Cleared before the loop, and only WorkingLabel sets it again, so the ticker never
        // updates a label from a view that has been replaced.
        tickWorking = null;
        for ( int index = 0; index < chat.Messages.Count; index++ )
        {
            var message = chat.Messages[ index ];
            bool isLast = index == chat.Messages.Count - 1;
            bool isResponding = isLast && chat.IsResponding;
            // Skips redrawing only when nothing about the message has changed; the message still
            // being answered is always rebuilt, so its working label and steps keep following the
            // chat as it changes.
            if ( drawn.TryGetValue( message.Id, out var existing ) && existing.Version == message.Version && existing.IsLast == isLast && existing.IsResponding == isResponding && !isResponding ) continue;
            var view = MessageView( message, isLast, isResponding );
            if ( drawn.TryGetValue( message.Id, out existing ) )
            {
                int at = messagesPanel.Children.IndexOf( existing.View );
                messagesPanel.Children[ at ] = view;
            }
            else
            {
                // Capped at the child count so a message that arrives beyond what is drawn so far
                // is appended rather than inserted out of range.
                messagesPanel.Children.Insert( Math.Min( index, messagesPanel.Children.Count ), view );
                Ui.FadeIn( view );
            }
            drawn[ message.Id ] = (message.Version, isLast, isResponding, view);
        }
        if ( chat.IsResponding ) ticker.Start();
        else { ticker.Stop(); workingStart = Random.Shared.Next( Words.Length ); }
        // Also scrolls while a reply has begun but shows no parts yet, so the new empty answer
        // comes into view even if the user had scrolled up.
        if ( atEnd || ( chat.IsResponding && chat.Messages.LastOrDefault()?.Parts.Count == 0 ) )
        {
            // Low priority, so the new message is laid out before the scroll asks
            // how far there is to go - otherwise the scroll is clamped against a
            // height that does not include it, and appears one message late.
            DispatcherQueue.TryEnqueue( DispatcherQueuePriority.Low, () => transcript.ChangeView( null, transcript.ScrollableHeight, null, true ) );
        }
    }

    private FrameworkElement MessageView( AIChat.Message message, bool isLast, bool isResponding )
        => message.Role == AITurn.Roles.User ? QuestionView( message ) : AnswerView( message, isLast, isResponding );

    private static FrameworkElement QuestionView( AIChat.Message message )
    {
        // Yours sits on the right: a soft tinted bubble capped to the column.
        var layout = new StackPanel { Spacing = 6, HorizontalAlignment = HorizontalAlignment.Right, Margin = new( 48, 0, 0, 0 ) };
        if ( message.EmailSubject is { } subject )
        {
            var tag = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5, HorizontalAlignment = HorizontalAlignment.Right };
            tag.Children.Add( ObdevelIcons.View( ObdevelIcon.Envelope, 13, Ui.Brush( Ui.Secondary ), stroke: 1.5 ) );
            tag.Children.Add( Ui.Text( subject.Length == 0 ? "(No Subject)" : subject, 11.5, null, Ui.Secondary ) );
            layout.Children.Add( tag );
        }
        if ( message.Attachments is { Count: > 0 } attachments )
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
            foreach ( var file in attachments ) row.Children.Add( FileChip( file ) );
            layout.Children.Add( row );
        }
        var text = Ui.Text( message.Text, 14 );
        text.TextWrapping = TextWrapping.Wrap;
        text.IsTextSelectionEnabled = true;
        text.LineHeight = 19.5; text.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
        layout.Children.Add( new Border { Padding = new( 14, 9, 14, 9 ), CornerRadius = new( 18 ), Background = Ui.Brush( Ui.White( 0.075 ) ), Child = text, HorizontalAlignment = HorizontalAlignment.Right } );
        return layout;
    }

    private FrameworkElement AnswerView( AIChat.Message message, bool isLast, bool isResponding )
    {
        var layout = new StackPanel { Spacing = 12 };
        foreach ( var part in message.Parts )
        {
            switch ( part.Kind )
            {
                case AIChat.PartKind.Text when ( part.Text ?? "" ).Trim().Length > 0:
                    layout.Children.Add( AIMarkdown.View( part.Text, chat.Email, OpenEmail ) );
                    break;
                case AIChat.PartKind.Steps:
                    // Only the final steps part of the answer still being written is shown as
                    // active; earlier steps parts are drawn as finished.
                    layout.Children.Add( StepsLine( part, isResponding && ReferenceEquals( part, message.Parts.Last() ) ) );
                    break;
                case AIChat.PartKind.Draft:
                    layout.Children.Add( DraftCard( part ) );
                    break;
                case AIChat.PartKind.Action:
                    layout.Children.Add( ActionCard( part ) );
                    break;
                case AIChat.PartKind.Question:
                    layout.Children.Add( QuestionCard( part ) );
                    break;
                case AIChat.PartKind.Sending:
                    layout.Children.Add( SendCard( part ) );
                    break;
                case AIChat.PartKind.Feedback:
                    layout.Children.Add( FeedbackCard( part ) );
                    break;
            }
        }
        if ( isResponding )
            layout.Children.Add( WorkingLabel( chat.WaitingCard is { } waiting && message.Parts.Contains( waiting ) ) );
        // What went wrong, and "Try Again" - retried from here rather than by
        // sending the original prompt again, so the conversation stays as you saw it.
        if ( message.Error is { } failure )
        {
            var failed = new StackPanel { Spacing = 6 };
            var why = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            why.Children.Add( Ui.Text( "⚠", 13, null, Palette.Orange ) );
            var reason = Ui.Text( failure, 13, null, Ui.Secondary ); reason.TextWrapping = TextWrapping.Wrap;
            why.Children.Add( reason );
            failed.Children.Add( why );
            // Only the last message offers a retry, since Regenerate acts on the chat as it stands
            // now.
            if ( isLast ) failed.Children.Add( AISummaryBox.Link( "Try Again", null, Regenerate, 13 ) );
            layout.Children.Add( failed );
        }
        // Nothing after a failed attempt: there are no emails, result or follow-ups to show.
        if ( !isResponding && message.Text.Length > 0 && message.Error == null )
        {
            layout.Children.Add( AnswerActions( message, isLast ) );
            if ( shownEmails.Contains( message.Id ) && message.Emails.Count > 0 )
            {
                var strip = new StackPanel { Spacing = 6 };
                foreach ( var mail in message.Emails ) strip.Children.Add( EmailCard( mail ) );
                layout.Children.Add( strip );
            }
            if ( isLast && message.FollowUps is { Count: > 0 } followUps )
                layout.Children.Add( FollowUps( followUps ) );
        }
        return layout;
    }

    private void Regenerate() => chat.Regenerate( Accounts, AccountStore.Shared.Accounts.FirstOrDefault()?.Id );

    private void OpenEmail( string id )
    {
        // A missing or failing message lookup throws ToolException, which is ignored, so the link
        // simply does nothing.
        try { EmailRequested?.Invoke( this, new MailToolbox( AccountStore.Shared.Accounts ).Message( id ) ); }
        catch ( MailToolbox.ToolException ) { }
    }

    // A status line that ticks each second: a mark, a word, and the elapsed
    // time with the tokens received so far.
    private FrameworkElement WorkingLabel( bool isWaiting )
    {
        var wrap = new StackPanel { Spacing = 5 };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
        var mono = new FontFamily( "Cascadia Mono, Consolas" );
        TextBlock mark = null; TextBlock word = null; TextBlock stats = null;
        // Declared before the TextBlocks are assigned, but first called only after all three
        // exist.
        void Tick()
        {
            int shown = chat.ReceivedTokens;
            // Tokens are shown only once some have arrived, e.g. "1m 5s  2.4k". Until then only
            // the time is shown.
            stats.Text = shown > 0 ? Time( chat.Elapsed ) + "  " + TokenCount( shown ) : Time( chat.Elapsed );
            bool thinking = chat.ReceivedTokens == 0;
            mark.Text = thinking ? "·" : ">"; mark.Foreground = Ui.Brush( thinking ? Ui.Primary : Palette.Orange );
            // The word steps on every 6 seconds of elapsed time, offset by workingStart and
            // wrapped by the list length. With workingStart 3, 14 seconds in and 5 words, index (3
            // + 2) % 5 = 0.
            word.Text = thinking ? Words[ ( workingStart + (int)( chat.Elapsed / 6 ) ) % Words.Length ] : "Responding.";
            word.Foreground = Ui.Brush( thinking ? Ui.White( 0.75 ) : Ui.Secondary );
        }
        mark = Ui.Text( "·", 12.5, null, Ui.Primary, mono ); mark.Width = 12;
        word = Ui.Text( "", 12.5, null, Ui.White( 0.75 ), mono );
        stats = Ui.Text( "", 12.5, null, Ui.Tertiary, mono );
        row.Children.Add( mark ); row.Children.Add( word ); row.Children.Add( stats );
        wrap.Children.Add( row );
        if ( chat.RetryNotice is { } dots )
            wrap.Children.Add( Ui.Text( "↻ " + dots, 12, null, Ui.Secondary ) );
        Tick(); tickWorking = Tick;
        return wrap;
    }

    // Elapsed time as seconds, or as minutes and seconds from a minute on.
    private static string Time( double elapsed ) => ( (int)elapsed ) switch
    {
        < 60 => $"{(int)elapsed}s",
        _ => $"{(int)elapsed / 60}m {(int)elapsed % 60}s",
    };

    // Token count, shortened to k or M from a thousand on.
    private static string TokenCount( int count ) => count switch
    {
        < 1000 => count.ToString( System.Globalization.CultureInfo.InvariantCulture ),
        < 1_000_000 => ( count / 1000.0 ).ToString( count < 10000 ? "0.0" : "0", System.Globalization.CultureInfo.InvariantCulture ) + "k",
        _ => ( count / 1_000_000.0 ).ToString( "0.0", System.Globalization.CultureInfo.InvariantCulture ) + "M",
    };
}
