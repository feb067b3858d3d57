using Obdevel.Mail;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.System;
using Windows.UI;
using WinRT.Interop;
using static System.Math;

namespace Obdevel.Settings;

/// <summary>
/// The mail client's own settings window: a search box and a flat sidebar on the
/// left, the selected section on the right, back and forward buttons above the page,
/// and the accounts under their own heading in the sidebar.
/// </summary>
sealed class SettingsWindow : Window {
	private static SettingsWindow? open;

	public static Windows.UI.Color WindowBackground => Ui.Pick(
		Color.FromArgb(255, 28, 28, 30), Color.FromArgb(255, 242, 242, 247));
	private static Windows.UI.Color SidebarBackground => Ui.Pick(
		Color.FromArgb(255, 38, 38, 40), Color.FromArgb(255, 232, 232, 237));

	public static void Show(SettingsSection? section = null) {
		// Only one settings window exists at a time. Show reuses it, and the Closed handler clears
		// it so the next Show creates a fresh one.
		open ??= new SettingsWindow();
		open.Activate();
		WindowChrome.BringToFront(open.AppWindow, open.hwnd);
		// The page already showing is drawn again, for what changed behind it (rules written with AI).
		if (section is { } s) { open.RefreshIfShowing(s); open.Go(new SettingsPage.Section(s)); }
	}

	// Whether a settings window is open, for windows that step aside for it.
	public static bool IsOpen => open is not null;

	// Asks in the open settings window; `answered` gets the window when the person agrees.
	public static async void Ask(string title, string message, string primary, IEnumerable<string> details, string size, Action<object?> answered) {
		if (open?.PageRoot is not { } root) return;
		var text = Ui.Text(string.Join("\n\n", details.Prepend(message)), 13, null, Ui.Secondary);
		text.TextWrapping = TextWrapping.Wrap;
		var dialog = new ContentDialog {
			XamlRoot = root, Title = title, Content = text, PrimaryButtonText = primary, CloseButtonText = "Cancel",
			DefaultButton = ContentDialogButton.Primary, RequestedTheme = Look.ElementTheme,
			MaxWidth = size == "small" ? 380 : 520,
		};
		var window = open;
		if (await dialog.ShowAsync() == ContentDialogResult.Primary) answered(window);
	}

	// Shows a dialog over this window's page and hands its result on.
	internal async void PresentDialog(ContentDialog dialog, Action<ContentDialogResult> done) {
		dialog.XamlRoot ??= PageRoot;
		done(await dialog.ShowAsync());
	}

	private readonly nint hwnd;
	private readonly Grid root = new() {
		Background = Ui.Brush(WindowBackground),
		RequestedTheme = Look.ElementTheme,
	};
	private StackPanel sidebarList = null!;
	private TextBox search = null!;
	private ScrollViewer pageScroll = null!;
	// History: the page you're on, with everything you've opened behind and ahead.
	private readonly List<SettingsPage> history = new() { new SettingsPage.Section(SettingsSection.General) };
	private int historyIndex;
	private Grid toolbar = null!;
	private TextBlock toolbarTitle = null!;
	private bool headerScrolledAway;
	private PlainButton back = null!, forward = null!, headerToggle = null!;
	private SettingsPage page = new SettingsPage.Section(SettingsSection.General);
	private bool showsUpdateBadge;

	private SettingsWindow() {
		Title = "Settings";
		hwnd = WindowNative.GetWindowHandle(this);
		ExtendsContentIntoTitleBar = true;
		AppIcon.Register(AppWindow);
		ThemeResources.Follow(this, hwnd, root, () => {
			// A theme change rebuilds the whole tree, including a new pageScroll. The offset is
			// read from the old viewer first and then restored on the new one without animation.
			var offset = pageScroll.VerticalOffset;
			Build();
			pageScroll.Content = SettingsPages.Build(page, this);
			UpdateNav();
			pageScroll.ChangeView(null, offset, null, disableAnimation: true);
		});
		// The smallest it can be made, scaled to the display.
		if (AppWindow.Presenter is OverlappedPresenter presenter) {
			// The minimum size is 720×520 in view units, multiplied by the display scale because
			// the presenter works in physical pixels.
			presenter.PreferredMinimumWidth = (int)Round(720 * WindowChrome.ScaleOf(hwnd));
			presenter.PreferredMinimumHeight = (int)Round(520 * WindowChrome.ScaleOf(hwnd));
		}
		WindowChrome.ResizeContent(AppWindow, hwnd, 860, 640);
		WindowChrome.Center(AppWindow);
		// Unsubscribing from the shared stores lets a closed window stop receiving events after it
		// is closed.
		Closed += (_, _) => {
			open = null;
			AccountStore.Shared.Changed -= OnAccountsChanged;
			AppUpdater.Shared.Changed -= OnUpdaterChanged;
		};
		root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(231) });
		root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		Build();
		Content = root;
		// Back and forward, the way every window in the app does it.
		foreach (var (key, offset) in new (VirtualKey, int)[] {
			(VirtualKey.Left, -1), (VirtualKey.Right, 1),
		}) {
			var go = new KeyboardAccelerator { Key = key, Modifiers = VirtualKeyModifiers.Menu };
			var step = offset;
			go.Invoked += (_, args) => { Step(step); args.Handled = true; };
			root.KeyboardAccelerators.Add(go);
		}
		var close = new KeyboardAccelerator { Key = VirtualKey.W, Modifiers = VirtualKeyModifiers.Control };
		close.Invoked += (_, args) => { Close(); args.Handled = true; };
		root.KeyboardAccelerators.Add(close);
		root.KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
		AccountStore.Shared.Changed += OnAccountsChanged;
		AppUpdater.Shared.Changed += OnUpdaterChanged;
		ShowPage();
	}

	private void Build() {
		// Build replaces the search box, so the typed query is carried over. On the first build
		// search is still null, which gives an empty query.
		var text = search?.Text ?? "";
		root.Children.Clear();
		root.Background = Ui.Brush(WindowBackground);
		sidebarList = new StackPanel {
			Spacing = 1, Padding = new Thickness(8, 4, 8, 12),
		};
		search = new TextBox { Text = text };
		pageScroll = new ScrollViewer {
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
			HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
		};
		toolbar = new Grid { Height = 52 };
		toolbarTitle = Ui.Text("", 15, FontWeights.SemiBold);
		// The list scrolls on its own, the search box stays where it is.
		var pane = new Grid {
			Background = Ui.Brush(SidebarBackground),
			CornerRadius = new CornerRadius(14),
			Margin = new Thickness(8, 8, 0, 8),
			RowDefinitions = {
				new RowDefinition { Height = GridLength.Auto },
				new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
			},
		};
		pane.Children.Add(SearchBox());
		var scroll = new ScrollViewer {
			Content = sidebarList,
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
		};
		Grid.SetRow(scroll, 1);
		pane.Children.Add(scroll);
		root.Children.Add(pane);
		var right = new Grid();
		Grid.SetColumn(right, 1);
		right.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		right.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
		back = NavButton("M15,5 L8,12 L15,19", "Back (Alt+Left)", () => Step(-1));
		forward = NavButton("M9,5 L16,12 L9,19", "Forward (Alt+Right)", () => Step(1));
		var navigation = new Border {
			CornerRadius = new CornerRadius(17),
			Background = Ui.Brush(Ui.White(0.08)),
			Padding = new Thickness(2),
			Margin = new Thickness(16, 10, 0, 0),
			HorizontalAlignment = HorizontalAlignment.Left,
			VerticalAlignment = VerticalAlignment.Top,
			Child = new StackPanel { Orientation = Orientation.Horizontal, Children = { back, forward } },
		};
		toolbar.Children.Add(navigation);
		// The back and forward buttons sit over the top of the page, so the title clears
		// them, and it starts out hidden.
		toolbarTitle.Margin = new Thickness(108, 18, 0, 0);
		toolbarTitle.Opacity = 0;
		toolbar.Children.Add(toolbarTitle);
		headerToggle = HeaderToggle();
		toolbar.Children.Add(headerToggle);
		// An empty strip of the toolbar, behind its buttons, is the window's title bar.
		var dragStrip = new Grid {
			Background = Ui.Brush(Colors.Transparent),
			Margin = new Thickness(100, 0, 190, 0),
		};
		// Inserted at index 0 so it sits beneath the buttons and title in z-order. Its margins
		// keep it clear of the nav buttons on the left and the header toggle on the right.
		toolbar.Children.Insert(0, dragStrip);
		right.Children.Add(toolbar);
		Grid.SetRow(pageScroll, 1);
		right.Children.Add(pageScroll);
		// The toolbar title shows once the page's own header has scrolled away.
		pageScroll.ViewChanged += (_, _) => {
			// 130 is the scroll offset, in pixels, past which the page header counts as gone. The
			// flag only flips when the crossing happens, so scrolling within either side never
			// touches the title.
			var away = pageScroll.VerticalOffset > 130;
			if (away == headerScrolledAway) return;
			headerScrolledAway = away;
			UpdateToolbarTitle();
		};
		root.Children.Add(right);
		SetTitleBar(dragStrip);
		BuildSidebar();
	}

	private void OnAccountsChanged(object? _, EventArgs e) {
		// The store can raise Changed off the UI thread, so all history and sidebar work is posted
		// to this window's dispatcher.
		DispatcherQueue.TryEnqueue(() => {
			var ids = AccountStore.Shared.Accounts.Select(a => a.Id).ToHashSet();
			// Drop every history entry for an account that no longer exists, so Back and Forward
			// never land on a deleted account. This can leave the list empty or leave the index
			// past its end, which the lines below repair.
			history.RemoveAll(p => p is SettingsPage.Account a && !ids.Contains(a.Id));
			// If the account being shown was removed, fall back to the Accounts section and push
			// it as the newest entry. That keeps the page and the last history entry the same.
			if (page is SettingsPage.Account mine && !ids.Contains(mine.Id)) {
				page = new SettingsPage.Section(SettingsSection.Accounts);
				history.Add(page);
				historyIndex = history.Count - 1;
				ShowPage();
			}
			// If history was emptied, it is seeded with the current page. After that, the index is
			// pulled back into 0..Count-1. For example, with 3 entries at index 2, removing two of
			// them gives index 0.
			if (history.Count == 0) history.Add(page);
			historyIndex = Clamp(historyIndex, 0, history.Count - 1);
			BuildSidebar();
		});
	}

	// Redraw the sidebar when the update badge has to appear or go
	private void OnUpdaterChanged(object? _, EventArgs e) {
		// Only a change in whether an update is waiting rebuilds the sidebar. Other updater
		// changes are ignored.
		if (AppUpdater.Shared.HasUpdate != showsUpdateBadge) BuildSidebar();
	}

	// Selecting a page from the sidebar: forward history is dropped, like any browser.
	public void Go(SettingsPage next) {
		// Choosing the page already showing adds no history entry and keeps the scroll position.
		// This relies on SettingsPage equality, so re-selecting an equal Section or Account value
		// does nothing.
		if (next == page) return;
		// Cut everything ahead of the current entry before appending. With 4 entries at index 1,
		// entries 2 and 3 go, and the new page becomes index 2. At the last entry, the count
		// removed is 0.
		history.RemoveRange(historyIndex + 1, history.Count - historyIndex - 1);
		history.Add(next);
		historyIndex = history.Count - 1;
		page = next;
		ShowPage();
		BuildSidebar();
	}

	private void Step(int offset) {
		var i = historyIndex + offset;
		// Out-of-range steps do nothing, so Alt+Left on the first page and Alt+Right on the last
		// are harmless even when the buttons are disabled.
		if (i < 0 || i >= history.Count) return;
		historyIndex = i;
		page = history[i];
		ShowPage();
		BuildSidebar();
	}

	private void ShowPage() {
		// A new page starts at the top, so the header flag is reset before the title is
		// recomputed.
		headerScrolledAway = false;
		pageScroll.Content = SettingsPages.Build(page, this);
		pageScroll.ChangeView(null, 0, null, disableAnimation: true);
		UpdateNav();
	}

	private void UpdateNav() {
		back.IsEnabled = historyIndex > 0;
		forward.IsEnabled = historyIndex < history.Count - 1;
		// The buttons redraw themselves through Draw, so a changed enabled state is pushed to it
		// here. Otherwise the arrows would keep their old brightness.
		back.Draw?.Invoke(false, false, back.IsEnabled);
		forward.Draw?.Invoke(false, false, forward.IsEnabled);
		UpdateToolbarTitle();
	}

	// Rebuild the open page, keeping the scroll position where it was
	public void Refresh() {
		var offset = pageScroll.VerticalOffset;
		pageScroll.Content = SettingsPages.Build(page, this);
		pageScroll.ChangeView(null, offset, null, disableAnimation: true);
	}

	// A section's page only when it is the one showing
	internal void RefreshIfShowing(SettingsSection section) {
		if (page is SettingsPage.Section s && s.Kind == section) Refresh();
	}

	// The window's own content, which popups attach to.
	internal XamlRoot? PageRoot => root.XamlRoot;
	// The window's handle, for the file pickers.
	internal nint Handle => hwnd;

	private void UpdateToolbarTitle() {
		// The page name shows in the toolbar unless the page's own header already shows
		// it; account pages always show it.
		toolbarTitle.Text = PageTitle();
		// The title is hidden (opacity 0) only while headers are on, the header is still on
		// screen, and the page is a section. Account pages show it regardless.
		toolbarTitle.Opacity = Preferences.ShowsSettingsHeader && !headerScrolledAway && page is not SettingsPage.Account
			? 0 : 1;
	}

	private string PageTitle() => page switch {
		SettingsPage.Section s => SettingsSections.Title(s.Kind),
		SettingsPage.Account a => AccountStore.Shared.Accounts.FirstOrDefault(x => x.Id == a.Id)?.DisplayName ?? "",
		_ => "",
	};

	private Border SearchBox() {
		search.PlaceholderText = "Search";
		Ui.Plain(search, 13);
		search.TextChanged += (_, _) => BuildSidebar();
		var inner = new Grid {
			ColumnSpacing = 6,
			Padding = new Thickness(10, 0, 10, 0),
		};
		inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		var magnifier = MailTopBar.Stroked("M10.5,3 C14.6,3 18,6.4 18,10.5 C18,14.6 14.6,18 10.5,18 C6.4,18 3,14.6 3,10.5 C3,6.4 6.4,3 10.5,3 Z M16,16 L21,21", 13,
			Ui.Brush(Ui.Secondary));
		magnifier.VerticalAlignment = VerticalAlignment.Center;
		inner.Children.Add(magnifier);
		search.VerticalAlignment = VerticalAlignment.Center;
		Grid.SetColumn(search, 1);
		inner.Children.Add(search);
		return new Border {
			Height = 32,
			CornerRadius = new CornerRadius(9),
			Background = Ui.Brush(Ui.White(0.07)),
			Margin = new Thickness(10, 10, 10, 8),
			Child = inner,
		};
	}

	private void BuildSidebar() {
		sidebarList.Children.Clear();
		showsUpdateBadge = AppUpdater.Shared.HasUpdate;
		var query = search.Text.Trim();
		var accounts = AccountStore.Shared.Accounts;
		// Searching reaches into the accounts as well as the sections: an account's
		// address or name decides whether it stays, and brings Accounts with it.
		var matched = query.Length == 0
			? [.. accounts]
			: accounts.Where(a => a.Email.Contains(query, StringComparison.CurrentCultureIgnoreCase)
				|| a.DisplayName.Contains(query, StringComparison.CurrentCultureIgnoreCase)).ToList();
		IEnumerable<SettingsSection[]> groups;
		if (query.Length == 0) {
			groups = SettingsSections.Groups;
		} else {
			// A section stays when its title or summary holds the query.
			var kept = Enum.GetValues<SettingsSection>()
				.Where(s => SettingsSections.Title(s).Contains(query, StringComparison.CurrentCultureIgnoreCase)
					|| SettingsSections.Summary(s).Contains(query, StringComparison.CurrentCultureIgnoreCase)).ToList();
			// An account match brings the Accounts heading along even when its own title and
			// summary don't match. It goes first so the matching accounts sit at the top.
			if (matched.Count > 0 && !kept.Contains(SettingsSection.Accounts)) kept.Insert(0, SettingsSection.Accounts);
			// While searching, all kept sections form one group with no spacers between them. With
			// nothing kept, there are no groups and the "No Results" text shows.
			groups = kept.Count == 0 ? [] : [kept.ToArray()];
		}
		var first = true;
		foreach (var group in groups) {
			if (!first) sidebarList.Children.Add(new Border { Height = 12 });
			first = false;
			foreach (var section in group) {
				// Only the Accounts heading gets a disclosure, and only when there is at least one
				// account to put under it. Other rows pass null, which means no toggle.
				var opened = section == SettingsSection.Accounts && matched.Count > 0;
				// While a search is active, the accounts are always expanded, whatever the saved
				// setting says, so matches are never hidden.
				var expanded = AppSettings.GetBool("settingsShowsAccounts", true) || query.Length > 0;
				sidebarList.Children.Add(SidebarRow(SettingsSections.Icon(section, 12), SettingsSections.Tint(section), SettingsSections.Title(section),
					page is SettingsPage.Section s && s.Kind == section, () => Go(new SettingsPage.Section(section)),
					opened ? expanded : null, 0,
					hasUpdate: section == SettingsSection.SoftwareUpdate && showsUpdateBadge));
				// The accounts open under their heading.
				if (!opened || !expanded) continue;
				foreach (var account in matched) {
					// The id is copied into a local so each row's click handler captures its own
					// account.
					var id = account.Id;
					sidebarList.Children.Add(SidebarRow(MailRail.AccountPicture(account.Email, 20, 5), null,
						account.DisplayName, page is SettingsPage.Account a && a.Id == id, () => Go(new SettingsPage.Account(id)), null, 14));
				}
			}
		}
		if (!groups.Any()) {
			var empty = Ui.Text("No Results", 13, null, Ui.Secondary);
			empty.HorizontalAlignment = HorizontalAlignment.Center;
			empty.Margin = new Thickness(0, 24, 0, 0);
			sidebarList.Children.Add(empty);
		}
	}

	// One row of the sidebar.
	private FrameworkElement SidebarRow(FrameworkElement icon, Windows.UI.Color? tint, string title, bool isSelected,
		Action action, bool? expanded, double indent, bool hasUpdate = false) {
		var row = new Grid {
			Height = 32,
			Padding = new Thickness(8, 0, 8, 0),
			ColumnSpacing = 8,
			ColumnDefinitions = {
				new ColumnDefinition { Width = GridLength.Auto },
				new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
			},
		};
		// A section's icon sits on a tile of its colour; an account's picture is its
		// own tile.
		FrameworkElement glyph = tint is { } color
			? new Border {
				Width = 20, Height = 20, CornerRadius = new CornerRadius(5),
				Background = Gradient(color),
				Child = Centered(icon),
			}
			: icon;
		glyph.VerticalAlignment = VerticalAlignment.Center;
		row.Children.Add(glyph);
		var label = Ui.Text(title, 13, null, Ui.Primary);
		label.TextTrimming = TextTrimming.CharacterEllipsis;
		label.VerticalAlignment = VerticalAlignment.Center;
		Grid.SetColumn(label, 1);
		row.Children.Add(label);
		if (hasUpdate) {
			// Software Update carries a badge while an update waits.
			row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			var badge = new Border {
				MinWidth = 18, Height = 18, CornerRadius = new CornerRadius(9),
				Background = Ui.Brush(UnreadBadge.Red), VerticalAlignment = VerticalAlignment.Center,
				Child = Ui.Count(1, 11, Microsoft.UI.Colors.White),
			};
			Grid.SetColumn(badge, 2);
			row.Children.Add(badge);
		}
		var face = new Border { CornerRadius = new CornerRadius(8), Child = row, Margin = new Thickness(indent, 0, 0, 0) };
		var go = new PlainButton(hoverScales: false) {
			Content = face, HorizontalAlignment = HorizontalAlignment.Stretch,
		};
		go.Draw = (hovering, _, _) => face.Background = Ui.Brush(isSelected ? Ui.Accent
			: Ui.White(hovering ? 0.06 : 0));
		go.Click += (_, _) => action();
		AutomationProperties.SetName(go, hasUpdate ? $"{title}: update available" : title);
		if (expanded is not { } isOpen) return go;
		// The Accounts heading has a disclosure on the right that shows or hides its
		// accounts.
		var chevron = SettingsSections.Stroke(isOpen ? "M6,9 L12,15 L18,9" : "M9,6 L15,12 L9,18", 10);
		var toggle = new PlainButton(hoverScales: false) {
			Content = new Grid {
				Width = 28, Height = 32, Background = Ui.Brush(Colors.Transparent),
				Children = { Centered(chevron) },
			},
			HorizontalAlignment = HorizontalAlignment.Right,
		};
		toggle.Click += (_, _) => {
			// The toggle stores the flipped state and rebuilds the sidebar. That rebuild creates a
			// new toggle with the new isOpen.
			AppSettings.Set("settingsShowsAccounts", !isOpen);
			BuildSidebar();
		};
		// The caret is drawn in the secondary colour.
		((Microsoft.UI.Xaml.Shapes.Path)((Canvas)((Viewbox)chevron).Child).Children[0]).Stroke
			= Ui.Brush(Ui.Secondary);
		AutomationProperties.SetName(toggle, isOpen ? "Collapse Accounts" : "Expand Accounts");
		var grid = new Grid { Children = { go, toggle } };
		return grid;
	}

	private PlainButton NavButton(string data, string help, Action action) {
		var circle = new Border { Width = 30, Height = 30, CornerRadius = new CornerRadius(15) };
		var go = new PlainButton(hoverScales: false) {
			Content = circle,
			Draw = (hovering, _, enabled) => {
				circle.Background = Ui.Brush(Ui.White(hovering && enabled ? 0.1 : 0));
				FrameworkElement icon = MailTopBar.Stroked(data, 14, Ui.Brush(Ui.White(enabled ? 0.85 : 0.3)));
				circle.Child = Centered(icon);
			},
		};
		go.Click += (_, _) => action();
		ToolTipService.SetToolTip(go, help);
		AutomationProperties.SetName(go, help);
		return go;
	}

	// Shows or hides the header at the top of each page: a dot, filled while the
	// header shows and hollow while it does not.
	private PlainButton HeaderToggle() {
		var box = new Grid { Width = 30, Height = 30, Background = Ui.Brush(Colors.Transparent) };
		var go = new PlainButton(hoverScales: false) {
			Content = box, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
			Margin = new Thickness(0, 10, 150, 0),
		};
		go.Draw = (hovering, _, _) => {
			box.Children.Clear();
			var shown = Preferences.ShowsSettingsHeader;
			var dot = new Microsoft.UI.Xaml.Shapes.Ellipse {
				Width = 18, Height = 18,
				Fill = shown ? Ui.Brush(Ui.White(hovering ? 0.75 : 0.55)) : null,
				Stroke = Ui.Brush(Ui.White(hovering ? 0.75 : 0.55)), StrokeThickness = 1.5,
			};
			box.Children.Add(Centered(dot));
			var info = Ui.Text("i", 11, FontWeights.Bold, shown ? WindowBackground : Ui.White(hovering ? 0.75 : 0.55));
			box.Children.Add(Centered(info));
			ToolTipService.SetToolTip(go, shown ? "Hide the header at the top of each page" : "Show the header at the top of each page");
		};
		go.Click += (_, _) => {
			// Flipping the preference changes both the page content and whether the toolbar title
			// should show, so both are refreshed.
			Preferences.ShowsSettingsHeader = !Preferences.ShowsSettingsHeader;
			go.Draw?.Invoke(true, false, true);
			Refresh();
			UpdateToolbarTitle();
		};
		AutomationProperties.SetName(go, "Show or Hide Header");
		return go;
	}

	// Centers an element both ways.
	internal static FrameworkElement Centered(FrameworkElement element) {
		element.HorizontalAlignment = HorizontalAlignment.Center;
		element.VerticalAlignment = VerticalAlignment.Center;
		return element;
	}

	// Icon tiles lift lightly toward white at the top of their colour.
	internal static Microsoft.UI.Xaml.Media.LinearGradientBrush Gradient(Windows.UI.Color color) => new() {
		StartPoint = new Windows.Foundation.Point(0.5, 0),
		EndPoint = new Windows.Foundation.Point(0.5, 1),
		GradientStops = {
			new GradientStop { Color = NotificationPreview.Mix(color, Microsoft.UI.Colors.White, 0.15), Offset = 0 },
			new GradientStop { Color = color, Offset = 1 },
		},
	};
}
