/*
 * A two-pane notes page: a list column, a draggable splitter and an editor for the selected note,
 * all built in code. The selected note id lives in AppSettings, and both the list highlight
 * (Redraw) and the editor (ShowEditor) read it from there. Changes reported by the shared book are
 * merged in RebuildSoon, which rebuilds the list and then either re-creates the editor or only
 * refreshes its date and pin button. Moving the selection passes the previous id to
 * book.DropIfEmpty, and unloading does the same before saving the book. The list width is clamped
 * to a range and stored when a resize drag ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obdevel.Controls;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.UI;
using System.Globalization;
using static Obdevel.Onboarding.Ui;

namespace Obdevel.Notes
{
    // Quick notes: a searchable list of notes beside an editor that writes each change back to the note.
    internal sealed class NotesPage : UserControl
    {
        /// <summary>
        /// Settings key for the list width. The stored value is clamped to Range wherever it is
        /// used, so a saved width outside 220–420 still lays out inside it.
        /// </summary>
        private const string WidthKey = "columnWidth.notesList";
        private const double DefaultWidth = 280;
        private static readonly (double Min, double Max) Range = (220, 420);
        /// <summary>
        /// Settings key holding the selected id as an uppercase "D" Guid string, or an empty string
        /// when nothing is selected.
        /// </summary>
        private const string SelectedKey = "notesSelected";

        private const string NewGlyph = "M11,4.5 L6.5,4.5 C5.1,4.5 4,5.6 4,7 L4,17.5 C4,18.9 5.1,20 6.5,20 L17,20 C18.4,20 19.5,18.9 19.5,17.5 L19.5,13 M17.6,3.6 C18.4,2.8 19.6,2.8 20.4,3.6 C21.2,4.4 21.2,5.6 20.4,6.4 L12.5,14.3 L9.5,15 L10.2,12 Z";
        private const string SearchGlyph = "M10.5,3 C14.6,3 18,6.4 18,10.5 C18,14.6 14.6,18 10.5,18 C6.4,18 3,14.6 3,10.5 C3,6.4 6.4,3 10.5,3 Z M16,16 L21,21";
        private const string NoteGlyph = "M6.5,3 L17.5,3 C18.9,3 20,4.1 20,5.5 L20,18.5 C20,19.9 18.9,21 17.5,21 L6.5,21 C5.1,21 4,19.9 4,18.5 L4,5.5 C4,4.1 5.1,3 6.5,3 Z M4,7.5 L20,7.5 M7.5,11 L16.5,11 M7.5,14.5 L16.5,14.5 M7.5,18 L13,18";
        private const string TrashGlyph = "M4,6.5 L20,6.5 M9.5,6.5 L9.5,4.5 C9.5,3.9 9.9,3.5 10.5,3.5 L13.5,3.5 C14.1,3.5 14.5,3.9 14.5,4.5 L14.5,6.5 M6,6.5 L7,19 C7.1,20.1 7.9,21 9,21 L15,21 C16.1,21 16.9,20.1 17,19 L18,6.5 M10,10.5 L10,17 M14,10.5 L14,17";
        private const string PinGlyph = "M9,3 L15,3 M10,3.2 L10,9 L7,13.2 L17,13.2 L14,9 L14,3.2 M12,13.2 L12,21";
        private const string UnpinGlyph = "M9,3 L15,3 M10,3.2 L10,9 L7,13.2 L17,13.2 L14,9 L14,3.2 M12,13.2 L12,21 M4,4 L20,20";

        private readonly NoteBook book = NoteBook.Shared;
        private readonly Grid root = new();
        private readonly Grid list = new();
        private readonly Grid headingHost = new();
        private readonly Grid bodyHost = new();
        /// <summary>
        /// Created once and reused: Rebuild places either this scroller or the empty-state view in
        /// bodyHost.
        /// </summary>
        private readonly ScrollViewer scroll;
        private readonly StackPanel rows = new() { Padding = new Thickness(0, 0, 0, 12) };
        private readonly Grid editorHost = new();
        private readonly TextBox search;
        /// <summary>
        /// One entry per visible row, in list order: the note id and a callback that paints the row
        /// for a given selected state. Rebuild clears and refills it together with rows, and Redraw
        /// walks it.
        /// </summary>
        private readonly List<(Guid Id, Action<bool> Stamp)> shown = new();

        /// <summary>
        /// Unclamped width; ListWidth clamps it on every read.
        /// </summary>
        private double savedWidth = AppSettings.GetDouble(WidthKey, DefaultWidth);
        private Guid? hoverId;
        /// <summary>
        /// The id the current editor was built for. RebuildSoon compares it with SelectedId to
        /// decide whether the editor must be rebuilt.
        /// </summary>
        private Guid? editorId;
        /// <summary>
        /// These three are nulled when the editor is torn down, and UpdateEditorDate checks them
        /// before use.
        /// </summary>
        private TextBox editorBox;
        private TextBlock editorDate;
        private Grid editorPin;
        private string query = "";
        private bool isRebuildQueued;

        private Guid? SelectedId
        {
            // A missing or unparsable stored value reads as null. A parsed id can still name a
            // deleted note, so callers also look it up in the book.
            get => Guid.TryParse(AppSettings.GetString(SelectedKey), out var id) ? id : null;
            // Null is stored as "", which TryParse rejects, so it reads back as null.
            set => AppSettings.SetString(SelectedKey, value?.ToString("D").ToUpperInvariant() ?? "");
        }

        public NotesPage()
        {
            // Control.Focus only succeeds on a tab stop. The search field's second callback relies
            // on this to move focus onto the page.
            IsTabStop = true;
            UseSystemFocusVisuals = false;

            root.Padding = new Thickness(8, 4, 4, 4);
            // The columns are the list, an 8-pixel column for the resize handle, and the editor,
            // which takes the remaining width.
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(ListWidth()) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            list.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });  // Notes + New Note.
            list.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });  // search
            list.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });  // rule
            list.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            list.Children.Add(headingHost);
            // Each change of search text stores the query and rebuilds at once, without going
            // through RebuildSoon.
            var search = PageKit.SearchField("Search notes", text => { query = text; Rebuild(); },
                                             () => Focus(FocusState.Programmatic));
            // Kept so NewNote can clear the search text.
            this.search = search.Field;
            Grid.SetRow(search.View, 1);
            list.Children.Add(search.View);
            var rule = PageKit.Rule();
            Grid.SetRow(rule, 2);
            list.Children.Add(rule);
            scroll = new ScrollViewer
            {
                Content = rows,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            // Scrolling can change which row sits under the pointer, so any scroll drops the hover
            // highlight and repaints every row.
            scroll.ViewChanged += (_, _) => { if (hoverId != null) { hoverId = null; Redraw(); } };
            Grid.SetRow(bodyHost, 3);
            list.Children.Add(bodyHost);
            root.Children.Add(PageKit.Panel(list));

            var handle = new ColumnResizeHandle
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                CurrentWidth = ListWidth,
                Resize = width => { savedWidth = Math.Clamp(width, Range.Min, Range.Max); root.ColumnDefinitions[0].Width = new GridLength(ListWidth()); },
                Ended = () => AppSettings.Set(WidthKey, savedWidth),
                Reset = () => { savedWidth = DefaultWidth; root.ColumnDefinitions[0].Width = new GridLength(ListWidth()); }
            };
            Grid.SetColumn(handle, 1);
            root.Children.Add(handle);

            var editor = PageKit.Panel(editorHost);
            Grid.SetColumn(editor, 2);
            root.Children.Add(editor);

            Content = root;

            // Held in a local so Unloaded can unsubscribe the same delegate instance; a new lambda
            // would not match it.
            EventHandler changed = (_, _) => RebuildSoon();
            Loaded += (_, _) =>
            {
                book.Changed += changed;
                // If the saved selection is missing or its note is gone, fall back to the first
                // note in book.Sorted, or to null when the book is empty.
                if (SelectedId is not Guid selected || book.Find(selected) == null)
                    SelectedId = book.Sorted.FirstOrDefault()?.Id;
                Rebuild();
                ShowEditor(false);
            };
            Unloaded += (_, _) =>
            {
                book.Changed -= changed;
                // The selected note is passed to DropIfEmpty before the save, just as when
                // switching away from it.
                book.DropIfEmpty(SelectedId);
                book.Save();               // writes any pending edits
            };
        }

        /// <summary>
        /// Example: a saved 500 gives 420, and a saved 100 gives 220.
        /// </summary>
        private double ListWidth() => Math.Clamp(savedWidth, Range.Min, Range.Max);

        // ----- Rebuilding. Coalesced and deferred at low priority, so a burst of changes redraws once. -----

        private void RebuildSoon()
        {
            // While a pass is queued, further calls return here. The flag is cleared at the start
            // of the callback, so a change raised during the rebuild queues another pass.
            if (isRebuildQueued) return;
            isRebuildQueued = true;
            DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () =>
            {
                isRebuildQueued = false;
                Rebuild();
                // Rebuilding the editor would replace the TextBox in use. When the same note is
                // still selected and still exists, only the date and pin button are refreshed.
                if (editorId != SelectedId || (editorId is Guid id && book.Find(id) == null))
                    ShowEditor(false);
                else UpdateEditorDate();     // refreshes the date and the pin button
            });
        }

        // ----- List -----

        private void Rebuild()
        {
            // The heading counts every note in book.Notes, not only those matching the query. For
            // example, 1 gives "1 note" and 1234 gives "1,234 notes" under en-US.
            int count = book.Notes.Count;
            headingHost.Children.Clear();
            headingHost.Children.Add(PageKit.Heading("Notes",
                count == 1 ? "1 note" : count.ToString("N0", CultureInfo.CurrentCulture) + " notes",
                PageKit.RoundButton(NewGlyph, "New Note", NewNote, false)));

            var notes = book.Matching(query);
            rows.Children.Clear();
            shown.Clear();
            bodyHost.Children.Clear();
            // On this early return shown stays empty, so a later Redraw paints nothing.
            if (notes.Count == 0) { bodyHost.Children.Add(Empty()); return; }
            foreach (var note in notes) rows.Children.Add(Row(note));
            bodyHost.Children.Add(scroll);
            // Rows are created without a fill; Redraw applies the selection and hover fills.
            Redraw();
        }

        private void Redraw()
        {
            var selected = SelectedId;
            // A null selection equals no id, so every row paints as unselected.
            foreach (var (id, stamp) in shown) stamp(id == selected);
        }

        private FrameworkElement Row(Note note)
        {
            var block = new Grid { Padding = new Thickness(14, 9, 14, 9) };
            AutomationProperties.SetName(block, note.Title);
            // Each row remembers its own selected state, so hover enter and exit can repaint it
            // without reading SelectedId.
            bool isSelected = false;
            Guid id = note.Id;
            // The fill depends both on selection and on whether hoverId is this row at the moment
            // of painting.
            Action<bool> stamp = selected => { isSelected = selected; block.Background = Brush(PageKit.RowFill(selected, hoverId == id)); };
            shown.Add((id, stamp));
            block.PointerEntered += (_, _) => { hoverId = id; stamp(isSelected); };
            block.PointerExited += (_, _) =>
            {
                // Hover is cleared only if it still points at this row, in case another row's
                // enter event came first.
                if (hoverId == id) hoverId = null;
                stamp(isSelected);
            };
            // A tap selects the row. The context-menu actions use this row's id without changing
            // the selection.
            block.Tapped += (_, _) => Select(id);

            var text = new StackPanel { Spacing = 2 };

            // Spacing is added only when the pin icon occupies the first column.
            var title = new Grid { ColumnSpacing = note.IsPinned ? 5 : 0 };
            title.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            title.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            if (note.IsPinned)
            {
                var pin = PageKit.PinFilled(10, PageKit.Orange);
                AutomationProperties.SetName(pin, "Pinned");
                title.Children.Add(pin);
            }
            var heading = Text(note.Title, 13, FontWeights.SemiBold);
            heading.TextTrimming = TextTrimming.CharacterEllipsis;
            Grid.SetColumn(heading, 1);
            title.Children.Add(heading);
            text.Children.Add(title);

            var second = new Grid { ColumnSpacing = 6 };
            second.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            second.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            second.Children.Add(Text(ListDate(note.Modified.LocalDateTime), 11.5, color: Secondary));
            var preview = Text(note.Preview.Length == 0 ? "No more text" : note.Preview, 11.5, color: Tertiary);
            preview.TextTrimming = TextTrimming.CharacterEllipsis;
            Grid.SetColumn(preview, 1);
            second.Children.Add(preview);
            text.Children.Add(second);

            block.Children.Add(text);

            var menu = new MenuFlyout();
            menu.Items.Add(PageKit.MenuItem(note.IsPinned ? "Unpin" : "Pin", () => book.TogglePinned(id), false));
            menu.Items.Add(new MenuFlyoutSeparator());
            menu.Items.Add(PageKit.MenuItem("Delete Note", () => Delete(id), true));
            block.ContextFlyout = menu;
            return block;
        }

        // List dating: today as a time, the past week as a weekday, else a date.
        private static string ListDate(DateTime date)
        {
            // Example (en-US): a note edited today at 09:05 shows "9:05 AM", one edited three days
            // ago shows its weekday, and one edited ten days ago shows a short date.
            if (date.Date == DateTime.Today) return date.ToString("t", CultureInfo.CurrentCulture);
            // This compares elapsed time, not calendar days, so an edit 6.9 days ago still shows a
            // weekday. A time later than today also gives a negative span and shows a weekday.
            if ((DateTime.Now - date).TotalDays < 7) return date.ToString("dddd", CultureInfo.CurrentCulture);
            return date.ToString("d", CultureInfo.CurrentCulture);
        }

        private FrameworkElement Empty()
        {
            // A non-empty query selects the "No Results" variant. An empty query selects "No
            // Notes" with a create button.
            bool filtered = query.Length > 0;
            var stack = PageKit.EmptyState(filtered ? SearchGlyph : NoteGlyph, 28,
                                           filtered ? "No Results" : "No Notes", 13, Secondary, FontWeights.Medium);
            // Adds a 4-pixel gap below the first child of the empty-state stack.
            stack.Children[0].SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 0, 4));
            if (filtered)
            {
                var note = Text($"No notes have “{query}”.", 12, color: Tertiary);
                note.HorizontalAlignment = HorizontalAlignment.Center;
                note.TextWrapping = TextWrapping.Wrap;
                note.TextAlignment = TextAlignment.Center;
                stack.Children.Add(note);
            }
            else
            {
                // An empty space invites nothing; a labelled button does.
                var create = PageKit.PushButton(NewGlyph, "New Note", NewNote, false, false, true);
                create.HorizontalAlignment = HorizontalAlignment.Center;
                create.Margin = new Thickness(0, 4, 0, 0);
                stack.Children.Add(create);
            }
            return stack;
        }

        // ----- Editor. Rebuilt on selection; typing writes through to the note. -----

        private void ShowEditor(bool focus)
        {
            // The editor is rebuilt from scratch. The field references are nulled so
            // UpdateEditorDate cannot reach detached controls.
            editorHost.Children.Clear();
            editorHost.RowDefinitions.Clear();
            editorBox = null;
            editorDate = null;
            editorPin = null;

            // If the selection names no existing note, editorId goes back to null and the
            // placeholder is shown instead.
            editorId = SelectedId;
            if (editorId is not Guid id || book.Find(id) is not Note note)
            {
                editorId = null;
                editorHost.Children.Add(PageKit.EmptyState(NoteGlyph, 32, "Pick a note, or start a new one.", 13, Secondary, null));
                return;
            }
            editorHost.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            editorHost.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var header = new Grid { Padding = new Thickness(12, 10, 12, 10), ColumnSpacing = 8 };
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            editorDate = Text("", 11.5, color: Secondary);
            editorDate.VerticalAlignment = VerticalAlignment.Center;
            header.Children.Add(editorDate);
            var pinHost = new Grid();
            editorPin = pinHost;
            Grid.SetColumn(pinHost, 1);
            header.Children.Add(pinHost);
            // The button deletes the note this editor was built for.
            var delete = PageKit.RoundButton(TrashGlyph, "Delete Note", () => Delete(id), false);
            Grid.SetColumn(delete, 2);
            header.Children.Add(delete);
            editorHost.Children.Add(header);

            // No border and nothing to click in: the sheet is the whole surface around the caret.
            var box = new TextBox
            {
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                PlaceholderText = "Start writing",
                Text = note.Text
            };
            Plain(box, 14);
            box.VerticalAlignment = VerticalAlignment.Stretch;
            // Reset the sizing the page style puts on single-line fields: vertically centring a full column
            // of writing leaves the first line floating in the middle of the sheet.
            box.VerticalContentAlignment = VerticalAlignment.Top;
            box.Margin = new Thickness(27, 0, 27, 16);
            ScrollViewer.SetVerticalScrollBarVisibility(box, ScrollBarVisibility.Auto);
            // The two-character "\r\n" is replaced first, so it becomes one newline rather than
            // two. Both "a\r\nb" and "a\rb" are stored as "a\nb".
            box.TextChanged += (_, _) => book.SetText(box.Text.Replace("\r\n", "\n").Replace('\r', '\n'), id);
            // Saves on losing focus, so the last edit does not wait for Unloaded.
            box.LostFocus += (_, _) => book.Save(); // write the final edit now
            Grid.SetRow(box, 1);
            editorHost.Children.Add(box);
            editorBox = box;

            UpdateEditorDate();

            // A new or empty note takes focus so writing can start at once. Focusing waits for
            // Loaded because the box is not yet in the visual tree.
            if (focus || note.IsEmpty)
                box.Loaded += (_, _) => box.Focus(FocusState.Programmatic);
        }

        private void UpdateEditorDate()
        {
            // Returns quietly while the editor shows the placeholder.
            if (editorId is not Guid id || book.Find(id) is not Note note || editorDate == null) return;
            editorDate.Text = PageKit.DateAndTime(note.Modified.LocalDateTime, false);
            if (editorPin == null) return;
            editorPin.Children.Clear();
            // The button is rebuilt on each call so its glyph, label and last argument follow the
            // current pin state.
            editorPin.Children.Add(PageKit.RoundButton(
                note.IsPinned ? UnpinGlyph : PinGlyph,
                note.IsPinned ? "Unpin" : "Pin", () => book.TogglePinned(id), note.IsPinned));
        }

        // ----- Actions -----

        private void Select(Guid id)
        {
            // Re-selecting the current note does nothing, so the editor and its caret stay as they
            // are.
            if (SelectedId == id) return;
            var old = SelectedId;
            SelectedId = id;
            // Select does not rebuild the list itself; any change the book reports arrives through
            // RebuildSoon.
            book.DropIfEmpty(old);
            Redraw();
            ShowEditor(false);
        }

        private void NewNote()
        {
            // Clears the search so the list is unfiltered when the new note is added.
            search.Text = "";
            query = "";
            var old = SelectedId;
            // The new note is added and selected before the old selection is passed to
            // DropIfEmpty.
            var note = book.Add();
            SelectedId = note.Id;
            book.DropIfEmpty(old);
            Rebuild();
            ShowEditor(true);
        }

        private void Delete(Guid id)
        {
            // The position is taken before deleting, so the selection moves to the note that takes
            // its place. Example: deleting index 2 of 5 selects the note now at index 2. Deleting
            // index 4 of 5 selects the last remaining note. Deleting the only note selects null.
            int index = book.Sorted.FindIndex(n => n.Id == id);
            book.Delete(id);
            // Deleting a note that isn't selected leaves the selection alone, and the list update
            // comes through the book's change event.
            if (SelectedId == id)
            {
                var remaining = book.Sorted;
                SelectedId = index < 0 ? null : index < remaining.Count ? remaining[index].Id : remaining.LastOrDefault()?.Id;
                Rebuild();
                ShowEditor(false);
            }
        }
    }
}
