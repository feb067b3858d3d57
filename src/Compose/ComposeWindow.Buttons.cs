using Obdevel.Mail;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.System;

namespace Obdevel.Compose;

sealed partial class ComposeWindow : Window
{
    static readonly List<ComposeWindow> Open = new();

    void DrawSignatureButton()
    {
        PlainButton button = this.signatureButton;
        if (button == null) return;

        // A missing signature shows as "No Signature", and the same title is reported as the
        // button's item status for screen readers.
        string title = this.signature?.Title ?? "No Signature";

        StackPanel row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        row.Children.Add(Center(ObdevelIcons.View(ObdevelIcon.Pencil, 12, Ui.Brush(Ui.Secondary), ObdevelIconBadge.None, null, 1.5)));
        TextBlock label = Ui.Text(title, 12.5, null, Ui.Secondary);
        label.MaxWidth = 140;
        label.TextTrimming = TextTrimming.CharacterEllipsis;
        row.Children.Add(Center(label));
        row.Children.Add(Center(MailTopBar.Stroked("M6,9 L12,15 L18,9", 8, Ui.Brush(Ui.Secondary))));

        Border capsule = new Border
        {
            Height = 28,
            Padding = new Thickness(10, 0, 10, 0),
            CornerRadius = new CornerRadius(14),
            Child = row,
            VerticalAlignment = VerticalAlignment.Center,
        };
        button.Content = capsule;
        button.Draw = (hovering, press, _) =>
            capsule.Background = Ui.Brush(Ui.White(hovering ? 0.10 : 0.06));
        // Draws the resting look once straight away so the capsule has a background before any
        // hover.
        button.Draw(false, false, true);

        MenuFlyout flyout = new MenuFlyout();
        // Only the signature matching the current one by Id is checked.
        foreach (SavedSignature signature in Signatures.Usable(this.fromAccountId))
        {
            ToggleMenuFlyoutItem item = new ToggleMenuFlyoutItem
                { Text = signature.Title, IsChecked = signature.Id == this.signature?.Id };
            item.Click += (_, _) => this.UseSignature(signature, true);
            flyout.Items.Add(item);
        }
        // "No Signature" is checked only when no signature is in use, so exactly one item shows as
        // checked when the current signature is among the usable ones.
        ToggleMenuFlyoutItem none = new ToggleMenuFlyoutItem { Text = "No Signature", IsChecked = this.signature == null };
        none.Click += (_, _) => this.UseSignature(null, true);
        flyout.Items.Add(none);
        flyout.Items.Add(new MenuFlyoutSeparator());
        MenuFlyoutItem editSignatures = new MenuFlyoutItem { Text = "Edit Signatures" };
        editSignatures.Click += (_, _) => Obdevel.Settings.SettingsWindow.Show(Obdevel.Settings.SettingsSection.Signatures);
        flyout.Items.Add(editSignatures);
        button.Flyout = flyout;
        ToolTipService.SetToolTip(button, "Signature");
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(button, "Signature");
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetItemStatus(button, title);
    }

    PlainButton TemplatesButton()
    {
        Border circle = new Border
        {
            Width = 32,
            Height = 32,
            CornerRadius = new CornerRadius(16),
            Child = Center(ObdevelIcons.View(ObdevelIcon.Document, 17, Ui.Brush(Ui.Secondary), ObdevelIconBadge.None, null, 1.5)),
        };
        PlainButton button = new PlainButton(false) { Content = circle };
        button.Draw = (hovering, press, _) =>
            circle.Background = Ui.Brush(Ui.White(hovering ? 0.08 : 0));

        MenuFlyout flyout = new MenuFlyout();
        // The menu is rebuilt every time it opens, so templates added or removed since, and
        // whether there's anything to save, are always current.
        flyout.Opening += (_, _) =>
        {
            flyout.Items.Clear();
            TemplateMenus.Fill(flyout, template => this.UseTemplate(template));
            flyout.Items.Add(new MenuFlyoutSeparator());
            MenuFlyoutItem save = new MenuFlyoutItem
            {
                Text = "Save as Template",
                IsEnabled = this.WrittenText().Length > 0 || this.attachments.Count > 0,
            };
            save.Click += (_, _) => _ = this.SaveAsTemplateAsync();
            flyout.Items.Add(save);
            MenuFlyoutItem manage = new MenuFlyoutItem { Text = "Manage Templates" };
            manage.Click += (_, _) => Obdevel.Settings.SettingsWindow.Show(Obdevel.Settings.SettingsSection.Templates);
            flyout.Items.Add(manage);
        };
        button.Flyout = flyout;
        ToolTipService.SetToolTip(button, "Templates");
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(button, "Templates");
        return button;
    }

    // A template is the starting point, not a replacement for what's been typed.
    void UseTemplate(EmailTemplate template)
    {
        void Merge(List<TemplateAddress> addresses, RecipientField field)
        {
            // Addresses already in a field are matched without regard to case, so a template's
            // recipient who's already there isn't added a second time.
            HashSet<string> have = field.Addresses.Select(a => a.Email).ToHashSet(StringComparer.OrdinalIgnoreCase);
            field.Add(addresses.Select(a => a.Address).Where(a => !have.Contains(a.Email)));
        }

        Merge(template.To, this.to);
        Merge(template.Cc, this.cc);
        Merge(template.Bcc, this.bcc);
        // Cc and Bcc rows are only ever revealed here, never hidden, so rows the user opened stay
        // open even when the template leaves them empty.
        if (this.cc.Addresses.Count > 0) this.ccRow.Visibility = Visibility.Visible;
        if (this.bcc.Addresses.Count > 0) this.bccRow.Visibility = Visibility.Visible;
        this.DrawRevealButtons();

        // A reply or forward keeps its sender, and an account that's no longer set up is ignored,
        // so the template can only switch to an account that still exists.
        if (!this.IsReplyOrForward && template.FromAccountId is Guid from
            && from != this.fromAccountId
            && AccountStore.Shared.Accounts.Any(a => a.Id == from))
        {
            this.fromAccountId = from;
            this.DrawFrom();
            this.AccountChanged();
        }

        // Placeholders are filled for the first To recipient after the merge and the sender of the
        // account chosen above, which is why both are read only now.
        MailAddress first = this.to.Addresses.FirstOrDefault();
        string sender = EmailTemplates.SenderName(this.fromAccountId);

        // A subject that's already typed - by hand, or from the message this is
        // replying to - is left alone, rather than quietly overwritten.
        if (this.subject.Text.Trim().Length == 0)
            this.subject.Text = TemplateFields.Fill(template.Subject, first, sender);

        // The body keeps its saved styling, or is plain text for a template saved
        // without any; it goes after what's written, with the cursor after it.
        List<SignaturePiece> pieces = TemplateFields.FilledStyles(template, first, sender)
            ?? new List<SignaturePiece> { new SignaturePiece { Text = TemplateFields.Fill(template.Body, first, sender) } };
        // A body that is only whitespace adds nothing, not even the blank-line separator.
        if (SignaturePiece.PlainText(pieces).Trim().Length > 0)
        {
            int at = this.WrittenEnd();
            string before = this.WrittenText();
            List<SignaturePiece> insert = new List<SignaturePiece>();
            // Two newlines keep the template's text a blank line apart from what's already
            // written; an empty message gets no leading gap.
            if (before.Length > 0) insert.Add(new SignaturePiece { Text = "\n\n" });
            insert.AddRange(TrimmedPieces(pieces));
            int end = new SignatureText { DefaultColor = Ui.Primary }.Insert(this.editor, at, insert);
            this.editor.Document.Selection.SetRange(end, end);
        }

        // Attachments are always added, never deduplicated, so using the same template twice
        // attaches its files twice.
        foreach (TemplateFile file in template.Attachments) this.attachments.Add(file.Attachment);
        this.DrawAttachments();
        this.UpdateSendState();
        this.Edited();
        this.editor.Focus(FocusState.Programmatic);
    }

#if false // the older SaveAsTemplate, on an EmailTemplates API that is gone; SaveAsTemplateAsync (ComposeWindow.SaveAndSend.cs) is the one built
    async Task SaveAsTemplate()
    {
        // The selection is taken before the dialog opens and collapsed to its start after saving.
        Microsoft.UI.Text.ITextSelection selection = this.editor.Document.Selection;
        TextBox title = new TextBox { AcceptsReturn = false, PlaceholderText = "e.g. Invoice follow-up" };
        ContentDialog dialog = new ContentDialog();
        dialog.Title = "Save as Template";
        dialog.Content = new StackPanel { Spacing = 8, Children = { Ui.Text("A name to choose it by later."), title } };
        dialog.PrimaryButtonText = "Save";
        dialog.DefaultButton = ContentDialogButton.Primary;
        dialog.XamlRoot = this.Content.XamlRoot;
        // Cancelling saves nothing; the compose window is brought forward again when the settings
        // window is open.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            if (Obdevel.Settings.SettingsWindow.IsOpen) this.Activate();
            return;
        }
        // A blank or whitespace-only name is saved as "Untitled Template".
        string name = title.Text.Trim().Length == 0 ? "Untitled Template" : title.Text.Trim();

        EmailTemplates.Add(new EmailTemplate
        {
            Title = name,
            Subject = this.subject.Text,
            Pieces = this.WrittenPiecesTrimmed(),
            Attachments = EmailTemplates.Shrink(this.attachments),
            FromAccountId = this.fromAccountId,
            To = this.to.Addresses.Select(TemplateAddress.From).ToList(),
            Cc = this.cc.Addresses.Select(TemplateAddress.From).ToList(),
            Bcc = this.bcc.Addresses.Select(TemplateAddress.From).ToList(),
        });
        selection.Collapse(true);

        this.editor.Focus(FocusState.Programmatic);
        if (Obdevel.Settings.SettingsWindow.IsOpen) this.Activate();
    }
#endif

    PlainButton FormatItem(string label, string help, Action action, Windows.UI.Text.FontWeight? weight = null, bool italic = false, bool underline = false, bool strike = false)
    {
        TextBlock glyph = new TextBlock
        {
            Text = label,
            FontSize = 13,
            FontWeight = weight ?? Microsoft.UI.Text.FontWeights.Normal,
            FontStyle = italic ? Windows.UI.Text.FontStyle.Italic : Windows.UI.Text.FontStyle.Normal,
            TextDecorations = (underline ? Windows.UI.Text.TextDecorations.Underline : Windows.UI.Text.TextDecorations.None)
                | (strike ? Windows.UI.Text.TextDecorations.Strikethrough : Windows.UI.Text.TextDecorations.None),
            Foreground = Ui.Brush(Ui.White(0.8)),
            FontFamily = new FontFamily("Georgia, Segoe UI"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsTextScaleFactorEnabled = false,
        };
        return FormatButton(glyph, help, action);
    }

    PlainButton FormatButton(FrameworkElement glyph, string help, Action action)
    {
        Border box = new Border
        {
            Width = 30,
            Height = 28,
            CornerRadius = new CornerRadius(7),
            Child = glyph,
        };
        PlainButton button = new PlainButton(false) { Content = box };
        button.Draw = (hovering, press, _) =>
            box.Background = Ui.Brush(Ui.White(hovering ? 0.08 : 0));

        // The editor keeps keyboard focus - the mark applies to what's being
        // typed, and losing focus for that would make it useless mid-sentence.
        button.Click += (_, _) =>
        {
            action();
            this.editor.Focus(FocusState.Programmatic);
        };
        ToolTipService.SetToolTip(button, help);
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(button, help);
        return button;
    }

    Microsoft.UI.Text.ITextCharacterFormat SelectionFormat() => this.editor.Document.Selection.CharacterFormat;

    internal static bool IsKeyDown(VirtualKey key) => InputKeyboardSource
        .GetKeyStateForCurrentThread(key).HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);

    async void OnEditorPaste(object sender, TextControlPasteEventArgs e)
    {
        Windows.ApplicationModel.DataTransfer.DataPackageView data = Windows.ApplicationModel.DataTransfer.Clipboard.GetContent();
        if (data.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems))
        {
            // Marking the paste handled stops the editor inserting the clipboard itself; files
            // become attachments and nothing is typed into the body.
            e.Handled = true;
            foreach (Windows.Storage.IStorageItem item in await data.GetStorageItemsAsync())
                if (item is Windows.Storage.StorageFile file) await this.AttachFile(file);
        }
        else if (data.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.Text))
        {
            // Text is typed in as plain characters, so styling copied from elsewhere doesn't come
            // into the body.
            e.Handled = true;
            string text = await data.GetTextAsync();
            // Newlines are normalised to bare carriage returns before typing: "a\r\nb" and "a\nb"
            // both become "a\rb", so a CRLF pair can't turn into two paragraph breaks.
            this.editor.Document.Selection.TypeText(text.Replace("\r\n", "\r").Replace('\n', '\r'));
        }
    }
}
