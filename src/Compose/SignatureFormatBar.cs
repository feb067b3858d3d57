/*
 * Builds a row of formatting buttons and menus that edit the current selection of a RichEditBox,
 * and carries out the same edits for slash commands. Each toggle is stored with a predicate that
 * says whether it should look pressed. The editor's SelectionChanged event and each toggle or
 * menu-item click call Redraw, which re-runs those predicates and refreshes the font label. Edits
 * go through the live selection's character or paragraph format, then the bar refocuses the editor
 * and calls the owner's changed callback. Dialogs need the XamlRoot from the root callback and do
 * nothing when it returns null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Obdevel.Mail;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI;
using Windows.UI.Text;
using ITextSelection = Microsoft.UI.Text.ITextSelection;
using ITextCharacterFormat = Microsoft.UI.Text.ITextCharacterFormat;
using FormatEffect = Microsoft.UI.Text.FormatEffect;
using UnderlineType = Microsoft.UI.Text.UnderlineType;
using ParagraphAlignment = Microsoft.UI.Text.ParagraphAlignment;
using TextGetOptions = Microsoft.UI.Text.TextGetOptions;
using TextSetOptions = Microsoft.UI.Text.TextSetOptions;
using WinRT.Interop;
using Point = Windows.Foundation.Point;
using System.Threading.Tasks;

namespace Obdevel.Compose
{
    /// <summary>
    /// The formatting bar above a signature editor (tenet 22). Every control here does
    /// the same job as a control over any rich text box in the built-in mail app, can be
    /// reached from the keyboard, and is named for anyone using a screen reader.
    /// </summary>
    internal sealed class SignatureFormatBar
    {
        /// <summary>The colors handed out as highlights, by name.</summary>
        public static readonly (string Name, string Hex)[] Highlights =
        {
            ("Yellow", "#FFF59D"), ("Green", "#C8E6C9"), ("Blue", "#BBDEFB"),
            ("Pink", "#F8BBD0"), ("Orange", "#FFE0B2")
        };

        /// <summary>
        /// Twelve text colors for the color flyout, as hex strings read by SignatureText.Hex; each
        /// is also kept as its swatch Border's Tag so the click handler can read it back.
        /// </summary>
        private static readonly string[] Swatches =
        {
            "#000000", "#4B5563", "#9CA3AF", "#DC2626", "#EA580C", "#CA8A04",
            "#16A34A", "#0D9488", "#2563EB", "#7C3AED", "#DB2777", "#FFFFFF"
        };

        private readonly RichEditBox editor;
        private readonly SignatureText text;
        /// <summary>
        /// Called each time a dialog opens rather than captured once, so a null result makes
        /// BeginLink, AddPictureFromWeb and Alert return without showing anything.
        /// </summary>
        private readonly Func<XamlRoot> root;
        /// <summary>
        /// Window handle given to InitializeWithWindow so the file picker has an owner window,
        /// which a desktop WinUI app needs before a picker can show.
        /// </summary>
        private readonly Func<nint> window;
        /// <summary>
        /// Raised after each edit so the owner learns the signature text or format changed.
        /// </summary>
        private readonly Action changed;
        /// <summary>
        /// Every button made by Toggle, including menu buttons and the color button, with its
        /// predicate; Redraw walks this list to repaint them.
        /// </summary>
        private readonly List<(PlainButton Button, Func<bool> IsOn)> toggles = new List<(PlainButton, Func<bool>)>();
        /// <summary>
        /// Stays null until FontMenu runs inside Build, which is why Redraw checks it.
        /// </summary>
        private TextBlock fontLabel;

        public SignatureFormatBar(RichEditBox editor, SignatureText text, Func<XamlRoot> root, Func<nint> window, Action changed)
        {
            this.editor = editor;
            this.text = text;
            this.root = root;
            this.window = window;
            this.changed = changed;
            // Keeps button states in step with the caret; a Redraw before Build does nothing
            // because the list is empty and the label is null.
            editor.SelectionChanged += (_, _) => Redraw();
        }

        /// <summary>
        /// Read again on each access, so the lambdas built in Build act on whatever is selected
        /// when they run, not on the selection at build time.
        /// </summary>
        private ITextSelection Selection => editor.Document.Selection;
        private ITextCharacterFormat Format => Selection.CharacterFormat;

        public FrameworkElement Build(bool includesPictures = true, bool includesDivider = true)
        {
            var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
            // Anything other than On, including Undefined for a mixed selection, becomes On; only
            // a fully bold selection is turned off.
            bar.Children.Add(Toggle(Glyph("B", bold: true), "Bold (Ctrl+B)", () => Format.Bold = Format.Bold == FormatEffect.On ? FormatEffect.Off : FormatEffect.On, () => Format.Bold == FormatEffect.On));
            bar.Children.Add(Toggle(Glyph("I", italic: true), "Italic (Ctrl+I)", () => Format.Italic = Format.Italic == FormatEffect.On ? FormatEffect.Off : FormatEffect.On, () => Format.Italic == FormatEffect.On));
            // Undefined and None both count as no underline; any other underline type counts as
            // on, so one press removes a double or wavy underline too.
            bar.Children.Add(Toggle(Glyph("U", underline: true), "Underline (Ctrl+U)", () => Format.Underline = Format.Underline is UnderlineType.Undefined or UnderlineType.None ? UnderlineType.Single : UnderlineType.None, () => Format.Underline is not (UnderlineType.Undefined or UnderlineType.None)));
            bar.Children.Add(Toggle(Glyph("S", strike: true), "Strikethrough", () => Format.Strikethrough = Format.Strikethrough == FormatEffect.On ? FormatEffect.Off : FormatEffect.On, () => Format.Strikethrough == FormatEffect.On));
            bar.Children.Add(ColorButton());
            // Lit only for a fully opaque background that isn't white, so the transparent color
            // set by No Highlight reads as off.
            bar.Children.Add(Menu(Icon("M15,4 L20,9 L11,18 L6,18 L6,13 Z M4,21 L10,21"), "Highlight", HighlightMenu(), () => Format.BackgroundColor.A == 255 && Format.BackgroundColor != Colors.White));
            bar.Children.Add(FontMenu());
            // Lit when the current size is within half a point of a listed size; an entry without
            // a value, which SizeMenu maps to SignatureText.BaseSize, never lights it.
            bar.Children.Add(Menu(Glyph("Aa"), "Text Size", SizeMenu(), () => SignatureTextSizes.All.Any(s => s.Points is double pixels && Math.Abs(SignatureText.Points(pixels) - Format.Size) < 0.5)));
            // Left alignment counts as the resting state, so only Center or Right lights the
            // button.
            bar.Children.Add(Menu(Icon("M4,6 L20,6 M4,10 L14,10 M4,14 L20,14 M4,18 L14,18"), "Alignment", AlignMenu(), () => Selection.ParagraphFormat.Alignment is ParagraphAlignment.Center or ParagraphAlignment.Right));
            // The list buttons pass a constant false and so never show as pressed.
            bar.Children.Add(Toggle(Icon("M9,6 L20,6 M9,12 L20,12 M9,18 L20,18 M4.5,6 L4.51,6 M4.5,12 L4.51,12 M4.5,18 L4.51,18"), "Bulleted List", () => ToggleList(numbers: false), () => false));
            bar.Children.Add(Toggle(Icon("M10,6 L20,6 M10,12 L20,12 M10,18 L20,18 M4,5 L5,4.5 L5,8 M4,11 C4,10 6,10 6,11 C6,12 4,13 4,14 L6,14"), "Numbered List", () => ToggleList(numbers: true), () => false));
            // Links are stored wrapped in quotes, as BeginLink writes them, so the quotes are
            // trimmed before testing for an empty address. The returned task is discarded because
            // the click handler cannot await it.
            bar.Children.Add(Toggle(Icon("M10,14 A4,4 0 0 1 10,8 L13,5 A4,4 0 0 1 19,11 L17.5,12.5 M14,10 A4,4 0 0 1 14,16 L11,19 A4,4 0 0 1 5,13 L6.5,11.5"), "Link (Ctrl+K)", () => _ = BeginLink(), () => !string.IsNullOrEmpty(Selection.Link?.Trim('"'))));
            // Callers can leave out the picture menu, and the divider item below, for editors that
            // should not offer them.
            if (includesPictures)
            {
                var pictures = new MenuFlyout();
                pictures.Items.Add(Item("From a File", () => _ = AddPictureFromFile()));
                pictures.Items.Add(Item("From a Web Address", () => _ = AddPictureFromWeb()));
                bar.Children.Add(Menu(Icon("M4,5 L20,5 L20,19 L4,19 Z M4,15 L9,10 L15,16 M13,14 L16,11 L20,15 M15.5,8.5 L15.51,8.5"), "Add Picture", pictures, () => false));
            }
            var more = new MenuFlyout();
            if (includesDivider)
            {
                more.Items.Add(Item("Divider Line", InsertDivider));
                more.Items.Add(new MenuFlyoutSeparator());
            }
            more.Items.Add(Item("Clear Formatting", ClearFormatting));
            bar.Children.Add(Menu(Icon("M4,12 A1,1 0 1 1 6,12 A1,1 0 1 1 4,12 Z M11,12 A1,1 0 1 1 13,12 A1,1 0 1 1 11,12 Z M18,12 A1,1 0 1 1 20,12 A1,1 0 1 1 18,12 Z"), "More Formatting", more, () => false));

            // The shortcuts still answer, however the editor is reached.
            foreach (var (key, action) in new[] { (VirtualKey.K, new Action(() => _ = BeginLink())) })
            {
                var accelerator = new KeyboardAccelerator { Key = key, Modifiers = VirtualKeyModifiers.Control };
                // Marking the event handled stops the key press from also reaching the editor.
                accelerator.Invoked += (_, args) => { action(); args.Handled = true; };
                editor.KeyboardAccelerators.Add(accelerator);
            }
            // Hidden keeps the accelerator's key text out of the editor's tooltip.
            editor.KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
            // Paints every button once so the first view matches the caret's current format.
            Redraw();
            // The buttons are fixed size, so on a narrow signature they would be cut off at
            // the pane edge rather than reached (tenet 1).
            return new ScrollViewer
            {
                Content = bar,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
                HorizontalScrollMode = ScrollMode.Enabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollMode = ScrollMode.Disabled
            };
        }

        /// <summary>
        /// Each toggle's Draw delegate, set in Toggle, re-reads its predicate. The font label shows
        /// "System" when SignatureFonts.Family gives null for the current font name.
        /// </summary>
        public void Redraw()
        {
            foreach (var toggle in toggles) toggle.Button.Redraw();
            if (fontLabel != null) fontLabel.Text = SignatureFonts.Family(Format.Name) ?? "System";
        }

        /// <summary>
        /// Text labels for the buttons; turning off text scaling keeps the label inside the fixed
        /// 28 by 24 box when the system text size is raised.
        /// </summary>
        private static FrameworkElement Glyph(string label, bool bold = false, bool italic = false, bool underline = false, bool strike = false) => new TextBlock
        {
            Text = label,
            FontSize = 13,
            FontWeight = bold ? FontWeights.Bold : FontWeights.Medium,
            FontStyle = italic ? global::Windows.UI.Text.FontStyle.Italic : global::Windows.UI.Text.FontStyle.Normal,
            TextDecorations = (underline ? global::Windows.UI.Text.TextDecorations.Underline : global::Windows.UI.Text.TextDecorations.None)
                            | (strike ? global::Windows.UI.Text.TextDecorations.Strikethrough : global::Windows.UI.Text.TextDecorations.None),
            Foreground = Ui.Brush(Ui.White(0.85)),
            FontFamily = new FontFamily("Georgia, Segoe UI"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsTextScaleFactorEnabled = false
        };

        /// <summary>
        /// Line icons drawn from path data at 14 units, in the same faded white as the text labels.
        /// </summary>
        private static FrameworkElement Icon(string data)
        {
            var icon = MailTopBar.Stroked(data, 14, Ui.Brush(Ui.White(0.85)));
            icon.HorizontalAlignment = HorizontalAlignment.Center;
            icon.VerticalAlignment = VerticalAlignment.Center;
            return icon;
        }

        /// <summary>
        /// A fixed-size button whose Draw delegate paints the pressed, hover and disabled looks
        /// from the predicate, and whose click runs the action and then the shared follow-up.
        /// </summary>
        private PlainButton Toggle(FrameworkElement glyph, string help, Action action, Func<bool> isOn)
        {
            var box = new Border { Width = 28, Height = 24, CornerRadius = new CornerRadius(5), Child = glyph };
            var button = new PlainButton(false) { Content = box };
            button.Draw = (hovering, _, enabled) =>
            {
                // The predicate reads the live selection format; any exception it throws is
                // treated as off so painting never fails.
                bool on; try { on = isOn(); } catch { on = false; }
                // Pressed takes priority over hover: pressed gives 0.14 white, hover alone 0.07,
                // otherwise transparent.
                box.Background = Ui.Brush(Ui.White(on ? 0.14 : hovering ? 0.07 : 0));
                box.Opacity = enabled ? 1 : 0.4;
            };
            // The editor is refocused before changed and Redraw, so typing continues in the editor
            // and the new state is painted from the edited selection.
            button.Click += (_, _) => { action(); editor.Focus(FocusState.Programmatic); changed(); Redraw(); };
            ToolTipService.SetToolTip(button, help);
            AutomationProperties.SetName(button, help);
            toggles.Add((button, isOn));
            return button;
        }

        /// <summary>
        /// Reuses Toggle with an empty action, so a click still refocuses the editor, calls changed
        /// and repaints, while the button also carries the flyout.
        /// </summary>
        private PlainButton Menu(FrameworkElement glyph, string help, FlyoutBase menu, Func<bool> isOn)
        {
            var button = Toggle(glyph, help, () => { }, isOn);
            button.Flyout = menu;
            return button;
        }

        /// <summary>
        /// Menu items end with the same refocus, changed and Redraw sequence as toggle buttons.
        /// </summary>
        private MenuFlyoutItem Item(string title, Action action)
        {
            var item = new MenuFlyoutItem { Text = title };
            item.Click += (_, _) => { action(); editor.Focus(FocusState.Programmatic); changed(); Redraw(); };
            return item;
        }

        /// <summary>
        /// The predicate here is used as a paint hook: it recolors the bar under the "A" to the
        /// selection's text color and returns false, so the button never shows as pressed.
        /// </summary>
        private FrameworkElement ColorButton()
        {
            var glyph = Glyph("A");
            // The negative top margin lifts the letter to leave room for the color bar below it.
            glyph.Margin = new Thickness(0, -3, 0, 0);
            var bar = new Rectangle { Height = 3, Width = 14, RadiusX = 1, RadiusY = 1, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 3) };
            var panel = new Grid { Children = { glyph, bar } };

            var flyout = new Flyout();
            var button = Toggle(panel, "Text Color", () => { }, () =>
            {
                bar.Fill = Ui.Brush(Format.ForegroundColor);
                return false;
            });

            var content = new StackPanel { Spacing = 8, Width = 240 };
            var automatic = new Button { Content = "Automatic", HorizontalAlignment = HorizontalAlignment.Stretch };
            // The Automatic, swatch and picker choices hide the flyout and call changed and
            // Redraw, but do not refocus the editor as Item does.
            automatic.Click += (_, _) => { Format.ForegroundColor = text.DefaultColor; flyout.Hide(); changed(); Redraw(); };
            content.Children.Add(automatic);

            var swatches = new GridView { SelectionMode = ListViewSelectionMode.None, IsItemClickEnabled = true };
            foreach (var hex in Swatches)
                swatches.Items.Add(new Border
                {
                    Width = 22, Height = 22, CornerRadius = new CornerRadius(11),
                    Background = Ui.Brush(SignatureText.Hex(hex).Value),
                    BorderBrush = Ui.Brush(Ui.White(0.3)), BorderThickness = new Thickness(1),
                    Tag = hex
                });
            // The hex string comes back from the clicked Border's Tag, so items of any other type
            // are ignored.
            swatches.ItemClick += (_, args) =>
            {
                if (args.ClickedItem is Border { Tag: string hex })
                {
                    Format.ForegroundColor = SignatureText.Hex(hex).Value;
                    flyout.Hide();
                    changed(); Redraw();
                }
            };
            content.Children.Add(swatches);

            // Both the color picker and the button that applies its color are added below.
            var picker = new ColorPicker { IsAlphaEnabled = false, IsMoreButtonVisible = false, IsColorSliderVisible = true, IsColorChannelTextInputVisible = false, IsHexInputVisible = true, Width = 240 };
            var use = new Button { Content = "Use This Color", HorizontalAlignment = HorizontalAlignment.Stretch };
            // Alpha is forced to 255 so the picked text color is always fully opaque.
            use.Click += (_, _) => { Format.ForegroundColor = global::Windows.UI.Color.FromArgb(255, picker.Color.R, picker.Color.G, picker.Color.B); flyout.Hide(); changed(); Redraw(); };
            content.Children.Add(picker);
            content.Children.Add(use);
            // Caps the flyout height so the picker scrolls on short windows instead of running
            // off-screen.
            flyout.Content = new ScrollViewer { Content = content, MaxHeight = 520 };
            // Seeds the picker with the selection's current text color each time the flyout opens.
            flyout.Opening += (_, _) => picker.Color = Format.ForegroundColor;
            button.Flyout = flyout;
            return button;
        }

        private MenuFlyout HighlightMenu()
        {
            var menu = new MenuFlyout();
            // Transparent has zero alpha, which is what makes the Highlight predicate read as off
            // afterwards.
            menu.Items.Add(Item("No Highlight", () => Format.BackgroundColor = Colors.Transparent));
            menu.Items.Add(new MenuFlyoutSeparator());
            foreach (var (name, hex) in Highlights)
            {
                var item = Item(name, () => Format.BackgroundColor = SignatureText.Hex(hex).Value);
                // A colored dot shows each highlight color beside its name.
                item.Icon = new FontIcon { Glyph = "●", FontFamily = new FontFamily("Segoe UI"), Foreground = Ui.Brush(SignatureText.Hex(hex).Value) };
                menu.Items.Add(item);
            }
            return menu;
        }

        /// <summary>
        /// Not built with Toggle, so it is not in the toggles list; Redraw refreshes it through
        /// fontLabel instead.
        /// </summary>
        private FrameworkElement FontMenu()
        {
            fontLabel = Ui.Text("System", 12, FontWeights.Medium, Ui.White(0.85));
            fontLabel.MaxWidth = 110; fontLabel.TextTrimming = TextTrimming.CharacterEllipsis;
            fontLabel.VerticalAlignment = VerticalAlignment.Center;
            var chevron = MailTopBar.Stroked("M6,9 L12,15 L18,9", 8, Ui.Brush(Ui.Secondary));
            chevron.VerticalAlignment = VerticalAlignment.Center;
            var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Padding = new Thickness(6, 0, 6, 0), Children = { fontLabel, chevron } };
            var box = new Border { Height = 24, CornerRadius = new CornerRadius(5), Child = content };
            var button = new PlainButton(false) { Content = box };
            // The font button has no pressed state, only a hover background.
            button.Draw = (hovering, _, _) => box.Background = Ui.Brush(Ui.White(hovering ? 0.07 : 0));

            var menu = new MenuFlyout();
            // "System" sets Segoe UI, the same name ClearFormatting uses.
            menu.Items.Add(Item("System", () => Format.Name = "Segoe UI"));
            menu.Items.Add(new MenuFlyoutSeparator());
            foreach (var (family, _) in SignatureFonts.All)
            {
                var item = Item(family, () => Format.Name = family);
                // Each entry is drawn in the font it applies; the loop variable is fresh on each
                // pass, so every item sets its own family.
                item.FontFamily = new FontFamily(family); // shown in the face it sets
                menu.Items.Add(item);
            }
            button.Flyout = menu;
            ToolTipService.SetToolTip(button, "Font");
            AutomationProperties.SetName(button, "Font");
            return button;
        }

        private MenuFlyout SizeMenu()
        {
            var menu = new MenuFlyout();
            foreach (var (name, pixels) in SignatureTextSizes.All)
                menu.Items.Add(Item(name, () => Format.Size = SignatureText.Points(pixels ?? SignatureText.BaseSize)));
            return menu;
        }

        private MenuFlyout AlignMenu()
        {
            var menu = new MenuFlyout();
            // Each item sets the paragraph alignment of the whole selection.
            foreach (var (name, alignment) in new[] { ("Left", ParagraphAlignment.Left), ("Center", ParagraphAlignment.Center), ("Right", ParagraphAlignment.Right) })
                menu.Items.Add(Item(name, () => Selection.ParagraphFormat.Alignment = alignment));
            return menu;
        }

        /// <summary>
        /// Runs a slash command with the same edits as the bar. Every command except Layouts,
        /// including any not listed, then refocuses the editor and calls changed and Redraw.
        /// </summary>
        public void Perform(SlashCommand command, Action layouts = null)
        {
            switch (command)
            {
                case SlashCommand.Divider: InsertDivider(); break;
                case SlashCommand.Bullets: ToggleList(numbers: false); break;
                case SlashCommand.Numbers: ToggleList(numbers: true); break;
                // The link and picture tasks are started but not awaited, so changed and Redraw
                // below run while their dialogs are still open; those tasks call changed again
                // when they finish.
                case SlashCommand.Link: _ = BeginLink(); break;
                case SlashCommand.PictureFile: _ = AddPictureFromFile(); break;
                case SlashCommand.PictureWeb: _ = AddPictureFromWeb(); break;
                // Large, Huge and Small pass 18, 24 and 12 to SignatureText.Points, and Normal
                // passes SignatureText.BaseSize.
                case SlashCommand.Large: Format.Size = SignatureText.Points(18); break;
                case SlashCommand.Huge: Format.Size = SignatureText.Points(24); break;
                case SlashCommand.Normal: Format.Size = SignatureText.Points(SignatureText.BaseSize); break;
                case SlashCommand.Small: Format.Size = SignatureText.Points(12); break;
                case SlashCommand.Center: Selection.ParagraphFormat.Alignment = ParagraphAlignment.Center; break;
                case SlashCommand.Left: Selection.ParagraphFormat.Alignment = ParagraphAlignment.Left; break;
                case SlashCommand.Right: Selection.ParagraphFormat.Alignment = ParagraphAlignment.Right; break;
                case SlashCommand.Clear: ClearFormatting(); break;
                // Layouts only calls the given callback and returns before the shared follow-up,
                // so it neither refocuses the editor nor reports a change.
                case SlashCommand.Layouts: layouts?.Invoke(); return;
            }
            editor.Focus(FocusState.Programmatic);
            changed(); Redraw();
        }

        /// <summary>
        /// Resets the character format to the defaults used elsewhere in the bar: the text's
        /// default color, a transparent background, the base size, Segoe UI and left alignment.
        /// </summary>
        private void ClearFormatting()
        {
            var character = Format;
            character.Bold = FormatEffect.Off; character.Italic = FormatEffect.Off;
            character.Underline = UnderlineType.None; character.Strikethrough = FormatEffect.Off;
            character.ForegroundColor = text.DefaultColor; character.BackgroundColor = Colors.Transparent;
            character.Size = SignatureText.Points(SignatureText.BaseSize); character.Name = "Segoe UI";
            Selection.ParagraphFormat.Alignment = ParagraphAlignment.Left;
            // A link is formatting too, so it goes, but only from a selection (tenet 22).
            if (Selection.Length != 0) Selection.Link = "";
        }

        /// <summary>
        /// Adds, swaps or removes list markers on each paragraph touched by the selection.
        /// Paragraphs end in '\r' in the document text. In "ab\rcd\ref" with a selection from 1 to
        /// 5, the start walks back to 0 and the '\r' at 2 adds 3, giving starts 0 and 3. A
        /// selection ending at 6, the very start of "ef", does not add 6, because only a '\r' whose
        /// next offset is below the end counts.
        /// </summary>
        private void ToggleList(bool numbers)
        {
            editor.Document.GetText(TextGetOptions.None, out var all);
            var first = Math.Min(Selection.StartPosition, Selection.EndPosition);
            var last = Math.Max(Selection.StartPosition, Selection.EndPosition);
            var starts = new List<int>();
            var start = first;
            while (start > 0 && all[start - 1] != '\r') start--;
            starts.Add(start);
            for (var i = start; i < Math.Min(last, all.Length); i++)
                if (all[i] == '\r' && i + 1 < last) starts.Add(i + 1);

            // A list is only removed when every paragraph already is one, otherwise the first
            // press would do nothing while the lines were not one yet.
            var listed = starts.All(s => ListMarkerLength(all, s) > 0 && all[s] == '•' != numbers);
            // Works from the last paragraph back so inserting or replacing a marker never shifts
            // the offsets of paragraphs still to be handled. Numbers restart at 1 for the
            // selection's first paragraph, and an existing marker of either kind is replaced
            // because its length sets the range.
            for (var i = starts.Count - 1; i >= 0; i--)
            {
                var index = starts[i];
                var existing = ListMarkerLength(all, index);
                editor.Document.GetRange(index, index + existing).SetText(TextSetOptions.None, listed ? "" : numbers ? $"{i + 1}. " : "• ");
            }
        }

        /// <summary>
        /// Returns the length of a list marker at index: 2 for "• ", the digit count plus 2 for
        /// digits then ". ", otherwise 0. For "12. x" at 0 it gives 4; "12.x" gives 0 because the
        /// space is missing.
        /// </summary>
        internal static int ListMarkerLength(string text, int index)
        {
            if (text.Length > index + 1 && text[index] == '•' && text[index + 1] == ' ') return 2;
            var digits = 0;
            while (index + digits < text.Length && char.IsDigit(text[index + digits])) digits++;
            return digits > 0 && text.Length > index + digits + 1 && text[index + digits] == '.' && text[index + digits + 1] == ' '
                ? digits + 2
                : 0;
        }

        /// <summary>
        /// Opens the add or edit link dialog for the selection. When the selection is exactly
        /// U+FFFC, the character the rich edit document uses for an embedded object, it is treated
        /// as a picture, so the Text field is left out and the text is never replaced.
        /// </summary>
        public async Task BeginLink()
        {
            var xamlRoot = root();
            if (xamlRoot == null) return;

            var selection = Selection;
            var first = Math.Min(selection.StartPosition, selection.EndPosition);
            var last = Math.Max(selection.StartPosition, selection.EndPosition);
            var span = editor.Document.GetRange(first, last);
            span.GetText(TextGetOptions.None, out var shown);
            var current = span.Link?.Trim('"');
            var picture = shown == "\uFFFC";

            // An existing link is shown in the form given by SignatureLink.Shown rather than as
            // the stored address.
            var address = new TextBox { Header = "Link", PlaceholderText = "Website, email or phone number", Text = current == null || current.Length == 0 ? "" : SignatureLink.Shown(current), Width = 340 };
            TextBox title = null;
            if (!picture)
            {
                title = new TextBox { Header = "Text", PlaceholderText = "Text to show", Text = shown, Width = 340 };
            }
            var problem = Ui.Text("", 12, null, Ui.ErrorText);

            var content = new StackPanel { Spacing = 10 };
            if (title != null) content.Children.Add(title);
            content.Children.Add(address);
            content.Children.Add(problem);

            var dialog = new ContentDialog
            {
                XamlRoot = xamlRoot,
                Title = current != null && current.Length > 0 ? "Edit Link" : "Add Link",
                Content = content,
                PrimaryButtonText = "Save",
                SecondaryButtonText = current != null && current.Length > 0 ? "Remove Link" : "",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary,
                RequestedTheme = Look.ElementTheme
            };
            // Setting Cancel keeps the dialog open with the message shown when
            // SignatureLink.Address rejects the text.
            dialog.PrimaryButtonClick += (_, args) =>
            {
                if (SignatureLink.Address(address.Text) == null)
                {
                    problem.Text = "Type a website, email address or phone number.";
                    args.Cancel = true;
                }
            };
            var result = await dialog.ShowAsync();

            // Removing clears the link on the original span without refocusing the editor.
            if (result == ContentDialogResult.Secondary) { span.Link = ""; changed(); return; }
            // The address is parsed again to get the normalized target that the Save check already
            // accepted.
            if (result != ContentDialogResult.Primary || SignatureLink.Address(address.Text) is not string target) return;

            if (!picture)
            {
                // An empty Text field shows the link's display form. After the text is replaced
                // the range is rebuilt with the new length: "site" replaced by "Our site" becomes
                // first to first + 8.
                var wanted = title.Text.Length > 0 ? title.Text : SignatureLink.Shown(target);
                if (wanted != shown)
                {
                    span.SetText(TextSetOptions.None, wanted);
                    span = editor.Document.GetRange(first, first + wanted.Length);
                }
            }
            // Stored in quotes with inner quotes escaped as %22; this is why the link is read back
            // with its quotes trimmed.
            span.Link = "\"" + target.Replace("\"", "%22") + "\"";
            // Collapses the selection to just after the link.
            editor.Document.Selection.SetRange(span.EndPosition, span.EndPosition);
            editor.Focus(FocusState.Programmatic);
            changed();
        }

        /// <summary>
        /// Lets the user pick an image file and inserts it, or shows an alert when
        /// SignaturePicture.Made returns null. A cancelled picker returns null and nothing happens.
        /// </summary>
        private async Task AddPictureFromFile()
        {
            var picker = new global::Windows.Storage.Pickers.FileOpenPicker();
            foreach (var extension in new[] { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp", ".heic" })
                picker.FileTypeFilter.Add(extension);
            InitializeWithWindow.Initialize(picker, window());
            var file = await picker.PickSingleFileAsync();
            if (file == null) return;

            var content = await File.ReadAllBytesAsync(file.Path);
            var picture = await SignaturePicture.Made(content, null);
            if (picture == null) { await Alert("Couldn't Add the Picture", $"{file.Name} isn't a picture this PC can read."); return; }
            InsertPicture(picture);
        }

        /// <summary>
        /// Asks for a web address and fetches the picture while the dialog stays open, inserting it
        /// only after Add Picture closes the dialog with a result.
        /// </summary>
        private async Task AddPictureFromWeb()
        {
            var xamlRoot = root();
            if (xamlRoot == null) return;

            var box = new TextBox { PlaceholderText = "https://acme.com/logo.png", Width = 360 };
            var note = Ui.Text("Use a picture already online, such as the logo on your website. It's sent as a link to it, so it never shows as an attachment.", 12, null, Ui.Secondary);
            note.TextWrapping = TextWrapping.Wrap; note.MaxWidth = 360;
            var problem = Ui.Text("", 12, null, Ui.ErrorText);
            problem.TextWrapping = TextWrapping.Wrap;
            var dialog = new ContentDialog
            {
                XamlRoot = xamlRoot,
                Title = "Add Picture from the Web",
                Content = new StackPanel { Spacing = 10, Children = { note, box, problem } },
                PrimaryButtonText = "Add Picture",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary,
                RequestedTheme = Look.ElementTheme
            };
            SignaturePicture fetched = null;
            dialog.PrimaryButtonClick += async (_, args) =>
            {
                // The deferral makes the dialog wait for the awaited fetch, so a Cancel set after
                // the await still keeps it open. The button is disabled meanwhile to prevent a
                // second fetch.
                var deferral = args.GetDeferral();
                dialog.IsPrimaryButtonEnabled = false; problem.Text = "";
                try { fetched = await SignaturePicture.FromWeb(box.Text); }
                catch (SignatureImport.Failure failure) { problem.Text = failure.Message; args.Cancel = true; }
                dialog.IsPrimaryButtonEnabled = true;
                deferral.Complete();
            };
            if (await dialog.ShowAsync() == ContentDialogResult.Primary && fetched != null) InsertPicture(fetched);
        }

        /// <summary>
        /// Replaces the selection with the picture and puts the caret one position past the
        /// insertion point, where the picture sits as a single character.
        /// </summary>
        public void InsertPicture(SignaturePicture picture)
        {
            var first = Math.Min(Selection.StartPosition, Selection.EndPosition);
            var last = Math.Max(Selection.StartPosition, Selection.EndPosition);
            editor.Document.GetRange(first, last).SetText(TextSetOptions.None, "");
            text.InsertPicture(editor.Document.GetRange(first, first), new SignaturePiece { Picture = picture.Data, Width = picture.Width, Height = picture.Height, PictureURL = picture.WebAddress });
            editor.Document.Selection.SetRange(first + 1, first + 1);
            editor.Focus(FocusState.Programmatic);
            changed();
        }

        /// <summary>
        /// Puts a divider on its own line. A break goes in first unless the caret already starts a
        /// line, and a break follows unless the next character is one. On a line "abc" with the
        /// caret at 3, a break goes in at 3, the divider at 4, a break at 5 if none follows, and
        /// the caret lands at 6.
        /// </summary>
        private void InsertDivider()
        {
            var document = editor.Document;
            document.GetText(TextGetOptions.None, out var all);
            var start = Math.Min(Selection.StartPosition, Selection.EndPosition);
            // Checking start against all.Length keeps the look-back inside the text.
            if (start > 0 && start <= all.Length && all[start - 1] != '\r')
            {
                document.GetRange(start, start).SetText(TextSetOptions.None, "\r");
                start += 1;
            }
            text.InsertPicture(document.GetRange(start, start), new SignaturePiece { Divider = true });
            // The text is read again because the inserts above changed it.
            document.GetText(TextGetOptions.None, out all);
            if (start + 1 >= all.Length || all[start + 1] != '\r')
                document.GetRange(start + 1, start + 1).SetText(TextSetOptions.None, "\r");
            document.Selection.SetRange(start + 2, start + 2);
        }

        /// <summary>
        /// Handles a paste itself and returns true, or returns false for clipboard contents it
        /// doesn't take. A bitmap wins over text when both are present. It also returns true when
        /// the bitmap can't be read as a picture, even though nothing is inserted.
        /// </summary>
        public async Task<bool> Paste()
        {
            var content = Clipboard.GetContent();
            if (content.Contains(StandardDataFormats.Bitmap))
            {
                var bitmap = await content.GetBitmapAsync();
                using var stream = await bitmap.OpenReadAsync();
                // The whole image stream is read into one buffer sized from the stream's length.
                var bytes = new byte[stream.Size];
                using (var reader = new DataReader(stream))
                {
                    await reader.LoadAsync((uint)stream.Size);
                    reader.ReadBytes(bytes);
                }
                var picture = await SignaturePicture.Made(bytes);
                if (picture != null) InsertPicture(picture);
                return true;
            }
            if (content.Contains(StandardDataFormats.Text))
            {
                var plain = await content.GetTextAsync();
                // Line endings become '\r', the document's paragraph break, and TypeText inserts
                // plain text, so the source's formatting is dropped.
                Selection.TypeText(plain.Replace("\r\n", "\r").Replace('\n', '\r'));
                changed();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Shows a simple message dialog with an OK button, or nothing when there is no XamlRoot.
        /// </summary>
        private async Task Alert(string title, string message)
        {
            var xamlRoot = root();
            if (xamlRoot == null) return;
            await new ContentDialog { XamlRoot = xamlRoot, Title = title, Content = message, CloseButtonText = "OK", RequestedTheme = Look.ElementTheme }.ShowAsync();
        }
    }
}
