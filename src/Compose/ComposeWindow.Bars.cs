/*
 * Builds the compose window's toolbars and its attachment strip, all as code-made controls. The
 * formatting bar's buttons act directly on the editor's current selection, through its character
 * and paragraph formats. The attachment strip is rebuilt from the `attachments` list on every
 * change, and each removal also reports the letter as edited. The AI bar is created on demand and
 * kept in `aiBar`; a null value means it is closed, and the AI button reads that same field when
 * it redraws. Bottom-bar buttons redraw from an on-state callback after every click, and the send
 * button starts `SendAsync`.
 */
using System;
using System.Linq;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Shapes;
using Obdevel.Controls;
using Obdevel.Onboarding;
using Obdevel.Platform.AI;
using Obdevel.Platform;
using Obdevel.Mail;
using Windows.UI;
using Colors = Microsoft.UI.Colors;
using Window = Microsoft.UI.Xaml.Window;

namespace Obdevel.Compose;

// The compose window: From, To, Cc, Bcc, Subject and the letter, with a formatting bar, attachments, sending, saving as a draft and cancelling.
internal sealed partial class ComposeWindow : Window
{
	// The formatting bar: the letter's rich text controls.
	private Border FormattingBar()
	{
		var items = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, Padding = new Thickness(6, 4, 6, 4) };
		items.Children.Add(FormatItem("B", "Bold (Ctrl+B)", () => SelectionFormat().Bold = FormatEffect.Toggle, FontWeights.Bold, false, false, false));
		items.Children.Add(FormatItem("I", "Italic (Ctrl+I)", () => SelectionFormat().Italic = FormatEffect.Toggle, null, true, false, false));
		// Underline is not toggled with `FormatEffect.Toggle`; the current value is read instead.
		// Undefined or None becomes Single, and any other underline becomes None, so a partly
		// underlined selection that reads Undefined ends up fully underlined.
		items.Children.Add(FormatItem("U", "Underline (Ctrl+U)", () => SelectionFormat().Underline = SelectionFormat().Underline is UnderlineType.Undefined or UnderlineType.None ? UnderlineType.Single : UnderlineType.None, null, false, true, false));
		items.Children.Add(FormatItem("S", "Strikethrough", () => SelectionFormat().Strikethrough = FormatEffect.Toggle, null, false, false, true));
		// A one-pixel divider that separates the text styles from the list buttons.
		items.Children.Add(new Rectangle { Width = 1, Height = 16, Fill = Ui.Brush(Ui.White(0.12)), Margin = new Thickness(4, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center });
		items.Children.Add(FormatButton(Center(MailTopBar.Stroked("M9,6 L20,6 M9,12 L20,12 M9,18 L20,18 M4.5,6 L4.51,6 M4.5,12 L4.51,12 M4.5,18 L4.51,18", 15, Ui.Brush(Ui.White(0.8)))), "Bulleted List", () => ToggleList(MarkerType.Bullet)));
		items.Children.Add(FormatButton(Center(MailTopBar.Stroked("M10,6 L20,6 M10,12 L20,12 M10,18 L20,18 M4,5 L5,4.5 L5,8 M4,11 C4,10 6,10 6,11 C6,12 4,13 4,14 L6,14", 15, Ui.Brush(Ui.White(0.8)))), "Numbered List", () => ToggleList(MarkerType.Arabic)));
		items.Children.Add(new Rectangle { Width = 1, Height = 16, Fill = Ui.Brush(Ui.White(0.12)), Margin = new Thickness(4, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center });
		// `AddLink` returns a task that is discarded, so the click handler returns without waiting
		// for the link to be added.
		items.Children.Add(FormatButton(Center(MailTopBar.Stroked("M10,14 A4,4 0 0 1 10,8 L13,5 A4,4 0 0 1 19,11 L17.5,12.5 M14,10 A4,4 0 0 1 14,16 L11,19 A4,4 0 0 1 5,13 L6.5,11.5", 15, Ui.Brush(Ui.White(0.8)))), "Add Link (Ctrl+K)", () => _ = AddLink()));
		items.Children.Add(FormatButton(Center(MailTopBar.Stroked("M6,18 L18,6 M7,6 L17,6 M12,6 L9,18", 15, Ui.Brush(Ui.White(0.8)))), "Clear Formatting", ClearFormatting));
		return new Border
		{
			CornerRadius = new CornerRadius(18),
			Background = Ui.Brush(Ui.White(0.05)),
			Margin = new Thickness(12, 10, 12, 0),
			HorizontalAlignment = HorizontalAlignment.Left,
			Child = items
		};
	}

	// A formatting bar's element, centered.
	private static FrameworkElement Center(FrameworkElement element)
	{
		element.HorizontalAlignment = HorizontalAlignment.Center;
		element.VerticalAlignment = VerticalAlignment.Center;
		return element;
	}

	// Turns the list marker on, or off when it is already the chosen one; numbers are followed by a period.
	private void ToggleList(MarkerType type)
	{
		var paragraph = editor.Document.Selection.ParagraphFormat;
		// Choosing the type already set removes the list. Choosing the other type switches
		// directly: a bulleted paragraph becomes Arabic-numbered in one click.
		paragraph.ListType = paragraph.ListType == type ? MarkerType.None : type;
		// The period style is set only while a list remains, so turning a list off leaves the
		// style untouched.
		if (paragraph.ListType != MarkerType.None) paragraph.ListStyle = MarkerStyle.Period;
	}

	// Strips the chosen text of its rich text formatting.
	private void ClearFormatting()
	{
		// Only bold, italic, underline, strikethrough and the link are reset here. Font, size and
		// colour are left as they are.
		var format = editor.Document.Selection.CharacterFormat;
		format.Bold = FormatEffect.Off;
		format.Italic = FormatEffect.Off;
		format.Underline = UnderlineType.None;
		format.Strikethrough = FormatEffect.Off;
		// An empty link string removes any hyperlink from the selection.
		editor.Document.Selection.Link = "";
	}

	// Draws the attached files, each with its size and a button to remove it.
	private void DrawAttachments()
	{
		// The row is emptied first so that it always mirrors `attachments` exactly. With no files,
		// the whole host collapses.
		attachmentRow.Children.Clear();
		attachmentHost.Visibility = attachments.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
		foreach (var attachment in attachments)
		{
			var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
			var icon = MailTopBar.Stroked("M20.5,11.2 L12.3,19.4 C10.3,21.4 7.1,21.4 5.1,19.4 C3.1,17.4 3.1,14.2 5.1,12.2 L13.3,4 C14.6,2.7 16.8,2.7 18.1,4 C19.4,5.3 19.4,7.5 18.1,8.8 L10,16.9", 12, Ui.Brush(Ui.Secondary));
			icon.VerticalAlignment = VerticalAlignment.Center;
			panel.Children.Add(icon);
			var name = Ui.Text(attachment.Filename, 12);
			name.MaxWidth = 200;
			name.TextTrimming = TextTrimming.CharacterEllipsis;
			name.VerticalAlignment = VerticalAlignment.Center;
			panel.Children.Add(name);
			var size = Ui.Text(FileSize(attachment.Data.Length), 11, null, Ui.Tertiary);
			size.VerticalAlignment = VerticalAlignment.Center;
			panel.Children.Add(size);
			var close = MailTopBar.Stroked("M7,7 L17,17 M17,7 L7,17", 9, Ui.Brush(Ui.Secondary));
			var remove = new PlainButton(false)
			{
				Content = new Grid { Width = 16, Height = 16, Background = Ui.Brush(Colors.Transparent), Children = { Center(close) } },
				VerticalAlignment = VerticalAlignment.Center
			};
			// The handler holds this exact attachment, so a click removes only its own entry.
			var taken = attachment;
			remove.Click += (_, _) =>
			{
				// Removing is followed by a full redraw, which also discards the row that was
				// clicked, and then `Edited` flags the change.
				attachments.Remove(taken);
				DrawAttachments();
				Edited();
			};
			AutomationProperties.SetName(remove, $"Remove {attachment.Filename}");
			panel.Children.Add(remove);
			attachmentRow.Children.Add(new Border
			{
				Padding = new Thickness(10, 6, 8, 6),
				CornerRadius = new CornerRadius(7),
				Background = Ui.Brush(Ui.White(0.06)),
				Child = panel
			});
		}
	}

	// A file's size, in decimal units.
	private static string FileSize(long bytes) => bytes < 1000 ? $"{bytes} bytes" : bytes < 1_000_000 ? $"{bytes / 1000.0:0} KB" : $"{bytes / 1_000_000.0:0.#} MB";

	// Opens the AI bar, or closes it when it is open.
	private void ToggleAIBar()
	{
		// A non-null `aiBar` is the open state, and the AI button's drawing reads the same field.
		if (aiBar != null) { CloseAIBar(); return; }
		OpenAIBar(true);
	}

	// Opens the AI bar, fading it in, and focuses its field once it is loaded when asked.
	private void OpenAIBar(bool focus)
	{
		// Opening twice is ignored, so a second bar never replaces a live one.
		if (aiBar != null) return;
		// Every input is a callback, so the bar sees the recipients, subject, account and reply
		// context as they are when it asks for them. Recipients are To plus Cc, without Bcc. Text
		// that the bar writes replaces the letter's own text and marks the letter edited.
		aiBar = new ComposeAIBar(new ComposeAIBar.Host(
			() => replyContext,
			() => EditorText(),
			text =>
			{
				ReplaceWritten(text);
				Edited();
			},
			() => to.Addresses.Concat(cc.Addresses).ToList(),
			() => subject.Text,
			() => fromAccountId), CloseAIBar);
		aiHost.Content = aiBar;
		Ui.FadeIn(aiBar, 0.35);
		aiButton?.Redraw();
		// Focusing waits for `Loaded` because the field cannot take focus before it is in the
		// visual tree. The null check covers a bar that is closed before it loads.
		if (focus) aiBar.Loaded += (_, _) => aiBar?.FocusField();
	}

	// Removes the AI bar, and any draft it is writing.
	private void CloseAIBar()
	{
		// The writer is stopped before the bar is dropped. `aiBar` is cleared before the redraw so
		// that the button draws its closed look.
		aiBar?.Writer.Stop();
		aiBar = null;
		aiHost.Content = null;
		aiButton?.Redraw();
		// Focus returns to the letter so typing can continue right after closing.
		editor.Focus(FocusState.Programmatic);
	}

	// The letter's text alone, without what is quoted in a reply.
	private string EditorText() => WrittenText();

	// The AI button: the AI mark, with the provider's colour behind it when the bar is open.
	private PlainButton AIButton()
	{
		var circle = new Border { Width = 32, Height = 32, CornerRadius = new CornerRadius(16) };
		var button = new PlainButton(false) { Content = circle };
		button.Draw = (hovering, _, _) =>
		{
			// The tint is read on each draw, so a change of provider shows at the next redraw.
			// Alpha 36 of 255 keeps the open background faint.
			var tint = AIProviders.TintColor(AISettings.Provider);
			var open = aiBar != null;
			circle.Background = Ui.Brush(open ? Color.FromArgb(36, tint.R, tint.G, tint.B) : Ui.White(hovering ? 0.08 : 0));
			circle.Child = Center(new AIMark(false, 15, open ? tint : Ui.Secondary));
		};
		button.Click += (_, _) => ToggleAIBar();
		ToolTipService.SetToolTip(button, ShortcutActions.Help(ShortcutAction.WriteWithAI, "Write with AI"));
		AutomationProperties.SetName(button, "Write with AI");
		// The button is kept so that opening and closing the AI bar can redraw it.
		aiButton = button;
		return button;
	}

	// The bottom bar: attachments, formatting, AI, templates, delete and signatures on the left, Send Later and Send on the right.
	private Microsoft.UI.Xaml.FrameworkElement BottomBar()
	{
		var bar = new Grid { Padding = new Thickness(12, 12, 12, 12) };
		// Auto, star, auto: the tools sit in column 0 by default, the star column takes the spare
		// width, and the right-hand group is placed in column 2.
		bar.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = GridLength.Auto });
		bar.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		bar.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = GridLength.Auto });
		var tools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
		tools.Children.Add(IconButton("M20.5,11.2 L12.3,19.4 C10.3,21.4 7.1,21.4 5.1,19.4 C3.1,17.4 3.1,14.2 5.1,12.2 L13.3,4 C14.6,2.7 16.8,2.7 18.1,4 C19.4,5.3 19.4,7.5 18.1,8.8 L10,16.9 C9.4,17.5 8.3,17.5 7.7,16.9 C7.1,16.3 7.1,15.2 7.7,14.6 L15.2,7.1", ShortcutActions.Help(ShortcutAction.Attach, "Attach Files"), () => _ = PickFiles(), () => false));
		tools.Children.Add(IconButton("M4,19 L9,5 L14,19 M6,14 L12,14 M15,19 L18,11 L21,19 M16,16.5 L20,16.5", "Show or Hide Formatting", () =>
		{
			// The bar's visibility is flipped, and the new choice is saved under
			// `compose.showsFormatting`.
			var shows = formattingBar.Visibility != Visibility.Visible;
			formattingBar.Visibility = shows ? Visibility.Visible : Visibility.Collapsed;
			AppSettings.Set("compose.showsFormatting", shows);
		}, () => formattingBar.Visibility == Visibility.Visible));
		// The AI button is added only if AI is enabled when the bar is built; changing the setting
		// later does not add or remove it.
		if (AISettings.IsEnabled) tools.Children.Add(AIButton());
		tools.Children.Add(TemplatesButton());
		tools.Children.Add(IconButton("M4,7 L20,7 M10,11 L10,17 M14,11 L14,17 M5,7 L6,19 C6,20.1 6.9,21 8,21 L16,21 C17.1,21 18,20.1 18,19 L19,7 M9,7 L9,4 C9,3.4 9.4,3 10,3 L14,3 C14.6,3 15,3.4 15,4 L15,7", "Delete Draft", () => ConfirmDiscard(), () => false));
		var signatures = SignatureButton();
		signatures.Margin = new Microsoft.UI.Xaml.Thickness(6, 0, 0, 0);
		tools.Children.Add(signatures);
		bar.Children.Add(tools);
		var right = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
		// Clicking does nothing by itself; the menu opens from the flyout attached below.
		var later = IconButton("M12,3 A9,9 0 1 1 11.99,3 Z M12,7 L12,12 L15,14", "Send Later", () => { }, () => false);
		later.Flyout = SendLaterMenu();
		right.Children.Add(later);
		right.Children.Add(sendButton);
		bar.Children.Add(right);
		Microsoft.UI.Xaml.Controls.Grid.SetColumn(right, 2);
		return bar;
	}

	// A toolbar button: a circle that tints when on or hovered.
	private PlainButton IconButton(string data, string help, Action action, Func<bool> isOn)
	{
		var circle = new Border { Width = 32, Height = 32, CornerRadius = new CornerRadius(16) };
		var button = new PlainButton(false) { Content = circle };
		button.Draw = (hovering, _, enabled) =>
		{
			// The on-state is asked for anew on every draw, so buttons such as the formatting
			// toggle follow the current visibility.
			var on = isOn();
			// Alpha 31 of 255 gives the on-state a faint accent disc; otherwise the disc shows
			// only on hover, at 8% white.
			circle.Background = Ui.Brush(on ? Color.FromArgb(31, Ui.Accent.R, Ui.Accent.G, Ui.Accent.B) : Ui.White(hovering ? 0.08 : 0));
			circle.Child = Center(MailTopBar.Stroked(data, 16, Ui.Brush(on ? Ui.Accent : Ui.Secondary)));
			// A disabled button draws at 40% opacity.
			circle.Opacity = enabled ? 1 : 0.4;
		};
		button.Click += (_, _) =>
		{
			action();
			// After the action runs, the button is redrawn as hovered and enabled so that a
			// changed on-state shows at once, without waiting for the pointer to move.
			button.Draw?.Invoke(true, false, true);
		};
		ToolTipService.SetToolTip(button, help);
		AutomationProperties.SetName(button, help);
		return button;
	}

	// The send button: the send icon and its label on a filled pill.
	private PlainButton SendButton()
	{
		var icon = Center(ObdevelIcons.View(ObdevelIcon.Send, 16, Ui.Brush(Look.MainButtonInk)));
		var label = Center(Ui.Text("Send", 13, FontWeights.SemiBold, Look.MainButtonInk));
		var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7, VerticalAlignment = VerticalAlignment.Center };
		content.Children.Add(icon);
		content.Children.Add(label);
		var pill = new Border
		{
			Height = 32,
			Padding = new Thickness(14, 0, 16, 0),
			CornerRadius = new CornerRadius(16),
			Child = content
		};
		var button = new PlainButton(false)
		{
			Content = pill,
			Draw = (hovering, pressed, enabled) =>
			{
				// Always filled; only its transparency changes with the state.
				pill.Background = Ui.Brush(Look.MainButtonFill);
				// Disabled takes precedence over pressed, and pressed over hovered: 0.4, then 0.8,
				// 0.9, and otherwise 1.
				pill.Opacity = !enabled ? 0.4 : pressed ? 0.8 : hovering ? 0.9 : 1;
			}
		};
		// The send task is started without being awaited, so the click handler returns at once.
		button.Click += (_, _) => SendAsync();
		ToolTipService.SetToolTip(button, ShortcutActions.Help(ShortcutAction.Send, "Send"));
		AutomationProperties.SetName(button, "Send");
		return button;
	}
}
