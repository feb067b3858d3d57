/*
 * Builds three pieces of the settings UI as WinUI elements: a toggle switch made from an ellipse
 * knob inside a rounded grid track, the panel for one mail account, and the license page. Each
 * builder creates its controls, wires handlers that write changes straight to AppSettings,
 * AccountStore or LicenseManager, and returns the composed element. Handlers keep their state in
 * captured locals: the switch's current value, the label box and the license key box. The license
 * page reads LicenseManager state while it is built, and after an activation it calls
 * window.Refresh().
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Win32;
using Obdevel.Mail;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Obdevel.Platform.Backups;
using Obdevel.Platform.AI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI;

namespace Obdevel.Settings;

// Every page the sidebar can show.
internal static partial class SettingsPages
{
    // A switch, as a row asks for one.
    private static FrameworkElement Switch(bool isOn, Action<bool> changed)
    {
        // isOn is only the starting value; the click handler flips this captured local, and Update
        // always draws from it.
        var on = isOn;
        // The knob sits right with a 2-pixel gap when on and left when off, inside a 42 by 24
        // track whose 12 radius gives it rounded ends.
        var knob = new Ellipse
        {
            Width = 20, Height = 20, Fill = new SolidColorBrush(Colors.White),
            HorizontalAlignment = on ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            Margin = on ? new(0, 0, 2, 0) : new(2, 0, 0, 0),
        };
        var track = new Grid
        {
            Width = 42, Height = 24, CornerRadius = new(12),
            Background = Ui.Brush(on ? Ui.Accent : Ui.White(0.2)),
            Children = { knob },
        };
        var button = new PlainButton(radius: 12, preferredWidth: 42) { Content = track };
        // Screen readers get the state as "On" or "Off", and Update keeps it in step after each
        // click.
        AutomationProperties.SetItemStatus(button, isOn ? "On" : "Off");
        button.HandCursor();
        void Update()
        {
            track.Background = Ui.Brush(on ? Ui.Accent : Ui.White(0.2));
            knob.HorizontalAlignment = on ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            knob.Margin = on ? new(0, 0, 2, 0) : new(2, 0, 0, 0);
            AutomationProperties.SetItemStatus(button, on ? "On" : "Off");
        }
        // Hover ignores its arguments and just redraws the current state.
        button.OnHover((_, _, _) => Update());
        // The value is flipped, redrawn, then reported, so a switch that starts off passes true to
        // changed on its first click.
        button.Click += (_, _) => { on = !on; Update(); changed(on); };
        return button;
    }

    // A server account: how it behaves now, to edit it, and to let it go.
    internal static FrameworkElement Account(IReadOnlyList<MailAccount> all, MailAccount account, SettingsWindow window)
    {
        var alerts = new ComboBox { MinWidth = 260 };
        // The null entry stands for the default, and its title names the mode that the account's
        // index in all gives.
        foreach (var mode in new[] { default(AlertMode?), AlertMode.InboxOnly, AlertMode.None })
        {
            var item = Combo((mode ?? AccountAlerts.DefaultMode(all.ToList().FindIndex(a => a.Id == account.Id))).Title());
            item.Tag = mode;
            alerts.Items.Add(item);
            // Equals also matches null to null, so an account with no stored choice selects the
            // default entry.
            if (Equals(mode, account.Alerts)) alerts.SelectedItem = item;
        }
        var alertDetail = Detail(AccountAlerts.Detail(AccountAlerts.Mode(account.Id)));
        alerts.SelectionChanged += (_, _) =>
        {
            // The default entry has a null Tag, and choosing it clears the stored choice, so the
            // default for the account's position in the list applies again.
            if (alerts.SelectedItem is ComboBoxItem entry)
            {
                var mode = entry.Tag as AlertMode?;
                // The key uses the id in "N" format, with no dashes, and passing null for the
                // default clears it.
                AppSettings.SetString($"alerts.{account.Id:N}", mode?.ToString());
                alertDetail.Text = AccountAlerts.Detail(mode ?? AccountAlerts.DefaultMode(all.ToList().FindIndex(a => a.Id == account.Id)));
            }
        };

        // The name is your label: it is in the sidebar and on notifications, so what
        // you call each of yours is how you tell them apart.
        TextBox label = new() { Text = account.Label ?? "", PlaceholderText = account.EmailAddress, Width = 280, Height = 32 };
        void Commit()
        {
            // Only the trimmed text is compared, so "Work " against a stored "Work" saves nothing,
            // while a real change passes the untrimmed text.
            if (label.Text.Trim() != (account.Label ?? "")) AccountStore.Shared.SetLabel(account, label.Text);
        }
        label.LostFocus += (_, _) => Commit();
        label.KeyDown += (_, e) => { if (e.Key == VirtualKey.Enter) { Commit(); e.Handled = true; } };

        var how = account.UsesOAuth ? "Signed in with OAuth · " + account.EmailAddress : account.EmailAddress;
        // The sidebar title is Remote with leading slashes removed. The trailing control is
        // Reconnect for OAuth, Edit when sign-in may be edited, and otherwise a note. The Remove
        // row shows only while there is more than one account.
        return Row(account.Remote.TrimStart('/'), Look.TileAccent(account.Color), "🖂", "", account.Name, Detail(how), Card(
            Line(account.Name, Detail(how)).WithTrailing(account.UsesOAuth
                ? PlainButton("Reconnect…", () => SignInAgain(account, window))
                : account.MayEditSignIn
                    ? PlainButton("Edit…", () => EditSignIn(account, window))
                    : Detail("(Outlook account — managed by the Outlook app.)")),
            Line("Alerts", alertDetail, alerts),
            Line("Label:", null, label).Plain(),
            Line(account.UsesOAuth ? "Sign-in:" : "Password:", Detail(account.UsesOAuth ? account.EmailAddress : "•••••••• (in Windows Credential Manager)"), PlainButton("Remove…", () => ConfirmRemove(account, window))).Danger().ToggledBy(accounts => accounts.Count > 1)
            ));
    }

    private static FrameworkElement LicensePage(SettingsWindow window)
    {
        var license = LicenseManager.Shared;
        // A locked license signs out of LicenseAdmin before anything below reads its state.
        if (license.Locked) LicenseAdmin.SignOut();
        // With no license, the page is described as the free tier.
        License how = license.License ?? License.FreeTier;

        var key = new TextBox { PlaceholderText = "XXXXX-XXXXX-XXXXX-XXXXX-XXXXX", Height = 32, Width = 280 };
        var activate = PlainButton("Activate", () => _ = Activate());
        // The button stays disabled until the key box holds non-blank text, as the TextChanged
        // handler decides.
        activate.IsEnabled = false;
        async Task Activate()
        {
            // Blank keys and calls made while an activation is still running return at once, so
            // Enter and the button cannot start two activations.
            if (key.Text.Trim().Length == 0 || license.IsActivating) return;
            await license.Activate(key.Text);
            // The device list is reset after activation, and then the window is refreshed.
            LicenseDevices.Reset();
            window.Refresh();
        }
        key.TextChanged += (_, _) => activate.IsEnabled = !license.IsActivating && key.Text.Trim().Length > 0;
        key.KeyDown += (_, e) => { if (e.Key == VirtualKey.Enter) { _ = Activate(); e.Handled = true; } };

        return Settings(
            Card(Row(how.Name, Look.Tile($"M0,0 L2,0 L1.5,2 L0.5,2 Z", "18", how.IsPaid ? Tone.Success : Tone.AccentWarm), how.Name, LicenseRowDetail(how), Column(
                Selectable(Row("Status:", null, Detail(license.IsTrialExpired ? "Trial ended" : LicenseText(how)), LicenseAdmin.IsWorking
                        ? new Grid { Width = 28, Height = 28, Children = { new ProgressRing() } }
                        : PlainButton("Deactivate on this device…", () => ConfirmDeactivate(window))))
                    .WithSubtitle(how.IsEducation ? "License is for " + license.HolderEmail
                        : how.IsPaid ? "Thank you for choosing Obdevel!"
                        : how.IsVarietyPack ? "License can be activated on up to 2 devices."
                        : how.IsFree ? null : license.TrialLength + " day trial."),
                how.IsPaid || how.IsFree || LicenseAdmin.IsWorking ? null
                    : Selectable(Row("License key:", null, Row(key, activate), Spacer: true, Soft: true))
                        .WithSubtitle(license.IsMissing ? "Copy the Key of License from your receipt email."
                                      : license.IsUnavailable ? license.Problem
                                      : null, dim: false),
                license.IsMissing ? null : Completion(Row(CancellationCell()), license, "Contacting Obdevel…").WhileWorking(),
                license.IsMissing ? null : AboutLine(or: license.Problem ?? ""),
                !license.IsMissing && license.Problem is { } led ? SecondaryRow(Alert(led)) : null
            ))));
    }
}
