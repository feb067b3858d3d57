using System.Text;
using Windows.System;
using Windows.UI.Core;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;

namespace Obdevel.Platform;

/// One shortcut as it is seen on the keyboard: the key and whichever of
/// the four modifiers it is held with.
///
/// It holds a key name rather than a VirtualKey so the same value can stand
/// for a character that moves between keyboard layouts: the new-message key,
/// say, is the letter N however the keys are laid out, so a keyboard that
/// types with a different layout changes what has to be pressed, not what
/// the shortcut is.
///
/// Equality is exact, which keeps the value usable as a dictionary key.
internal readonly record struct KeyCombo(
    /// The key on its own: "n", "w", "up", "forwardDelete", "tab".
    string Key, bool Ctrl = false, bool Alt = false, bool Shift = false)
{
    /// Writes a key the way it is understood. A punctuation key such as "#"
    /// already says whether Shift was needed to type it, so Shift is dropped
    /// for it; otherwise the two would be different shortcuts for what is the
    /// same typing. Letters and digits keep it.
    public static KeyCombo Make(string key, bool ctrl = false, bool alt = false,
        bool shift = false)
    {
        // A key counts as typed punctuation when it is one character that has no upper or lower
        // case and is not a digit, such as "#", "/" or "[". Letters like "n" and digits like "1"
        // fail the test. Named keys like "tab" are longer than one character and fail it too, so
        // they keep their Shift.
        var typed = key.Length == 1
                    && key.ToLowerInvariant() == key.ToUpperInvariant()
                    && !char.IsDigit(key[0]);
        // For example, Make("#", shift: true) gives a value equal to Make("#"), while Make("u",
        // shift: true) stays distinct from Make("u").
        return new KeyCombo(key, ctrl, alt, shift && !typed);
    }

    /// A shortcut held with Ctrl, which answers even while text is being
    /// typed.
    public bool HasCommandKey => Ctrl;

    /// Written with modifiers first and the key last, because that is how a
    /// shortcut is read and it keeps a stored value recognisable when someone
    /// has a look at it. The modifier words are written out rather than as
    /// the punctuation they are drawn with, since a punctuation modifier
    /// would be read back as a key by FromStorage the moment it was added.
    public string StorageValue
    {
        get
        {
            // The words always come out in the order opt, shift, cmd, then the key. Ctrl+Shift+R
            // is stored as "shift cmd r".
            var words = (Alt ? new[] { "opt" } : [])
                        .Concat(Shift ? new[] { "shift" } : [])
                        .Concat(Ctrl ? new[] { "cmd" } : [])
                        .Append(Key);
            return string.Join(' ', words);
        }
    }

    /// Reads a value this app wrote, and nothing else: empty, a word this app
    /// never writes, an extra modifier, a modifier where the key should be,
    /// all stop it being recognised, which is what shortly makes a shortcut
    /// do nothing rather than something it was not asked to.
    public static KeyCombo? FromStorage(string value)
    {
        // Runs of spaces are skipped, so the key itself can never be a space character. That is
        // why the space bar is stored by the word "space".
        var words = value.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
        if (words.Count == 0) return null;

        // The last word is always taken as the key, and every word before it must be a modifier.
        var key = words[^1];
        bool cmd = false, alt = false, shift = false;
        // Modifiers are accepted in any order, and naming one twice leaves it set just once.
        foreach (var word in words.Take(words.Count - 1))
        {
            switch (word)
            {
                case "cmd": cmd = true; break;
                case "opt" or "ctrl": alt = true; break;
                case "shift": shift = true; break;
                default: return null;
            }
        }
        // This goes back through Make, so a stored "shift #" reads back equal to "#".
        return Make(key, ctrl: cmd, alt: alt, shift: shift);
    }

    /// How the shortcut reads on a key.
    public string Display
    {
        get
        {
            var words = (Ctrl ? new[] { "Ctrl" } : [])
                        .Concat(Alt ? new[] { "Alt" } : [])
                        .Concat(Shift ? new[] { "Shift" } : [])
                        .Append(KeyName);
            return string.Join('+', words);
        }
    }

    private string KeyName => Key switch
    {
        "return" => "Enter",
        "tab" => "Tab",
        "space" => "Space",
        "delete" => "Backspace",
        "forwardDelete" => "Delete",
        "escape" => "Esc",
        "left" => "←",
        "right" => "→",
        "down" => "↓",
        "up" => "↑",
        "home" => "Home",
        "end" => "End",
        "pageUp" => "Page Up",
        "pageDown" => "Page Down",
        _ => Key.ToUpperInvariant(),
    };

    /// Keys that are known by a name rather than by a character they type.
    private static readonly Dictionary<VirtualKey, string> Named = new()
    {
        [VirtualKey.Enter] = "return",
        [VirtualKey.Tab] = "tab",
        [VirtualKey.Space] = "space",
        [VirtualKey.Back] = "delete",
        [VirtualKey.Delete] = "forwardDelete",
        [VirtualKey.Escape] = "escape",
        [VirtualKey.Left] = "left",
        [VirtualKey.Right] = "right",
        [VirtualKey.Down] = "down",
        [VirtualKey.Up] = "up",
        [VirtualKey.Home] = "home",
        [VirtualKey.End] = "end",
        [VirtualKey.PageUp] = "pageUp",
        [VirtualKey.PageDown] = "pageDown",
    };

    /// The shortcut for a physical key, or nothing for a key the shortcuts do
    /// not use on its own: a modifier has nothing of its own to press, and an
    /// OEM punctuation key on one keyboard is a different key again on the
    /// next.
    public static KeyCombo? From(VirtualKey key, bool ctrl, bool alt, bool shift)
    {
        // A modifier pressed on its own yields no shortcut. The range from LeftShift to RightMenu
        // also covers the left and right variants of Shift, Ctrl and Alt.
        if (key is VirtualKey.Shift or VirtualKey.Control or VirtualKey.Menu
                   or VirtualKey.LeftWindows or VirtualKey.RightWindows or >= VirtualKey.LeftShift and <= VirtualKey.RightMenu)
            return null;

        // Named keys are checked before the character lookup, so Enter, Tab or Backspace never
        // reach it and never come back as control characters.
        if (Named.TryGetValue(key, out var name)) return Make(name, ctrl, alt, shift);

        // Letters map straight from the virtual key whatever the layout, so VirtualKey.C always
        // gives "c".
        if (key is >= VirtualKey.A and <= VirtualKey.Z)
            return Make(((char)('a' + (key - VirtualKey.A))).ToString(), ctrl, alt, shift);

        // For anything left, ask what the key is on the keyboard in use
        // rather than assuming one layout: mapping the virtual key to its
        // character says what is actually being typed, which is the form a
        // user has bound a shortcut to and is what this app saves.
        if (Character(key, shift) is { } typed) return Make(typed, ctrl, alt, shift);
        return null;
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint MapVirtualKey(uint code, uint mapType);

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int ToUnicode(uint virtualKey, uint scanCode,
        byte[] keyState, System.Text.StringBuilder buffer, int bufferSize, uint flags);

    /// What a key produces on the current keyboard layout, after Shift: a
    /// shortcut has to follow what is being typed rather than the name of
    /// the key.
    private static string? Character(VirtualKey key, bool shift)
    {
        try
        {
            // Only Shift is marked as held, using the high bit 0x80. Ctrl and Alt are left out so
            // the lookup returns the plain character rather than a control code.
            var state = new byte[256];
            if (shift) state[(int)VirtualKey.Shift] = 0x80;
            // The buffer has room for more than one unit, but only a result of exactly one
            // character is accepted further down.
            var buffer = new StringBuilder(4);

            // Mapping type 0 turns the virtual key into its scan code, and
            // flag 4 keeps the lookup from changing the keyboard state, so a
            // dead key asked about here does not affect what is typed next.
            uint scan = MapVirtualKey((uint)key, 0);
            // A negative length (a dead key) or a length above one fails the check below. That
            // leaves the digit fallback or nothing.
            int length = ToUnicode((uint)key, scan, state, buffer, buffer.Capacity, 4);

            // A control character or white space is not a key name.
            if (length == 1 && !char.IsControl(buffer[0]) && !char.IsWhiteSpace(buffer[0]))
                return buffer.ToString().ToLowerInvariant();
        }
        catch (Exception) { }

        // This is the fallback when the lookup threw or gave nothing usable: only the unshifted
        // number row is turned into a digit, and a shifted digit key yields nothing.
        if (key is >= VirtualKey.Number0 and <= VirtualKey.Number9 && !shift)
            return ((char)('0' + (key - VirtualKey.Number0))).ToString();
        return null;
    }

}

/// The stored value, group, title and key of each shortcut action, and the
/// keys each preset starts from.
internal static class ShortcutActions
{
    /// Every action, in the order they are declared.
    public static readonly ShortcutAction[] All = Enum.GetValues<ShortcutAction>();

    /// The value a preference is saved as: the action's name with its first
    /// letter in lower case.
    public static string RawValue(this ShortcutAction action) => action switch
    {
        ShortcutAction.WriteWithAI => "writeWithAI",
        ShortcutAction.AskAI => "askAI",
        _ => char.ToLowerInvariant(action.ToString()[0]) + action.ToString()[1..],
    };

    /// Where the action is listed and settled. A shortcut with Command in it
    /// is settled by the compose window itself, because by then the main
    /// window is not what has focus.
    public static ShortcutGroup Group(this ShortcutAction action) => action switch
    {
        ShortcutAction.NewMessage or ShortcutAction.Reply or ShortcutAction.ReplyAll
            or ShortcutAction.Forward => ShortcutGroup.Writing,
        ShortcutAction.Archive or ShortcutAction.Delete or ShortcutAction.Junk
            or ShortcutAction.MoveToFolder or ShortcutAction.ToggleRead
            or ShortcutAction.ToggleFlag => ShortcutGroup.Organizing,
        ShortcutAction.NextMessage or ShortcutAction.PreviousMessage or ShortcutAction.SelectAll => ShortcutGroup.Moving,
        ShortcutAction.Send or ShortcutAction.Attach or ShortcutAction.WriteWithAI => ShortcutGroup.ComposeWindow,
        _ => ShortcutGroup.App,
    };

    /// <summary>
    /// The last arm covers the compose window group.
    /// </summary>
    public static string Title(this ShortcutGroup group) => group switch
    {
        ShortcutGroup.Writing => "Write and Reply",
        ShortcutGroup.Organizing => "Organise",
        ShortcutGroup.Moving => "Move Around the List",
        ShortcutGroup.App => "Mailboxes and Search",
        _ => "In a New Message",
    };

    /// What each action is called in the settings view.
    public static string Title(this ShortcutAction action) => action switch
    {
        ShortcutAction.NewMessage => "New Message",
        ShortcutAction.Reply => "Reply",
        ShortcutAction.ReplyAll => "Reply All",
        ShortcutAction.Forward => "Forward",
        ShortcutAction.Archive => "Archive",
        ShortcutAction.Delete => "Delete",
        ShortcutAction.Junk => "Move to Junk",
        ShortcutAction.MoveToFolder => "Move to Folder",
        ShortcutAction.ToggleRead => "Mark as Read or Unread",
        ShortcutAction.ToggleFlag => "Flag or Unflag",
        ShortcutAction.NextMessage => "Next Message",
        ShortcutAction.PreviousMessage => "Previous Message",
        ShortcutAction.SelectAll => "Select All on This Page",
        ShortcutAction.CommandPalette => "Command Palette",
        ShortcutAction.CheckMail => "Check for New Mail",
        ShortcutAction.Search => "Search",
        ShortcutAction.GoBack => "Back",
        ShortcutAction.GoForward => "Forward",
        ShortcutAction.AskAI => "Ask AI",
        ShortcutAction.Send => "Send",
        ShortcutAction.Attach => "Attach Files",
        _ => "Write with AI",
    };

    /// Whether an action uses the Command key or the bare key.
    public static bool NeedsCommandKey(this ShortcutAction action) => action.Group() == ShortcutGroup.ComposeWindow;

    /// <summary>
    /// This appends the binding currently in force, for example "Reply (Ctrl+R)". With no binding
    /// the title is returned unchanged.
    /// </summary>
    public static string Help(this ShortcutAction action, string title)
        => Shortcuts.Combo(action) is { } combo ? $"{title} ({combo.Display})" : title;

    public static string RawValue(this ShortcutPreset preset) => preset switch
    {
        ShortcutPreset.Obdevel => "obdevel",
        ShortcutPreset.AppleMail => "appleMail",
        ShortcutPreset.Gmail => "gmail",
        _ => "superhuman",
    };

    public static string Name(this ShortcutPreset preset) => preset switch
    {
        ShortcutPreset.Obdevel => "Obdevel.email",
        ShortcutPreset.AppleMail => "Apple Mail",
        ShortcutPreset.Gmail => "Gmail",
        _ => "Superhuman",
    };

    public static KeyCombo? Combo(this ShortcutPreset preset, ShortcutAction action)
    {
        // These are the shared defaults that every preset falls back to; the next and previous
        // message actions have no key here. Attach and Select All both use Ctrl+Shift+A. They do
        // not clash, because Attach belongs to the compose window and Action only ever matches
        // within one side.
        KeyCombo? result = action switch
        {
            ShortcutAction.NewMessage => KeyCombo.Make("n", ctrl: true),
            ShortcutAction.Reply => KeyCombo.Make("r", ctrl: true),
            ShortcutAction.ReplyAll => KeyCombo.Make("r", ctrl: true, shift: true),
            ShortcutAction.Forward => KeyCombo.Make("f", ctrl: true, shift: true),
            ShortcutAction.Archive => KeyCombo.Make("a", ctrl: true, alt: true),
            ShortcutAction.Delete => KeyCombo.Make("forwardDelete"),
            ShortcutAction.Junk => KeyCombo.Make("j", ctrl: true, shift: true),
            ShortcutAction.MoveToFolder => KeyCombo.Make("m", ctrl: true, shift: true),
            ShortcutAction.ToggleRead => KeyCombo.Make("u", ctrl: true, shift: true),
            ShortcutAction.ToggleFlag => KeyCombo.Make("l", ctrl: true, shift: true),
            ShortcutAction.NextMessage or ShortcutAction.PreviousMessage => default(KeyCombo?),
            ShortcutAction.SelectAll => KeyCombo.Make("a", ctrl: true, shift: true),
            ShortcutAction.CommandPalette => KeyCombo.Make("k", ctrl: true),
            ShortcutAction.CheckMail => KeyCombo.Make("n", ctrl: true, shift: true),
            ShortcutAction.Search => KeyCombo.Make("f", ctrl: true),
            ShortcutAction.GoBack => KeyCombo.Make("[", ctrl: true),
            ShortcutAction.GoForward => KeyCombo.Make("]", ctrl: true),
            ShortcutAction.AskAI => KeyCombo.Make("j", ctrl: true),
            ShortcutAction.Send => KeyCombo.Make("return", ctrl: true),
            ShortcutAction.Attach => KeyCombo.Make("a", ctrl: true, shift: true),
            _ => KeyCombo.Make("j", ctrl: true),
        };

        // Obdevel differs from the shared defaults only in archiving with a bare E.
        switch (preset)
        {
            case ShortcutPreset.Obdevel:
                return action switch
                {
                    ShortcutAction.Archive => KeyCombo.Make("e"),
                    _ => result,
                };
            // Apple Mail moves only Search and Send off the shared defaults.
            case ShortcutPreset.AppleMail:
                return action switch
                {
                    ShortcutAction.Search => KeyCombo.Make("f", ctrl: true, alt: true),
                    ShortcutAction.Send => KeyCombo.Make("d", ctrl: true, shift: true),
                    _ => result,
                };
            // Gmail and Superhuman use bare keys, which Action ignores while text is being typed.
            // The only difference between them is Gmail's Shift+U for read state.
            default:
                return action switch
                {
                    ShortcutAction.NewMessage => KeyCombo.Make("c"),
                    ShortcutAction.Reply => KeyCombo.Make("r"),
                    ShortcutAction.ReplyAll => KeyCombo.Make("a"),
                    ShortcutAction.Forward => KeyCombo.Make("f"),
                    ShortcutAction.Archive => KeyCombo.Make("e"),
                    ShortcutAction.Delete => KeyCombo.Make("#"),
                    ShortcutAction.Junk => KeyCombo.Make("!"),
                    ShortcutAction.MoveToFolder => KeyCombo.Make("v"),
                    ShortcutAction.ToggleRead => preset == ShortcutPreset.Gmail ? KeyCombo.Make("u", shift: true) : KeyCombo.Make("u"),
                    ShortcutAction.ToggleFlag => KeyCombo.Make("s"),
                    ShortcutAction.NextMessage => KeyCombo.Make("j"),
                    ShortcutAction.PreviousMessage => KeyCombo.Make("k"),
                    ShortcutAction.Search => KeyCombo.Make("/"),
                    _ => result,
                };
        }
    }
}

/// The keyboard shortcuts, what each one does, and any the person has
/// rebound. Everything that reacts to a keystroke reads the answer from
/// here, so a binding that someone changed applies everywhere it was
/// already being accepted.
///
/// Each action has a default in the chosen preset, and the person's own
/// bindings are kept on top of it.
internal static class Shortcuts
{
    /// <summary>
    /// This is the settings key for the raw value of the chosen preset.
    /// </summary>
    private const string PresetKey = "shortcuts.preset";

    internal const string OverridesStorageKey = "shortcuts.overrides";
    /// <summary>
    /// The private name and the internal one refer to the same settings key, so both always read
    /// and write the same value.
    /// </summary>
    private const string OverridesKey = OverridesStorageKey;

    public static event EventHandler? Changed;

    /// Every key this app keeps for itself, and what it does there.
    public static readonly Dictionary<KeyCombo, string> Reserved = MakeReserved();

    private static Dictionary<KeyCombo, string> MakeReserved()
    {
        Dictionary<KeyCombo, string> reserved = new()
        {
            [KeyCombo.Make("f4", alt: true)] = "Close Window",
            [KeyCombo.Make("w", ctrl: true)] = "Close Window",
            [KeyCombo.Make(",", ctrl: true)] = "Settings",
            [KeyCombo.Make("z", ctrl: true)] = "Undo",
            [KeyCombo.Make("y", ctrl: true)] = "Redo",
            [KeyCombo.Make("z", ctrl: true, shift: true)] = "Redo",
            [KeyCombo.Make("x", ctrl: true)] = "Cut",
            [KeyCombo.Make("c", ctrl: true)] = "Copy",
            [KeyCombo.Make("v", ctrl: true)] = "Paste",
            [KeyCombo.Make("a", ctrl: true)] = "Select All",
            [KeyCombo.Make("return")] = "Open Message",
            [KeyCombo.Make("escape")] = "Back to List",
            [KeyCombo.Make("tab")] = "Move Focus",
            [KeyCombo.Make("tab", shift: true)] = "Move Focus",
            [KeyCombo.Make("up")] = "Previous Message",
            [KeyCombo.Make("down")] = "Next Message",
            [KeyCombo.Make("left")] = "Move Focus",
            [KeyCombo.Make("right")] = "Move Focus",
        };
        // Ctrl with a number switches accounts and Alt with a number switches
        // workspaces.
        for (int number = 1; number <= 9; number++)
        {
            // Ctrl with 1 to 9 and Alt with 1 to 9 are kept here. Alt with 0 is added below, but
            // Ctrl with 0 is not.
            reserved[KeyCombo.Make(number.ToString(), ctrl: true)] = "Switch Account";
            reserved[KeyCombo.Make(number.ToString(), alt: true)] = "Switch Workspace";
        }
        reserved[KeyCombo.Make("0", alt: true)] = "Switch Workspace";
        return reserved;
    }

    /// The preset the bindings start from; the first one when none has been
    /// picked.
    public static ShortcutPreset Preset
        => Enum.GetValues<ShortcutPreset>().FirstOrDefault(p => p.RawValue() == AppSettings.GetString(PresetKey));

    private static Dictionary<string, string> Overrides()
    {
        try
        {
            // Missing, malformed or null JSON all fall back to an empty set. Each call builds a
            // fresh dictionary, so callers may change it and then pass it to Save.
            if (AppSettings.GetString(OverridesKey) is { } json
                && System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(json) is { } overrides)
                return overrides;
        }
        catch (Exception) { }
        return [];
    }

    /// The binding in force: whatever has been rebound wins, and the preset
    /// covers the rest.
    public static KeyCombo? Combo(ShortcutAction action)
        => Overrides().TryGetValue(action.RawValue(), out var stored)
            ? KeyCombo.FromStorage(stored)
            : Preset.Combo(action);

    /// What a keystroke does, if it is a shortcut. While typing only
    /// shortcuts with Ctrl answer, so a bare key is typed as usual. In the
    /// compose window only its own actions answer, and elsewhere only the
    /// others do.
    public static ShortcutAction? Action(KeyCombo combo, bool isTyping, bool inCompose = false)
        => isTyping && !combo.HasCommandKey ? null
            : ShortcutActions.All.Cast<ShortcutAction?>().FirstOrDefault(a =>
                a.Value.NeedsCommandKey() == inCompose && Combo(a.Value) == combo);

    /// Whether a binding has been rebound away from what the preset gives.
    public static bool IsChanged(ShortcutAction action)
    {
        // An action rebound to nothing reads as null here. It then counts as changed whenever the
        // preset gives it a key.
        var current = Combo(action);
        var fallback = Preset.Combo(action);
        return current != fallback;
    }

    public static bool HasChanges => ShortcutActions.All.Any(IsChanged);

    /// Another action using a key, so taking the key can tell the person what
    /// it will cost them rather than taking it silently.
    public static ShortcutAction? ActionUsing(KeyCombo combo, ShortcutAction except)
        => ShortcutActions.All.Cast<ShortcutAction?>().FirstOrDefault(a =>
            a != except && a.Value.NeedsCommandKey() == except.NeedsCommandKey() && Combo(a.Value) == combo);

    /// Gives an action a key, taking the key off whatever used it rather than
    /// leaving the same keystroke doing two unrelated things. A key of
    /// nothing takes the action off the keyboard altogether, which is all an
    /// action that never had its own key could be given.
    public static void Set(KeyCombo? combo, ShortcutAction action)
    {
        var overrides = Overrides();

        // The other action loses the key first, so a single save leaves no two actions on the same
        // keystroke. If the preset gave that other action no key, clearing it matches the preset
        // and simply removes its entry.
        if (combo is { } typed && ActionUsing(typed, action) is { } taken)
            Store(overrides, null, taken);

        // Store compares against the preset currently saved, so binding an action back to its
        // preset key removes its entry instead of storing a copy.
        Store(overrides, combo, action);
        // The preset is written again unchanged alongside the overrides.
        Save(Preset, overrides);
    }

    /// Puts one action back to its key in the preset, clearing the key from
    /// any other action that had it.
    public static void RestoreDefault(ShortcutAction action)
    {
        var overrides = Overrides();

        // Any other action that currently holds the preset's key for this action is cleared, so
        // restoring never leaves a duplicate.
        if (Preset.Combo(action) is { } shipped && ActionUsing(shipped, action) is { } taken)
            Store(overrides, null, taken);

        // Removing the entry lets the preset's key apply; a stored empty value would instead keep
        // the action unbound.
        overrides.Remove(action.RawValue());
        Save(Preset, overrides);
    }

    /// Switches to a preset, putting every binding back to what it used to
    /// ship with rather than keeping rebindings from the other one.
    public static void Use(ShortcutPreset preset) => Save(preset, []);

    /// Every binding back to what the current preset gives.
    public static void RestoreAllDefaults() => Use(Preset);

    /// Records a binding. A binding that is the same as its action's key in
    /// the preset is stored as nothing, so the stored set is only ever what
    /// has been rebound.
    ///
    /// A key of nothing is stored as an empty value, which FromStorage reads
    /// back as no key at all.
    private static void Store(Dictionary<string, string> overrides, KeyCombo? combo, ShortcutAction action)
    {
        // This compares against Preset, the saved preset, not a preset being switched to.
        if (combo == Preset.Combo(action))
            overrides.Remove(action.RawValue());
        else
            overrides[action.RawValue()] = combo?.StorageValue ?? "";
    }

    private static void Save(ShortcutPreset preset, Dictionary<string, string> overrides)
    {
        // The preset and the overrides are written before Changed is raised, so any handler that
        // reads Combo sees both updated.
        AppSettings.SetString(PresetKey, preset.RawValue());
        AppSettings.SetString(OverridesKey, System.Text.Json.JsonSerializer.Serialize(overrides));
        // There is no instance here, so the event is raised with a null sender.
        Changed?.Invoke(null, EventArgs.Empty);
    }

    /// The overrides as the plain object they are stored as, so the caller
    /// can put the binding into its own settings object instead of getting
    /// a second copy of the file to keep in step.
    internal static System.Text.Json.Nodes.JsonObject? OverridesNode()
    {
        var overrides = Overrides();
        // With no overrides this returns null rather than an empty object, so the caller can leave
        // the entry out altogether.
        return overrides.Count > 0
            ? new(overrides.Select(p => KeyValuePair.Create(p.Key, (System.Text.Json.Nodes.JsonNode?)System.Text.Json.Nodes.JsonValue.Create(p.Value))))
            : null;
    }
}
