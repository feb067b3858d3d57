using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Obdevel.Controls;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Obdevel.Platform.AI;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Windowing;
using Windows.Storage;
using Obdevel.Settings;
using WinRT.Interop;

namespace Obdevel.Mail;

/// The assistant message composer: field, attach, scope + model pickers and the
/// round send/stop button. Drawn around a <see cref="AIChat"/>, which owns the
/// conversation and the model call.
internal sealed partial class AIChatView : UserControl
{
    private void DrawSend()
    {
        // Stop replaces Send only while a reply is streaming and it is not waiting on a question
        // the user can answer. While it is waiting on such a question, the button stays Send so a
        // typed answer can go out.
        var stop = chat.IsResponding && !AnswersQuestion;
        // The button stays enabled while Stop is showing, even with an empty field, so a reply can
        // always be cancelled.
        var enabled = stop || CanSend;
        sendCircle.Background = Ui.Brush(enabled ? Ui.Accent : Ui.White(0.2));
        sendCircle.Child = Centered(stop
            ? new Rectangle { Width = 10, Height = 10, RadiusX = 2, RadiusY = 2, Fill = Ui.Brush(Colors.White),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
            : MailTopBar.Stroked("M12,19 L12,5 M6,11 L12,5 L18,11", 14, Ui.Brush(Colors.White)));
        sendButton.IsEnabled = enabled;
        ToolTipService.SetToolTip(sendButton, stop ? "Stop" : "Send");
        AutomationProperties.SetName(sendButton, stop ? "Stop" : "Send");
        // The placeholder follows the conversation state: an empty chat, a pending question from
        // the assistant, or an ordinary follow-up.
        field.PlaceholderText = chat.Messages.Count == 0 ? "How can I help with your mail?" : chat.WaitingQuestion != null ? "Type your own answer…" : "Ask a follow-up…";
    }

    /// Centers the element in its area instead of pinning it to the top edge.
    private static FrameworkElement Centered(FrameworkElement element) { element.HorizontalAlignment = HorizontalAlignment.Center; element.VerticalAlignment = VerticalAlignment.Center; return element; }

    private void DrawControls()
    {
        // This runs again on every scope or provider change, so the grid is emptied and its
        // columns rebuilt from scratch. The reused right-hand controls are added back below.
        controls.Children.Clear();
        controls.ColumnDefinitions.Clear();
        controls.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        controls.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        controls.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var left = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Left };
        var attach = new PlainButton(centering: false) { Content = new Border { Width = 30, Height = 30, CornerRadius = new CornerRadius(15) } };
        attach.Draw = (hovering, _, enabled) =>
        {
            var circle = (Border)attach.Content;
            circle.Background = Ui.Brush(Ui.White(hovering ? 0.11 : 0.07));
            circle.Child = Centered(MailTopBar.Stroked("M20.5,11.2 L12.3,19.4 C10.3,21.4 7.1,21.4 5.1,19.4 C3.1,17.4 3.1,14.2 5.1,12.2 L13.3,4 C14.6,2.7 16.8,2.7 18.1,4 C19.4,5.3 19.4,7.5 18.1,8.8 L10,16.9 C9.4,17.5 8.3,17.5 7.7,16.9 C7.1,16.3 7.1,15.2 7.7,14.6 L15.2,7.1", 13, Ui.Brush(Ui.Secondary)));
            circle.Opacity = enabled ? 1 : 0.4;
        };
        attach.Click += (_, _) => { _ = PickFilesAsync(); };
        ToolTipService.SetToolTip(attach, "Add Pictures or PDFs");
        AutomationProperties.SetName(attach, "Add Pictures or PDFs");
        left.Children.Add(attach);
        left.Children.Add(ScopeMenu());
        controls.Children.Add(left);
        // The mic and send area keeps its place once drawn, since DrawControls runs again
        // every time the scope or provider changes — redrawing the model button too just
        // means updating the one already being hosted.
        if (rightControls.Children.Count == 0)
        {
            rightControls.Children.Add(MicButton());
            rightControls.Children.Add(sendButton);
            // The column assignments are set once along with the children. They stay on the reused
            // elements, so later redraws don't need to repeat them.
            Grid.SetColumn(modelHost, 1);
            Grid.SetColumn(rightControls, 2);
        }
        // The model button is rebuilt each time, so its face shows the current provider, model and
        // key warning.
        modelHost.Content = ModelMenu();
        controls.Children.Add(modelHost);
        controls.Children.Add(rightControls);
    }

    /// On a narrow width the scope's word goes first, then the scope's name.
    private void FitControls(double width)
    {
        // A zero width comes before the first layout pass. Ignoring it keeps both labels visible
        // until a real width is known.
        if (width <= 0) return;
        // The two thresholds shed text in stages. At 360 wide the "Search" word is hidden but the
        // scope name stays; below 340 both are gone.
        if (scopeWord != null) scopeWord.Visibility = width < 380 ? Visibility.Collapsed : Visibility.Visible;
        if (scopeName != null) scopeName.Visibility = width < 340 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// The search-scope trigger: shows where the next question is answered from.
    private FrameworkElement ScopeMenu()
    {
        var account = AccountStore.Shared.Accounts.FirstOrDefault(a => a.Id == accountScope);
        var root = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Padding = new Thickness(10, 0, 10, 0), Height = 26 };
        scopeWord = Ui.Text("Search", 12, color: Ui.Tertiary);
        root.Children.Add(Centered(scopeWord));
        if (account != null)
        {
            root.Children.Add(Centered(ProviderViews.Mark(account.Provider, 14)));
            var address = Ui.Text(account.Email, 12, color: Ui.Secondary);
            address.MaxWidth = 180;
            address.TextTrimming = TextTrimming.CharacterEllipsis;
            scopeName = Centered(address);
        }
        else
        {
            root.Children.Add(Centered(ObdevelIcons.View(ObdevelIcon.Inbox, 16, Ui.Brush(Ui.Secondary))));
            scopeName = Centered(Ui.Text("All Accounts", 12, color: Ui.Secondary));
        }
        root.Children.Add(scopeName);
        // ScopeMenu creates new label elements on every redraw, so the current width is applied to
        // them right away rather than waiting for the next size change.
        FitControls(controls.ActualWidth);
        root.Children.Add(Centered(MailTopBar.Stroked("M6,9 L12,15 L18,9", 8, Ui.Brush(Ui.Secondary))));

        var capsule = new Border { CornerRadius = new CornerRadius(13), Child = root };
        var trigger = new PlainButton(centering: false) { Content = capsule };
        trigger.Draw = (hovering, _, _) => capsule.Background = Ui.Brush(Ui.White(hovering ? 0.06 : 0));

        var menu = new MenuFlyout();
        // A null value means all accounts. Setting the scope redraws the controls.
        void Add(string title, Guid? value) => AddScopeItem(menu, title, value);
        Add("All Accounts", null);
        // The separator appears only when at least one account follows "All Accounts".
        if (AccountStore.Shared.Accounts.Count > 0) menu.Items.Add(new MenuFlyoutSeparator());
        foreach (var existing in AccountStore.Shared.Accounts) Add(existing.Email, existing.Id);
        trigger.Flyout = menu;
        ToolTipService.SetToolTip(trigger, account != null
            ? $"Questions are answered from {account.Email}'s emails"
            : "Questions are answered from emails across all your accounts");
        return trigger;
    }

    /// The model picker. Lists providers — or, for a provider with more than one model,
    /// a second level listing those models.
    private FrameworkElement ModelMenu()
    {
        var root = new Grid { ColumnSpacing = 5, Padding = new Thickness(8, 0, 8, 0), Height = 24 };
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        if (NeedsKey(Provider))
            root.Children.Add(Centered(Ui.Text("⚠", 12, color: Palette.Orange)));
        else if (AIProviders.Logo(Provider) is { } logo)
            root.Children.Add(Centered(AIChrome.Logo(logo, 13, Ui.Secondary)));
        var name = Ui.Text(ModelName, 12, color: Ui.Primary);
        name.MaxWidth = 140;
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        name.TextWrapping = TextWrapping.NoWrap;
        Grid.SetColumn(name, 1);
        root.Children.Add(Centered(name));
        var chevron = Centered(MailTopBar.Stroked("M6,9 L12,15 L18,9", 8, Ui.Brush(Ui.Secondary)));
        Grid.SetColumn(chevron, 2);
        root.Children.Add(chevron);

        var face = new Border { CornerRadius = new CornerRadius(6), Child = root };
        var trigger = new PlainButton(centering: false) { Content = face, VerticalAlignment = VerticalAlignment.Center };
        trigger.Draw = (hovering, _, _) => face.Background = Ui.Brush(Ui.White(hovering ? 0.06 : 0));

        var menu = new MenuFlyout();
        // The items are rebuilt each time the menu opens, so keys added or models changed since
        // the last open show up without redrawing the trigger.
        menu.Opening += (_, _) =>
        {
            menu.Items.Clear();
            foreach (var provider in AIProviders.All)
            {
                var models = AIModelCatalog.Shared.Choices(provider);
                // A provider that needs a key lists only a setup entry, never its models, until
                // the key exists.
                if (NeedsKey(provider))
                {
                    var setup = new MenuFlyoutItem
                    {
                        Text = provider switch
                        {
                            AIProvider.Custom => AIProviders.Name(provider) + " – Set Up",
                            AIProvider.Gemini => "Gemini – Free, Set Up",
                            _                 => AIProviders.Name(provider) + " – Add API Key",
                        },
                    };
                    setup.Click += (_, _) =>
                    {
                        // The provider is switched before setup opens, so finishing setup leaves
                        // it as the active choice.
                        AISettings.Provider = provider;
                        if (provider == AIProvider.Gemini) GeminiSetup.Show(XamlRoot);
                        else SettingsWindow.Show(SettingsSection.AiProviders);
                    };
                    menu.Items.Add(setup);
                }
                else if (models.Count <= 1)
                {
                    var item = new ToggleMenuFlyoutItem { Text = AIProviders.Name(provider), IsChecked = Provider == provider };
                    item.Click += (_, _) => AISettings.Provider = provider;
                    menu.Items.Add(item);
                }
                else
                {
                    // The submenu title shows that provider's saved model even when another
                    // provider is active.
                    var sub = new MenuFlyoutSubItem { Text = $"{AIProviders.Name(provider)}  ·  {AIModelCatalog.Shared.NameOf(AISettings.Model(provider), provider)}" };
                    foreach (var model in models)
                    {
                        var item = new ToggleMenuFlyoutItem
                        {
                            Text = model.Name,
                            IsChecked = Provider == provider && AISettings.Model(provider) == model.Id,
                        };
                        var id = model.Id;
                        var picked = provider;
                        // The model is stored first and the provider switched second, so choosing
                        // a model from an inactive provider also makes that provider active.
                        item.Click += (_, _) => { AISettings.SetModel(id, picked); AISettings.Provider = picked; };
                        sub.Items.Add(item);
                    }
                    menu.Items.Add(sub);
                }
            }
            menu.Items.Add(new MenuFlyoutSeparator());
            var settings = new MenuFlyoutItem { Text = "AI Settings" };
            settings.Click += (_, _) => SettingsWindow.Show(SettingsSection.Ai);
            menu.Items.Add(settings);
        };
        trigger.Flyout = menu;
        // The tooltip is fixed when the trigger is built. It is correct because the trigger is
        // rebuilt whenever the provider changes.
        ToolTipService.SetToolTip(trigger, NeedsKey(Provider)
            ? $"Add your {AIProviders.Name(Provider)} API key in AI Settings to use it"
            : "Choose which AI answers");
        return trigger;
    }

    private PlainButton MicButton()
    {
        // Dictation opens the Windows voice-typing flyout (Win+H) right on the field,
        // so the text lands next to whatever is already there.
        var circle = new Border { Width = 30, Height = 30, CornerRadius = new CornerRadius(15) };
        var button = new PlainButton(centering: false) { Content = circle, VerticalAlignment = VerticalAlignment.Center };
        button.Draw = (hovering, _, enabled) =>
        {
            circle.Background = Ui.Brush(Ui.White(hovering ? 0.11 : 0.07));
            circle.Child = Centered(MailTopBar.Stroked("M12,3 C13.7,3 15,4.3 15,6 L15,11 C15,12.7 13.7,14 12,14 C10.3,14 9,12.7 9,11 L9,6 C9,4.3 10.3,3 12,3 Z M6,11 C6,14.3 8.7,17 12,17 C15.3,17 18,14.3 18,11 M12,17 L12,21", 13, Ui.Brush(Ui.Secondary)));
            circle.Opacity = enabled ? 1 : 0.4;
        };
        button.Click += async (_, _) =>
        {
            field.Focus(FocusState.Keyboard);
            // The caret is moved to the end so dictated text is appended after what is already
            // typed.
            field.SelectionStart = field.Text.Length;
            // Focus settles a beat later; without this TIP has nowhere to type.
            await Task.Delay(120);
            VoiceTyping.Start();
        };
        ToolTipService.SetToolTip(button, "Dictate (Win+H)");
        AutomationProperties.SetName(button, "Dictate");
        return button;
    }

    // MARK: Files

#if false // second copy; PickFilesAsync (AIChatView.Helpers.cs) is built
    private async Task PickFiles()
    {
        var picker = new Windows.Storage.Pickers.FileOpenPicker
        {
            SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary,
        };
        foreach (var type in ChatAttachments.AcceptedTypes) picker.FileTypeFilter.Add(type);
        // A desktop WinUI app must bind the picker to its window handle before showing it, or the
        // picker cannot open.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(MainWindow.Shared.Window));
        var available = ChatAttachments.MaxCount - files.Count;
        // When the attachment limit is already reached, the picker is never shown.
        if (available <= 0) return;
        // A batch might go over the count; admit what fits, in the order chosen.
        var chosen = (await picker.PickMultipleFilesAsync()).Take(available).ToList();
        foreach (var chosenFile in chosen)
        {
            var data = await FileIO.ReadBufferAsync(chosenFile);
            var file = ChatAttachments.Build(new OutgoingAttachment(chosenFile.Name, chosenFile.ContentType, data.ToArray(), true));
            // Each file is checked on its own. A file that fails the check is dropped without a
            // message and the rest still go in.
            if (ChatAttachments.CheckIntake([file], []) == ChatAttachments.Intake.Allow) files.Add(file);
        }
        // The chips and the send state are redrawn even if nothing was added, which is harmless.
        DrawFiles();
        DrawSend();
    }
#endif

    private void DrawFiles()
    {
        fileChips.Children.Clear();
        foreach (var file in files)
        {
            fileChips.Children.Add(FileChip(file, () => { files.Remove(file); DrawFiles(); DrawSend(); }));
        }
        // The chip strip is hidden when empty so it takes no space in the composer.
        if (fileChipsScroll != null) fileChipsScroll.Visibility = files.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// The icon, the filename, and (when given) the remove button — the composer's chips.
    private static FrameworkElement FileChip(OutgoingAttachment file, Action? remove = null)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var fileIcon = ChatAttachments.IsImage(file) ? ObdevelIcon.Camera : ObdevelIcon.Document;
        row.Children.Add(Centered(new Border
        {
            Width = 32, Height = 32, CornerRadius = new CornerRadius(7), Background = Ui.Brush(Ui.White(0.08)),
            Child = Centered(ObdevelIcons.View(fileIcon, 16, Ui.Brush(Ui.Secondary))),
        }));
        var name = Ui.Text(file.Filename, 12);
        name.MaxWidth = 160;
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        row.Children.Add(Centered(name));
        // Without a remove action the chip is display-only and has no close button.
        if (remove != null)
        {
            var button = new PlainButton(centering: false)
            {
                Content = new Grid { Width = 18, Height = 18, Background = Ui.Brush(Colors.Transparent), Children = { Centered(MailTopBar.Stroked("M7,7 L17,17 M17,7 L7,17", 9, Ui.Brush(Ui.Secondary))) } },
            };
            // The close button's accessible name includes the filename, so screen readers can tell
            // several remove buttons apart.
            button.Click += (_, _) => remove.Invoke();
            AutomationProperties.SetName(button, "Remove " + file.Filename);
            row.Children.Add(Centered(button));
        }
        return new Border
        {
            Padding = new Thickness(6, 6, 10, 6), CornerRadius = new CornerRadius(10), Background = Ui.Brush(Ui.White(0.06)), Child = row,
        };
    }

    private List<AIChat.Command.Info> CommandHints { get
    {
        var raw = @field.Text;
        // Hints show only while the whole text is a single slash word. Typing a space ends the
        // hints, and a lone "/" lists every command.
        if (!raw.StartsWith('/') || raw.Any(char.IsWhiteSpace)) return new List<AIChat.Command.Info>();
        // Input is lowercased and then matched by ordinal prefix, so "/Sum" and "/sum" find the
        // same commands.
        var typed = raw.ToLowerInvariant();
        var matches = AIChat.Command.All.Where(c => c.Name.StartsWith(typed, StringComparison.Ordinal)).ToList();
        // Non-Obdevel commands are listed first, then Obdevel ones. Each group keeps its order
        // from All.
        return matches.Where(c => !c.IsObdevel).Concat(matches.Where(c => c.IsObdevel)).ToList();
    } }
}
