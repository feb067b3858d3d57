/*
 * Builds and runs the dialog that creates or edits a custom inbox tab. Show makes a TabEditor over
 * a copy of the tab, fills fields for name, colour, symbol and labels, and waits for the dialog to
 * close. Colour picks redraw the swatch row from tab.ColorRaw, and each label checkbox reports its
 * changes to the editor. Only a primary close that still passes CanSave trims the name, saves the
 * copy through InboxTabs and refreshes the settings window.
 */
using System.Threading.Tasks;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace Obdevel.Settings;

// The dialog half of TabEditor (SettingsPages.TabEditorAndHandlers.cs): its controls, and the dialog that makes a
// custom inbox tab out of labels, or edits one.
internal static partial class SettingsPages
{
    sealed partial class TabEditor
    {
        CustomInboxTab tab;
        TextBox name;
        StackPanel colors;
        VariableSizedWrapGrid symbols;
        ContentDialog dialog;

        /// <summary>
        /// Maps the stored symbol through CustomInboxTab.GlyphOf and draws it from the system icon
        /// fonts, with the second font used where the first is absent.
        /// </summary>
        static FrameworkElement SymbolGlyph(string symbol, double size, Color color) => new FontIcon
        {
            Glyph = CustomInboxTab.GlyphOf(symbol), FontSize = size,
            FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), Foreground = Ui.Brush(color),
        };

        /// <summary>Draws the colours again on every pick, so only the chosen swatch has a ring.</summary>
        void DrawColors()
        {
            // Clearing first means each call rebuilds every swatch, so the ring moves without
            // tracking the previous choice.
            colors.Children.Clear();
            for (int index = 0; index < LabelColors.All.Length; index++)
            {
                // A for loop shares one index variable across passes, so each click handler
                // captures this copy. Capturing index itself would see its value after the loop,
                // one past the last colour.
                int chosen = index;
                var swatch = new PlainButton(false)
                {
                    Content = new Border
                    {
                        Width = 20, Height = 20, CornerRadius = new CornerRadius(10), Background = Ui.Brush(LabelColors.All[index].Color),
                        BorderBrush = Ui.Brush(Ui.Primary), BorderThickness = new Thickness(tab.ColorRaw == index ? 2 : 0),
                    },
                };
                // Swatches have no text, so the colour's name serves as their accessible name.
                AutomationProperties.SetName(swatch, LabelColors.All[index].Name);
                swatch.Click += (_, _) => PickColor(chosen);
                colors.Children.Add(swatch);
            }
        }

        /// <summary>Edits a copy, so a cancelled dialog leaves the tab as it was.</summary>
        internal static async Task Show(SettingsWindow window, CustomInboxTab original, bool isNew)
        {
            // All changes are made on this copy, so Cancel simply drops it.
            var editor = new TabEditor { tab = original.Copy() };
            var content = new StackPanel { Spacing = 18, Width = 380 };
            editor.name = new TextBox { Text = editor.tab.Name, PlaceholderText = "e.g. Work, Clients, School", FontSize = 13 };
            editor.colors = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            editor.symbols = new VariableSizedWrapGrid { Orientation = Orientation.Horizontal, MaximumRowsOrColumns = 8, ItemWidth = 36, ItemHeight = 36 };
            // Drawn before the panels go into the dialog, so they open already filled.
            editor.DrawColors();
            editor.DrawSymbols();
            content.Children.Add(LabeledField("Name", editor.name));
            content.Children.Add(LabeledField("Colour", editor.colors));
            content.Children.Add(LabeledField("Symbol", editor.symbols));

            var labels = new StackPanel { Spacing = 2 };
            foreach (var label in MailLabels.Shared.All)
            {
                // Copied for each label so the handlers below keep their own key. Each box reports
                // a change twice: to AddLabel or RemoveLabel with its key, and to LabelChecked or
                // LabelUnchecked with the box itself.
                string key = label.Key;
                var box = new CheckBox { Content = label.Name, IsChecked = editor.tab.LabelKeys.Contains(key), MinWidth = 0 };
                box.Checked += (_, _) => editor.AddLabel(key);
                box.Unchecked += (_, _) => editor.RemoveLabel(key);
                box.Checked += editor.LabelChecked;
                box.Unchecked += editor.LabelUnchecked;
                labels.Children.Add(box);
            }
            content.Children.Add(LabeledField("Labels", new ScrollViewer { Content = labels, MaxHeight = 170, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }));

            editor.dialog = new ContentDialog
            {
                XamlRoot = window.PageRoot, RequestedTheme = Look.ElementTheme,
                Title = isNew ? "New Tab" : "Edit Tab",
                Content = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
                PrimaryButtonText = isNew ? "Create Tab" : "Save", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Primary,
            };
            editor.name.TextChanged += editor.NameChanged;
            editor.dialog.Opened += editor.DialogOpened;
            // Sets the primary button's state for the starting name before the dialog appears;
            // NameChanged keeps it current after that.
            editor.UpdateSaveButton();
            // Enter can close the dialog too, so the check runs again after it.
            if (await editor.dialog.ShowAsync() == ContentDialogResult.Primary && editor.CanSave())
            {
                // Only the name is read back here, because colour, symbol and labels are already
                // on the copy.
                editor.tab.Name = editor.name.Text.Trim();
                InboxTabs.Save(editor.tab);
                window.Refresh();
            }
        }
    }
}
