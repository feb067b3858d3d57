/*
 * Checks how KeyCombo reads key combinations and when the shared Shortcuts table acts. Shifted
 * punctuation equals the plain key, unknown or blank stored text gives null, a bare letter does
 * nothing while typing, and restoring the defaults clears a rebinding.
 */
using Obdevel.Platform;
using Xunit;

namespace Obdevel.Tests.Accounts;

/// <summary>Keyboard shortcuts: how they are read and when they act.</summary>
public class ShortcutTests
{

    [Fact]
    public void PunctuationDropsTheShiftThatTypesIt() =>
        Assert.Equal(KeyCombo.Make("#"), KeyCombo.Make("#", shift: true));

    [Fact]
    public void UnknownWordsAreNoShortcut()
    {
        Assert.Null(KeyCombo.FromStorage("hyper r"));
        Assert.Null(KeyCombo.FromStorage("  "));
    }

    [Fact]
    public void BareKeyDoesNothingWhileTyping() =>
        Assert.Null(Shortcuts.Action(KeyCombo.Make("n"), isTyping: true));

    [Fact]
    public void RestoringAllDefaultsUndoesARebinding()
    {
        // Shortcuts is shared state, so the test ends by restoring the defaults itself.
        Shortcuts.Set(KeyCombo.Make("q", ctrl: true, alt: true), ShortcutAction.CheckMail);
        Assert.True(Shortcuts.HasChanges);
        Shortcuts.RestoreAllDefaults();
        Assert.False(Shortcuts.HasChanges);
    }
}
