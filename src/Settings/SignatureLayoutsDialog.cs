/*
 * Builds a modal dialog that fills one SignatureLayout from a design choice, nine text fields and
 * an optional picture, and redraws the HTML preview after every edit. The layout object is the
 * state all the handlers share. Refresh reads it through Made and feeds the result to the preview.
 * ShowPicture syncs the thumbnail and then calls Refresh. On confirm the dialog returns a fresh
 * Made result, and on cancel it returns null.
 */
using Obdevel.Platform;
using Obdevel.Onboarding;

using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;

using Windows.Storage.Pickers;

using WinRT.Interop;

namespace Obdevel.Settings;

/// <summary>The layout gallery for writing a signature: a choice of designs beside a preview.</summary>
internal static class SignatureLayoutsDialog
{
    /// <summary>The signature made, if one was — the HTML beside the content it is made of, so the
    /// sender's typing, which no HTML can be read back into, is what reopens the next time.</summary>
    public static async Task<(List<SignaturePiece> Content, string? Html)?> Show(
        Microsoft.UI.Xaml.XamlRoot root, MailAccount account, nint window)
    {
        // The name starts from the sender name kept for this account, or empty when there is none.
        // The email starts from the account's address.
        var layout = new SignatureLayout
        {
            Name = EmailTemplates.SenderName(account.Id) ?? "", Email = account.Email,
        };

        var preview = new HtmlPreview(onWhite: true, height: 150);
        var problem = Ui.Text("", 12, null, Ui.ErrorText);
        var note = Ui.Text("", 12.5, null, Ui.Secondary);

        var kinds = new RadioButtons { MaxColumns = 3 };
        foreach (var name in new[] { "Simple", "Centered", "Photo Beside" }) kinds.Items.Add(name);
        kinds.SelectedIndex = 0;
        // SelectedIndex can be -1 when nothing is selected, so it is clamped to 0 (Simple). The
        // index is cast straight to Kind, so the item order must match the enum's order.
        kinds.SelectionChanged += (_, _) => { layout.Layout = (SignatureLayout.Kind)Math.Max(0, kinds.SelectedIndex); Refresh(); };

        var questions = new Grid { ColumnSpacing = 10, RowSpacing = 8 };
        questions.ColumnDefinitions.Add(new ColumnDefinition());
        questions.ColumnDefinitions.Add(new ColumnDefinition());
        // Each entry is a label, a placeholder, a getter and a setter. The explicit casts on the
        // first entry fix the tuple type that the other entries are inferred against.
        var asked = new[]
        {
            ("Name", "Ava Martin", (Func<string>)(() => layout.Name), (Action<string>)(v => layout.Name = v)),
            ("Job title", "Designer", () => layout.JobTitle, v => layout.JobTitle = v),
            ("Company", "Acme", () => layout.Company, v => layout.Company = v),
            ("Phone", "+1 415 555 0132", () => layout.Phone, v => layout.Phone = v),
            ("Email", "ava@nortatec.com", () => layout.Email, v => layout.Email = v),
            ("Website", "acme.com", () => layout.Website, v => layout.Website = v),
            ("LinkedIn", "linkedin.com/in/ava", () => layout.LinkedIn, v => layout.LinkedIn = v),
            ("X", "x.com/ava", () => layout.X, v => layout.X = v),
            ("Instagram", "instagram.com/ava", () => layout.Instagram, v => layout.Instagram = v),
        };
        for (var i = 0; i < asked.Length; i++)
        {
            var (label, hint, read, write) = asked[i];
            // A row is added only on even indexes, giving two boxes per row. Indexes 0 and 1 fill
            // row 0, and index 8 (Instagram) sits alone in row 4, column 0.
            if (i % 2 == 0) questions.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var box = new TextBox
            {
                Header = label, PlaceholderText = hint, Text = read(), FontSize = 13,
            };
            // The layout is written before Refresh, so the preview reflects this keystroke.
            box.TextChanged += (_, _) => { write(box.Text); Refresh(); };
            Grid.SetRow(box, i / 2); Grid.SetColumn(box, i % 2);
            questions.Children.Add(box);
        }

        // The picture: a photo you have, or one you link.
        var thumbnail = new Image { Width = 28, Height = 28, Visibility = Visibility.Collapsed };
        var remove = new Button { Content = "Remove", Visibility = Visibility.Collapsed };
        // Both the stored picture and its link are cleared, so neither source survives a removal.
        remove.Click += (_, _) => { layout.Picture = null; layout.PictureUrl = null; ShowPicture(); };

        var choose = new Button { Content = "Choose File" };
        choose.Click += async (_, _) =>
        {
            var picker = new FileOpenPicker();
            foreach (var type in new[] { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp" }) picker.FileTypeFilter.Add(type);
            // In a desktop WinUI app the picker must be tied to the owning window handle, or it
            // cannot be shown.
            InitializeWithWindow.Initialize(picker, window);
            var file = await picker.PickSingleFileAsync();
            if (file != null)
            {
                SignaturePicture? made = await SignaturePicture.Made(await System.IO.File.ReadAllBytesAsync(file.Path), null, 320, 160);
                // When Made yields null the pick is dropped without any message.
                if (made != null) { layout.Set(made); ShowPicture(); }
            }
        };

        var address = new TextBox { PlaceholderText = "Or its web address, such as acme.com/logo.png", Width = 260, FontSize = 13 };
        var fetch = new Button { Content = "Add" };
        fetch.Click += async (_, _) =>
        {
            // Any earlier error is cleared, and the button is disabled so a second fetch cannot
            // start while this one is awaited.
            problem.Text = ""; fetch.IsEnabled = false;
            // The address box is emptied only after a successful fetch. A Failure leaves the typed
            // address in place for correcting.
            try { layout.Set(await SignaturePicture.FromWeb(address.Text)); address.Text = ""; ShowPicture(); }
            catch (SignatureImport.Failure failure) { problem.Text = failure.Message; }
            fetch.IsEnabled = true;
        };

        var pictureRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { thumbnail, remove, choose, address, fetch } };

        // Shows the thumbnail and Remove button only while picture bytes exist, then redraws the
        // preview because the picture changes the output.
        void ShowPicture()
        {
            var picture = layout.Picture;
            if (picture != null)
            {
                var image = new BitmapImage();
                // The stream is left open, since SetSourceAsync is not awaited and reads it after
                // this method returns; it holds only managed memory.
                var stream = new System.IO.MemoryStream(picture);
                _ = image.SetSourceAsync(stream.AsRandomAccessStream());
                thumbnail.Source = image; thumbnail.Visibility = Visibility.Visible; remove.Visibility = Visibility.Visible;
            }
            else { thumbnail.Visibility = Visibility.Collapsed; remove.Visibility = Visibility.Collapsed; }
            Refresh();
        }

        void Refresh()
        {
            var (content, html) = layout.Made();
            // When Made gives no HTML, the editable rendering of the content is previewed instead.
            preview.Show(html ?? Obdevel.Platform.SignatureHtml.Editable(content));
            // The hint appears only for Photo Beside without a picture. Otherwise the note is
            // blanked.
            note.Text = layout.Layout == SignatureLayout.Kind.PhotoBeside && layout.Picture == null
                ? "Add a photo or logo to put it beside your details." : "";
        }

        var stack = new StackPanel
        {
            Spacing = 12, Width = 560,
            Children =
            {
                kinds,
                questions,
                new StackPanel { Spacing = 4, Children = { Ui.Text("Photo or logo", 12, null, Ui.Secondary), pictureRow, problem } },
                new StackPanel
                {
                    Spacing = 6,
                    Children =
                    {
                        Ui.Text("Preview", 12.5, null, Ui.Secondary),
                        new Border
                        {
                            CornerRadius = new CornerRadius(6), Background = Ui.Brush(Colors.White),
                            BorderBrush = Ui.Brush(Ui.White(0.1)), BorderThickness = new Thickness(1),
                            Child = preview,
                        },
                    },
                },
                note,
            },
        };

        // The ScrollViewer caps the tall form at 560 pixels. The raised max width lets the
        // 560-wide stack fit.
        var dialog = new ContentDialog
        {
            XamlRoot = root, Title = "Generate Signature", Content = new ScrollViewer { Content = stack, MaxHeight = 560 },
            PrimaryButtonText = "Use This Signature", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Primary,
            RequestedTheme = Look.ElementTheme, Resources = { ["ContentDialogMaxWidth"] = 640d },
        };
        dialog.PrimaryButtonClick += (s, e) =>
        {
            // Setting Cancel keeps the dialog open, so an empty signature cannot be confirmed.
            if (Obdevel.Platform.SignaturePiece.PlainText(layout.Made().Pieces).Trim().Length == 0)
                e.Cancel = true; // a signature with no name or address in it has nothing to say
        };

        // Renders once before showing. HtmlPreview keeps this HTML pending until its WebView is
        // ready.
        Refresh();
        // Made is called again here, so the result reflects the final state of the fields.
        return await dialog.ShowAsync() != ContentDialogResult.Primary ? null : layout.Made();
    }
}
