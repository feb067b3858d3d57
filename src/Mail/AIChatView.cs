/*
 * Builds the chrome around an AI chat pane: a header with the chat's title or the provider logo,
 * plus round buttons for recent chats, a new chat and closing; a flyout of archived chats; and the
 * empty-state greeting with starter prompts. Button handlers act on shared state: the chat object,
 * the input field and accountScope. New Chat also recomputes the account scope before resetting,
 * while loading or deleting from the flyout leaves the scope as it is. CanSend and AnswersQuestion
 * decide whether input may be sent, weighing the field text, attached files, any provider problem,
 * command parsing and a waiting question.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.UI;
using Windows.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;
using Windows.Graphics;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI.ViewManagement;
using Obdevel;
using Obdevel.Controls;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Obdevel.Platform.AI;

namespace Obdevel.Mail;

sealed partial class AIChatView : UserControl
{
    /// <summary>Repaints the top row: the chat's title and target, or the logo with the target, and the round buttons beside it.</summary>
    void DrawHeader()
    {
        // Children and columns are both cleared, so every call rebuilds the header from nothing
        // instead of stacking onto the last build. Column 0 stretches to hold the title and column
        // 1 sizes to fit the button pill.
        header.Children.Clear();
        header.ColumnDefinitions.Clear();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        FrameworkElement titleArea;
        // A titled chat shows the title above the subtitle on two lines. An untitled chat shows
        // the logo beside the subtitle, set at heading size.
        if (chat.Title is string title)
        {
            var stack = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
            var heading = Ui.Text(title, 17, FontWeights.Bold);
            heading.TextTrimming = TextTrimming.CharacterEllipsis;
            stack.Children.Add(heading);
            var subtitle = Ui.Text(Subtitle, 12, null, Ui.Secondary);
            subtitle.TextTrimming = TextTrimming.CharacterEllipsis;
            stack.Children.Add(subtitle);
            titleArea = stack;
        }
        else
        {
            var row = new Grid { ColumnSpacing = 8, VerticalAlignment = VerticalAlignment.Center };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.Children.Add(GreetingLogo(17));
            var label = Ui.Text(Subtitle, 17, FontWeights.Bold);
            label.VerticalAlignment = VerticalAlignment.Center;
            label.TextTrimming = TextTrimming.CharacterEllipsis;
            label.TextWrapping = TextWrapping.NoWrap;
            Grid.SetColumn(label, 1);
            row.Children.Add(label);
            titleArea = row;
        }
        header.Children.Add(titleArea);

        // With AI disabled, only the title area is drawn and there are no buttons.
        if (!AISettings.IsEnabled) return;

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 0 };
        // The click action does nothing because the attached Flyout is what opens the recents
        // list.
        var recents = CircleButton(ObdevelIcons.View(ObdevelIcon.Clock, 16, Ui.Brush(Ui.Primary), ObdevelIconBadge.None, null, 1.5), "Recent Chats", () => { });
        recents.Flyout = RecentsFlyout();
        buttons.Children.Add(recents);
        var newChat = CircleButton(ObdevelIcons.View(ObdevelIcon.Compose, 16, Ui.Brush(Ui.Primary), ObdevelIconBadge.None, null, 1.5), "New Chat", NewChat);
        // Starting a new chat is disabled while the current chat has no messages.
        newChat.IsEnabled = chat.Messages.Count > 0;
        buttons.Children.Add(newChat);
        // A Close button appears only when the host has supplied OnClose.
        if (OnClose is Action close)
            buttons.Children.Add(CircleButton(MailTopBar.Stroked("M6,6 L18,18 M18,6 L6,18", 14, Ui.Brush(Ui.Primary)), "Close", close));

        var pill = new Border
        {
            CornerRadius = new CornerRadius(18),
            Background = Ui.Brush(Ui.White(0.06)),
            BorderBrush = Ui.Brush(Ui.White(0.08)),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(2),
            Child = buttons,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The pill goes in the auto-sized second column, to the right of the stretching title.
        Grid.SetColumn(pill, 1);
        header.Children.Add(pill);
    }

    /// <summary>
    /// Wraps the icon in a 32-pixel circle. The Draw callback shows the hover fill only while the
    /// button is enabled and dims it to 40% when disabled. The help text serves as both the tooltip
    /// and the accessibility name.
    /// </summary>
    static PlainButton CircleButton(FrameworkElement icon, string help, Action action)
    {
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        icon.VerticalAlignment = VerticalAlignment.Center;
        var circle = new Border { Width = 32, Height = 32, CornerRadius = new CornerRadius(16), Child = icon };
        var button = new PlainButton(false)
        {
            Content = circle,
            Draw = (hovering, _, enabled) =>
            {
                circle.Background = Ui.Brush(Ui.White(hovering && enabled ? 0.1 : 0));
                circle.Opacity = enabled ? 1 : 0.4;
            },
        };
        button.Click += (_, _) => action();
        ToolTipService.SetToolTip(button, help);
        AutomationProperties.SetName(button, help);
        return button;
    }

    /// <summary>Earlier chats, rebuilt each time it opens, with a way to delete the open one.</summary>
    Flyout RecentsFlyout()
    {
        var flyout = new Flyout();
        // The content is rebuilt on every Opening, so the list and the highlight of the open chat
        // match the archive and the current chat at that moment.
        flyout.Opening += (_, _) =>
        {
            var recents = AIChatArchive.List();
            var list = new StackPanel { Width = 340, Spacing = 0 };
            var caption = Ui.Text("Recent Chats", 12, FontWeights.SemiBold, Ui.Secondary);
            caption.Margin = new Thickness(8, 4, 8, 6);
            list.Children.Add(caption);
            // An empty archive shows only the caption and this note; the loop below then adds
            // nothing.
            if (recents.Count == 0)
            {
                var empty = Ui.Text("No Earlier Chats", 13, null, Ui.Secondary);
                empty.Margin = new Thickness(8, 0, 8, 8);
                list.Children.Add(empty);
            }

            // At most the first 25 summaries are listed.
            foreach (var summary in recents.Take(25))
            {
                // The id is copied to a local so each row's Draw and Click closures keep their own
                // chat's id.
                var id = summary.Id;
                var row = new Grid { Height = 34, Padding = new Thickness(8, 0, 8, 0), ColumnSpacing = 8 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var name = Ui.Text(summary.Title, 13, id == chat.Id ? FontWeights.SemiBold : FontWeights.Normal);
                name.TextTrimming = TextTrimming.CharacterEllipsis;
                name.VerticalAlignment = VerticalAlignment.Center;
                row.Children.Add(name);
                var when = Ui.Text(Relative(summary.Updated), 12, null, Ui.Tertiary);
                when.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(when, 1);
                row.Children.Add(when);

                var face = new Border { CornerRadius = new CornerRadius(12), Child = row };
                var button = new PlainButton(false) { Content = face, HorizontalAlignment = HorizontalAlignment.Stretch };
                // The open chat keeps a 0.1 fill whether or not it is hovered. Other rows get 0.06
                // only while hovered.
                button.Draw = (hovering, _, _) =>
                    face.Background = Ui.Brush(Ui.White(id == chat.Id ? 0.1 : hovering ? 0.06 : 0));
                button.Click += (_, _) =>
                {
                    flyout.Hide();
                    // Clicking the chat that is already open just closes the flyout. A chat that
                    // fails to load also leaves the current chat untouched. Only a successful load
                    // replaces the chat and clears the draft.
                    if (id != chat.Id && AIChatArchive.Load(id) is { } saved)
                    {
                        chat.Open(saved);
                        field.Text = "";
                    }
                };
                list.Children.Add(button);
            }

            // Delete is offered only when the open chat appears in the full archive list, not just
            // the 25 shown, so a chat that was never archived gets no delete row.
            if (recents.Any(s => s.Id == chat.Id))
            {
                var divider = new Rectangle { Height = 1 };
                divider.Fill = Ui.Brush(Ui.White(0.1));
                divider.Margin = new Thickness(8, 6, 8, 6);
                list.Children.Add(divider);

                var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Padding = new Thickness(8, 8, 8, 8) };
                content.Children.Add(ObdevelIcons.View(ObdevelIcon.Trash, 16, Ui.Brush(Ui.Red), ObdevelIconBadge.None, null, 1.5));
                content.Children.Add(Ui.Text("Delete This Chat", 13, null, Ui.Red));
                var face = new Border { CornerRadius = new CornerRadius(12), Child = content };
                var delete = new PlainButton(false) { Content = face, HorizontalAlignment = HorizontalAlignment.Stretch };
                delete.Draw = (hovering, _, _) => face.Background = Ui.Brush(Ui.White(hovering ? 0.06 : 0));
                delete.Click += (_, _) =>
                {
                    flyout.Hide();
                    // The archive entry is removed first, then the chat is reset with false,
                    // unlike NewChat, which passes true. The draft is cleared and focus returns to
                    // the field.
                    AIChatArchive.Delete(chat.Id);
                    chat.Reset(false);
                    field.Text = "";
                    field.Focus(FocusState.Programmatic);
                };
                list.Children.Add(delete);
            }
            flyout.Content = list;
        };
        flyout.FlyoutPresenterStyle = PresenterStyle();
        return flyout;
    }

    /// <summary>
    /// The padding is 6 and the corner radius 18 to match the rounded rows. The 420 maximum width
    /// leaves room for the 340-wide list plus its padding.
    /// </summary>
    static Style PresenterStyle()
    {
        var style = new Style(typeof(FlyoutPresenter));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6)));
        style.Setters.Add(new Setter(Control.CornerRadiusProperty, new CornerRadius(18)));
        style.Setters.Add(new Setter(FrameworkElement.MaxWidthProperty, 420d));
        style.Setters.Add(new Setter(Control.BackgroundProperty,
            Ui.Brush(Ui.Pick(Color.FromArgb(255, 42, 42, 44), Color.FromArgb(255, 255, 255, 255)))));
        return style;
    }

    /// <summary>Today's time, "Yesterday", or a short date.</summary>
    static string Relative(DateTimeOffset date)
    {
        // The date is converted to local time first, so "today" and "yesterday" follow the user's
        // own calendar. A time from earlier today shows as the culture's short time, yesterday
        // shows the word, and anything older shows month and day with no year.
        var local = date.LocalDateTime;
        if (local.Date == DateTime.Today) return local.ToString("t", CultureInfo.CurrentCulture);
        if (local.Date == DateTime.Today.AddDays(-1)) return "Yesterday";
        return local.ToString("MMM d", CultureInfo.CurrentCulture);
    }

    static Guid? StartingScope()
    {
        // Null means the chat has no account scope. That happens when the setting is off, when
        // ViewedAccount is unset, or when it returns null.
        if (!AskAISettings.SearchesViewedAccount) return null;
        return ViewedAccount?.Invoke();
    }

    void NewChat()
    {
        // The scope is recomputed before the reset, so the new chat starts scoped to whichever
        // account is viewed now.
        accountScope = StartingScope();
        chat.Reset(true);
        field.Text = "";
        field.Focus(FocusState.Programmatic);
    }

    FrameworkElement GreetingLogo(double size)
    {
        // A provider with no logo string falls back to the AIRing view.
        string logo = AIProviders.Logo(Provider);
        if (logo == null) return new AIRing(false, size);
        return AIChrome.Logo(logo, size, Ui.Primary);
    }

    FrameworkElement Greeting()
    {
        // The panel layout uses tighter spacing, a smaller margin and smaller sizes than the full
        // view.
        var row = new Grid { ColumnSpacing = isPanel ? 10 : 12 };
        row.Margin = new Thickness(0, 0, 0, isPanel ? 12 : 22);
        row.HorizontalAlignment = HorizontalAlignment.Left;
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var logo = GreetingLogo(isPanel ? 22 : 26);
        logo.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(logo);
        // When the greeting setting is off, the fixed "Ask AI" label is shown instead. Wrapping is
        // capped at two lines.
        var text = Ui.Text(AskAISettings.ShowsGreeting ? GreetingText() : "Ask AI", isPanel ? 24 : 30,
            FontWeights.Normal, null, new FontFamily("Georgia"));
        text.VerticalAlignment = VerticalAlignment.Center;
        text.TextWrapping = TextWrapping.Wrap;
        text.MaxLines = 2;
        Grid.SetColumn(text, 1);
        row.Children.Add(text);
        return row;
    }

    /// <summary>A greeting for the time of day, with the first name found on a sent message.</summary>
    static string GreetingText()
    {
        // Hours 5–11 give morning, 12–16 afternoon, and every other hour, including 0–4, evening.
        // For example, hour 4 gives "Good evening".
        int hour = DateTime.Now.Hour;
        string greeting = hour >= 5 && hour < 12 ? "Good morning"
            : hour >= 12 && hour < 17 ? "Good afternoon"
            : "Good evening";
        string name = null;
        // Accounts are scanned in order, and accounts without a Sent mailbox are skipped. The
        // first non-blank sender name found in a Sent mailbox ends the search.
        foreach (var account in AccountStore.Shared.Accounts)
        {
            var sent = MailboxStore.Shared.Mailboxes(account.Id).FirstOrDefault(m => m.Role == MailboxRole.Sent);
            if (sent is not null)
                name = MessageStore.Shared.Messages(account.Id, sent.Path)
                    .Select(m => m.From.Name)
                    .FirstOrDefault(n => !string.IsNullOrWhiteSpace(n));
            if (name != null) break;
        }
        // Only the first space-separated word is kept, so " First Last " becomes "First". With no
        // name found, the greeting has no name.
        string first = name?.Trim().Split(' ').FirstOrDefault();
        return string.IsNullOrEmpty(first) ? greeting : greeting + ", " + first;
    }

    FrameworkElement Starters()
    {
        var list = new StackPanel();
        // Each starter is shown unless its own setting key is false; a missing setting counts as
        // shown.
        foreach (var starter in AllStarters.Where(s => AppSettings.GetBool(AskAISettings.ShowsStarterKey(s.Key), true)))
        {
            var icon = MailTopBar.Stroked(starter.Icon, 13, Ui.Brush(starter.Tint));
            icon.Width = 16;
            icon.VerticalAlignment = VerticalAlignment.Center;
            var title = Ui.Text(starter.Title, 13, null, Ui.Secondary);
            title.VerticalAlignment = VerticalAlignment.Center;
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Padding = new Thickness(16, 0, 16, 0), Height = 32 };
            row.Children.Add(icon);
            row.Children.Add(title);
            var face = new Border { CornerRadius = new CornerRadius(8), Child = row };
            var button = new PlainButton(true) { Content = face, HorizontalAlignment = HorizontalAlignment.Stretch };
            button.Draw = (hovering, _, enabled) =>
            {
                face.Background = Ui.Brush(Ui.White(hovering ? 0.05 : 0));
                title.Foreground = Ui.Brush(hovering ? Ui.Primary : Ui.Secondary);
                face.Opacity = enabled ? 1 : 0.45;
            };
            // The prompt is copied to a local so each button's closure sends its own starter.
            string prompt = starter.Prompt;
            button.Click += (_, _) => Send(prompt, null);
            // When the provider needs a key, the starters are disabled and the Draw callback dims
            // them to 45%.
            button.IsEnabled = !NeedsKey(Provider);
            ToolTipService.SetToolTip(button, starter.Prompt);
            list.Children.Add(button);
        }
        return list;
    }

    void DrawProblem()
    {
        // A null problem removes the notice entirely.
        var problem = AISettings.Problem(Provider, "chat");
        problemHost.Content = problem == null
            ? null
            : new Border { Padding = new Thickness(4, 0, 4, 0), Child = AISummaryBox.ProblemView(problem, 13) };
    }

    /// <summary>
    /// True only while a question is waiting and the field holds non-blank text.
    /// </summary>
    bool AnswersQuestion => chat.WaitingQuestion != null && @field.Text.Trim().Length > 0;

    bool CanSend
    {
        get
        {
            // Blank text with no attached files never sends.
            if (@field.Text.Trim().Length == 0 && files.Count == 0) return false;
            // Without a provider problem, any content can be sent. With a problem, only a parsed
            // command or an answer to a waiting question gets through. For example, plain "hello"
            // with no waiting question returns false.
            return AISettings.Problem(Provider, "chat") == null
                || AIChat.Command.Parse(@field.Text) != null
                || AnswersQuestion;
        }
    }
}
