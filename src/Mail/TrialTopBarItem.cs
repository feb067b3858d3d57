namespace Obdevel.Mail;

using System;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

/// One item in the mail reading pane's right cluster at the window's top-right: clock + "Trial
/// ends in" + the "HH:MM:SS" countdown, behind a tap-to-open purchase flyout, then the separate
/// Buy for $4.99 button. Hidden outside the trial, Buy button included (this item is collapsed
/// whenever `IsInTrial` is false). A one-second timer keeps the countdown ticking.
internal sealed class TrialTopBarItem : UserControl {
    public event EventHandler? Changed;

    /// Compact drops the "Trial ends in" caption so the whole cluster (this item + Buy for $4.99)
    /// still fits the reading pane's half of the toolbar on a narrow window.
    public bool IsCompact {
        get => isCompact;
        set {
            if (isCompact == value) return;
            isCompact = value;
            Draw();
        }
    }

    private bool isCompact;

    private readonly StackPanel row = new() {
        Orientation = Orientation.Horizontal,
        Spacing = 6,
        VerticalAlignment = VerticalAlignment.Center,
    };
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Draw replaces this with a fresh block on every rebuild, because the old one leaves the tree
    /// when the row is cleared.
    /// </summary>
    private TextBlock countdown = NewCountdown();

    public TrialTopBarItem() {
        IsTabStop = false;
        Content = row;
        timer.Tick += (_, _) => Tick();
        // The license subscription and the one-second timer run only while the item is loaded.
        Loaded += (_, _) => {
            LicenseManager.Shared.Changed += OnLicenseChanged;
            timer.Start();
            Draw();
        };
        Unloaded += (_, _) => {
            LicenseManager.Shared.Changed -= OnLicenseChanged;
            timer.Stop();
        };
        Draw();
    }

    /// The countdown's text run; `Tick` sets its text and color every second rather than
    /// rebuilding it.
    private static TextBlock NewCountdown() =>
        Ui.Text("", 12, FontWeights.Medium, Ui.Primary, new FontFamily("Segoe UI Variable Text, Segoe UI"));

    /// <summary>
    /// License changes may come from another thread, so the rebuild is marshalled to the
    /// dispatcher.
    /// </summary>
    private void OnLicenseChanged(object? sender, EventArgs e) =>
        DispatcherQueue.TryEnqueue(Draw);

    private void Draw() {
        row.Children.Clear();
        var license = LicenseManager.Shared;
        // The item is hidden unless the trial is active and has an end time. This collapses the
        // Buy button as well.
        if (!license.IsInTrial || license.TrialEnds is not { } end) {
            Visibility = Visibility.Collapsed;
            Changed?.Invoke(this, EventArgs.Empty);
            return;
        }
        Visibility = Visibility.Visible;

        var inner = new StackPanel {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            VerticalAlignment = VerticalAlignment.Center,
        };
        inner.Children.Add(Centered(ObdevelIcons.View(ObdevelIcon.Clock, 12, Ui.Brush(Ui.White(0.6)), ObdevelIconBadge.None, null, 1.5)));

        var label = Ui.Text("Trial ends in", 12, FontWeights.Medium, Ui.White(0.6));
        // The label is still created in compact mode because the hover handler recolors it. It is
        // simply not added to the row.
        if (!isCompact) inner.Children.Add(Centered(label));

        countdown = NewCountdown();
        inner.Children.Add(Centered(countdown));

        var pill = new Border {
            Height = 26, Padding = new Thickness(8, 0, 8, 0), CornerRadius = new CornerRadius(7),
            Child = inner,
        };
        var button = new PlainButton(false) { Content = pill, VerticalAlignment = VerticalAlignment.Center };
        button.Draw = (hovering, _, _) => {
            pill.Background = Ui.Brush(Ui.White(hovering ? 0.06 : 0));
            label.Foreground = Ui.Brush(Ui.White(hovering ? 0.85 : 0.6));
        };

        var details = new StackPanel { Spacing = 10, Width = 232 };
        details.Children.Add(Ui.Text("One-time purchase. No subscription.", 13.5, FontWeights.SemiBold));
        // This 32-high Buy button sits inside the flyout and is separate from the 26-high one in
        // the row.
        var buy = BuyButton(32);
        buy.HorizontalAlignment = HorizontalAlignment.Stretch;
        details.Children.Add(buy);

        var flyout = new Flyout { Content = details };
        button.Flyout = flyout;
        ToolTipService.SetToolTip(button, "About the trial");
        row.Children.Add(button);

        row.Children.Add(BuyButton(26));
        // Fills the countdown immediately instead of leaving it blank until the first timer tick.
        Tick();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void Tick() {
        if (LicenseManager.Shared.TrialEnds is not { } end) return;
        // The remaining time is clamped at zero, so a passed end time shows 00:00:00. Example:
        // 90061 s gives d=1 and shows "1d 01:01:01".
        var left = (int)Math.Max(0, (end - DateTimeOffset.Now).TotalSeconds);
        var d = left / 86400;
        var hms = $"{(left / 3600) % 24:00}:{(left / 60) % 60:00}:{left % 60:00}";
        countdown.Text = d > 0 ? $"{d}d {hms}" : hms;
        // Under one day left, the countdown turns orange.
        countdown.Foreground = Ui.Brush(d > 0 ? Ui.Primary : Windows.UI.Color.FromArgb(0xFF, 0xFF, 0x9F, 0x0A));
        if (left == 0) Draw(); // trial ended while open -> redraw
    }

    /// The pill that opens the purchase page.
    private static PlainButton BuyButton(double height) {
        var ink = Look.MainButtonInk;
        // Buttons shorter than 30 use 12-point text, so the row's 26-high button uses 12 and the
        // flyout's 32-high button uses 13.
        var label = Ui.Text("Buy for $4.99", height < 30 ? 12 : 13, FontWeights.SemiBold, ink);
        var pill = new Border {
            Height = height, Padding = new Thickness(12, 0, 12, 0), CornerRadius = new CornerRadius(height / 2),
            Child = Centered(label),
        };

        var button = new PlainButton(false) {
            Content = pill, VerticalAlignment = VerticalAlignment.Center,
            Draw = (hovering, pressed, _) =>
                pill.Background = Ui.Brush(Look.MainButtonFillAt(pressed ? 0.8 : hovering ? 0.9 : 1)),
        };
        button.Click += (_, _) => Ui.Open(LicenseManager.PurchaseUrl);
        ToolTipService.SetToolTip(button, "Buy a lifetime license for $4.99.");
        AutomationProperties.SetName(button, "Buy for $4.99");
        return button;
    }

    private static FrameworkElement Centered(FrameworkElement element) {
        element.VerticalAlignment = VerticalAlignment.Center;
        element.HorizontalAlignment = HorizontalAlignment.Center;
        return element;
    }
}
