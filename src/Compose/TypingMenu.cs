/*
 * Shows an autocomplete popup under a RichEditBox while the text before the caret forms a trigger:
 * a "/" that starts a word and is followed by letters, or, when fields are offered, a "{" followed
 * by letters and spaces. Text and selection changes queue one Update on the dispatcher. Update
 * calls Find, closes the popup when nothing matches, and otherwise keeps or resets the pick before
 * Show, which rebuilds the rows through Draw and places the popup under the trigger character.
 * While the popup is open, a preview key handler moves the pick or calls Choose. Choose either
 * replaces the trigger text with a field token or removes it and passes the command to the format
 * bar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.System;

namespace Obdevel.Compose;

/// <summary>A native editor autocomplete panel: /commands and {field tags}. Arrow keys move the pick,
/// Tab or Return select, Escape closes.</summary>
internal sealed class TypingMenu
{
    private const double RowHeight = 28;
    /// <summary>
    /// Rows visible before scrolling; the extra 10 in the scroll height matches the panel's 5 top
    /// and 5 bottom padding, so nine rows give 9 * 28 + 10 = 262.
    /// </summary>
    private const int MostRows = 9;

    private readonly RichEditBox editor;
    private readonly SignatureFormatBar bar;
    private readonly IReadOnlyCollection<SlashCommand> commands;
    private readonly bool offersFields;
    private readonly Action? layouts;
    private readonly Popup popup = new() { IsLightDismissEnabled = false };
    private readonly StackPanel rows = new() { Padding = new Thickness(0, 5, 0, 5) };
    private readonly ScrollViewer scroll;
    /// <summary>
    /// One recolor callback per drawn row, in row order, so a callback's list index equals its row
    /// index and Paint can highlight by comparing to picked.
    /// </summary>
    private readonly List<Action<bool>> painters = [];

    /// <summary>
    /// The active trigger, or null while closed; Start is the index of the "/" or "{", End the
    /// caret, and Query the text between them.
    /// </summary>
    private (int Start, int End, char Trigger, string Query)? trigger;
    private int picked;
    /// <summary>
    /// Start of a trigger closed with Escape; Update keeps it closed while the same trigger is
    /// found, and clears this only once Find returns no trigger at all.
    /// </summary>
    private int? dismissedAt;
    /// <summary>
    /// Coalesces bursts of TextChanged and SelectionChanged into a single queued Update.
    /// </summary>
    private bool isUpdateQueued;

    private TypingMenu(RichEditBox editor, SignatureFormatBar bar, IReadOnlyCollection<SlashCommand> commands,
        bool offersFields, Action? layouts)
    {
        this.editor = editor;
        this.bar = bar;
        this.commands = commands;
        this.offersFields = offersFields;
        this.layouts = layouts;
        scroll = new ScrollViewer { Content = rows, MaxHeight = MostRows * RowHeight + 10,
            VerticalScrollBarVisibility = ScrollBarVisibility.Hidden };
        editor.TextChanged += (_, _) => UpdateSoon();
        editor.SelectionChanged += (_, _) => UpdateSoon();
        // Focus is checked after queued work runs, so the popup closes only if the editor is still
        // unfocused by then.
        editor.LostFocus += (_, _) => editor.DispatcherQueue.TryEnqueue(() =>
        {
            if (editor.FocusState == FocusState.Unfocused) Close();
        });
        editor.Unloaded += (_, _) => Close();
        // Preview handler so the arrows, Tab, Return and Escape act before RichEdit moves the caret.
        // The caret stays in the editor.
        editor.AddHandler(UIElement.PreviewKeyDownEvent, new KeyEventHandler(OnKey), true);
    }

    /// <summary>
    /// Returns nothing; the instance stays reachable through the handlers the constructor adds to
    /// the editor.
    /// </summary>
    public static void Attach(RichEditBox editor, SignatureFormatBar bar, IReadOnlyCollection<SlashCommand> commands,
        bool offersFields, Action? layouts = null) => new TypingMenu(editor, bar, commands, offersFields, layouts);

    private int Count => trigger is { } t
        ? t.Trigger == '{' ? Fields(t.Query).Count : SlashCommands.Matching(t.Query, commands).Count
        : 0;

    /// <summary>
    /// Trims and lowercases the query, then keeps a field if its key or lowercased short name, or
    /// any space-separated word of either, starts with it; an empty query returns all fields. The
    /// key itself is not lowercased before comparing.
    /// </summary>
    private static List<TemplateFields.Field> Fields(string query)
    {
        var typed = query.Trim().ToLowerInvariant();
        if (typed.Length == 0) return TemplateFields.All.ToList();
        return TemplateFields.All.Where(f => new[] { f.Key, f.ShortName.ToLowerInvariant() }.Any(n =>
            n.StartsWith(typed, StringComparison.Ordinal) ||
            n.Split(' ').Any(w => w.StartsWith(typed, StringComparison.Ordinal)))).ToList();
    }

    private void OnKey(object sender, KeyRoutedEventArgs e)
    {
        // Keys reach the editor normally unless a trigger is active and shown.
        if (trigger is null || !popup.IsOpen) return;
        switch (e.Key)
        {
            // Math.Max avoids a modulo by zero. With three matches, Down from 2 wraps to 0, and Up
            // from 0 gives (0 - 1 + 3) % 3 = 2.
            case VirtualKey.Down: picked = (picked + 1) % Math.Max(Count, 1); Paint(); break;
            case VirtualKey.Up: picked = (picked - 1 + Math.Max(Count, 1)) % Math.Max(Count, 1); Paint(); break;
            case VirtualKey.Tab or VirtualKey.Enter: Choose(picked); break;
            case VirtualKey.Escape:
                // Remembering the start stops later caret moves or typing from reopening this same
                // trigger.
                dismissedAt = trigger.Value.Start;
                Close();
                break;
            default:
                // Other keys return before Handled is set, so typing still edits the text and
                // updates the query.
                return;
        }

        e.Handled = true;
    }

    private void UpdateSoon()
    {
        if (isUpdateQueued) return;
        isUpdateQueued = true;
        editor.DispatcherQueue.TryEnqueue(() =>
        {
            isUpdateQueued = false;
            Update();
        });
    }

    private void Update()
    {
        var found = Find();
        // Closes when there is no trigger, when this trigger was dismissed, or when it has no
        // matches.
        if (found is not { } match || found.Value.Start == dismissedAt
                                       || (match.Trigger == '{' ? Fields(match.Query).Count
                                           : SlashCommands.Matching(match.Query, commands).Count) == 0)
        {
            if (found is null) dismissedAt = null;
            Close();
            return;
        }

        // The pick resets only when the trigger or its query changes, so a selection change that
        // finds the same trigger keeps the highlighted row.
        if (trigger is not { } previous || previous.Start != match.Start || previous.Query != match.Query)
        {
            picked = 0;
        }

        trigger = match;
        Show();
    }

    /// <summary>The trigger ending at the caret: a "/" at the start of a word, or a "{" followed only by letters
    /// and spaces up to 24 characters back from the caret (so typing one mid-paragraph offers the tag list).</summary>
    private (int Start, int End, char Trigger, string Query)? Find()
    {
        var selection = editor.Document.Selection;
        // A non-empty selection never counts as a trigger.
        if (selection.Length != 0) return null;
        editor.Document.GetText(TextGetOptions.None, out var text);
        // Clamped so the indexing below stays inside the text.
        var end = Math.Min(selection.StartPosition, text.Length);
        var index = end - 1;

        if (offersFields)
        {
            // Scans back over letters and spaces within 24 characters of the caret. With "{ab"
            // ending at caret 30, the scan stops on "{" at 27 and returns (27, 30, '{', "ab").
            var open = index;
            while (open >= 0 && end - open <= 24 && (char.IsLetter(text[open]) || text[open] == ' ')) open--;
            // If no "{" is found, the slash check below starts again from the character before the
            // caret.
            if (open >= 0 && text[open] == '{') return (open, end, '{', text[(open + 1)..end]);
        }

        while (index >= 0 && char.IsLetter(text[index])) index--;
        // The "/" must be at the very start or follow whitespace, so "a/b" gives no trigger but "a
        // /b" does.
        if (index < 0 || text[index] != '/' || (index > 0 && !char.IsWhiteSpace(text[index - 1])))
            return null;
        return (index, end, '/', text[(index + 1)..end]);
    }

    private void Choose(int index)
    {
        if (trigger is not { } found) return;
        // Closing clears the trigger field, but the local copy keeps the range to edit.
        Close();
        var range = editor.Document.GetRange(found.Start, found.End);
        if (found.Trigger == '{')
        {
            if (Fields(found.Query).ElementAtOrDefault(index) is { } field)
            {
                // Replaces the trigger and query with the token and puts the caret right after it.
                range.Text = field.Token;
                editor.Document.Selection.SetRange(found.Start + field.Token.Length,
                    found.Start + field.Token.Length);
            }
        }
        else
        {
            var matches = SlashCommands.Matching(found.Query, commands);
            if (index < matches.Count)
            {
                // The slash and query are removed and the caret is set at their start before the
                // command runs.
                range.Text = "";
                editor.Document.Selection.SetRange(found.Start, found.Start);
                bar.Perform(matches[index], layouts);
            }
        }

        editor.Focus(FocusState.Programmatic);
    }

    private void Close()
    {
        trigger = null;
        popup.IsOpen = false;
    }

    private void Show()
    {
        // Without a XamlRoot the editor is not in a visual tree and the popup cannot be placed.
        if (trigger is not { } found || editor.XamlRoot is null) return;
        Draw();
        try
        {
            // Measures the trigger character and opens the popup just below it, shifted 10 left
            // and 4 down; if measuring or transforming throws, the popup closes instead.
            editor.Document.GetRange(found.Start, found.Start + 1)
                .GetRect(PointOptions.ClientCoordinates, out var caret, out _);
            var origin = editor.TransformToVisual(null).TransformPoint(new Point(caret.X, caret.Y + caret.Height));
            popup.XamlRoot = editor.XamlRoot;
            popup.HorizontalOffset = Math.Max(0, origin.X - 10);
            popup.VerticalOffset = origin.Y + 4;
            popup.IsOpen = true;
        }
        catch (Exception)
        {
            Close();
        }
    }

    private void Draw()
    {
        if (trigger is not { } found) return;
        rows.Children.Clear();
        painters.Clear();

        if (found.Trigger == '{')
        {
            var fields = Fields(found.Query);
            for (var index = 0; index < fields.Count; index++)
            {
                rows.Children.Add(Row(index, "{ }", fields[index].ShortName, fields[index].Token, fields[index].Detail));
            }
        }
        else
        {
            var matching = SlashCommands.Matching(found.Query, commands);
            for (var index = 0; index < matching.Count; index++)
            {
                rows.Children.Add(Row(index, SlashCommands.Glyph(matching[index]), SlashCommands.Title(matching[index]),
                    null, SlashCommands.Detail(matching[index])));
            }
        }

        // The border is created once and reused; only its width changes with the trigger type.
        popup.Child ??= new Border
        {
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(0.5),
            BorderBrush = Ui.Brush(Ui.White(0.16)),
            Background = Ui.Brush(Windows.UI.Color.FromArgb(255, 0x2C, 0x2C, 0x2E)),
            Child = scroll
        };
        ((Border)popup.Child).Width = found.Trigger == '{' ? 220 : 230;
        Paint();
    }

    private void Paint()
    {
        for (var index = 0; index < painters.Count; index++) painters[index](index == picked);
        var top = picked * RowHeight;
        // Scrolls only when the picked row is outside the view, placing it on the bottom visible
        // row. For pick 12, top is 336 and the offset becomes max(0, 336 - 224) = 112, showing
        // rows 4 to 12.
        if (top < scroll.VerticalOffset || top + RowHeight > scroll.VerticalOffset + MostRows * RowHeight)
            scroll.ChangeView(null, Math.Max(0, top - RowHeight * (MostRows - 1)), null, true);
    }

    private FrameworkElement Row(int index, string glyph, string title, string? token, string? help)
    {
        var grid = new Grid
        {
            Height = RowHeight,
            Padding = new Thickness(10, 0, 10, 0),
            ColumnSpacing = 8,
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(18) },
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = GridLength.Auto },
            }
        };
        // The "{ }" glyph selects a text label for field rows; anything else is drawn as a font
        // icon.
        var braces = glyph == "{ }"
            ? Ui.Text(glyph, 11, Microsoft.UI.Text.FontWeights.SemiBold) : null;
        var symbol = braces is null ? new FontIcon { Glyph = glyph, FontSize = 12 } : null;
        FrameworkElement icon = (FrameworkElement?)braces ?? symbol!;
        icon.VerticalAlignment = VerticalAlignment.Center;
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        grid.Children.Add(icon);
        var name = Ui.Text(title);
        name.VerticalAlignment = VerticalAlignment.Center;
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        Grid.SetColumn(name, 1);
        grid.Children.Add(name);
        TextBlock? end = null;
        if (token is not null)
        {
            end = Ui.Text(token, 11);
            end.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(end, 2);
            grid.Children.Add(end);
        }

        // Each callback captures this row's elements and recolors them for the picked or unpicked
        // state.
        painters.Add(picked =>
        {
            var color = Ui.Brush(picked ? Microsoft.UI.Colors.White : Ui.Primary);
            grid.Background = Ui.Brush(picked ? Ui.Accent : Microsoft.UI.Colors.Transparent);
            name.Foreground = color;
            if (braces is not null) braces.Foreground = color;
            if (symbol is not null) symbol.Foreground = color;
            if (end is not null) end.Foreground = Ui.Brush(picked ? Ui.White(0.75) : Ui.Tertiary);
        });
        // Hovering moves the pick, so a following Tab or Return chooses the hovered row.
        grid.PointerEntered += (_, _) =>
        {
            if (picked != index)
            {
                picked = index;
                Paint();
            }
        };
        grid.Tapped += (_, e) =>
        {
            // Marked handled so the tap stops here before the chosen row is applied.
            e.Handled = true;
            Choose(index);
        };
        ToolTipService.SetToolTip(grid, help);
        AutomationProperties.SetName(grid, title);
        return grid;
    }
}
