using Obdevel.Compose;
using Obdevel.Mail;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml.Automation;
using Windows.Storage.Pickers;
using Windows.System;

namespace Obdevel.Settings;

/// The editor for one account's signatures: several of them, each with its own styling and
/// picture, and the one that goes out with new emails.
internal sealed class SignatureEditorView : Grid
{
    private const string OnWhiteKey = "signature.previewsOnWhite.v2";
    private const string HeightKey = "signature.editorHeight";
    /// Whether the editors and the HTML box draw on white, as most people's mail is read.
    private static bool OnWhite { get => AppSettings.GetBool(OnWhiteKey, true); set => AppSettings.Set(OnWhiteKey, value); }
    /// How tall the editor, the HTML and its preview draw.
    private static double BoxHeight
    {
        // Both the stored value and the one read back are clamped to 60 to 640, so an out-of-range
        // setting can't size the boxes.
        get => Math.Clamp(AppSettings.GetDouble(HeightKey, 120), 60, 640);
        set => AppSettings.Set(HeightKey, Math.Clamp(value, 60, 640));
    }

    private readonly MailAccount account;
    private readonly SettingsWindow window;
    private readonly StackPanel stack = new() { Spacing = 8 };
    private RichEditBox? editor;
    private TextBox? htmlBox;
    /// What the HTML box held when it was opened, so a box left as it was isn't saved.
    private string? htmlShown;
    private readonly SignatureText text = new();
    /// <summary>
    /// The save waits 400 ms after the last change, so a burst of typing is written once.
    /// </summary>
    private readonly DispatcherTimer saveTimer = new() { Interval = TimeSpan.FromMilliseconds(400) };
    /// <summary>
    /// The preview waits 300 ms after the last keystroke before rendering.
    /// </summary>
    private readonly DispatcherTimer previewTimer = new() { Interval = TimeSpan.FromMilliseconds(300) };
    private List<SavedSignature> signatures = [];
    private Guid? selectedId;
    private bool showsHtml;
    private bool isImporting;
    private (string Note, bool Warning)? importNote;
    private SignatureFormatBar? bar;
    private HtmlPreview? preview;
    private StackPanel? pictureRow;
    private StackPanel? problemsHost;
    /// While the editor is being filled with what is saved, its change event fires as though
    /// the signature had been erased, and that is what would be written back.
    private bool isLoadingEditor;
    /// Whether the editor has been filled with the signature it shows.
    private bool editorLoaded;

    public SignatureEditorView(MailAccount account, SettingsWindow window)
    {
        this.account = account;
        this.window = window;
        Padding = new Thickness(14, 12, 14, 12);
        Children.Add(stack);

        saveTimer.Tick += (_, _) => { saveTimer.Stop(); SaveNow(); };
        previewTimer.Tick += (_, _) =>
        {
            previewTimer.Stop();
            if (htmlBox is not null) { preview?.Show(htmlBox.Text); DrawProblems(htmlBox.Text); }
        };
        // This covers a pending save that the timer hasn't fired yet.
        Unloaded += (_, _) => SaveNow();                   // Leaving the tab keeps what was typed

        Reload();
        Rebuild();
    }

    /// The signature on screen, which is the one picked or a fresh one.
    private SavedSignature Selected => signatures.FirstOrDefault(s => s.Id == selectedId) ?? signatures.First();

    private void Reload()
    {
        signatures = Signatures.All(account.Id);
        // One removed somewhere else must not stay chosen for replies.
        var reply = Signatures.RepliesUse(account.Id);
        // A reply choice pointing at an id no longer in the list is reset to Same, so the reply
        // picker never opens on a missing entry.
        if (reply.SignatureId is { } chosen && signatures.All(s => s.Id != chosen))
            Signatures.SetRepliesUse(Signatures.ReplyChoice.Same, account.Id);

        // There is always one to come back to, so writing into a new account starts from
        // nothing rather than from an empty list.
        if (signatures.Count == 0)
            signatures = [new SavedSignature { Id = account.Id, Name = "Signature" }];

        // A selection that no longer exists, for example after a delete, falls back to the first
        // signature, which is the one new emails use.
        if (selectedId is null || signatures.All(s => s.Id != selectedId))
            selectedId = signatures[0].Id;
    }

    /// Writes the signature as it is now, into the one open. Every move away from one goes
    /// through here, so what's been typed can't be left sitting in the editor unsaved.
    private void SaveNow()
    {
        saveTimer.Stop();
        // Laying the text out is what takes it out of the editor; doing so while it is still
        // being put there saves away nothing at all.
        if (isLoadingEditor) return;
        // In HTML mode the box's text is saved even when it is empty, unless a styled signature's
        // box is left as it opened; whitespace-only HTML is stored with no styled pieces.
        if (showsHtml && htmlBox is not null)
        {
            // The box's own text, not the signature's stored HTML, so what was being typed
            // there last is what's kept rather than the last version that was saved.
            var html = htmlBox.Text;
            if (Selected.Html is null && html == htmlShown) return;
            Signatures.SaveHtml(html, account.Id, Selected.Id,
                string.IsNullOrWhiteSpace(html) ? null : SignatureHtml.Pieces(html));
        }
        else if (editor is not null && editorLoaded && Selected.Html is null)
        {
            var pieces = text.Read(editor);
            // An empty signature has nothing in it to be lost while there is no other saved.
            if (Signatures.All(account.Id).Count == 0 && SignaturePiece.PlainText(pieces).Trim().Length == 0) return;
            Signatures.Save(pieces, account.Id, Selected.Id);
        }
        else return;                              // The HTML file's own, which the user fixes by hand.

        // Deleting the last one fills the list back up with one to come back to, so which
        // one was open has to be remembered across that.
        var selected = selectedId;
        signatures = Signatures.All(account.Id);
        if (signatures.Count == 0)
            signatures = [new SavedSignature { Id = account.Id, Name = "Signature" }];
        selectedId = selected;
    }

    private void Rebuild()
    {
        stack.Children.Clear();
        // These references point into the tree being cleared. Nulling them keeps SaveNow,
        // DrawProblems and the resize handle off controls that are no longer shown.
        editor = null;
        editorLoaded = false;
        htmlBox = null;
        preview = null;
        bar = null;

        // Which account this signature is for, run over the top.
        StackPanel heading = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        heading.Children.Add(ProviderViews.Mark(account.Provider));
        var email = Ui.Text(account.Email, 13);
        email.TextTrimming = TextTrimming.CharacterEllipsis;
        email.VerticalAlignment = VerticalAlignment.Center;
        heading.Children.Add(email);
        stack.Children.Add(heading);

        stack.Children.Add(Tabs());
        stack.Children.Add(Box());
        stack.Children.Add(ResizeHandle());
        // What the HTML can't be trusted with, down under the box it's about.
        problemsHost = new StackPanel { Spacing = 4 };
        stack.Children.Add(problemsHost);
        // On the HTML tab this reads the box built just above. Otherwise DrawProblems only lists
        // anything for a signature stored as HTML.
        DrawProblems(showsHtml ? htmlBox?.Text ?? "" : Selected.Html ?? "");

        // Kept in HTML, with a way to turn it into styled text instead.
        if (!showsHtml && Selected.Html is not null)
        {
            var convert = SettingsButton("Edit as Styled Text", () =>
            {
                // Saving the styled pieces in place of the HTML makes it a styled signature; the
                // layout that only the HTML had is dropped.
                Signatures.Save(Selected.Pieces, account.Id, Selected.Id);   // The text it draws over
                Reload();
                Rebuild();
            });
            ToolTipService.SetToolTip(convert,
                "Edit it with bold, italic, colors and pictures instead; tables and other layout made in HTML are lost");
            stack.Children.Add(NoteRow("Written in HTML. Click HTML to change it.", null, convert));
        }
        else if (!showsHtml && Selected.Html is null && SignatureContrast.Faint(Selected.Pieces) is { } faint)
            stack.Children.Add(NoteRow(
                faint == SignatureContrast.Background.White
                    ? "Some text is too light to read on white, where most people read mail."
                    : "Some text is too dark to read in dark mode.", "⚠",
                faint == SignatureContrast.Background.White && !OnWhite
                    ? SettingsButton("Show on White", () => { OnWhite = true; Rebuild(); })
                    : null));

        stack.Children.Add(Defaults());

        // The picture's size, shown once one is under the cursor.
        pictureRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Visibility = Visibility.Collapsed };
        stack.Children.Add(pictureRow);

        if (isImporting)
        {
            stack.Children.Add(new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children = { new ProgressRing { IsActive = true, Width = 14, Height = 14 },
                             Ui.Text("Bringing in your signature…", 12.5, color: Ui.Secondary) },
            });
        }
        else if (importNote is { } note)
        {
            stack.Children.Add(NoteRow(note.Note, note.Warning ? "⚠" : "✓"));
        }
    }

    // MARK: Tabs

    private FrameworkElement Tabs()
    {
        // What happens to the selected one stays pinned at the right while the rest scrolls
        // past.
        Grid row = new()
        {
            ColumnSpacing = 8,
            ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                                  new ColumnDefinition { Width = GridLength.Auto } },
        };

        StackPanel tabs = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
        foreach (var signature in signatures)
            tabs.Children.Add(Tab(signature));

        Border plus = new()
        {
            Width = 24, Height = 24, CornerRadius = new CornerRadius(12),
            Child = Centered(MailTopBar.Stroked("M12,5 L12,19 M5,12 L19,12", 11,
                Ui.Brush(Ui.Secondary))),
        };
        var add = new PlainButton { Content = plus };
        add.Draw = (hovering, _, _) => plus.Background = Ui.Brush(Ui.White(hovering ? 0.1 : 0.05));
        add.Click += (_, _) =>
        {
            // A new one is stocked with nothing, so whatever is being written now has to be
            // saved away first, or stepping back to it later finds nothing there.
            SaveNow();
            var made = Signatures.Add(account.Id);
            Reload();
            selectedId = made.Id;
            showsHtml = false;
            importNote = null;
            Rebuild();
        };
        ToolTipService.SetToolTip(add, "Add Signature");
        AutomationProperties.SetName(add, "Add Signature");
        tabs.Children.Add(add);

        row.Children.Add(new ScrollViewer
        {
            Content = tabs,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            HorizontalScrollMode = ScrollMode.Enabled,
            VerticalScrollMode = ScrollMode.Disabled,           // Vertically it's a button row
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
        });

        StackPanel actions = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        var generate = SettingsButton("Generate Signature", () => _ = Generate(),
            "M5,19 L15,9 M14,4 L14,6 M18,6 L19.5,4.5 M18,10 L20,10 M10,6 L8.5,4.5");
        ToolTipService.SetToolTip(generate,
            "Make a signature from your name, job, contacts and photo, laid out for you");
        actions.Children.Add(generate);
        if (signatures.Count > 1)
        {
            var delete = SettingsButton("", () => _ = ConfirmDelete(Selected),
                "M4,7 L20,7 M10,11 L10,17 M14,11 L14,17 M5,7 L6,19 C6,20.1 6.9,21 8,21 L16,21 C17.1,21 18,20.1 18,19 L19,7 M9,7 L9,4 L15,4 L15,7");
            ToolTipService.SetToolTip(delete, "Delete Signature");
            AutomationProperties.SetName(delete, "Delete Signature");
            actions.Children.Add(delete);
        }
        Grid.SetColumn(actions, 1);
        row.Children.Add(actions);
        return row;
    }

    /// One tab. The selected one's name can be typed into rather than switched to.
    private FrameworkElement Tab(SavedSignature signature)
    {
        var selected = signature.Id == Selected.Id;
        Border label = new()
        {
            Height = 24, Padding = new Thickness(10, 0, 8, 0),
            CornerRadius = new CornerRadius(12),
            Background = Ui.Brush(selected ? Ui.White(0.12) : Ui.White(0.05)),
        };

        FrameworkElement tab;
        if (selected)
        {
            // A tab being named stops being a button: it takes typing instead.
            var name = new TextBox
            {
                Text = signature.Name, PlaceholderText = "Name",
                MinWidth = 40, FontSize = 12, FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Ui.Plain(name, 12);
            name.FontWeight = FontWeights.SemiBold;
            name.Padding = new Thickness(0);               // The tab supplies the padding
            name.MinHeight = 0;
            name.TextChanged += (_, _) =>
            {
                // Setting Text at construction also raises TextChanged. With the name unchanged
                // that is a no-op, so no write happens just from building the tab.
                if (name.Text == signature.Name) return;
                // The name is what turns the signature on screen into one that exists, so
                // what's typed into it is put away under that name rather than discarded.
                if (Signatures.All(account.Id).Count == 0)
                    Signatures.Save([], account.Id);
                Signatures.Rename(signature.Id, name.Text, account.Id);
                signature.Name = name.Text;
            };

            // The pencil is what reads as a box that can be typed into, where the tab
            // around it would otherwise read as one that leads somewhere.
            var pencil = new PlainButton
            {
                Content = ObdevelIcons.View(ObdevelIcon.Pencil, 13, Ui.Brush(Ui.Secondary)),
                VerticalAlignment = VerticalAlignment.Center,
            };
            pencil.Click += (_, _) => { name.Focus(FocusState.Programmatic); name.SelectAll(); };
            AutomationProperties.SetName(pencil, "Rename Signature");

            label.Child = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 5,
                Children = { name, pencil },
            };
            ToolTipService.SetToolTip(label, "Rename it, such as Formal or Casual");
            tab = label;
        }
        else
        {
            label.Child = Centered(Ui.Text(signature.Title, 12, color: Ui.Secondary));
            label.Padding = new Thickness(10, 0, 10, 0);
            var button = new PlainButton { Content = label };
            button.Click += (_, _) =>
            {
                SaveNow();                              // Each tab is a signature of its own, so
                selectedId = signature.Id;               // the one open is laid out as it is
                showsHtml = false;
                importNote = null;
                Rebuild();
            };
            tab = button;
        }

        // Making it the one new emails use and deleting it are on a right-click. The first
        // signature in the list is the one new emails use.
        var menu = new MenuFlyout();
        // Only the first in the list, which is the one new emails use, lacks this item.
        if (signatures.First().Id != signature.Id)
        {
            var make = new MenuFlyoutItem { Text = "Use for New Emails" };
            make.Click += (_, _) => { SaveNow(); Signatures.MakeDefault(signature.Id, account.Id); Reload(); Rebuild(); };
            menu.Items.Add(make);
        }
        if (signatures.Count > 1)
        {
            var remove = new MenuFlyoutItem { Text = "Delete Signature" };
            remove.Click += (_, _) => _ = ConfirmDelete(signature);
            menu.Items.Add(remove);
        }
        if (menu.Items.Count > 0) tab.ContextFlyout = menu;

        return tab;
    }

    /// Deleting a signature has to be confirmed first.
    private async Task ConfirmDelete(SavedSignature signature)
    {
        if (XamlRoot is null) return;
        var sure = await new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = $"Delete {signature.Title}?",
            Content = "It can't be picked while writing any more. Messages already sent keep it.",
            PrimaryButtonText = "Delete", CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            RequestedTheme = Look.ElementTheme,
        }.ShowAsync();
        if (sure != ContentDialogResult.Primary) return;

        SaveNow();                                  // The one on screen, in case it is the last
        Signatures.Delete(signature.Id, account.Id);
        if (selectedId == signature.Id) selectedId = null;   // Falls back to the first
        showsHtml = false;
        Reload();
        Rebuild();
    }

    // MARK: The signature itself

    /// The signature in its own box, with its toggles to one side of it.
    private FrameworkElement Box()
    {
        // Light is only drawn over the signature, never the controls around it, so the
        // toggles stay readable in dark mode.
        var onWhite = OnWhite;
        Grid box = new()
        {
            CornerRadius = new CornerRadius(6),
            Background = Ui.Brush(Ui.White(0.05)),
            BorderBrush = Ui.Brush(Ui.White(0.08)),
            BorderThickness = new Thickness(1),
        };
        box.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        box.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1) });
        box.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        Grid head = new()
        {
            Padding = new Thickness(6, 5, 6, 5),
            ColumnSpacing = 8,
        };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var html = Selected.Html;
        FrameworkElement body;
        if (showsHtml)
        {
            // Editable HTML: a signature styled here is laid out as what it would actually be
            // written in, so the box never opens on nothing.
            var shown = html ?? (Selected.IsEmpty ? "" : SignatureHtml.Editable(Selected.Pieces));
            htmlBox = new TextBox
            {
                Text = shown,
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                FontFamily = new FontFamily("Cascadia Mono, Consolas"),
                FontSize = 12,
                Height = BoxHeight, IsSpellCheckEnabled = false,
                Margin = new Thickness(6),
            };
            ScrollViewer.SetVerticalScrollBarVisibility(htmlBox, ScrollBarVisibility.Auto);
            htmlShown = htmlBox.Text;
            AutomationProperties.SetName(htmlBox, "HTML of " + Selected.Title + " for " + account.Email);   // The name alone repeats on every tab

            var label = Ui.Text("", 1);          // Keeps the toggles over to one side
            head.Children.Add(label);

            // The preview and the problem list start from what the box shows, which may be
            // generated from styled pieces rather than stored HTML.
            html = shown;
            htmlBox.TextChanged += (_, _) => { saveTimer.Stop(); saveTimer.Start(); previewTimer.Stop(); previewTimer.Start(); };
            preview = new HtmlPreview(onWhite, BoxHeight);
            preview.Show(html);
            // Tied to the box it's a preview of, since it's only ever on the HTML tab.
            var previewLabel = Ui.Text("Preview", 11.5, FontWeights.Medium, Ui.Secondary);
            previewLabel.Margin = new Thickness(8, 5, 8, 0);
            body = new StackPanel
            {
                Children =
                {
                    htmlBox,
                    new Rectangle { Height = 1, Fill = Ui.Brush(Ui.White(0.08)) },
                    previewLabel,
                    new Border
                    {
                        Background = Ui.Brush(onWhite ? Colors.White : Colors.Transparent),
                        Child = preview,
                    },
                }
            };
        }
        else if (html is not null)
        {
            // A signature kept in HTML rather than styling, shown as it will be sent.
            var label = Ui.Text("", 1);
            head.Children.Add(label);

            var shownPreview = new HtmlPreview(onWhite, BoxHeight);
            shownPreview.Show(html);
            body = new Border
            {
                Background = Ui.Brush(onWhite ? Colors.White : Colors.Transparent),
                Child = shownPreview,
            };
        }
        else
        {
            editor = new RichEditBox
            {
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 14,
                FontFamily = new FontFamily("Segoe UI"),
                Height = BoxHeight,
                Padding = new Thickness(6),
                IsSpellCheckEnabled = true,
            };
            ComposeWindow.StripChrome(editor);
            Paint(editor, onWhite);
            // Typed text takes black on a white backdrop or in light mode, and white only on dark.
            text.DefaultColor = onWhite || !Look.Dark ? Colors.Black : Colors.White;
            AutomationProperties.SetName(editor, Selected.Title + " for " + account.Email);

            // The formatting above it, only while styled text is being written.
            bar = new SignatureFormatBar(editor, text, () => XamlRoot, () => window.Handle,
                () => { saveTimer.Stop(); saveTimer.Start(); });
            head.Children.Add(bar.Build(true, true));
            TypingMenu.Attach(editor, bar, SlashCommands.All, false, () => _ = Generate());

            // Shown while there's nothing written.
            var placeholder = Ui.Text("No signature", 13,
                color: onWhite ? Windows.UI.Color.FromArgb(85, 0, 0, 0) : Ui.Tertiary);
            placeholder.Margin = new Thickness(11, 6, 0, 0);
            placeholder.IsHitTestVisible = false;

            editor.TextChanged += (_, _) =>
            {
                editor.Document.GetText(TextGetOptions.None, out var there);
                placeholder.Visibility = there.Trim().Length == 0 ? Visibility.Visible : Visibility.Collapsed;
                // The placeholder is still updated while the editor is being filled, so it
                // reflects what was loaded, but no save is scheduled for the load itself.
                if (isLoadingEditor) return;
                saveTimer.Stop(); saveTimer.Start();
            };
            editor.SelectionChanged += (_, _) => DrawPictureSize();
            // Pasting goes through the formatting bar, which knows what to do with pictures.
            editor.Paste += (_, e) => { e.Handled = true; _ = bar.Paste(); };

            // Filled with what exists once the editor is up, so the filling isn't lost.
            var loaded = editor;
            var pieces = Selected.Pieces;
            editor.Loaded += (_, _) =>
            {
                // Rebuild replaces the editor, and Loaded can fire again when the element is
                // re-entered into the tree. The check against the current editor keeps a discarded
                // one from filling the new one, and editorLoaded keeps it from being filled twice.
                if (editorLoaded || loaded != editor) return;
                // This flag is raised only for the length of the Load call. SaveNow and the
                // TextChanged handler both check it, so the editor's transient empty state is
                // never written back.
                isLoadingEditor = true;
                text.Load(loaded, pieces);
                isLoadingEditor = false;
                editorLoaded = true;
            };

            body = new Grid
            {
                Background = Ui.Brush(onWhite ? Colors.White : Colors.Transparent),
                Children = { editor, placeholder },
            };
        }

        StackPanel toggles = new() { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        toggles.Children.Add(SmallToggle(onWhite ? "M12,8 A4,4 0 1 1 11.99,8 Z M12,2 L12,4 M12,20 L12,22 M4.9,4.9 L6.3,6.3 M17.7,17.7 L19.1,19.1 M2,12 L4,12 M20,12 L22,12 M4.9,19.1 L6.3,17.7 M17.7,6.3 L19.1,4.9" : "M20,14 A8,8 0 1 1 10,4 A6,6 0 0 0 20,14 Z",
            onWhite,
            onWhite ? "Showing it on white, as most people read mail. Click to show it on dark." : "Show it on white, as most people read mail, to check its colors can be read", "Show on White",
            () => { SaveNow(); OnWhite = !OnWhite; Rebuild(); }));
        toggles.Children.Add(ImportMenu());
        toggles.Children.Add(SmallToggle("HTML", showsHtml,
            showsHtml ? "Show the Signature" : "Show and Edit the HTML", "HTML",
            () => { SaveNow(); showsHtml = !showsHtml; Reload(); Rebuild(); }));
        Grid.SetColumn(toggles, 1);
        head.Children.Add(toggles);
        box.Children.Add(head);

        // The line between the controls and the signature.
        Rectangle ink = new();
        ink.Fill = Ui.Brush(Ui.White(0.08));
        Grid.SetRow(ink, 1);
        box.Children.Add(ink);

        Grid.SetRow(body, 2);
        box.Children.Add(body);
        return box;
    }

    /// Draws the writing black where the signature is shown on white.
    private static void Paint(RichEditBox box, bool onWhite)
    {
        // Off white the editor keeps its theme colors, so nothing needs overriding.
        if (!onWhite) return;
        // The editor reads its color from these, not from the Foreground.
        var ink = Ui.Brush(Colors.Black);
        foreach (var key in new[] { "TextControlForeground", "TextControlForegroundPointerOver", "TextControlForegroundFocused" })
            box.Resources[key] = ink;
        box.Foreground = ink;
    }

    /// A toggle laid to the right of the editing controls. Icons draw stroked like every
    /// other one in the app; bare text stays as it is.
    private PlainButton SmallToggle(string label, bool isOn, string help, string name, Action action)
    {
        Border face = new()
        {
            Height = 22, MinWidth = 24, Padding = new Thickness(6, 0, 6, 0),
            CornerRadius = new CornerRadius(5),
            Child = Centered(label.StartsWith("M", StringComparison.Ordinal) && label.Length > 8
                ? MailTopBar.Stroked(label, 13, Ui.Brush(isOn ? Ui.Accent : Ui.Primary))
                : Ui.Text(label, 11, FontWeights.SemiBold, isOn ? Ui.Accent : Ui.Primary)),
        };
        var button = new PlainButton
        {
            Content = face,
            Draw = (hovering, _, enabled) =>
            {
                face.Background = Ui.Brush(Ui.White(isOn ? 0.12 : hovering ? 0.07 : 0));
                face.Opacity = enabled ? 1 : 0.4;
            },
        };
        button.Click += (_, _) => action();
        ToolTipService.SetToolTip(button, help);
        AutomationProperties.SetName(button, name);
        return button;
    }

    /// The drag along the bottom of the preview, which the boxes' heights are read from.
    private FrameworkElement ResizeHandle()
    {
        Rectangle grip = new() { Width = 36, Height = 4, RadiusX = 2, RadiusY = 2,
            Fill = Ui.Brush(Ui.White(0.18)) };
        // Centered within the handle rather than drawn at its left, where the hit area reaches.
        Grid handle = new() { Height = 10, Margin = new Thickness(0, -8, 0, 0), Background = Ui.Brush(Colors.Transparent), Children = { Centered(grip) } };
        ToolTipService.SetToolTip(handle, "Drag to change the height");
        AutomationProperties.SetName(handle, "Signature Height");

        double? startY = null;
        double startHeight = 0;
        handle.PointerPressed += (_, e) =>
        {
            startY = e.GetCurrentPoint(this).Position.Y;
            startHeight = BoxHeight;
            // Capturing the pointer keeps move and release events coming once the pointer leaves
            // the thin handle.
            handle.CapturePointer(e.Pointer);
            grip.Fill = Ui.Brush(Ui.White(0.35));
            e.Handled = true;
        };
        handle.PointerMoved += (_, e) =>
        {
            if (startY is not { } y) return;
            // This uses the same 60 to 640 range as BoxHeight, measured from where the drag began.
            // For example, a start height of 120 dragged down 50 gives 170.
            var height = Math.Clamp(startHeight + e.GetCurrentPoint(this).Position.Y - y, 60, 640);
            // The handle sits under whichever box is on at the time.
            foreach (var box in new FrameworkElement?[] { editor, htmlBox, preview }.OfType<FrameworkElement>())
                box.Height = height;
            BoxHeight = height;
        };
        handle.PointerReleased += (_, e) =>
        {
            startY = null;
            handle.ReleasePointerCapture(e.Pointer);
            grip.Fill = Ui.Brush(Ui.White(0.18));
        };
        return handle;
    }

    /// What is wrong with the signature's HTML, as it is now.
    private void DrawProblems(string html)
    {
        if (problemsHost is null) return;
        problemsHost.Children.Clear();

        // Styled signatures have no HTML to check, so the list is left empty.
        if (!showsHtml && Selected.Html is null) return;
        foreach (var problem in SignatureHtml.Problems(html))
            problemsHost.Children.Add(NoteRow(problem, "⚠"));
    }

    /// A line of what needs doing or should be known, with its mark where it has one and
    /// a button where there is something to carry it out.
    private static FrameworkElement NoteRow(string note, string? mark, FrameworkElement? action = null)
    {
        Grid row = new() { ColumnSpacing = 8 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        if (mark is not null)
            row.Children.Add(Ui.Text(mark, 12.5, color: mark == "✓" ? Palette.Green : Palette.Yellow));
        var noteText = Ui.Text(note, 12.5, color: Ui.Secondary);
        noteText.TextWrapping = TextWrapping.Wrap;
        Grid.SetColumn(noteText, 1);
        row.Children.Add(noteText);
        if (action is not null)
        {
            action.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(action, 2);
            row.Children.Add(action);
        }
        return row;
    }

    /// What new emails start with, and what replies and forwards start with.
    private FrameworkElement Defaults()
    {
        StackPanel row = new() { Orientation = Orientation.Horizontal, Spacing = 16 };
        var onNew = SettingsPages.Picker(signatures.Select(s => (s.Title, s.Id)), signatures[0].Id,
            id =>
            {
                // Which signature comes first is about the one being left, so it has to be
                // saved before the sort that puts it somewhere else.
                SaveNow();
                // The rebuild is queued rather than run inline because this callback runs from
                // inside the picker that Rebuild would tear down.
                Signatures.MakeDefault(id, account.Id); Reload(); DispatcherQueue.TryEnqueue(Rebuild);
            });
        onNew.MinWidth = 120;
        ToolTipService.SetToolTip(onNew, "The signature new emails start with");
        row.Children.Add(Labeled("New emails", onNew));

        List<(string Label, string Tag)> choices =
            [("Same as new emails", "same"), ("No signature", "none")];
        choices.AddRange(signatures.Select(s => (s.Title, s.Id.ToString())));
        var reply = Signatures.RepliesUse(account.Id);
        var onReply = SettingsPages.Picker(choices, reply.IsNone ? "none" : (reply.SignatureId?.ToString() ?? "same"),
            picked =>
            {
                // Tags other than "same" and "none" are always ids taken from signatures, so
                // Guid.Parse is only given strings it wrote itself.
                var choice = picked == "same" ? Signatures.ReplyChoice.Same
                    : picked == "none" ? Signatures.ReplyChoice.None
                    : new Signatures.ReplyChoice(false, Guid.Parse(picked));
                Signatures.SetRepliesUse(choice, account.Id);
            });
        onReply.MinWidth = 150;
        ToolTipService.SetToolTip(onReply, "The signature replies and forwards start with, such as a shorter one, or none");
        row.Children.Add(Labeled("Replies and forwards", onReply));

        // Wider than the pane, they scroll across instead.
        return new ScrollViewer
        {
            Content = row,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollMode = ScrollMode.Enabled,
            VerticalScrollMode = ScrollMode.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
    }

    private static FrameworkElement Labeled(string label, FrameworkElement control)
    {
        var caption = Ui.Text(label, 12.5, color: Ui.Secondary);
        caption.VerticalAlignment = VerticalAlignment.Center;
        control.VerticalAlignment = VerticalAlignment.Center;
        return new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { caption, control } };
    }

    // MARK: The picture

    /// The picture's own width and height in pixels and a slider to set it, shown while the
    /// cursor is on it.
    private void DrawPictureSize()
    {
        if (pictureRow is null || editor is null) return;
        var range = editor.Document.Selection;
        // The selection may run backwards, so the lower end is where the picture starts.
        var at = Math.Min(range.StartPosition, range.EndPosition);
        var picture = text.PictureAt(editor, editor.Document.GetRange(at,
            Math.Max(range.StartPosition, range.EndPosition)));

        pictureRow.Children.Clear();
        // A missing picture or one with no width hides the row; that zero-width check also guards
        // the ratio below.
        if (picture is null || picture.Width <= 0)
        {
            pictureRow.Visibility = Visibility.Collapsed;    // No collapsed child left holding height
            return;
        }
        pictureRow.Visibility = Visibility.Visible;

        // The height is floored at 1 so a zero height can't divide. For example, 300 × 100 gives a
        // ratio of 3.
        var ratio = picture.Width / Math.Max(picture.Height, 1);
        // No wider than Outlook will itself let an inserted picture be made.
        var cap = Math.Max(17, Math.Min(480, 240 * ratio));
        var size = Ui.Text($"{(int)picture.Width} × {(int)picture.Height}", 12.5, color: Ui.Secondary);
        size.MinWidth = 70;
        size.VerticalAlignment = VerticalAlignment.Center;

        Slider slider = new()
        {
            Minimum = 16, Maximum = cap, Value = Math.Min(picture.Width, cap),
            Width = 200, VerticalAlignment = VerticalAlignment.Center,
        };
        var editorNow = editor;
        slider.ValueChanged += (_, e) =>
        {
            var resized = picture.Copy();
            resized.Width = Math.Round(e.NewValue);
            // The height follows the width at the original ratio and is never below 1. For
            // example, a width of 240 at ratio 3 gives a height of 80.
            resized.Height = Math.Max(1, Math.Round(e.NewValue / ratio));
            size.Text = $"{(int)resized.Width} × {(int)resized.Height}";

            // Taken out and put back at the new size, where it was.
            editorNow.Document.GetRange(at, at + 1).SetText(TextSetOptions.None, "");
            text.InsertPicture(editorNow.Document.GetRange(at, at), resized);
            if (resized.Link is not null)
                editorNow.Document.GetRange(at, at + 1).Link = $"\"{resized.Link}\"";

            // Refreshed here rather than waiting on the selection to be made again, which it
            // isn't while the slider has it.
            picture = resized;
            saveTimer.Stop(); saveTimer.Start();
        };

        var heading = Ui.Text("Picture size", 12.5);
        heading.VerticalAlignment = VerticalAlignment.Center;
        pictureRow.Children.Add(heading);
        pictureRow.Children.Add(slider);
        pictureRow.Children.Add(size);
        var placed = Ui.Text(picture.WebPictureAddress is null ? "In the email" : "From the web", 11.5,
            color: Ui.Secondary);
        placed.VerticalAlignment = VerticalAlignment.Center;
        ToolTipService.SetToolTip(placed, picture.WebPictureAddress is null
            ? "Sent inside each email. Some mail apps, such as Outlook, also list it as an attachment; add it from a web address to avoid that."
            : $"Sent as a link to {picture.WebPictureAddress}, so it never shows as an attachment.");
        pictureRow.Children.Add(placed);

        // Where the picture leads when clicked, beside its size.
        var link = SettingsButton(picture.Link is null ? "Add Link" : SignatureLink.Shown(picture.Link),
            () =>
            {
                // The single character that holds the picture is selected, so the link the bar
                // begins is applied to it.
                editorNow.Document.Selection.SetRange(at, at + 1);
                bar?.BeginLink();
            }, "M10,14 A4,4 0 0 1 10,8 L13,5 A4,4 0 0 1 19,11 L17.5,12.5 M14,10 A4,4 0 0 1 14,16 L11,19 A4,4 0 0 1 5,13 L6.5,11.5");
        ToolTipService.SetToolTip(link, picture.Link is null
            ? "Make the picture open a website, email or phone number when clicked"
            : "Change where the picture goes when clicked");
        pictureRow.Children.Add(link);
    }

    // MARK: Bringing one in

    /// Brought in from sent mail, or from an HTML file elsewhere on disk.
    private FrameworkElement ImportMenu()
    {
        Border face = new()
        {
            Width = 24, Height = 22, CornerRadius = new CornerRadius(5),
            Child = Centered(MailTopBar.Stroked("M12,4 L12,15 M7,10 L12,15 L17,10 M5,19 L19,19", 12,
                Ui.Brush(Ui.Primary))),
        };
        var button = new PlainButton
        {
            Content = face,
            IsEnabled = !isImporting,
            Draw = (hovering, _, enabled) =>
            {
                face.Background = Ui.Brush(hovering ? Ui.White(0.07) : Colors.Transparent);
                face.Opacity = enabled ? 1 : 0.4;
            },
        };

        MenuFlyout menu = new();
        var fromMail = new MenuFlyoutItem { Text = "From Sent Mail" };
        fromMail.Click += (_, _) => _ = Ask(false);
        menu.Items.Add(fromMail);
        menu.Items.Add(new MenuFlyoutSeparator());
        var fromFile = new MenuFlyoutItem { Text = "From an HTML File" };
        fromFile.Click += (_, _) => _ = Ask(true);
        menu.Items.Add(fromFile);

        button.Flyout = menu;
        ToolTipService.SetToolTip(button, "Bring in your signature from your sent mail or an HTML file");
        AutomationProperties.SetName(button, "Import Signature");
        return button;
    }

    /// Confirmed before being laid over whatever's there.
    private async Task Ask(bool fromFile)
    {
        // Saving before the dialog lets IsEmpty and Html reflect what was just typed.
        SaveNow();
        // Without a XamlRoot no dialog can be shown, so the import goes ahead unasked.
        if ((!Selected.IsEmpty || Selected.Html is not null) && XamlRoot is { } root)
        {
            var answer = await new ContentDialog
            {
                XamlRoot = root, Title = "Replace this signature?",
                Content = "The signature you have here is replaced by the one brought in.",
                PrimaryButtonText = "Replace", CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary, RequestedTheme = Look.ElementTheme,
            }.ShowAsync();
            if (answer != ContentDialogResult.Primary) return;
        }

        if (fromFile)
        {
            await ImportHtmlFile();
            return;
        }

        importNote = null;
        isImporting = true;
        showsHtml = false;
        Rebuild();

        // Put into the signature that was open when it was asked for, and only that one.
        var targetId = Selected.Id;
        try
        {
            var found = await SignatureImport.FromSentMail(account);
            // The await can take a while, and the user may switch tabs meanwhile. The result is
            // only saved into the signature that was open when the import was asked for; otherwise
            // it is reported as a failure.
            if (Selected.Id != targetId)
                throw new SignatureImport.Failure("The signature was switched while it was being brought in. Try again.");
            // This is saved by targetId rather than by Selected.Id, so a concurrent switch can't
            // redirect it.
            Signatures.Save([new SignaturePiece { Text = found }], account.Id, targetId);
            importNote = ("Brought in from the end of your sent emails. Check it reads right.", false);
        }
        catch (SignatureImport.Failure failure)
        {
            importNote = (failure.Message, true);
        }
        // This is reached on success and on a Failure alike. Any other exception escapes without
        // clearing isImporting, and the import button stays disabled.
        isImporting = false;
        Reload();
        Rebuild();
    }

    private async Task ImportHtmlFile()
    {
        FileOpenPicker picker = new() { CommitButtonText = "Bring In", FileTypeFilter = { ".html", ".htm" } };
        WinRT.Interop.InitializeWithWindow.Initialize(picker, window.Handle);

        var file = await picker.PickSingleFileAsync();
        if (file is null) return;

        string html;
        try
        {
            // Read as UTF-8, and as Latin-1 where that leaves letters it couldn't make out.
            var bytes = await File.ReadAllBytesAsync(file.Path);
            html = System.Text.Encoding.UTF8.GetString(bytes);
            // U+FFFD marks bytes that were not valid UTF-8. Latin-1 maps every byte to a
            // character, so the second decode can't fail.
            if (html.Contains('\uFFFD'))
                html = System.Text.Encoding.Latin1.GetString(bytes);
        }
        catch (Exception)
        {
            importNote = ("That file couldn't be read as HTML.", true);
            Rebuild();
            return;
        }

        // Relative picture paths are resolved against the file's own folder. The empty string
        // covers a path with no directory.
        var body = SignatureHtml.EmbeddingPictures(SignatureHtml.Body(html), System.IO.Path.GetDirectoryName(file.Path) ?? "");
        if (body.Length == 0)
        {
            importNote = ("That file has nothing in its body to bring in.", true);
            Rebuild();
            return;
        }
        Signatures.SaveHtml(body, account.Id, Selected.Id, SignatureHtml.Pieces(body));
        Reload();
        // The HTML tab is opened so the imported markup and its preview are shown together.
        showsHtml = true;
        importNote = ($"Brought in from {file.Name}. Check the preview under it.", false);
        Rebuild();
    }

    // MARK: Generated

    /// One of the ready layouts, filled in from the account, put into the signature open.
    private async Task Generate()
    {
        // Saving first lets the empty check below see what's been typed. Without a XamlRoot,
        // nothing is done.
        SaveNow();
        if (XamlRoot is { } root)
        {
            var picked = await SignatureLayoutsDialog.Show(root, account, window.Handle);
            if (picked is not { } chosen) return;

            if (!Selected.IsEmpty || Selected.Html is not null)
            {
                var replace = await new ContentDialog
                {
                    XamlRoot = root, Title = $"Replace {Selected.Title}?",
                    Content = $"What's in {Selected.Title} now is replaced by this layout.",
                    PrimaryButtonText = "Replace", CloseButtonText = "Cancel",
                    DefaultButton = ContentDialogButton.Close, RequestedTheme = Look.ElementTheme,
                }.ShowAsync();
                if (replace != ContentDialogResult.Primary) return;
            }

            // Written over exactly what the layout is, kept as HTML where it has some.
            if (chosen.Html is { } html)
                Signatures.SaveHtml(html, account.Id, Selected.Id, chosen.Content);
            else
                Signatures.Save(chosen.Content, account.Id, Selected.Id);
            showsHtml = false;
            importNote = null;
            Reload();
            Rebuild();
        }
    }

    private static FrameworkElement Centered(FrameworkElement element)
    {
        element.HorizontalAlignment = HorizontalAlignment.Center;
        element.VerticalAlignment = VerticalAlignment.Center;
        return element;
    }

    /// An icon and a title laid together on a rounded face; either can be left out.
    internal static PlainButton SettingsButton(string title, Action action, string? icon = null)
    {
        StackPanel row = new() { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        if (icon is not null)
        {
            var mark = MailTopBar.Stroked(icon, 13, Ui.Brush(Ui.Primary));
            mark.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(mark);
        }
        if (title.Length > 0)
        {
            // Not allowed to widen the window while there isn't room for it.
            var label = Ui.Text(title, 12.5, FontWeights.Medium);
            label.VerticalAlignment = VerticalAlignment.Center;
            label.MaxWidth = 220;
            label.TextTrimming = TextTrimming.CharacterEllipsis;
            row.Children.Add(label);
        }
        Border face = new()
        {
            Height = 26, Padding = new Thickness(10, 0, 10, 0),
            CornerRadius = new CornerRadius(6),
            Child = row,
        };
        var button = new PlainButton
        {
            Content = face,
            Draw = (hovering, pressed, enabled) =>
            {
                face.Background = Ui.Brush(pressed ? Ui.White(0.2) : hovering && enabled ? Ui.White(0.16) : Ui.White(0.11));
                face.Opacity = enabled ? 1 : 0.45;
            },
        };
        button.Click += (_, _) => action();
        AutomationProperties.SetName(button, title);
        return button;
    }
}
