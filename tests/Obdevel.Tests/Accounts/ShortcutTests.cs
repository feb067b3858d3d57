using Obdevel.Platform;
using Xunit;

namespace Obdevel.Tests.Accounts;

/// <summary>Keyboard shortcuts as stored and read back, and the swipe and hover defaults.</summary>
public class ShortcutTests
{

    [Fact]
    public void StoredShortcutReadsBack()
    {
        var combo = KeyCombo.FromStorage("shift cmd r");
        Assert.Equal(KeyCombo.Make("r", ctrl: true, shift: true), combo);
        Assert.Equal("shift cmd r", combo!.Value.StorageValue);
        Assert.Equal("Ctrl+Shift+R", combo.Value.Display);
    }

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
        Shortcuts.Set(KeyCombo.Make("q", ctrl: true, alt: true), ShortcutAction.CheckMail);
        Assert.True(Shortcuts.HasChanges);
        Shortcuts.RestoreAllDefaults();
        Assert.False(Shortcuts.HasChanges);
    }

    [Fact]
    public void SwipesGoBackToTheirDefaults()
    {
        SwipeActions.Set(SwipeSlot.LeftOuter, SwipeAction.Junk);
        SwipeActions.RestoreDefaults();
        Assert.Equal(SwipeAction.Delete, SwipeActions.Action(SwipeSlot.LeftOuter));
    }

    [Fact]
    public void HoverButtonsComeBackOnWithTheirDefaults()
    {
        SwipeActions.HoverEnabled = false;
        SwipeActions.Set(HoverSlot.Top, SwipeAction.Junk);
        SwipeActions.ResetHover();
        Assert.True(SwipeActions.HoverEnabled);
        Assert.Equal(SwipeAction.Archive, HoverSlot.Top.Action());
    }
}
