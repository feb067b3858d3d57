/*
 * Builds the Write with AI bar: a rounded line holding a mark, a text field, Write or Stop buttons
 * and a close button, with a chips area below it, all redrawn from the state of the ReplyWriter
 * the bar owns. Everything about the window is read through the Host delegates at the moment it is
 * needed, so nothing is cached here except the voice profile and the body last written by AI. An
 * instruction typed in the field, a suggestion chip or a rewrite chip each start one writer
 * request, and the result replaces the window's body through Host.ReplaceWrittenText. The writer's
 * Changed event redraws everything, while the window must call WrittenChanged whenever the body
 * changes so the chips switch between replies and rewrite styles and the Undo chip appears or
 * hides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obdevel.Controls;
using Obdevel.Mail;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Obdevel.Platform.AI;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.System;
using Windows.UI;
using Panel = Microsoft.UI.Xaml.Controls.Panel;
using FontWeight = Windows.UI.Text.FontWeight;

namespace Obdevel.Compose;

/// <summary>
/// The Write with AI bar of the composition window. With nothing written, its chips offer
/// suggested replies to the message; with a body written, they offer rewrite styles for it.
/// It works on what is in the window right now.
/// </summary>
internal sealed class ComposeAIBar : UserControl
{
    private const string ReplyIcon = "M9,7 L4,12 L9,17 M4,12 L15,12 C18,12 20,14 20,17 L20,19";

    private readonly Host host;
    private readonly Action close;
    private readonly StackPanel stack = new() { Spacing = 8, Padding = new Thickness(0, 4, 0, 4) };
    private readonly TextBox field = new();
    private readonly Grid line = new() { MinHeight = 36, Padding = new Thickness(14, 8, 9, 8), ColumnSpacing = 8, CornerRadius = new CornerRadius(18) };
    private readonly ContentControl markHost = new() { IsTabStop = false, VerticalAlignment = VerticalAlignment.Top };
    private readonly StackPanel actions = new() { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Top };
    private readonly ContentControl chips = new() { IsTabStop = false, HorizontalContentAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(4, 0, 4, 0) };
    /// <summary>
    /// Stays null until the await in Start finishes; until then Write falls back to an empty
    /// profile for the sending account.
    /// </summary>
    private VoiceProfile? voice;
    /// <summary>
    /// The body as read back right after the last AI replacement. DrawChips compares it by exact
    /// string equality to decide whether to offer Undo, and Undo clears it.
    /// </summary>
    private string? bodyAfterAI;

    public ReplyWriter Writer { get; } = new();

    public ComposeAIBar(Host host, Action close)
    {
        this.host = host;
        this.close = close;
        IsTabStop = false;
        Ui.Plain(field, 13.5, null);
        field.AcceptsReturn = false;
        field.TextWrapping = TextWrapping.Wrap;
        field.MaxHeight = 114;
        field.VerticalAlignment = VerticalAlignment.Top;
        // Enter sends the field's text and is marked handled, with no check for modifiers, so
        // Shift+Enter sends too.
        field.KeyDown += (_, e) =>
        {
            if (e.Key == VirtualKey.Enter)
            {
                Write(field.Text);
                e.Handled = true;
            }
        };
        // Only the action buttons follow typing. Write appears for any non-empty text, even
        // whitespace, which Write then trims and ignores.
        field.TextChanged += (_, _) => DrawActions();
        // Four columns: mark, field taking the remaining width, action buttons, close button. The
        // mark host is left in the default column 0.
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        line.Children.Add(markHost);
        Grid.SetColumn(field, 1);
        line.Children.Add(field);
        Grid.SetColumn(actions, 2);
        line.Children.Add(actions);
        var dismiss = new PlainButton(focusRing: false)
        {
            Content = new Border
            {
                Width = 20,
                Height = 20,
                Background = Ui.Brush(Microsoft.UI.Colors.Transparent),
                Child = Centered(MailTopBar.Stroked("M7,7 L17,17 M17,7 L7,17", 9, Ui.Brush(Ui.Secondary)))
            },
            VerticalAlignment = VerticalAlignment.Top
        };
        dismiss.Click += (_, _) => close();
        ToolTipService.SetToolTip(dismiss, "Close");
        AutomationProperties.SetName(dismiss, "Close Write with AI");
        Grid.SetColumn(dismiss, 3);
        line.Children.Add(dismiss);
        stack.Children.Add(line);
        stack.Children.Add(chips);
        Content = stack;
        // Draw is queued on the control's dispatcher rather than run inside the Changed handler.
        Writer.Changed += (_, _) => DispatcherQueue.TryEnqueue(Draw);
        // Start runs on every Loaded, so the writer's own Suggestions and IsBusy checks are what
        // keep a second load from requesting replies again.
        Loaded += (_, _) => Start();
        // Draws once up front so the bar has its placeholder, tint and chips before any writer
        // event.
        Draw();
    }

    public void FocusField() => field.Focus(FocusState.Programmatic);

    /// <summary>The window opened: with a message loaded and nothing typed, the replies come now, not on the first focus.</summary>
    private async void Start()
    {
        ReplyContext? context = host.Context();
        // Forwards and windows whose body already has text get no suggestions at all.
        if (context is not null && !context.IsForward && host.WrittenText().Trim().Length == 0)
        {
            // Follow-ups get three fixed offers without a model request; other replies ask for
            // suggestions only when none exist and the writer is idle.
            if (context.IsFollowUp)
            {
                Writer.Offer(["A gentle nudge", "Ask for an update", "Check it arrived"]);
            }
            else if (Writer.Suggestions.Count == 0 && !Writer.IsBusy)
            {
                Writer.Suggest(context);
            }
        }
        // The voice profile is loaded after suggestions start, so the request does not wait on it.
        voice = await VoiceProfile.Load(host.FromAccountId());
    }

    private void Draw()
    {
        AIProvider provider = Writer.Provider;
        global::Windows.UI.Color tint = AIProviders.TintColor(provider);
        // Alpha 20 of 255 gives a faint wash of the provider's tint behind the line.
        line.Background = Ui.Brush(global::Windows.UI.Color.FromArgb(20, tint.R, tint.G, tint.B));
        markHost.Content = new AIMark(Writer.IsWriting, 15, tint);
        field.PlaceholderText = "Ask " + AIProviders.Name(provider);
        // The field is disabled for as long as the writer reports busy, not only while it is
        // writing.
        field.IsEnabled = !Writer.IsBusy;
        DrawActions();
        DrawChips();
    }

    private void DrawActions()
    {
        actions.Children.Clear();
        // While writing, a spinner and Stop replace Write; otherwise Write shows only when the
        // field holds text.
        if (Writer.IsWriting)
        {
            actions.Children.Add(new ProgressRing { IsActive = true, Width = 14, Height = 14, Foreground = Ui.Brush(Ui.Secondary) });
            actions.Children.Add(TextButton("Stop", () => Writer.Stop(), FontWeights.Normal));
        }
        else if (field.Text.Length > 0)
        {
            actions.Children.Add(TextButton("Write", () => Write(field.Text), FontWeights.Medium));
        }
    }

    private void DrawChips()
    {
        global::Windows.UI.Color tint = AIProviders.TintColor(Writer.Provider);
        // Suggesting, Unavailable and Failed each fill the chips area with a single view and
        // return; every other state falls through to the chip row.
        switch (Writer.State)
        {
            case ReplyWriter.WriterState.Suggesting:
                var thinking = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                thinking.Children.Add(new ProgressRing { IsActive = true, Width = 10, Height = 10, Foreground = Ui.Brush(Ui.Secondary) });
                thinking.Children.Add(Ui.Text("Thinking of replies…", 12, color: Ui.Secondary));
                chips.Content = thinking;
                return;
            case ReplyWriter.WriterState.Unavailable unavailable:
                chips.Content = AISummaryBox.ProblemView(unavailable.Problem, 12);
                return;
            case ReplyWriter.WriterState.Failed failed:
                var silent = Ui.Text(failed.Message, 12, color: Ui.Secondary);
                silent.TextWrapping = TextWrapping.Wrap;
                chips.Content = silent;
                return;
        }
        var row = new WrapPanel { Spacing = 6 };
        string body = host.WrittenText();
        bool nothingWritten = body.Trim().Length == 0;
        // A body that is empty after trimming gets suggestion chips; any written body gets one
        // chip per rewrite style instead.
        if (nothingWritten)
        {
            foreach (string suggestion in Writer.Suggestions)
            {
                row.Children.Add(Chip(suggestion, ReplyIcon, tint, () => Write(suggestion, isSuggestion: true)));
            }
        }
        else
        {
            foreach (RewriteStyle style in RewriteStyles.All)
            {
                row.Children.Add(Chip(RewriteStyles.Title(style), null, tint, () => Rewrite(style)));
            }
        }
        // Undo shows only while the writer holds undo text and the body still equals what AI left,
        // so any edit hides it once the window calls WrittenChanged.
        if (Writer.UndoText is not null && body == bodyAfterAI)
        {
            row.Children.Add(Chip("Undo", "M9,14 L4,9 L9,4 M4,9 L15,9 C18.3,9 21,11.7 21,15 C21,18.3 18.3,21 15,21 L11,21", tint, Undo));
        }
        // Disables every chip, Undo included, while the writer is busy.
        foreach (Control chip in row.Children.OfType<Control>())
        {
            chip.IsEnabled = !Writer.IsBusy;
        }
        chips.Content = row;
    }

    private static PlainButton Chip(string title, string? icon, global::Windows.UI.Color tint, Action action)
    {
        var label = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        if (icon is not null)
        {
            label.Children.Add(Centered(MailTopBar.Stroked(icon, 11, Ui.Brush(Ui.White(0.85)))));
        }
        label.Children.Add(Ui.Text(title, 12));
        var capsule = new Border
        {
            Padding = new Thickness(10, 5, 10, 5),
            CornerRadius = new CornerRadius(12),
            Child = label
        };
        var chip = new PlainButton(focusRing: false)
        {
            Content = capsule,
            Draw = (hovering, _, enabled) =>
            {
                // Hover raises the tint's alpha from 31 to 46; a disabled chip drops to 45%
                // opacity.
                capsule.Background = Ui.Brush(global::Windows.UI.Color.FromArgb((byte)(hovering ? 46 : 31), tint.R, tint.G, tint.B));
                capsule.Opacity = enabled ? 1 : 0.45;
            }
        };
        chip.Click += (_, _) => action();
        AutomationProperties.SetName(chip, title);
        return chip;
    }

    /// <summary>
    /// The bare text button beside the field: no capsule, dimmed slightly on hover.
    /// </summary>
    private static PlainButton TextButton(string title, Action action, FontWeight weight)
    {
        TextBlock text = Ui.Text(title, 13, weight, Ui.Accent);
        // Unlike the chips, these buttons keep a focus ring.
        var button = new PlainButton(focusRing: true)
        {
            Content = text,
            VerticalAlignment = VerticalAlignment.Top,
            Draw = (hovering, _, _) => text.Opacity = hovering ? 0.8 : 1
        };
        button.Click += (_, _) => action();
        return button;
    }

    private static FrameworkElement Centered(FrameworkElement element)
    {
        element.HorizontalAlignment = HorizontalAlignment.Center;
        element.VerticalAlignment = VerticalAlignment.Center;
        return element;
    }

    private void Write(string text, bool isSuggestion = false)
    {
        text = text.Trim();
        // Trimmed empty text and a busy writer are both ignored, so only one request runs at a
        // time.
        if (text.Length == 0 || Writer.IsBusy)
        {
            return;
        }
        Writer.Write(
            text,
            host.Context(),
            host.Recipients(),
            host.Subject(),
            voice ?? VoiceProfile.Empty(host.FromAccountId()),
            host.WrittenText(),
            draft =>
            {
                // The body is read back after replacement so bodyAfterAI holds exactly what the
                // window keeps, which is what the Undo check in DrawChips compares against.
                host.ReplaceWrittenText(draft);
                bodyAfterAI = host.WrittenText();
            },
            isSuggestion);
        // The field is cleared as soon as the request starts, not when the draft arrives.
        field.Text = "";
    }

    private void Rewrite(RewriteStyle style)
    {
        string original = host.WrittenText();
        // The current body is read once and passed as both string arguments; the result callback
        // records bodyAfterAI the same way Write does.
        Writer.Rewrite(original, style, original, text =>
        {
            host.ReplaceWrittenText(text);
            bodyAfterAI = host.WrittenText();
        }, host.Recipients(), host.FromAccountId());
    }

    private void Undo()
    {
        // TakeUndo returning null means there is nothing to restore, and nothing changes.
        string? original = Writer.TakeUndo();
        if (original is null)
        {
            return;
        }
        // Cleared before the body is replaced, so a WrittenChanged raised by the replacement no
        // longer finds a match and hides the Undo chip.
        bodyAfterAI = null;
        host.ReplaceWrittenText(original);
    }

    /// <summary>The body changed, from anywhere: the chips follow what the window holds.</summary>
    public void WrittenChanged() => DrawChips();

    /// <summary>
    /// What the writer needs from the window, pulled rather than stored: the message being
    /// answered, the written body and a way to replace it, the recipients, the subject and
    /// the sending account.
    /// </summary>
    public sealed record Host(
        Func<ReplyContext?> Context,
        Func<string> WrittenText,
        Action<string> ReplaceWrittenText,
        Func<List<MailAddress>> Recipients,
        Func<string> Subject,
        Func<Guid?> FromAccountId);
}
