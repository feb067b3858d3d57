/*
 * AISummaryBox shows a MessageSummarizer's progress in a rounded panel made of a heading mark, a
 * title and a content slot. It listens to the summarizer's Changed event, posts each change to the
 * UI dispatcher, and redraws through Draw. Draw swaps the slot between placeholder lines, the
 * summary text, a problem view and an error with a retry link. ShimmerLines is that placeholder:
 * three gradient bars whose storyboard runs only while the control is loaded. ProblemView and Link
 * are public static helpers that build problem text and accent-text buttons leading into settings,
 * and Draw uses both.
 */
using System.Runtime.InteropServices;
using Obdevel.Controls;
using Obdevel.Onboarding;
using Obdevel.Platform.AI;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.UI;
using HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment;
using VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment;

namespace Obdevel.Mail;

/// A message's summary loaded after the message itself: animated border lines while loading.
sealed class AISummaryBox : UserControl
{
    public AISummaryBox(MessageSummarizer summarizer, Action retry)
    {
        this.summarizer = summarizer;
        this.retry = retry;
        IsTabStop = false; // The list's keyboard navigation reaches one focusable per row.

        var headings = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 9 };
        mark.VerticalAlignment = VerticalAlignment.Center;
        title.VerticalAlignment = VerticalAlignment.Center;
        headings.Children.Add(mark);
        headings.Children.Add(title);
        stack.Children.Add(headings);
        stack.Children.Add(content);
        root.CornerRadius = new(16);
        root.Background = Ui.Brush(NotificationPreview.Mix(MessageList.Background, Ui.White(1), 0.05));
        root.Children.Add(stack);
        root.Children.Add(border);
        Content = root;

        // Attached only while it is in the tree: a detached box needs no redrawing, and a model
        // thread producing summaries would otherwise refresh an invisible control.
        summarizer.Changed += OnChanged;
        Unloaded += (_, _) => summarizer.Changed -= OnChanged;
        // Removing before adding leaves exactly one subscription. The constructor has already
        // subscribed when the first Loaded fires, and a reload after Unloaded would otherwise miss
        // changes. Draw then catches up on any state changes made while the box was detached.
        Loaded += (_, _) =>
        {
            summarizer.Changed -= OnChanged;
            summarizer.Changed += OnChanged;
            Draw();
        };
        // This fills the box before it is ever loaded, so the fade-in starts from the current
        // state rather than an empty slot.
        Draw();
        Ui.FadeIn(this, 0.35);
    }

    // `summarizer.Changed` fires on the model's thread.
    void OnChanged(object? sender, EventArgs e) => DispatcherQueue.TryEnqueue(Draw);

    void Draw()
    {
        var state = summarizer.State;
        bool working = summarizer.IsWorking; // Including a retry, which keeps the old summary up.
        if (mark.Turns != working) mark.Turns = working;
        border.IsAnimating = working;

        // The title follows the state, not IsWorking, so a retry that keeps the old summary up
        // still reads "Summary" while the mark turns.
        title.Text = state is MessageSummarizer.SummaryState.Working ? "Summarising…" : "Summary";

        switch (state)
        {
            case MessageSummarizer.SummaryState.Working:
                // Clearing shownText makes the next summary arrival build a fresh block and fade
                // it in.
                shownText = null;
                if (content.Content is ShimmerLines) break; // Already showing the lines.
                content.Content = new ShimmerLines();
                break;
            case MessageSummarizer.SummaryState.Summary { Text: var text }:
                // Text already on screen is replaced in place; only its first arrival fades in.
                if (content.Content is TextBlock body && shownText != null)
                {
                    body.Text = text.Length == 0 ? " " : text;
                }
                else
                {
                    // This branch runs when no summary is showing yet or the slot holds something
                    // else, such as the shimmer lines or a problem panel. In both cases a new
                    // block replaces it with a fade.
                    var summaryBody = Body(text.Length == 0 ? " " : text);
                    content.Content = summaryBody;
                    Ui.FadeIn(summaryBody, 0.55);
                }
                // Trace: Working clears shownText, so Summary "A" fades in. A later Summary "B"
                // finds the TextBlock with shownText set and only swaps its text.
                shownText = text;
                break;
            case MessageSummarizer.SummaryState.Unavailable { Problem: var problem }:
                shownText = null;
                content.Content = ProblemView(problem, 13.5);
                break;
            case MessageSummarizer.SummaryState.Failed { Message: var message }:
                shownText = null;
                // The failure panel is rebuilt on every Draw, and its Try Again link calls the
                // retry action passed to the constructor.
                var retryPanel = new StackPanel { Spacing = 8 };
                retryPanel.Children.Add(Body(message, Ui.Secondary));
                retryPanel.Children.Add(Link("Try Again", null, retry));
                content.Content = retryPanel;
                break;
            default:
                // Any other state leaves the slot empty.
                content.Content = null;
                break;
        }
    }

    /// The exact text on screen, whose arrival starts the fade-in.
    string? shownText;

    /// A summary's body text.
    static TextBlock Body(string text, Color? color = null)
    {
        // BlockLineHeight with a fixed 19.2 height gives every wrapped line the same spacing
        // whatever glyphs it holds.
        var block = Ui.Text(text, 13.5, color: color);
        block.TextWrapping = TextWrapping.Wrap;
        block.IsTextSelectionEnabled = true;
        block.LineHeight = 19.2;
        block.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
        return block;
    }

    /// A problem's own words, with a route into settings when the problem has one.
    public static FrameworkElement ProblemView(AIProblem problem, double size = 13.5)
    {
        var panel = new StackPanel { Spacing = 8 };
        var message = Ui.Text(problem.Message, size, color: Ui.Secondary);
        message.TextWrapping = TextWrapping.Wrap;
        panel.Children.Add(message);
        if (problem.OpensAISettings)
        {
            // With Gemini chosen and no Gemini key stored, the link offers free setup; otherwise
            // it opens the AI providers settings. This is decided once when the panel is built,
            // not at click time.
            bool free = AISettings.Provider == AIProvider.Gemini
                        && AISettings.ApiKey(AIProvider.Gemini) == null;
            // The variable is declared first so the click handler can reach the button's XamlRoot.
            // The handler runs only on click, after the assignment.
            PlainButton? link = null;
            link = Link(free ? "Set Up Free AI" : "Open AI Settings",
                        "✦",
                        () =>
            {
                if (free)
                {
                    Controls.GeminiSetup.Show(link!.XamlRoot);
                    return;
                }
                Settings.SettingsWindow.Show(Settings.SettingsSection.AiProviders);
            }, size);
            panel.Children.Add(link);
        }
        return panel;
    }

    /// A route into settings, drawn as accent text.
    public static PlainButton Link(string title, string? symbol, Action action, double size = 13.5)
    {
        var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        if (symbol != null)
        {
            line.Children.Add(Ui.Text(symbol, size, color: Ui.Accent));
        }
        line.Children.Add(Ui.Text(title, size, color: Ui.Accent));
        // Hovering dims the text to 80% opacity; the callback's other two arguments are ignored.
        var button = new PlainButton(true) { Content = line, HorizontalAlignment = HorizontalAlignment.Left,
            Draw = (hover, _, _) => line.Opacity = hover ? 0.8 : 1 };
        button.Click += (_, _) => action();
        // The automation name is the title alone, so assistive tools announce the words without
        // the optional symbol.
        AutomationProperties.SetName(button, title);
        return button;
    }

    readonly MessageSummarizer summarizer;
    readonly Action retry;
    readonly Grid root = new();
    /// <summary>
    /// The border's radius of 16 matches the root grid's corner radius.
    /// </summary>
    readonly AIBorder border = new(16, false);
    readonly StackPanel stack = new() { Spacing = 10, Padding = new(16) };
    readonly AIMark mark = new(false, 15);
    readonly TextBlock title = Ui.Text("", 13, FontWeights.SemiBold);
    readonly ContentControl content = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch,
        IsTabStop = false };
}

/// The summary's loading state: three gradient bars sweeping left to right, each delayed a
/// little behind the last with the varying widths of a line of text.
sealed class ShimmerLines : UserControl
{
    /// <summary>
    /// Each row is a two-column grid whose first column holds a rounded bar with a faint base fill.
    /// A gradient rectangle overlays the bar, and its highlight band is slid across by a translate
    /// transform.
    /// </summary>
    public ShimmerLines()
    {
        IsTabStop = false;
        var stack = new StackPanel { Spacing = 9, Padding = new(0, 3, 0, 3) };
        // These are the bar widths as fractions of the row: full, 92% and 58%.
        double[] fractions = [1, 0.92, 0.58];
        var storyboard = new Storyboard();
        for (int i = 0; i < fractions.Length; i++)
        {
            double fraction = fractions[i];
            var line = new Grid { Height = 10 };
            line.ColumnDefinitions.Add(new() { Width = new(fraction, GridUnitType.Star) });
            // For 0.58 the columns are 0.58* and 0.4201*, so the bar takes 58% of the width. The
            // 0.0001 keeps the second column's weight above zero for the full-width row.
            line.ColumnDefinitions.Add(new() { Width = new(1 - fraction + 0.0001, GridUnitType.Star) });
            var sweep = new TranslateTransform();
            var gradient = new LinearGradientBrush
            {
                StartPoint = new(0, 0.5), EndPoint = new(1, 0.5), RelativeTransform = sweep,
                GradientStops =
                {
                    new() { Color = Colors.Transparent, Offset = 0.275 },
                    new() { Color = Ui.White(0.12), Offset = 0.5 },
                    new() { Color = Colors.Transparent, Offset = 0.725 },
                },
            };
            line.Children.Add(new Grid { CornerRadius = new(5), Background = Ui.Brush(Ui.White(0.07)),
                Children = { new Rectangle { Fill = gradient } } });
            stack.Children.Add(line);

            // Under reduced motion no animation is added, so the storyboard stays empty and the
            // bars are static.
            if (!Motion.ReducesMotion)
            {
                var animation = new DoubleAnimation
                {
                    From = -0.8 - i * 0.08, To = 0.8 - i * 0.08, Duration = TimeSpan.FromSeconds(1.4),
                    RepeatBehavior = RepeatBehavior.Forever, EnableDependentAnimation = true,
                };
                Storyboard.SetTarget(animation, sweep);
                Storyboard.SetTargetProperty(animation, "X");
                storyboard.Children.Add(animation);
            }
        }
        Content = stack;
        // The animation runs only while the control is in the tree and stops when it leaves.
        Loaded += (_, _) => storyboard.Begin();
        Unloaded += (_, _) => storyboard.Stop();
    }
}
