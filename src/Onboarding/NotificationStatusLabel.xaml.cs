/*
 * Shows a one-line notification status built from the shared NotificationPermission, and redraws
 * it whenever that object's Changed event fires while the control is loaded. Line() maps the
 * current status to a key plus a newly built element. Show() compares that key with the one on
 * screen, so an unchanged state builds nothing new. A new line is added to the host Grid over the
 * old one: when animated, the two crossfade over 0.25 seconds and the old line is removed once its
 * fade finishes.
 */
#nullable enable

using System;
using Obdevel.Controls;
using Obdevel.Platform;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using Windows.UI.Text;

namespace Obdevel.Onboarding;

/// <summary>
/// The small status line reflecting the notification permission and letting
/// you send a test. It crossfades between its states rather than jumping.
/// </summary>
public sealed partial class NotificationStatusLabel : UserControl
{
    /// <summary>
    /// Text and glyph colour for the Allowed lines, the ones that carry a link.
    /// </summary>
    static readonly Color Lavender = Color.FromArgb(255, 194, 204, 245);

    // Fluent glyphs.
    const string CheckmarkCircleFill = "\uEC61";
    const string PaperplaneFill = "\uE725";
    const string BellSlash = "\uE7ED";
    const string Gear = "\uE713";

    /// <summary>
    /// Subscribed in Loaded and unsubscribed in Unloaded, so the shared object holds no handler for
    /// this control while it is out of the tree.
    /// </summary>
    readonly NotificationPermission notifications = NotificationPermission.Shared;
    /// <summary>
    /// Grid children share one cell, which lets the outgoing and incoming lines overlap during a
    /// crossfade at one fixed height.
    /// </summary>
    readonly Grid host = new() { Height = 16 };
    /// <summary>
    /// Starts null, so the first Show always renders a line.
    /// </summary>
    string? shownKey;
    UIElement? shown;

    public NotificationStatusLabel()
    {
        IsTabStop = false;
        HorizontalAlignment = HorizontalAlignment.Center;
        Content = host;
        Show(animated: false);
        Loaded += (_, _) =>
        {
            notifications.Changed += OnChanged;
            // The status may have changed while the control was unloaded; when it hasn't, the key
            // check makes this a no-op.
            Show(animated: false);
        };
        Unloaded += (_, _) => notifications.Changed -= OnChanged;
    }

    void OnChanged(object? sender, EventArgs e) => Show(animated: true);

    /// <summary>Swap in the line for the current state, crossfading against the old one.</summary>
    void Show(bool animated)
    {
        var (key, element) = Line();
        // Keys include the sender for sent lines, so "sent:a@x" replaced by "sent:b@x" still
        // swaps, while a repeat of the same state does not.
        if (key == shownKey) return;
        shownKey = key;

        UIElement? old = shown;
        shown = element;
        host.Children.Add(element);

        // First display, or a non-animated call, swaps at once with no fade.
        if (!animated || old is null)
        {
            if (old is not null) host.Children.Remove(old);
            return;
        }

        // The fading line may hold a link button; this keeps it from taking clicks during the
        // fade.
        old.IsHitTestVisible = false;
        var fadeIn = Motion.VisualOf(element);
        var compositor = fadeIn.Compositor;
        fadeIn.Opacity = 0;
        fadeIn.StartAnimation("Opacity", Motion.SmoothScalar(compositor, 1, duration: 0.25));

        // A scoped batch tracks only animations started before End, here just the fade-out, so
        // Completed waits for that fade alone.
        var batch = compositor.CreateScopedBatch(CompositionBatchTypes.Animation);
        Motion.VisualOf(old).StartAnimation("Opacity", Motion.SmoothScalar(compositor, 0, duration: 0.25));
        batch.End();
        // Removal is posted to the control's dispatcher queue rather than done inside the batch's
        // event handler.
        batch.Completed += (_, _) => DispatcherQueue.TryEnqueue(() => host.Children.Remove(old));
    }

    (string Key, UIElement Element) Line()
    {
        const string appName = OnboardingPage.AppName;
        switch (notifications.Status)
        {
            case NotificationPermission.PermissionStatus.Allowed:
                // After a successful test, the line names the sender, so the
                // tap isn't just thin air.
                if (notifications.LastTestSender is { } sender)
                {
                    return ("sent:" + sender,
                        WithLink(PaperplaneFill, $"Sent a test email from {sender}", "Send another"));
                }
                return ("on", WithLink(CheckmarkCircleFill, "Email notifications are on",
                    "Send test notification"));
            case NotificationPermission.PermissionStatus.Denied:
                return ("off", Label(BellSlash, $"Email notifications are off. Turn them on in Settings.",
                    White(0.6)));
            // NotDetermined shows the waiting line only while IsWaitingForSettings is set;
            // otherwise it falls through to the default line.
            case NotificationPermission.PermissionStatus.NotDetermined when notifications.IsWaitingForSettings:
                return ("waiting", Label(Gear, $"In Settings, turn on notifications for {appName}, then come back",
                    White(0.7)));
            default:
                return ("ask", Label(Gear, "You can change this anytime in Settings", White(0.45)));
        }
    }

    /// <summary>One line: a Fluent glyph, then the text.</summary>
    static StackPanel Label(string glyph, string text, Brush foreground)
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        row.Children.Add(new FontIcon
        {
            Glyph = glyph,
            FontFamily = (FontFamily)Application.Current.Resources["SymbolThemeFontFamily"],
            FontSize = 11,
            Foreground = foreground,
            VerticalAlignment = VerticalAlignment.Center,
            // Live text scaling must not blow a fixed-size glyph up.
            IsTextScaleFactorEnabled = false,
        });
        row.Children.Add(new TextBlock
        {
            Text = text,
            FontFamily = (FontFamily)Application.Current.Resources["ObdevelTextFont"],
            FontSize = 11,
            FontWeight = FontWeights.Medium,
            Foreground = foreground,
            VerticalAlignment = VerticalAlignment.Center,
            IsTextScaleFactorEnabled = false,
        });
        return row;
    }

    /// <summary>A label with a link after it that underlines on hover and sends a test notification.</summary>
    StackPanel WithLink(string glyph, string text, string link)
    {
        // Glyph and text are both Lavender; the link's colours come from InlineLinkButtonStyle.
        var row = Label(glyph, text, new SolidColorBrush(Lavender));
        row.Children.Add(new TextBlock
        {
            Text = "·",
            FontFamily = (FontFamily)Application.Current.Resources["ObdevelTextFont"],
            FontSize = 11,
            FontWeight = FontWeights.Medium,
            Foreground = White(0.3),
            VerticalAlignment = VerticalAlignment.Center,
            IsTextScaleFactorEnabled = false,
        });

        var label = new TextBlock { Text = link };
        var button = new HandCursorButton
        {
            Style = (Style)Application.Current.Resources["InlineLinkButtonStyle"],
            Content = label,
            VerticalAlignment = VerticalAlignment.Center,
        };
        button.PointerEntered += (_, _) => label.TextDecorations = TextDecorations.Underline;
        button.PointerExited += (_, _) => label.TextDecorations = TextDecorations.None;
        // The click only asks for a test; the shown text changes only when Changed fires and Show
        // reads the new status.
        button.Click += (_, _) => notifications.SendTestNotification();
        row.Children.Add(button);
        return row;
    }

    /// <summary>
    /// Opacity scales the alpha byte, so 0.6 gives round(153.0) = 153, and 0.45 gives round(114.75)
    /// = 115.
    /// </summary>
    static SolidColorBrush White(double opacity) =>
        new(Color.FromArgb((byte)Math.Round(255 * opacity), 255, 255, 255));
}
