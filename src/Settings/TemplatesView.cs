/*
 * Shows the email templates from the shared EmailTemplates store as a clickable list in one column
 * and edits the selected template in the other. Every change of selection goes through Select or
 * OpenInWindow. Each saves the open editor, records the id in both selectedId and the static
 * remembered field, then rebuilds the list and the editor pane. Store changes arrive through the
 * Changed event and are queued onto the view's dispatcher, where they redraw the list and, when
 * needed, the editor. Once loaded, the view sizes itself to the nearest enclosing ScrollViewer;
 * when unloaded, it unhooks its handlers and saves the editor.
 */
using Obdevel.Mail;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.UI;

namespace Obdevel.Settings;

/// Settings → Templates. A list of templates on the left, and the open one's editor on the right.
internal sealed class TemplatesView : Grid
{
    /// <summary>
    /// ListWidth is the list's own width; the first column adds 12 for the list panel's left
    /// margin, giving 232.
    /// </summary>
    private const double ListWidth = 220, PanelRadius = 16;

    /// <summary>
    /// Static, so it outlives this view and lets the next TemplatesView reopen the same template;
    /// the constructor ignores it if the store no longer has that id.
    /// </summary>
    private static Guid? remembered;            // the template you last had open

    private readonly SettingsWindow window;
    private readonly EmailTemplates store = EmailTemplates.Shared;
    private readonly StackPanel rows = new() { Spacing = 2, Padding = new(6, 0, 6, 6) };
    private readonly Border editorHost = new() { Margin = new(12) };
    private readonly Grid listPanel = new();
    private readonly TextBox search = new() { PlaceholderText = "Search", FontSize = 12.5 };

    /// <summary>
    /// Can name a template that is open in its own window, in which case editor stays null and the
    /// right side shows a message.
    /// </summary>
    private Guid? selectedId;
    /// <summary>
    /// Non-null only while an inline TemplateEditor is shown; DrawEditor resets it on every redraw.
    /// </summary>
    private TemplateEditor? editor;
    private ScrollViewer? outer;

    public TemplatesView(SettingsWindow window)
    {
        this.window = window;
        // Falls back to the first template when nothing was remembered or the remembered one was
        // deleted, and to null when the store is empty.
        selectedId = remembered is { } id && store.Template(id) is not null ? id : store.All.FirstOrDefault()?.Id;

        ColumnDefinitions.Add(new ColumnDefinition { Width = new(ListWidth + 12) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new(1, GridUnitType.Star) });
        MinHeight = 420;

        // ---- the list panel -------------------------------------------------------------
        listPanel.Margin = new(12, 12, 0, 12);
        listPanel.CornerRadius = new(PanelRadius);
        listPanel.Background = Ui.Brush(Ui.White(0.05));
        listPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        listPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        listPanel.RowDefinitions.Add(new RowDefinition { Height = new(1, GridUnitType.Star) });

        var header = new Grid { Padding = new(18, 14, 18, 8) };
        header.Children.Add(new TextBlock
        {
            Text = "Templates", FontSize = 14, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        });
        // Clearing the search fires TextChanged and redraws the list first, so the new template is
        // not hidden by an old query when Select draws it.
        var add = Pill("Add", 26, () => { search.Text = ""; Select(store.Add().Id); });
        add.HorizontalAlignment = HorizontalAlignment.Right;
        ToolTipService.SetToolTip(add, "Add a template");
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(add, "Add Template");
        header.Children.Add(add);
        listPanel.Children.Add(header);

        search.Margin = new(10, 0, 10, 6);
        search.TextChanged += (_, _) => DrawList();
        Grid.SetRow(search, 1);
        listPanel.Children.Add(search);

        var scroll = new ScrollViewer { Content = rows, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetRow(scroll, 2);
        listPanel.Children.Add(scroll);
        Children.Add(listPanel);

        // ---- the editor -------------------------------------------------------------------
        Grid.SetColumn(editorHost, 1);
        Children.Add(editorHost);

        // Handlers are named methods rather than lambdas so that Unloaded can detach them again.
        store.Changed += OnStoreChanged;
        Loaded += (_, _) =>
        {
            // Walks up the visual tree and stops at the nearest ScrollViewer ancestor, if there is
            // one.
            for (DependencyObject? current = VisualTreeHelper.GetParent(this); current is not null;
                 current = VisualTreeHelper.GetParent(current))
            {
                if (current is ScrollViewer scrollViewer) { outer = scrollViewer; break; }
            }
            if (outer is not null)
            {
                // Matches the viewport height, but never less than 420, so the list's own
                // ScrollViewer fills the visible space instead of the whole view growing with its
                // rows.
                Height = Math.Max(MinHeight, outer.ViewportHeight);
                outer.SizeChanged += OnOuterSized;
            }
        };
        Unloaded += (_, _) =>
        {
            store.Changed -= OnStoreChanged;
            if (outer is not null) outer.SizeChanged -= OnOuterSized;
            // Writes any pending edits when the view leaves the tree, for example when the
            // settings page changes.
            editor?.SaveNow();
        };

        DrawList();
        DrawEditor();
    }

    // ========================================================================
    // List
    // ========================================================================

    private void OnOuterSized(object sender, SizeChangedEventArgs e)
        => Height = Math.Max(MinHeight, e.NewSize.Height);

    /// <summary>
    /// TryEnqueue defers the redraw to this view's UI dispatcher instead of running it inside the
    /// store's Changed call.
    /// </summary>
    private void OnStoreChanged(object? sender, EventArgs e) => DispatcherQueue.TryEnqueue(() =>
    {
        DrawList();
        // Redraws the editor when the template was deleted, or when the editor no longer matches
        // the window state: no inline editor although the template is no longer in its own window,
        // or an inline editor although it now is.
        if (selectedId is { } id && (store.Template(id) is null || editor is null != store.IsInWindow(id) || editor is not null && store.IsInWindow(id)))
        {
            // The open template was deleted from the Templates menu, or moved out to its own window.
            if (store.Template(id) is null) selectedId = store.All.FirstOrDefault()?.Id;
            // After a deletion, selectedId has already moved to the first remaining template, or
            // to null if none are left.
            DrawEditor();
        }
    });

    private void Select(Guid? id)
    {
        // Saves before selectedId changes, so that unsaved edits land on the template being left.
        editor?.SaveNow();
        selectedId = id;
        // Updating the static field makes a later TemplatesView open on this template.
        remembered = id;
        DrawList();
        DrawEditor();
    }

    private void DrawList()
    {
        rows.Children.Clear();
        // The search box appears only with more than six templates; while it is hidden, an empty
        // query is used so leftover text cannot filter the list.
        search.Visibility = store.All.Count > 6 ? Visibility.Visible : Visibility.Collapsed;
        var templates = store.Matching(search.Visibility == Visibility.Visible ? search.Text : "");

        // An empty store and a query with no matches get different messages, both drawn in place
        // of the rows.
        if (store.All.Count == 0 || templates.Count == 0)
        {
            var empty = Ui.Text(store.All.Count == 0 ? "No templates yet" : "No templates match",
                13, color: Ui.Secondary);
            empty.HorizontalAlignment = HorizontalAlignment.Center;
            empty.Margin = new(0, 40, 0, 0);
            rows.Children.Add(empty);
            return;
        }
        // Move Up and Move Down are offered only when the filter shows every template, so a move
        // never happens within a partial list.
        foreach (var template in templates) rows.Children.Add(Row(template, movable: templates.Count == store.All.Count));
    }

    private FrameworkElement Row(EmailTemplate template, bool movable)
    {
        // Captured once per row; rows are rebuilt by DrawList on every selection change, so this
        // stays current.
        bool isSelected = selectedId == template.Id;

        var grid = new Grid { Padding = new(10, 7, 6, 7), ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var icon = ObdevelIcons.View(ObdevelIcon.Document, 19, Ui.Brush(isSelected ? Ui.Accent : Ui.Secondary));
        icon.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(icon);

        var titles = new StackPanel { Spacing = 1 };
        var title = Ui.Text(template.Title, 13,
            isSelected ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal);
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        titles.Children.Add(title);
        // The preview is the first non-blank line of the body with pictures removed. For example,
        // "\n  \nHello\nBye" gives "Hello", and an all-blank body shows "No text yet".
        var firstLine = Signatures.WithoutPictures(template.Body).Split('\n')
                            .FirstOrDefault(l => l.Trim().Length > 0) ?? "";
        var preview = Ui.Text(firstLine.Length == 0 ? "No text yet" : firstLine, 11.5, color: Ui.Secondary);
        preview.TextTrimming = TextTrimming.CharacterEllipsis;
        titles.Children.Add(preview);
        Grid.SetColumn(titles, 1);
        grid.Children.Add(titles);

        // Trash, shown on hover.
        var trash = new PlainButton(false) { Width = 24, Height = 24, Visibility = Visibility.Collapsed,
            Content = new Grid { Background = Ui.Brush(Microsoft.UI.Colors.Transparent), Children =
            { Center(MailTopBar.Stroked("M4,7 L20,7 M10,11 L10,17 M14,11 L14,17 M5,7 L6,19 C6,20.1 6.9,21 8,21 L16,21 C17.1,21 18,20.1 18,19 L19,7 M9,7 L9,4 L15,4 L15,7",
                12, Ui.Brush(Ui.Secondary))) } } };
        // The Task from ConfirmDelete is not awaited; the dialog runs on its own.
        trash.Click += (_, _) => ConfirmDelete(template);
        ToolTipService.SetToolTip(trash, $"Delete {template.Title}");
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(trash, $"Delete {template.Title}");
        Grid.SetColumn(trash, 2);
        grid.Children.Add(trash);

        var face = new Border { CornerRadius = new(10), Child = grid };
        var plain = new PlainButton(false)
        {
            Content = face,
            Draw = (hovering, _, _) =>
            {
                // A selected row keeps its accent tint (alpha 56 of 255) whether or not it is
                // hovered; an unselected row only gets a faint white wash on hover.
                face.Background = Ui.Brush(isSelected ? Color.FromArgb(56, Ui.Accent.R, Ui.Accent.G, Ui.Accent.B)
                                                      : Ui.White(hovering ? 0.07 : 0));
                // The trash button appears only while the pointer is over the row.
                trash.Visibility = hovering ? Visibility.Visible : Visibility.Collapsed;
            },
        };
        plain.Click += (_, _) => Select(template.Id);
        plain.DoubleTapped += (_, _) => OpenInWindow(template.Id);

        // Right-click menu.
        var menu = new MenuFlyout();
        void Item(string text, Action action)
        {
            var item = new MenuFlyoutItem { Text = text };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }
        Item("Open in Window", () => OpenInWindow(template.Id));
        // If Duplicate gives no template, Select(null) clears the selection and the editor side
        // shows the empty-state message.
        Item("Duplicate", () => Select(store.Duplicate(template.Id)?.Id));
        if (movable)
        {
            Item("Move Up", () => store.Move(template.Id, -1));
            Item("Move Down", () => store.Move(template.Id, +1));
        }
        menu.Items.Add(new MenuFlyoutSeparator());
        Item("Delete", () => ConfirmDelete(template));
        plain.ContextFlyout = menu;
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(plain, template.Title);
        return plain;
    }

    private async Task ConfirmDelete(EmailTemplate template)
    {
        // A ContentDialog needs a XamlRoot, so nothing happens before the view is in a live tree.
        if (XamlRoot is null) return;
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = $"Delete {template.Title}?",
            Content = "It can't be used from the Templates menu any more. Emails already sent with it stay as they are.",
            PrimaryButtonText = "Delete",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            RequestedTheme = Look.ElementTheme,
        };
        // Close is the default button, so anything but an explicit Delete leaves the template
        // alone.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

        // The position is taken before deleting so the selection can stay at the same slot.
        // Deleting index 2 of 3 leaves 2 templates, and Math.Min(2, 1) selects the new last one;
        // deleting index 0 selects the new first.
        int index = store.All.ToList().FindIndex(t => t.Id == template.Id);
        // Dropping the editor first keeps Select from calling SaveNow on the editor of the
        // template being deleted.
        if (selectedId == template.Id) editor = null;
        store.Delete(template.Id);
        if (selectedId == template.Id)
            Select(store.All.Count > 0 ? store.All[Math.Min(index, store.All.Count - 1)].Id : null);
    }

    // ========================================================================
    // Editor
    // ========================================================================

    /// Pops the template out to its own window and stops editing it here. Used by the editor,
    /// the double-click and the right-click menu.
    private void OpenInWindow(Guid id)
    {
        // Saves inline edits before the same template opens in its own window.
        editor?.SaveNow();
        selectedId = id;
        remembered = id;
        TemplateWindow.Show(id);
        DrawList();
        // DrawEditor checks IsInWindow for this id and shows the "open in its own window" message
        // instead of a second editor.
        DrawEditor();
    }

    private void DrawEditor()
    {
        // Cleared up front so editor never refers to an editor that has left editorHost, whichever
        // branch runs below.
        editor = null;
        if (selectedId is { } id && store.Template(id) is { } template)
        {
            if (store.IsInWindow(id))
            {
                // The Show Window button calls TemplateWindow.Show again for the same id.
                editorHost.Child = Message(
                    MailTopBar.Stroked("M3,5 L21,5 L21,19 L3,19 Z M3,9 L21,9", 34, Ui.Brush(Ui.Tertiary)),
                    $"“{template.Title}” is open in its own window.",
                    SignatureEditorView.SettingsButton("Show Window", () => TemplateWindow.Show(id),
                        "M3,5 L21,5 L21,19 L3,19 Z M3,9 L21,9"));
                editorHost.Background = null;
                return;
            }
            // The editor gets the settings window's handle, and its own pop-out action goes
            // through OpenInWindow so saving and redrawing stay consistent.
            editor = new TemplateEditor(template, window.Handle, openInWindow: () => OpenInWindow(id));
            editorHost.Child = editor;
            editorHost.CornerRadius = new(PanelRadius);
            editorHost.Background = Ui.Brush(Ui.White(0.03));
        }
        else
        {
            // No valid selection, either because the store is empty or the id is gone, so an empty
            // state with a New Template button is shown.
            editorHost.Background = null;
            editorHost.Child = Message(
                ObdevelIcons.View(ObdevelIcon.Document, 42, Ui.Brush(Ui.Tertiary)),
                "Emails you send often,\nready to use in a new email or a reply.",
                Pill("New Template", 32, () => Select(store.Add().Id)),
                footnote: "Or write an email and choose Save as Template from its Templates menu.");
        }
    }

    /// <summary>
    /// Builds a centred column of icon, wrapped label, action and an optional footnote, used for
    /// both the pop-out and the empty-state messages.
    /// </summary>
    private static FrameworkElement Message(FrameworkElement icon, string text, FrameworkElement action,
                                            string? footnote = null)
    {
        var stack = new StackPanel
        {
            Spacing = 12, VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center, Padding = new(30),
        };
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        stack.Children.Add(icon);
        var label = Ui.Text(text, 13, color: Ui.Secondary);
        label.TextAlignment = TextAlignment.Center;
        label.TextWrapping = TextWrapping.Wrap;
        label.HorizontalAlignment = HorizontalAlignment.Center;
        stack.Children.Add(label);
        action.HorizontalAlignment = HorizontalAlignment.Center;
        stack.Children.Add(action);
        if (footnote is not null)
        {
            var note = Ui.Text(footnote, 11.5, color: Ui.Tertiary);
            note.TextAlignment = TextAlignment.Center;
            note.TextWrapping = TextWrapping.Wrap;
            note.HorizontalAlignment = HorizontalAlignment.Center;
            stack.Children.Add(note);
        }
        return stack;
    }

    /// <summary>
    /// Heights above 28 get the larger style. For example, 32 gives a 12 icon, 13 text, 16 side
    /// padding and radius 16, while 26 gives 10.5, 12, 11 and radius 13.
    /// </summary>
    private static PlainButton Pill(string title, double height, Action action)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5, VerticalAlignment = VerticalAlignment.Center };
        row.Children.Add(Center(MailTopBar.Stroked("M12,5 L12,19 M5,12 L19,12",
            height > 28 ? 12 : 10.5, Ui.Brush(Look.MainButtonInk))));
        row.Children.Add(Center(Ui.Text(title, height > 28 ? 13 : 12,
            Microsoft.UI.Text.FontWeights.SemiBold, Look.MainButtonInk)));
        var pill = new Border
        {
            Height = height, Padding = new(height > 28 ? 16 : 11, 0, height > 28 ? 16 : 11, 0),
            CornerRadius = new(height / 2), Child = row, Background = Ui.Brush(Look.MainButtonFill),
        };
        // Pressing dims the pill to 0.8 and hovering dims it to 0.9; otherwise it is fully opaque.
        var plain = new PlainButton(false)
        {
            Content = pill,
            Draw = (hovering, pressed, _) => pill.Opacity = pressed ? 0.8 : hovering ? 0.9 : 1,
        };
        plain.Click += (_, _) => action();
        return plain;
    }

    /// <summary>
    /// Mutates the alignment of the element passed in and returns that same element, so it can be
    /// used inline.
    /// </summary>
    private static FrameworkElement Center(FrameworkElement element)
    {
        element.HorizontalAlignment = HorizontalAlignment.Center;
        element.VerticalAlignment = VerticalAlignment.Center;
        return element;
    }
}
