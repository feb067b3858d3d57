/*
 * Builds the Shortcuts settings page: a preset chooser, one row per shortcut action with an
 * in-place key recorder and remove and restore controls, and a fixed list of shortcuts that can't
 * be changed. The rows share three static fields. `recordingShortcut` is the action whose recorder
 * is listening, `recordingProblem` is the message for a rejected key, and `shortcutNote` records
 * which action lost its combination to another. The controls read that state and
 * `Platform.Shortcuts` only when they are built. Because of that, every change writes the new
 * state first and then calls `window.Refresh`. `Button`, `Switch` and `SmallIconButton` repaint
 * themselves through a `PlainButton` `Draw` callback that receives hover, press and enabled flags.
 */
using Obdevel.Mail;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.System;
using VirtualKey = Windows.System.VirtualKey;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;

namespace Obdevel.Settings;

// The bodies of the settings pages.
internal static partial class SettingsPages
{
    /// <summary>
    /// Draws a run of key caps, one per piece of `keys`, with the pieces separated by two spaces.
    /// "Ctrl  K" gives two caps, while "Ctrl+1 – Ctrl+9" has no double space and stays one cap.
    /// </summary>
    private static FrameworkElement Keycaps(string keys)
    {
        StackPanel line = new() { Orientation = Orientation.Horizontal, Spacing = 4 };
        // With StringSplitOptions.None, empty pieces are kept. Four spaces between keys therefore
        // leave an empty cap in the middle.
        foreach (string key in keys.Split("  ", StringSplitOptions.None))
            line.Children.Add(new Border
            {
                MinWidth = 26,
                Height = 24,
                Padding = new Thickness(7, 0, 7, 0),
                CornerRadius = new CornerRadius(6),
                Background = Ui.Brush(Ui.White(0.1)),
                Child = SettingsWindow.Centered(Ui.Text(key, 12, FontWeights.Medium, Ui.Primary)),
            });
        return line;
    }

    // A regular-sized button, drawn from its hover, press and enabled state rather than from a style.
    // `icon`, path data for a stroked glyph, leads the label when given.
    private static PlainButton Button(string title, Action action, string? icon = null)
    {
        StackPanel face = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
        };

        // Without `icon`, the face holds only the label.
        if (icon is not null)
        {
            FrameworkElement glyph = MailTopBar.Stroked(icon, 13, Ui.Brush(Ui.Primary));
            glyph.VerticalAlignment = VerticalAlignment.Center;
            face.Children.Add(glyph);
        }

        TextBlock text = Ui.Text(title, 13, FontWeights.Medium);
        text.VerticalAlignment = VerticalAlignment.Center;
        face.Children.Add(text);

        Border surface = new()
        {
            Height = 28,
            Padding = new Thickness(12, 0, 12, 0),
            CornerRadius = new CornerRadius(7),
            Child = face,
        };
        PlainButton result = new(false)
        {
            Content = surface,
            Draw = (hovering, pressed, enabled) =>
            {
                // Pressed wins over hover and is checked even when disabled. Hover shows only
                // while enabled. Pressed gives 0.2, hover 0.16 and otherwise 0.11.
                surface.Background = Ui.Brush(Ui.White(pressed ? 0.2 : hovering && enabled ? 0.16 : 0.11));
                surface.Opacity = enabled ? 1 : 0.45;
            },
        };
        result.Click += (_, _) => action();
        // The content is a panel, so screen readers get the title as the button's name.
        AutomationProperties.SetName(result, title);
        return result;
    }

    // The switch the Windows settings app uses. Clicking it runs `changed`, and the caller decides
    // whether that turned the setting on, so a switch that's already on makes the request again rather
    // than acting as though it worked the first time and quietly leaving the feature switched off.
    private static PlainButton Switch(bool isOn, Action<bool> changed)
    {
        // `on` is fixed for this control's lifetime. The switch only shows a new state once it is
        // built again with a different `isOn`.
        bool on = isOn;
        Ellipse knob = new()
        {
            Width = 18,
            Height = 18,
            Fill = Ui.Brush(Colors.White),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(2, 0, 0, 0),
        };
        Grid track = new() { Width = 40, Height = 22, CornerRadius = new CornerRadius(11), Children = { knob } };

        // Passes the requested state, the opposite of the shown one, and leaves it to `changed`
        // whether that state takes effect.
        void Activate() => changed(!on);

        PlainButton result = new(false)
        {
            Content = track,
            Draw = (_, _, enabled) =>
            {
                // An on track is the accent colour, or the accent mixed halfway toward the card
                // colour when disabled. An off track is translucent white: 0.14 in dark mode, 0.22
                // in light mode, and 0.1 when disabled.
                track.Background = Ui.Brush(on
                    ? (enabled ? Ui.Accent : Mix(Ui.Accent, CardColor, 0.5))
                    : Ui.White(enabled ? (Ui.Dark ? 0.14 : 0.22) : 0.1));
                track.Opacity = enabled ? 1 : 0.55;
                // The track is 40 wide and the knob 18. A left margin of 20 leaves it 2 from the
                // right edge (20 + 18 + 2 = 40), mirroring the 2 on the left when off.
                knob.Margin = new Thickness(on ? 20 : 2, 0, 0, 0);
            },
        };
        result.Click += (_, _) => Activate();
        return result;
    }

    // An account's avatar with its provider's mark on it, as it reads across Obdevel.email.
    private static FrameworkElement AccountTile(MailAccount account, double size)
    {
        FrameworkElement picture = MailRail.AccountPicture(account.Email, size, size / 4);
        // The mark scales with the tile but never drops below 8. A 40-pixel tile gives a
        // 14.4-pixel mark.
        double markSize = Math.Max(8, size * 0.36);
        Border mark = new()
        {
            Padding = new Thickness(Math.Max(1.5, size * 0.04)),
            CornerRadius = new CornerRadius(Math.Max(3, size * 0.1)),
            Background = Ui.Brush(CardColor),
            Child = ProviderViews.Mark(account.Provider, markSize),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, -size * 0.08, -size * 0.08),
        };
        // `mark` comes after `picture`, so it draws on top. Its negative margins push it past the
        // corner by 8% of the size, which is 3.2 pixels on a 40-pixel tile.
        return new Grid { Width = size, Height = size, Children = { picture, mark } };
    }

    private static void Launch(string link)
    {
        // Anything that isn't an absolute URI is ignored. The launch isn't awaited and its result
        // is discarded.
        if (Uri.TryCreate(link, UriKind.Absolute, out Uri? uri))
            _ = Launcher.LaunchUriAsync(uri);
    }

    private static FrameworkElement ShortcutsPage(SettingsWindow window)
    {
        ComboBox presets = new() { Width = 160, FontSize = 13 };
        foreach (ShortcutPreset preset in Enum.GetValues<ShortcutPreset>())
            presets.Items.Add(new ComboBoxItem { Content = ShortcutActions.Name(preset), Tag = preset });
        // The selected index is the preset's numeric value. This relies on the enum values running
        // 0, 1, 2… in the same order `Enum.GetValues` listed them into the box.
        presets.SelectedIndex = (int)Platform.Shortcuts.Preset;
        presets.SelectionChanged += (_, _) =>
        {
            // The `chosen != Preset` test matters when the box is set back to the active preset.
            // That raises SelectionChanged again, and the test makes it do nothing.
            if (presets.SelectedItem is ComboBoxItem item && item.Tag is ShortcutPreset chosen && chosen != Platform.Shortcuts.Preset)
                ProceedWhenSafe(window, () =>
                {
                    // Any recording in progress and its problem are dropped before the preset
                    // replaces every combination.
                    recordingShortcut = null;
                    recordingProblem = null;
                    Platform.Shortcuts.Use(chosen);
                    shortcutNote = null;
                    window.Refresh();
                }, () => presets.SelectedIndex = (int)Platform.Shortcuts.Preset);
        };

        // The second lambda passed to `ProceedWhenSafe` puts the box back on the preset actually
        // in use.
        PlainButton restore = Button("Restore Defaults", () => ProceedWhenSafe(window, ConfirmRestoreDefaults));
        // There is nothing to restore until some shortcut differs from its preset, so the button
        // stays disabled until then.
        restore.IsEnabled = Platform.Shortcuts.HasChanges;

        // Asks before wiping all custom shortcuts. Cancel is the default button, so pressing Enter
        // keeps the changes.
        void ConfirmRestoreDefaults()
        {
            Grid content = new();
            content.RowDefinitions.Add(new RowDefinition());
            content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            content.Children.Add(SettingsWindow.Centered(Ui.Text("Restore shortcut defaults?", 15, FontWeights.SemiBold, alignment: TextAlignment.Center)));
            TextBlock body = Ui.Text("Any shortcut changes you've made will be lost.", 13, foreground: Ui.Secondary);
            body.Margin = new Thickness(0, 10, 0, 0);
            Grid.SetRow(body, 1);
            content.Children.Add(SettingsWindow.Centered(body));
            ContentDialog dialog = new()
            {
                XamlRoot = window.Content.XamlRoot,
                Content = content,
                PrimaryButtonText = "Restore Defaults",
                SecondaryButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Secondary,
            };
            window.PresentDialog(dialog, result =>
            {
                // Cancel, or any other way of closing the dialog, leaves the shortcuts untouched.
                if (result != ContentDialogResult.Primary)
                    return;

                recordingShortcut = null;
                recordingProblem = null;
                Platform.Shortcuts.RestoreAllDefaults();
                shortcutNote = null;
                window.Refresh();
            });
        }

        List<FrameworkElement> sections = [
            DataGroup(null, Card(Row(Mark("⌨", 0.7, null), Palette.Gray, "Use shortcuts from",
                "Coming from another mail app? Pick it to keep the shortcuts you already know.", presets)),
                FooterWithButton("Single keys, such as E, work in the main window while you're not typing. Shortcuts with Ctrl work anywhere in it.", restore)),
        ];
        // Adds one card per shortcut group, holding the actions in that group in the order of
        // `ShortcutActions.All`.
        foreach (ShortcutGroup group in Enum.GetValues<ShortcutGroup>())
        {
            FrameworkElement[] rows = ShortcutActions.All
                .Where(a => ShortcutActions.Group(a) == group)
                .Select(a => ShortcutRow(a, window))
                .ToArray();
            sections.Add(Group(ShortcutActions.Title(group), Card(rows)));
        }

        (string, string)[] alwaysAvailable = [
            ("Open the selected message", "Enter"),
            ("Back to the list", "Esc"),
            ("Switch between accounts", "Ctrl+1 – Ctrl+9"),
            ("Switch between workspaces", "Alt+1 – Alt+9"),
            ("Undo", "Ctrl+Z"),
            ("Settings", "Ctrl+,"),
        ];
        // These combinations are only displayed. They are never read from or written to
        // `Platform.Shortcuts`.
        sections.Add(Group(
            "Always Available",
            Card(alwaysAvailable.Select(pair =>
                Row(null, default, pair.Item1, null, Keycaps(pair.Item2))).ToArray()),
            "These are part of Windows or Obdevel.email, so they can't be changed.",
            boxed: false));

        return Page(SettingsSection.Shortcuts, [.. sections]);
    }

    // A shortcut's current combination, shown and recorded in place: click it and press the keys.
    private static FrameworkElement ShortcutRow(ShortcutAction action, SettingsWindow window)
    {
        StackPanel fields = new() { Orientation = Orientation.Horizontal, Spacing = 6 };

        // The restore button appears only on changed rows. Its tooltip names the preset's default,
        // or "None" when the preset has no combination for this action.
        if (Platform.Shortcuts.IsChanged(action))
            fields.Children.Add(SmallIconButton(
                "M9,14 L4,9 L9,4 M4,9 L15,9 C18.3,9 21,11.7 21,15 C21,18.3 18.3,21 15,21 L11,21",
                "Restore Default (" + (ShortcutActions.Combo(Platform.Shortcuts.Preset, action)?.Display ?? "None") + ")",
                () =>
                {
                    Platform.Shortcuts.RestoreDefault(action);
                    shortcutNote = null;
                    window.Refresh();
                }));

        fields.Children.Add(Recorder(action, window));

        KeyCombo? current = Platform.Shortcuts.Combo(action);
        // Removing also stops any recording first, so the row rebuilds showing "None" rather than
        // "Type Shortcut".
        PlainButton remove = SmallIconButton("M7,7 L17,17 M17,7 L7,17", "Remove Shortcut", () =>
        {
            recordingShortcut = null;
            Record(null, action);
            window.Refresh();
        });
        // The button is hidden with opacity, not removed, so it keeps its space and the recorder
        // doesn't shift when it appears. It is hidden when the action has no combination or when
        // this row is recording.
        bool removable = current is not null && recordingShortcut != action;
        remove.Opacity = removable ? 1 : 0;
        remove.IsEnabled = removable;
        AutomationProperties.SetName(remove, "Remove " + ShortcutActions.Title(action) + " shortcut");
        fields.Children.Add(remove);

        // The orange footer appears only on the row whose recording took a combination from
        // another action.
        FrameworkElement row = Row(ActionIcon(action), ActionTint(action), ShortcutActions.Title(action), null, fields,
            footer: shortcutNote is { } note && note.Item1 == action
                ? Ui.Text(note.Item2, 11.5, foreground: Palette.Orange) : null);

        MenuFlyout menu = new();
        // The context menu offers the same remove and restore actions as the row's icon buttons.
        MenuFlyoutItem removeItem = new() { Text = "Remove Shortcut", IsEnabled = current is not null };
        removeItem.Click += (_, _) =>
        {
            Record(null, action);
            window.Refresh();
        };
        MenuFlyoutItem restoreItem = new() { Text = "Restore Default", IsEnabled = Platform.Shortcuts.IsChanged(action) };
        restoreItem.Click += (_, _) =>
        {
            Platform.Shortcuts.RestoreDefault(action);
            shortcutNote = null;
            window.Refresh();
        };
        menu.Items.Add(removeItem);
        menu.Items.Add(restoreItem);
        row.ContextFlyout = menu;
        return row;
    }

    private static void Record(KeyCombo? combo, ShortcutAction action)
    {
        // Looks up which action already used the combination before it is reassigned. The lookup
        // has to happen before `Set`. Removing (a null combo) skips the lookup.
        ShortcutAction? previous = combo == null ? null : Platform.Shortcuts.ActionUsing(combo.Value, action);
        Platform.Shortcuts.Set(combo, action);
        // For example, giving E to this action when it was Delete's sets the note "E was Delete's,
        // which now has none.". With no previous owner, or on removal, the note is cleared.
        shortcutNote = combo is { } c && previous is { } p
            ? (action, $"{c.Display} was {ShortcutActions.Title(p)}'s, which now has none.")
            : null;
    }

    private static FrameworkElement Recorder(ShortcutAction action, SettingsWindow window)
    {
        bool isRecording = recordingShortcut == action;
        KeyCombo? current = Platform.Shortcuts.Combo(action);
        // While recording, the label shows the problem if there is one, or else "Type Shortcut".
        // Otherwise it shows the current combination, or "None".
        string label = isRecording ? recordingProblem ?? "Type Shortcut" : current?.Display ?? "None";
        TextBlock text = Ui.Text(label, 12, FontWeights.Medium,
            isRecording ? (recordingProblem is null ? Ui.Accent : Ui.Red)
                : current is null ? Ui.Tertiary : Ui.Primary);
        text.TextTrimming = TextTrimming.CharacterEllipsis;
        Border face = new()
        {
            MinWidth = 110,
            Height = 26,
            Padding = new Thickness(10, 0, 10, 0),
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1.5),
            BorderBrush = Ui.Brush(isRecording ? Ui.Accent : Colors.Transparent),
            Child = SettingsWindow.Centered(text),
        };
        PlainButton button = new(false)
        {
            Content = face,
            Draw = (hovering, _, _) => face.Background = Ui.Brush(Ui.White(isRecording ? 0.04 : hovering ? 0.12 : 0.08)),
        };
        button.Click += (_, _) =>
        {
            // Clicking a recording button stops recording. Clicking any other starts recording for
            // this action, which replaces any other row that was recording.
            recordingShortcut = isRecording ? null : action;
            recordingProblem = null;
            window.Refresh();
        };
        ToolTipService.SetToolTip(button, isRecording ? "Press the keys, or Esc to cancel." : "Click to change");
        AutomationProperties.SetName(button, ShortcutActions.Title(action) + " shortcut");
        AutomationProperties.SetItemStatus(button, current?.Display ?? "None");
        if (isRecording)
        {
            // Typing while there's no focus lands on a plain Border; the button takes it, and stops
            // taking it once recording's over.
            button.IsTabStop = true;
            button.Loaded += (_, _) => button.Focus(FocusState.Programmatic);
            button.LostFocus += (_, _) =>
            {
                // Only cancels if this action is still the one recording, so a focus loss after
                // another change has already cleared or moved the recording does nothing.
                if (recordingShortcut == action)
                {
                    recordingShortcut = null;
                    recordingProblem = null;
                    // The refresh is queued on the dispatcher rather than run inside the focus
                    // handler, so the page isn't rebuilt in the middle of the focus change.
                    button.DispatcherQueue.TryEnqueue(window.Refresh);
                }
            };
            button.PreviewKeyDown += (_, e) =>
            {
                // Every key is consumed here, so keys pressed while recording aren't also acted on
                // as shortcuts.
                e.Handled = true;
                bool control = IsKeyDown(VirtualKey.Control), alt = IsKeyDown(VirtualKey.Menu), shift = IsKeyDown(VirtualKey.Shift);

                // A modifier on its own is half a combination.
                if (e.Key is >= VirtualKey.Shift and <= VirtualKey.Menu or >= VirtualKey.LeftShift and <= VirtualKey.RightMenu)
                {
                    // Shows the modifiers held so far, such as "Ctrl+Shift+". The keys checked are
                    // Shift, Control, Menu and their left and right variants. The recording keeps
                    // waiting for a non-modifier key.
                    text.Text = string.Join("+", new[] { control ? "Ctrl" : null, alt ? "Alt" : null, shift ? "Shift" : null }.Where(t => t is not null)) + "+";
                    text.Foreground = Ui.Brush(Ui.Accent);
                    return;
                }

                // Only Esc on its own cancels. Esc with a modifier goes through the checks below
                // like any other combination.
                if (e.Key == VirtualKey.Escape && !control && !alt && !shift)
                {
                    recordingShortcut = null;
                    recordingProblem = null;
                    window.Refresh();
                    return;
                }

                // The checks run in order: keys `KeyCombo.From` can't express, then combinations
                // listed in `Reserved`, then actions that require Ctrl.
                string? problem = null;
                KeyCombo? pressed = KeyCombo.From(e.Key, control, alt, shift);
                if (pressed is not { } combo)
                    problem = "Can't use that key";
                else if (Platform.Shortcuts.Reserved.TryGetValue(combo, out string? taken))
                    problem = combo.Display + " is for " + taken;
                else if (ShortcutActions.NeedsCommandKey(action) && !combo.HasCommandKey)
                    problem = "Add Ctrl";

                if (problem is not null)
                {
                    // On a rejection, the label is updated directly without a refresh, so
                    // recording continues. The problem is also kept in `recordingProblem`, so a
                    // rebuild shows the same message.
                    recordingProblem = problem;
                    text.Text = problem;
                    text.Foreground = Ui.Brush(Ui.Red);
                    Shake(face);
                    return;
                }

                // The recording state is cleared before `Record` and the refresh, so the rebuilt
                // row shows the new combination rather than the recorder.
                recordingShortcut = null;
                recordingProblem = null;
                Record(pressed, action);
                window.Refresh();
            };
        }
        return button;
    }

    // A horizontal nudge, as Windows uses for input it won't accept.
    private static void Shake(FrameworkElement element)
    {
        TranslateTransform offset = new();
        // Replaces whatever RenderTransform the element had with a fresh offset.
        element.RenderTransform = offset;
        DoubleAnimationUsingKeyFrames animation = new();
        double time = 0;
        // Each key frame lands 0.05 s after the last. The six offsets run from -5 at 0.05 s to 0
        // at 0.3 s, so the element ends where it started.
        foreach (double x in new[] { -5, 5, -4, 4, -2, 0 })
        {
            time += 0.05;
            animation.KeyFrames.Add(new LinearDoubleKeyFrame { Value = x, KeyTime = TimeSpan.FromSeconds(time) });
        }

        Storyboard story = new();
        Storyboard.SetTarget(animation, offset);
        Storyboard.SetTargetProperty(animation, "X");
        story.Children.Add(animation);
        story.Begin();
    }

    // The small round icon button for a shortcut row's remove and restore actions, drawn from its state
    // as `Button` is.
    private static PlainButton SmallIconButton(string data, string help, Action action)
    {
        Border holder = new() { Width = 22, Height = 22, CornerRadius = new CornerRadius(11) };
        PlainButton result = new(false)
        {
            Content = holder,
            Draw = (hovering, _, enabled) =>
            {
                holder.Background = Ui.Brush(Ui.White(hovering && enabled ? 0.12 : 0.06));
                // The glyph is rebuilt on every draw. Its brightness follows hover even when the
                // button is disabled, while the background brightens on hover only when enabled.
                holder.Child = SettingsWindow.Centered(MailTopBar.Stroked(data, 11, Ui.Brush(Ui.White(hovering ? 0.85 : 0.5))));
            },
        };
        result.Click += (_, _) => action();
        ToolTipService.SetToolTip(result, help);
        AutomationProperties.SetName(result, help);
        return result;
    }
}
