/*
 * Builds the onboarding license key input as a vertical stack: a fixed-size framed row holding a
 * glyph, the text box with an overlaid placeholder, and an activation spinner, followed by a
 * fixed-height status row underneath. The owner pushes `LicenseManager` state in through `Update`,
 * which enables or disables input, toggles the spinner, recolors the frame, rebuilds the status
 * row, and shakes the box when the failure count grows. Focus changes recolor the frame from
 * `LicenseManager.Shared` directly. Typing updates the placeholder and raises `KeyChanged`, and
 * the owner reads the text back through `Key`.
 */
using Obdevel.Controls;
using Obdevel.Platform;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Windows.UI;

namespace Obdevel.Onboarding;

/// <summary>The license key box: a framed field with a key glyph, the input, and a status row
/// that swaps between the spinner, a Buy link, and an error without resizing the window.</summary>
internal sealed class LicenseKeyField : StackPanel
{
    /// <summary>
    /// Raised on every text change, after the placeholder's visibility has been updated, with no
    /// debouncing.
    /// </summary>
    public event EventHandler KeyChanged;
    public string Key => input.Text;

    /// <summary>
    /// Looked up once, when the type is first used, so the application resources must already
    /// contain this key by then.
    /// </summary>
    private static readonly FontFamily TextFont =
        (FontFamily)Microsoft.UI.Xaml.Application.Current.Resources["ObdevelTextFont"];
    private static readonly Color ErrorBorder = Color.FromArgb(0x99, 0xFF, 0x8C, 0x80);
    private static readonly Color ErrorText = Color.FromArgb(0xFF, 0xFF, 0x9E, 0x94);

    private readonly Grid box = new() { Width = 320, Height = 36 };
    private readonly Border frame;
    private readonly TextBox input;
    private readonly TextBlock placeholder;
    private readonly Grid status = new() { Height = 16 };
    private readonly ProgressRing spinner;
    /// <summary>
    /// The last `FailureCount` seen by `Update`, kept so that only an increase triggers a shake.
    /// </summary>
    private int failureCount;
    /// <summary>
    /// Identity of the status row's current content ("none", "buy" or "error:" plus the message).
    /// It stays null until the first `UpdateStatus`, so the first status appears without a fade.
    /// </summary>
    private string shownStatus;

    public LicenseKeyField()
    {
        Spacing = 10;
        HorizontalAlignment = HorizontalAlignment.Center;

        frame = new Border
        {
            CornerRadius = new CornerRadius(10),
            Background = new SolidColorBrush(Color.FromArgb(0x0F, 0xFF, 0xFF, 0xFF)),
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x1F, 0xFF, 0xFF, 0xFF))
        };
        box.Children.Add(frame);

        // The three columns are glyph (auto), input area (star) and spinner (auto), so the input
        // takes whatever width the glyph and spinner leave.
        var row = new Grid { Padding = new Thickness(12, 0, 12, 0), ColumnSpacing = 8 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var glyph = new FontIcon
        {
            Glyph = "\uE192",
            FontFamily = (FontFamily)Microsoft.UI.Xaml.Application.Current.Resources["SymbolThemeFontFamily"],
            FontSize = 11,
            Foreground = new SolidColorBrush(Color.FromArgb(0x66, 0xFF, 0xFF, 0xFF)),
            VerticalAlignment = VerticalAlignment.Center,
            IsTextScaleFactorEnabled = false
        };
        row.Children.Add(glyph);

        input = new TextBox
        {
            FontFamily = new FontFamily("Cascadia Mono, Consolas"),
            FontSize = 13,
            Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            MinHeight = 0,
            MinWidth = 0,
            VerticalAlignment = VerticalAlignment.Center,
            IsSpellCheckEnabled = false,
            IsTextPredictionEnabled = false,
            UseSystemFocusVisuals = false,
            IsTextScaleFactorEnabled = false,
            SelectionHighlightColor = new SolidColorBrush(Color.FromArgb(0xFF, 92, 115, 227))
        };
        // The following overrides set the text box's theme brushes locally for every pointer and
        // focus state. That keeps the text box's own background and border invisible, so the
        // surrounding frame Border alone shows the field's look.
        foreach (string key in new[]
                 { "TextControlBackground", "TextControlBackgroundPointerOver",
                   "TextControlBackgroundFocused", "TextControlBackgroundDisabled" })
            input.Resources[key] = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
        foreach (string key in new[]
                 { "TextControlBorderBrush", "TextControlBorderBrushPointerOver",
                   "TextControlBorderBrushFocused", "TextControlBorderBrushDisabled" })
            input.Resources[key] = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
        foreach (string key in new[]
                 { "TextControlForeground", "TextControlForegroundPointerOver", "TextControlForegroundFocused" })
            input.Resources[key] = new SolidColorBrush(Microsoft.UI.Colors.White);
        input.Resources["TextControlForegroundDisabled"] = new SolidColorBrush(Color.FromArgb(0x99, 0xFF, 0xFF, 0xFF));
        // Removes the focused border thickness so focusing the text box does not draw an extra
        // outline; the frame's border color signals focus instead.
        input.Resources["TextControlBorderThemeThicknessFocused"] = new Thickness(0);
        AutomationProperties.SetName(input, "License key");
        input.TextChanged += (_, _) =>
        {
            placeholder.Visibility = input.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            KeyChanged?.Invoke(this, EventArgs.Empty);
        };
        // `Update` is not called on focus changes, so both focus handlers recolor the frame from
        // the shared manager themselves.
        input.GotFocus += (_, _) => UpdateBorder(LicenseManager.Shared);
        input.LostFocus += (_, _) => UpdateBorder(LicenseManager.Shared);
        // Deferred to Loaded because the template's child elements exist in the visual tree only
        // once the control has been loaded.
        input.Loaded += (_, _) => HideClearButton(input);

        placeholder = new TextBlock
        {
            Text = "Paste your license key",
            FontFamily = TextFont,
            FontSize = 13,
            Foreground = new SolidColorBrush(Color.FromArgb(0x4D, 0xFF, 0xFF, 0xFF)),
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
            IsTextScaleFactorEnabled = false
        };
        // The input and the placeholder share one grid cell so the placeholder sits over the empty
        // text box. Its `IsHitTestVisible = false` lets clicks pass through to the input.
        var field = new Grid();
        field.Children.Add(input);
        field.Children.Add(placeholder);
        Grid.SetColumn(field, 1);
        row.Children.Add(field);

        // Starts collapsed and inactive. `Update` shows and spins it only while activation is in
        // progress.
        spinner = new ProgressRing
        {
            Width = 16,
            Height = 16,
            IsActive = false,
            Visibility = Visibility.Collapsed,
            Foreground = new SolidColorBrush(Color.FromArgb(0xCC, 0xFF, 0xFF, 0xFF))
        };
        Grid.SetColumn(spinner, 2);
        row.Children.Add(spinner);

        box.Children.Add(row);
        Children.Add(box);

        Children.Add(status);
    }

    /// <summary>Taps the field to start typing after the circle settles.</summary>
    public async void FocusSoon()
    {
        // Waits 700 ms, then focuses only if the control is still loaded and no license has been
        // granted meanwhile. Being async void, callers cannot await it.
        await Task.Delay(700);
        if (IsLoaded && LicenseManager.Shared.State != LicenseManager.LicenseState.Licensed)
            input.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// Applies a full license snapshot. Disabling input while activating blocks edits to the key
    /// mid-request.
    /// </summary>
    public void Update(LicenseManager license)
    {
        input.IsEnabled = !license.IsActivating;
        spinner.IsActive = license.IsActivating;
        spinner.Visibility = license.IsActivating ? Visibility.Visible : Visibility.Collapsed;
        UpdateBorder(license);
        UpdateStatus(license);

        // A rising count shakes the box, e.g. 0 to 1. A falling count, e.g. 2 to 0, only
        // resynchronizes the stored value without animating.
        if (license.FailureCount != failureCount)
        {
            bool wrong = license.FailureCount > failureCount;
            failureCount = license.FailureCount;
            if (wrong) Shake();
        }
    }

    private void UpdateBorder(LicenseManager license)
    {
        // An error message outranks focus. A focused field uses the circle color at alpha 0x99,
        // and an unfocused one falls back to the faint white default border.
        var color = license.ErrorMessage != null ? ErrorBorder
            : input.FocusState != FocusState.Unfocused
                ? LicensePageContent.CircleBottomColor with { A = 0x99 }
                : Color.FromArgb(0x1F, 0xFF, 0xFF, 0xFF);
        ((SolidColorBrush)frame.BorderBrush).Color = color;
    }

    private void UpdateStatus(LicenseManager license)
    {
        // "" is the buy prompt; "error:" keeps it from matching it.
        string token = license.ErrorMessage ?? (license.State != LicenseManager.LicenseState.Licensed ? "" : null);
        // Examples: licensed with no error gives "none", unlicensed with no error gives "buy", and
        // an error "Invalid key" gives "error:Invalid key". The prefix means an error message
        // reading "buy" still differs from the buy prompt.
        string shown = token == null ? "none" : token.Length == 0 ? "buy" : "error:" + token;
        // Returns early when the content would be the same, so repeated `Update` calls neither
        // rebuild the label nor replay its fade.
        if (shown == shownStatus) return;
        bool animate = shownStatus != null;
        shownStatus = shown;

        // The status grid's height is fixed at 16, so swapping or clearing its child does not
        // change the overall layout.
        status.Children.Clear();
        FrameworkElement label = null;
        if (license.ErrorMessage is { } message)
            label = new TextBlock
            {
                Text = message,
                FontFamily = TextFont,
                FontSize = 11,
                FontWeight = FontWeights.Medium,
                Foreground = new SolidColorBrush(ErrorText),
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                IsTextScaleFactorEnabled = false
            };
        else if (license.State != LicenseManager.LicenseState.Licensed)
            label = BuyLabel();
        // Licensed with no error leaves the row empty but still sized.
        if (label == null) return;

        status.Children.Add(label);
        if (animate)
        {
            // The new label's composition visual starts fully transparent, then a
            // `Motion.SmoothScalar` animation drives its Opacity.
            var visual = Motion.VisualOf(label);
            visual.Opacity = 0;
            visual.StartAnimation("Opacity",
                Motion.SmoothScalar(visual.Compositor, 1, 0.25));
        }
    }

    /// <summary>
    /// Builds a fresh row each time: an icon and a text block whose second inline is a hyperlink to
    /// `LicenseManager.PurchaseUrl`.
    /// </summary>
    private static FrameworkElement BuyLabel()
    {
        var stack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        stack.Children.Add(new FontIcon
        {
            Glyph = "\uE7BF",
            FontFamily = (FontFamily)Microsoft.UI.Xaml.Application.Current.Resources["SymbolThemeFontFamily"],
            FontSize = 11,
            Foreground = new SolidColorBrush(Color.FromArgb(0x80, 0xFF, 0xFF, 0xFF)),
            VerticalAlignment = VerticalAlignment.Center,
            IsTextScaleFactorEnabled = false
        });
        var text = new TextBlock
        {
            FontFamily = TextFont,
            FontSize = 11,
            FontWeight = FontWeights.Medium,
            Foreground = new SolidColorBrush(Color.FromArgb(0x80, 0xFF, 0xFF, 0xFF)),
            VerticalAlignment = VerticalAlignment.Center,
            IsTextScaleFactorEnabled = false
        };
        text.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = "No key yet? " });
        var link = new Microsoft.UI.Xaml.Documents.Hyperlink
        {
            NavigateUri = LicenseManager.PurchaseUrl,
            Foreground = new SolidColorBrush(LicensePageContent.CircleBottomColor),
            UnderlineStyle = Microsoft.UI.Xaml.Documents.UnderlineStyle.Single
        };
        link.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = "Buy one for $4.99" });
        text.Inlines.Add(link);
        stack.Children.Add(text);
        return stack;
    }

    /// <summary>
    /// Plays a horizontal wobble on the whole box's composition translation. It is skipped entirely
    /// when `Motion.ReducesMotion` is set.
    /// </summary>
    private void Shake()
    {
        if (Motion.ReducesMotion) return;
        var visual = Motion.TranslatableVisualOf(box);
        var animation = visual.Compositor.CreateVector3KeyFrameAnimation();
        (float dx, double seconds)[] steps =
        {
            (-10, 0.06), (9, 0.07), (-7, 0.07), (5, 0.07), (-2, 0.06), (0, 0.06)
        };
        // The step times sum to 0.39 s. Each keyframe's progress is its cumulative time over that
        // total, e.g. the first lands at 0.06/0.39 ≈ 0.154 with x = -10, and the last lands at
        // 1.0.
        double total = steps.Sum(s => s.seconds);
        double elapsed = 0;
        // Anchors the start at rest, and the final step's dx of 0 returns the box to rest.
        animation.InsertKeyFrame(0, Vector3.Zero);
        foreach (var (dx, seconds) in steps)
        {
            elapsed += seconds;
            animation.InsertKeyFrame((float)(elapsed / total), new Vector3(dx, 0, 0));
        }
        animation.Duration = TimeSpan.FromSeconds(total);
        visual.StartAnimation("Translation", animation);
    }

    /// <summary>Hides the TextBox's built-in clear (X) button so the field reads clean. The
    /// button's name area is part of its template, not exposed publicly.</summary>
    private static void HideClearButton(DependencyObject parent)
    {
        // Searches the template depth-first. A `return` after a match ends only the current child
        // list, so parent levels keep scanning their remaining siblings.
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            // The matched button is shrunk to zero width, made fully transparent and made to
            // ignore hit testing, rather than having its Visibility changed.
            if (child is FrameworkElement { Name: "DeleteButton" } deleteButton)
            {
                deleteButton.Width = 0;
                deleteButton.MaxWidth = 0;
                deleteButton.IsHitTestVisible = false;
                deleteButton.Opacity = 0;
                return;
            }
            HideClearButton(child);
        }
    }
}
