using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Text;
using Windows.Foundation;
using Obdevel.Platform;
using Obdevel.Onboarding;
using Obdevel.Mail;
using System.IO;
using System;
using System.Collections.Generic;

namespace Obdevel.Settings;

/// <summary>
/// Each template is edited in its own window so several can be open at once.
/// </summary>
internal sealed class TemplateWindow : Window
{
	/// <summary>
	/// One window per template id, so opening a template that is already open brings its window
	/// forward instead of making a second editor for the same template.
	/// </summary>
	private static readonly Dictionary<Guid, TemplateWindow> Open = new Dictionary<Guid, TemplateWindow>();

	private readonly Guid id;
	private readonly TemplateEditor editor;

	public static void Show(Guid id)
	{
		if (Open.TryGetValue(id, out var open))
		{
			open.Activate();
			return;
		}
		// A template that no longer exists opens nothing.
		var t = EmailTemplates.Shared.Template(id);
		if (t is null)
		{
			return;
		}
		var window = new TemplateWindow(t);
		// Registered before it is activated, so a second call made while this one is still running
		// finds the window and does not build another.
		Open[id] = window;
		EmailTemplates.Shared.OpenInWindow(id);
		window.Activate();
	}

	private TemplateWindow(EmailTemplate template)
	{
		this.id = template.Id;
		Title = "Template: " + template.Title;

		nint handle = WinRT.Interop.WindowNative.GetWindowHandle(this);
		// The system title bar is hidden, so the grid passed to SetTitleBar below is the only
		// place the window can be dragged from.
		ExtendsContentIntoTitleBar = true;
		AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "Obdevel.ico"));
		WindowChrome.ResizeContent(AppWindow, handle, 680, 600);
		WindowChrome.Center(AppWindow);

		var stack = new Grid
		{
			Background = Ui.Brush(MessageList.Background),
			RequestedTheme = Look.ElementTheme,
		};
		// Follow the whole window (title + form) into the dark style.
		ThemeResources.Follow(this, handle, stack, ThemeResources.RecolorsInPlace(stack));
		stack.RowDefinitions.Add(new RowDefinition { Height = new GridLength(36) });
		stack.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

		// Themed drag bar, standing in for the hidden system one.
		var titleBar = new Grid { Background = Ui.Brush(Microsoft.UI.Colors.Transparent) }; // draggable region
		var titleLabel = Ui.Text(Title, 13, FontWeights.SemiBold, Ui.Secondary);
		titleLabel.HorizontalAlignment = HorizontalAlignment.Center;
		titleLabel.VerticalAlignment = VerticalAlignment.Center;
		titleBar.Children.Add(titleLabel);
		stack.Children.Add(titleBar);
		SetTitleBar(titleBar);

		editor = new TemplateEditor(template, handle);
		Grid.SetRow(editor, 1);
		stack.Children.Add(editor);
		Content = stack;

		// Saving comes before the window leaves the registry, so the editor's last changes are
		// written before the template is marked as closed.
		Closed += (_, _) =>
		{
			// Flush any debounced save so nothing typed is lost.
			editor.SaveNow();
			Open.Remove(id);
			EmailTemplates.Shared.CloseInWindow(id);
		};
	}
}
