/*
 * Builds settings pages as WinUI element trees in code: the AI Memory page, the main AI page and
 * the AI Providers page, plus the small layout helpers they share. BuildAI sends an AI section to
 * its page builder and gives null for any other section. Each builder reads the current settings
 * once and turns them into rows, cards and groups. A change made on a page is saved and then calls
 * window.Refresh, which rebuilds the page from the new values. Static fields hold state that has
 * to last across those rebuilds, such as which kind of provider the Providers page is showing.
 */
using System.Diagnostics;
using Obdevel.Controls;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Obdevel.Platform.AI;
using Obdevel.Platform.MCP;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI.Text;
using static Obdevel.Onboarding.Ui;

namespace Obdevel.Settings;

/// <summary>The settings pages, built in code.</summary>
internal static partial class SettingsPages {
	/// <summary>
	/// Path-markup geometry for the memory switch row, drawn by SettingsSections.Stroke at size 14.
	/// </summary>
	const string BrainIcon =
		"M12,5 C10,3 6,4 6,7 C4,7.5 3.5,10 5,11.5 C3.5,13 4.5,16 7,16 C7.5,19 11,19.5 12,17 " +
		"C13,19.5 16.5,19 17,16 C19.5,16 20.5,13 19,11.5 C20.5,10 20,7.5 18,7 C18,4 14,3 12,5 Z " +
		"M12,5 L12,17";

	const string KeyIcon =
		"M8,15 A4,4 0 1 1 8.01,15 " +
		"M11,12 L20,3 " +
		"M17,6 L19,8";

	/// <summary>
	/// Fallback glyph for any provider that AIProviders.Logo gives no logo for, both in the
	/// provider picker and in ProviderIcon.
	/// </summary>
	const string ServerIcon =
		"M4,4 L20,4 L20,9 L4,9 Z M4,15 L20,15 L20,20 L4,20 Z M7,6.5 L7.01,6.5 M7,17.5 L7.01,17.5";

	static string? customStatus;
	static bool customFailed;
	static CancellationTokenSource? customLookup;

	static string? backupPassword;
	static string? backupConfirmation;
	static bool backupIsRevealed;
	static bool showsRecoveryKey;
	static bool showsIncluded;
	static bool isBackingUp;
	static string? backupProblem;
	static string? restoreProblem;
	static bool watchesAutoBackup;
	static SettingsWindow? backupWindow;

	const string FolderIcon =
		"M3,7 C3,5.9 3.9,5 5,5 L9.5,5 L11.5,7 L19,7 C20.1,7 21,7.9 21,9 L21,17 C21,18.1 20.1,19 19,19 L5,19 C3.9,19 3,18.1 3,17 Z";

	static bool showsCliManual;
	static string? cliInstallError;

	const string CliExamples =
		"obdevel inbox --unread\nobdevel search invoice from Stripe this month\nobdevel read ID\nobdevel search newsletter --ids | obdevel archive -";

	internal const string WindowIcon = "M3,5 L21,5 L21,19 L3,19 Z M3,9 L21,9";
	const string UndoSendIcon = "M9,14 L4,9 L9,4 M4,9 L15,9 C18.3,9 21,11.7 21,15 C21,18.3 18.3,21 15,21 L12,21";
	internal const string PaperclipIcon =
		"M20.5,11.2 L12.3,19.4 C10.3,21.4 7.1,21.4 5.1,19.4 C3.1,17.4 3.1,14.2 5.1,12.2 L13.3,4 C14.6,2.7 16.8,2.7 18.1,4 " +
		"C19.4,5.3 19.4,7.5 18.1,8.8 L10,16.9 C9.4,17.5 8.3,17.5 7.7,16.9 C7.1,16.3 7.1,15.2 7.7,14.6 L15.2,7.1";
	const string TrayIcon = "M4,13 L8,4 L16,4 L20,13 L20,20 L4,20 Z M4,13 L9,13 L10,15 L14,15 L15,13 L20,13";
	const string SortIcon = "M20,12 A8,8 0 0 1 6,17.3 M4,12 A8,8 0 0 1 18,6.7 M18,3 L18,7 L14,7 M6,21 L6,17 L10,17";

	static string? welrobexProblem;
	static bool welrobexChecking;
	static string? classifierCustomStatus;
	static bool classifierCustomFailed;
	static Guid? foldersAccountId;

	const string FolderPlusIcon = "M3,7 L3,18 L21,18 L21,9 L12,9 L10,6 L3,6 Z M12,11.5 L12,15.5 M10,13.5 L14,13.5";
	const string RefreshIcon = "M20,12 A8,8 0 1 1 17.5,6.2 M20,4 L20,9 L15,9";
	const string EllipsisIcon = "M6,12 L6.01,12 M12,12 L12.01,12 M18,12 L18.01,12";
	const string PencilIcon = "M4,20 L8,19 L19,8 L16,5 L5,16 Z";
	const string TrashIcon = "M4,7 L20,7 M9,7 L9,4 L15,4 L15,7 M6,7 L7,20 L17,20 L18,7";
	const string PlusIcon = "M12,5 L12,19 M5,12 L19,12";
	const string EyeIcon = "M2,12 C5,6 19,6 22,12 C19,18 5,18 2,12 Z M12,9.5 A2.5,2.5 0 1 1 11.99,9.5 Z";
	const string EyeSlashIcon = "M2,12 C5,6 19,6 22,12 C19,18 5,18 2,12 Z M12,9.5 A2.5,2.5 0 1 1 11.99,9.5 Z M4,4 L20,20";

	static string? devicesLoadedFor;
	static SettingsWindow? devicesWindow;
	static bool watchesDevices;
	static SettingsWindow? linkWindow;
	static bool watchesLink;
	static int linkPagesShown;

	const string DragPrefix = "obdevel-sidebar-mailbox:";
	const double RuleListWidth = 230;
	const double RulePanelRadius = 16;
	const double RuleRowInset = 6;
	const string RulesShowAdvancedKey = "rulesShowAdvanced";
	const string RulesIcon = "M4,7 L20,7 M7,12 L17,12 M10,17 L14,17";
	const string ClockIcon = "M12,3 A9,9 0 1 1 11.99,3 Z M12,7 L12,12 L15,14";
	const string HistoryIcon = "M4,12 A8,8 0 1 0 6.3,6.3 M3,4 L3,8 L7,8 M12,8 L12,12 L15,14";
	const string SparklesIcon =
		"M12,3 L13.6,9 L19.5,10.5 L13.6,12 L12,18 L10.4,12 L4.5,10.5 L10.4,9 Z " +
		"M18.5,15 L19.2,17.3 L21.5,18 L19.2,18.7 L18.5,21 L17.8,18.7 L15.5,18 L17.8,17.3 Z";
	const string PlayIcon = "M7,5 L19,12 L7,19 Z";
	const string UndoIcon = "M9,14 L4,9 L9,4 M4,9 L15,9 A5,5 0 0 1 15,19 L11,19";
	const string MinusCircleIcon = "M12,3 A9,9 0 1 1 11.99,3 Z M8,12 L16,12";
	const string WarningIcon = "M12,3 L22,20 L2,20 Z M12,10 L12,14 M12,17 L12.01,17";

	static Guid? selectedRuleId;
	static bool showsRuleMatches;
	static Guid? draggingRuleId;
	static (Guid Id, MailRule Rule)? ruleBeforeAIChange;
	static string? ruleAIMessage;
	static bool ruleAIWriting;
	static DispatcherQueueTimer? ruleTypingTimer;
	static Action? pendingRuleUpdate;

	/// <summary>
	/// Product name put into the AI page footnotes.
	/// </summary>
	const string App = "Obdevel.email";

	static ShortcutAction? recordingShortcut;
	static string? recordingProblem;
	static (ShortcutAction, string)? shortcutNote;
	static SettingsWindow? updaterWindow;
	static bool watchesUpdater;
	/// <summary>
	/// Stays null until AIProvidersPage first runs, and is then set from the provider in use.
	/// Because it is static, it keeps that value when the page is rebuilt.
	/// </summary>
	static bool? ShowsSubscriptions;

	const string TrayGlyph =
		"M3,6 C3,4.9 3.9,4 5,4 L19,4 C20.1,4 21,4.9 21,6 L21,18 C21,19.1 20.1,20 19,20 L5,20 C3.9,20 3,19.1 3,18 Z M3,15.5 L21,15.5 M16,18 L18,18";
	const string ListGlyph =
		"M9,6 L20,6 M9,12 L20,12 M9,18 L20,18 M4.5,6 L4.51,6 M4.5,12 L4.51,12 M4.5,18 L4.51,18";
	const string BoltGlyph = "M13,2 L4,14 L12,14 L11,22 L20,10 L12,10 Z";

	/// <summary>
	/// Every value is read once when the page is built. A setting change or a ReplyMemory.Changed
	/// event makes the window rebuild the whole page rather than update single controls.
	/// </summary>
	static FrameworkElement AIMemoryPage(SettingsWindow window) {
		ReplyMemory memory = ReplyMemory.Shared;
		bool isEnabled = AISettings.IsEnabled;
		bool learns = ReplyMemory.IsEnabled;
		List<FrameworkElement> content = new();

		PlainButton relearn = Button("Learn Again", memory.Relearn, null);
		// Relearning only makes sense while learning is on and no index run is already going, so
		// the button is disabled otherwise.
		relearn.IsEnabled = learns && !memory.IsIndexing;
		ToolTipService.SetToolTip(relearn, "Forget what's learned and learn it again from your sent mail");
		// The page's actions, shared with the rows of people below.
		MemoryController controller = new() { window = window, memory = memory };
		// Nothing can bring a forgotten memory back, so Forget All asks first.
		PlainButton forget = RedButton("Forget All", controller.ResetAI);
		// With nothing learned yet (Count is 0), there is nothing to forget, so the button stays
		// disabled.
		forget.IsEnabled = memory.Count > 0;

		// For example, while indexing with Count 120 this reads "Learning… 120 sent emails so
		// far", and a spinner is added next to it. Once indexing is done it reads "Learned from
		// 120 sent emails".
		List<FrameworkElement> status = new() { Text(memory.IsIndexing
			? $"Learning… {memory.Count} sent emails so far"
			: $"Learned from {memory.Count} sent emails", 13) };
		if (memory.IsIndexing) {
			status.Add(new ProgressRing { Width = 14, Height = 14, IsActive = true });
		}
		// The status on the left, the buttons on the right.
		Grid footer = new() { MinHeight = 44, Padding = new Thickness(12, 8, 12, 8) };
		// The star column takes all the width the auto column leaves over, so the buttons are
		// pushed to the right edge whatever length the status text has.
		footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		FrameworkElement state = Inline(status.ToArray());
		state.VerticalAlignment = VerticalAlignment.Center;
		footer.Children.Add(state);
		FrameworkElement buttons = Inline(relearn, forget);
		Grid.SetColumn(buttons, 1);
		footer.Children.Add(buttons);

		// This group is dimmed and stops taking clicks when AI as a whole is off.
		content.Add(Dimmed(Group(null, Card(
			Row(SettingsSections.Stroke(BrainIcon, 14), Palette.Pink, "Learn from my sent mail",
				"Replies and rewrites sound like you: AI looks at how you've answered similar emails and how you write to each person.",
				Switch(learns, controller.ToggleMemory)),
			footer),
			"What's learned stays on this PC. Only the few past emails that fit what you're writing go to the AI with it."), isEnabled));

		(int Value, string Label)[] counts = ReplyMemory.ExampleCounts;
		// This group needs both AI and learning to be on. The picker saves the chosen entry's
		// Value, not its index, under aiMemoryExamples. The saved count is turned back into an
		// index with FindIndex, which gives -1 if the saved count is not one of ExampleCounts.
		content.Add(Dimmed(Group("When writing", Card(
			Row(null, null, "Past emails to show the AI",
				"How many of your emails like the one being written go with it. More copies your style more closely, and sends a little more to the AI.",
				Picker(counts.Select(count => count.Label).ToArray(), Array.FindIndex(counts, count => count.Value == ReplyMemory.ExampleCount),
					pick => AppSettings.Set("aiMemoryExamples", counts[pick].Value), 150)),
			Row(null, null, "Let AI look things up while it writes",
				"The AI can search your past replies and your mail for what the email needs, like a date or a price you agreed.",
				Switch(ReplyMemory.LooksUp, on => AppSettings.Set("aiMemoryLooksUp", on)))), null), isEnabled && learns));

		// What the analysis found.
		if (memory.HabitsFor(null) is { } habits) {
			content.Add(Group("How you write", Card(HabitsRows(habits)),
				$"From your last {habits.Count} sent emails. With each person, the AI follows how you write to them."));
		}
		// The group appears only when People returns at least one person. Each person becomes a
		// row built by the shared controller.
		if (memory.People(10) is { Count: > 0 } people) {
			content.Add(Group("People you write to most", Card(people.Select(controller.PersonRow).ToArray())));
		}
		// Ignored addresses are sorted by ordinal-free default string order so the list does not
		// reorder between rebuilds. The group is left out when the list is empty.
		List<string> ignored = ReplyMemory.Ignored.OrderBy(email => email).ToList();
		if (ignored.Count > 0) {
			content.Add(Group("Not learning from", Card(ignored.Select(controller.AddressRow).ToArray()), "Mail you send these people isn't learned from."));
		}

		FrameworkElement page = Page(SettingsSection.AiMemory, content.ToArray());
		// The handler is kept in one variable so that Unloaded removes the same delegate that
		// Loaded added. A new lambda written at each site would never unsubscribe.
		EventHandler changed = (_, _) => window.Refresh();
		// The page subscribes on Loaded rather than at build time, so a page that is built but
		// never shown holds no subscription. Learning errors are shown again on every load.
		page.Loaded += (_, _) => { ReplyMemory.Shared.Changed += changed; ReplyMemory.Shared.ShowLearningErrors(); };
		page.Unloaded += (_, _) => ReplyMemory.Shared.Changed -= changed;
		return page;
	}

	/// <summary>
	/// For example, a person with 12 emails, the greeting "Hi", no sign-off and 80 words gives "12
	/// emails · opens with “Hi” · about 80 words". With Habits null it gives just "12 emails".
	/// </summary>
	static string Describe(ReplyMemory.Person person) {
		List<string> parts = new() { $"{person.Count} emails" };
		if (person.Habits is { } habits) {
			if (habits.Greeting is { } greeting) {
				parts.Add($"opens with “{greeting}”");
			}
			if (habits.SignOff is { } signOff) {
				parts.Add($"closes with “{signOff}”");
			}
			parts.Add($"about {habits.Words} words");
		}
		return string.Join(" · ", parts);
	}

	/// <summary>How you write, for the person who'd rather see it than be told about it.</summary>
	static FrameworkElement[] HabitsRows(ReplyMemory.Habits habits) => new FrameworkElement[] {
		Row(null, null, "Greeting", null, Value(habits.Greeting is { } greeting ? $"“{greeting}”"
			: habits.SkipsGreeting ? "Usually none" : "Varies")),
		Row(null, null, "Sign-off", null, Value(habits.SignOff is { } signOff ? $"“{signOff}”" : "Varies")),
		Row(null, null, "Length", null, Value($"About {habits.Words} words"))
	};

	// ──────────────────────────────────────────────────────────────── AI rooms

	static FrameworkElement BuildAI(SettingsSection section, SettingsWindow window) => section switch {
		SettingsSection.Ai => AIPage(window),
		SettingsSection.AiProviders => AIProvidersPage(window),
		SettingsSection.AutoSuggest => AutoSuggestPage(window),
		SettingsSection.Workspaces => WorkspacesPage(window),
		SettingsSection.Mcp => McpPage(window),
		_ => null
	};

	/// <summary>The AI page: the switch, the provider in use, and a door to each AI page.</summary>
	static FrameworkElement AIPage(SettingsWindow window) {
		// The provider is read once here. Both the picker's selection and the rows below depend on
		// it, and a pick refreshes the window, which rebuilds them.
		bool isEnabled = AISettings.IsEnabled;
		AIProvider provider = AISettings.Provider;
		List<FrameworkElement> content = new() {
			Group(null, Card(
				Row(Mark("✦", 0.66), Palette.Purple, "AI features",
					"Summaries, the sparkle button beside Compose and Ask AI. Off hides them all.",
					Switch(isEnabled, on => AISettings.SetEnabled(on, () => window.Refresh())))))
		};

		// Which provider the whole AI surface uses.
		ComboBox picker = new ComboBox { Width = 180, FontSize = 13 };
		// Each item carries its provider in Tag, which lets SelectionChanged read the choice back
		// without matching on position. Providers with no logo get the server glyph.
		foreach (AIProvider choice in AIProviders.All) {
			StackPanel entry = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
			if (AIProviders.Logo(choice) is { } mark) {
				entry.Children.Add(AIChrome.Logo(mark, 14, Colors.White));
			} else {
				entry.Children.Add(SettingsSections.Stroke(ServerIcon, 14));
			}
			entry.Children.Add(Text(AIProviders.Name(choice), 13));
			picker.Items.Add(new ComboBoxItem { Content = entry, Tag = choice });
		}
		// The selection is set before the handler is attached. Otherwise setting the starting
		// selection would call AISettings.Use and refresh the window during the build.
		picker.SelectedIndex = Array.IndexOf(AIProviders.All, provider);
		picker.SelectionChanged += (_, _) => {
			// Only an item whose Tag is an AIProvider switches the provider.
			if (picker.SelectedItem is ComboBoxItem { Tag: AIProvider chosen }) {
				AISettings.Use(chosen, () => window.Refresh());
			}
		};

		List<FrameworkElement> use = new() {
			Row(ProviderIcon(provider), AIProviders.Tint(provider), "Use",
				"Who writes summaries and does Obdevel.email's other AI work.", picker)
		};
		// While the provider has a setup problem, a Set Up row replaces the model row. Set Up
		// clears AISettings.Flash before going to the providers page.
		if (AISettings.Problem(provider, "use AI") is { } problem) {
			use.Add(Row(Mark("!", 0.62), Palette.Orange, problem.Message, null,
				Button("Set Up", () => { AISettings.Flash = null; window.Go(new SettingsPage.Section(SettingsSection.AiProviders)); },
					"M14,6 L18,10 M4,20 L9,19 L19,9 L15,5 L5,15 Z")));
		} else {
			// An empty model string means none was picked, so the row points to the provider's own
			// setting. Otherwise the catalog's display name is shown.
			string model = AISettings.Model(provider);
			use.Add(Row(null, null, "Model", null,
				Inline(Text(model.Length == 0
				? "As set in " + AIProviders.Name(provider)
				: AIModelCatalog.Shared.NameOf(model, provider), 13, null, Ui.Secondary),
				Button("Change", () => window.Go(new SettingsPage.Section(SettingsSection.AiProviders)), "M4,8 L20,8 M4,16 L20,16 M8,5 L8,11 M16,13 L16,19"))));
		}

		// There are three cases: a custom address that CustomAI.IsLocal accepts, any other custom
		// address, and a named provider whose company is named twice.
		string footnote = provider == AIProvider.Custom
			? CustomAI.IsLocal(CustomAI.BaseUrl)
				? "Runs on this PC, so your email never leaves it."
				: $"Emails you summarise are sent to the address you give, with your key. {App} never sees your key or your mail."
			: $"Emails you summarise are sent to {AIProviders.Company(provider)} with your key, and {AIProviders.Company(provider)} bills you directly for what you use. {App} never sees your key or your mail.";
		// The provider card is dimmed like the other groups when AI is off. The switch group above
		// it is not dimmed, so AI can still be turned back on.
		content.Add(Dimmed(Group(null, Card(use.ToArray()), footnote), isEnabled));

		// Each AI page's own door, with what it is set to right now under its name.
		content.Add(Dimmed(Group(null, Card(
			AIDoor(SettingsSection.AskAi, "Ask AI", AskAISettings.OpensWindow ? "Opens in a window of its own." : "Opens beside your mail."),
			AIDoor(SettingsSection.AutoSuggest, "Auto Suggest Replies", AISettings.SuggestsReplies
				? "On: suggested replies show as soon as an email from a person opens."
				: "Off: suggested replies show when you click Suggest Replies."),
			AIDoor(SettingsSection.AiProviders, "AI Providers", "An API key for OpenAI, Claude, Gemini, Grok or another service."),
			AIDoor(SettingsSection.AiMemory, "AI Memory", ReplyMemory.IsEnabled
				? $"On: learned from {ReplyMemory.Shared.Count} sent emails."
				: "Off: replies don't learn from your sent mail."),
			AIDoor(SettingsSection.EmailClassifier, "Email Classifier", "Welrobex by TypeSafe sorts your Inbox into groups for Minimal's Home."),
			AIDoor(SettingsSection.Mcp, "MCP", MCPService.IsEnabled
				? "On: Claude, Codex, Cursor and other AI apps can use your mail."
				: "Off: let Claude, Codex, Cursor and other AI apps use your mail.")), null, false), isEnabled));

		return Page(SettingsSection.Ai, content.ToArray());
	}

	/// <summary>Nothing in it does anything without the AI behind it, so it stops looking like a door.</summary>
	static FrameworkElement Dimmed(FrameworkElement part, bool isEnabled) {
		// When off, the element is faded to 0.45 and ignores pointer input. The same element is
		// returned so the call can wrap an expression in place.
		part.Opacity = isEnabled ? 1 : 0.45;
		part.IsHitTestVisible = isEnabled;
		return part;
	}

	/// <summary>
	/// Uses the same logo-or-server-glyph choice as the items in the AIPage picker.
	/// </summary>
	static FrameworkElement ProviderIcon(AIProvider provider) =>
		AIProviders.Logo(provider) is { } mark ? AIChrome.Logo(mark, 14, Colors.White) : SettingsSections.Stroke(ServerIcon, 14);

	static FrameworkElement AIProvidersPage(SettingsWindow window) {
		List<FrameworkElement> content = new();

		// The page is still fully built when AI is off; it only gets this note on top.
		if (!AISettings.IsEnabled) {
			content.Add(Group(null, Card(Row(Mark("i", 0.62), Palette.Gray,
				"AI is turned off in Settings → AI, so these aren't used."))));
		}

		// The card appears while GeminiSetup.IsNeeded holds. The window refreshes only after the
		// setup dialog's task finishes, so the page shows the new key.
		if (GeminiSetup.IsNeeded) {
			content.Add(Group(null, Card(Row(ProviderIcon(AIProvider.Gemini), AIProviders.Tint(AIProvider.Gemini),
				"Free AI with Google Gemini", "Google gives a free key: no card, no payment. Get it and paste it in one step.",
				Button("Set Up Free AI", async () => {
					await GeminiSetup.Show(window.PageRoot);
					window.Refresh();
				}, PlusIcon)))));
		}

		AIProvider provider = AISettings.Provider;
		// Whether the highlighted kind is the signed-in kind, chosen once from the provider in use.
		bool showingSubscriptions = ShowsSubscriptions ??= AIProviders.IsSubscription(provider);

		content.Add(KindCards(provider, showingSubscriptions, window));

		// One section is built per subscription provider, and the section whose provider is the
		// one in use is marked as chosen.
		if (showingSubscriptions) {
			foreach (AIProvider choice in AIProviders.Subscriptions) {
				content.Add(SubscriptionSection(choice, choice == provider, window));
			}
			content.Add(Footnote("Each app uses the plan you're signed in to on this PC. Obdevel runs it for you and never sees your sign-in."));
		} else {
			// The key-based providers are listed in this fixed order, and the custom address
			// section always comes last.
			AIProvider[] keyed = {
				AIProvider.Gemini, AIProvider.OpenAI, AIProvider.Anthropic, AIProvider.XAI
			};
			foreach (AIProvider choice in keyed) {
				content.Add(KeySection(choice, choice == provider, window));
			}
			content.Add(CustomSection(provider == AIProvider.Custom, window));
		}

		return Page(SettingsSection.AiProviders, content.ToArray());
	}

	static FrameworkElement ProviderHeader(string name, bool isChosen) {
		// The 10-unit left margin lines the name up with the footer parts, which Section indents
		// by the same amount.
		StackPanel header = new() { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(10, 0, 0, 0) };
		header.Children.Add(Text(name, 13, Microsoft.UI.Text.FontWeights.SemiBold, Ui.Secondary));
		// Only the provider in use gets the purple "In use" tag next to its name.
		if (isChosen) {
			header.Children.Add(Text("In use", 11.5, Microsoft.UI.Text.FontWeights.SemiBold, Palette.Purple));
		}
		return header;
	}

	static FrameworkElement Section(FrameworkElement header, FrameworkElement card, params FrameworkElement[] footer) {
		StackPanel section = new() { Spacing = 6 };
		section.Children.Add(header);
		section.Children.Add(card);
		foreach (FrameworkElement part in footer) {
			// Null footer parts are skipped, so callers can pass an optional footnote straight in
			// as null. The margin of each part that is kept is overwritten.
			if (part is not null) {
				part.Margin = new Thickness(10, 0, 10, 0);
				section.Children.Add(part);
			}
		}
		return section;
	}

	static TextBlock Footnote(string text, bool isError = false) {
		// Error footnotes use the error text colour and the rest use the secondary colour. Both
		// wrap, so long text stays within the section's width.
		TextBlock block = Text(text, 12, null, isError ? Ui.ErrorText : Ui.Secondary);
		block.TextWrapping = TextWrapping.Wrap;
		return block;
	}
}
