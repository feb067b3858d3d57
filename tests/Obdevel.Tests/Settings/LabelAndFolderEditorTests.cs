/*
 * Tests MailLabels.Shared and the static MailFolders helpers. Label tests create their own labels
 * and delete them in finally blocks, so the shared list returns to its earlier contents. Folder
 * tests seed a fresh mailbox list under a new Guid, so no two tests share an account's folders.
 * The expected strings are the exact messages NameProblem returns.
 */
using Obdevel.Platform;
using Xunit;

namespace Obdevel.Tests.Settings;

/// <summary>
/// The checks behind the label editor (MailLabels: names taken, a colour no label uses, create and rename)
/// and the folder editor (MailFolders: what's wrong with a name, where a new folder goes), against mailboxes
/// seeded for accounts of the test's own.
/// </summary>
public class LabelAndFolderEditorTests
{
    /// <summary>
    /// Every test reaches the one shared instance, so a label created here is visible elsewhere
    /// until it is deleted.
    /// </summary>
    static MailLabels Labels => MailLabels.Shared;

    [Fact]
    public void ALabelNameIsTakenWhateverItsCaseButNotByTheLabelBeingRenamed()
    {
        // Matched after trimming and ignoring case against an existing "Receipts" label; null! as
        // the second argument excuses no label.
        Assert.True(Labels.IsNameTaken(" receipts ", null!));
        // Passing that label's own key excuses it, as when it is being renamed.
        Assert.False(Labels.IsNameTaken("Receipts", MailLabels.CategoryKey("receipts")));
        // A random six-character suffix gives a name no label has.
        Assert.False(Labels.IsNameTaken("Travel " + Guid.NewGuid().ToString("N")[..6], null!));
    }

    [Fact]
    public void ANewLabelStartsOnAColourNoneUsesAndIsSavedTrimmed()
    {
        var color = Labels.UnusedColor();
        Assert.DoesNotContain(Labels.All, l => l.ColorIndex == color);
        var label = Labels.Create("  Clients  ", color);
        try
        {
            Assert.Equal(("Clients", false), (label.Name, label.IsDefault));
            Assert.Same(label, Labels.Label(label.Key));
            // Once the new label holds that colour, UnusedColor must pick another.
            Assert.NotEqual(color, Labels.UnusedColor());
            // A created label is appended at the end of All.
            Assert.Equal(label.Key, Labels.All[^1].Key);
        }
        finally { Labels.Delete(label.Key); }
        Assert.Null(Labels.Label(label.Key));
    }

    [Fact]
    public void RenamingKeepsTheOldNameForABlankOneAndAlwaysTakesTheColour()
    {
        var label = Labels.Create("Family", 0);
        try
        {
            // A blank name leaves the old one in place, but the colour is still applied.
            Labels.Update(label.Key, "   ", 3);
            Assert.Equal(("Family", 3), (Labels.Label(label.Key).Name, Labels.Label(label.Key).ColorIndex));
            Labels.Update(label.Key, " Home ", 4);
            Assert.Equal(("Home", 4), (Labels.Label(label.Key).Name, Labels.Label(label.Key).ColorIndex));
        }
        finally { Labels.Delete(label.Key); }
    }

    [Fact]
    public void ABuiltInLabelCannotBeDeleted()
    {
        // Deleting a built-in key has no effect; the label remains.
        Labels.Delete(MailLabels.FollowUpKey);
        Assert.NotNull(Labels.Label(MailLabels.FollowUpKey));
    }

    /// <summary>An account whose folders are "Work" and "Work/Clients" beside its Inbox and Sent.</summary>
    static Guid SlashAccount()
    {
        var account = Guid.NewGuid();
        MailboxStore.SeedSaved(account, [
            new("INBOX", "Inbox", "/", MailboxRole.Inbox, true, 0, 0),
            new("Sent", "Sent", "/", MailboxRole.Sent, true, 0, 0),
            new("Work", "Work", "/", MailboxRole.Other, true, 0, 0),
            new("Work/Clients", "Clients", "/", MailboxRole.Other, true, 0, 0),
        ]);
        return account;
    }

    [Fact]
    public void AFolderNameIsBlankHasTheSeparatorOrIsTaken()
    {
        var account = SlashAccount();
        // A blank name yields "" while an acceptable one yields null, so callers must tell the two
        // apart.
        Assert.Equal("", MailFolders.NameProblem("   ", null, account));
        // The separator comes from the seeded mailboxes' "/".
        Assert.Equal("Folder names can't contain “/” on this account.", MailFolders.NameProblem("a/b", null, account));
        // The message echoes the name as typed, not the existing folder's case.
        Assert.Equal("There's already a folder called “work” there.", MailFolders.NameProblem("work", null, account));
        // Under parent "Work" this clashes with Work/Clients; at the top level, as in the next
        // check, it does not.
        Assert.Equal("There's already a folder called “Clients” there.", MailFolders.NameProblem("Clients", "Work", account));
        Assert.Null(MailFolders.NameProblem("Clients", null, account));
    }

    [Fact]
    public void ARenamedFolderMayKeepItsNameButNotGoInsideItself()
    {
        var account = SlashAccount();
        Assert.Null(MailFolders.NameProblem("Work", null, account, renaming: "Work"));
        // Moving Work under its own child is refused.
        Assert.Equal("A folder can't go inside itself.", MailFolders.NameProblem("Work", "Work/Clients", account, renaming: "Work"));
        Assert.Null(MailFolders.NameProblem("Clients", null, account, renaming: "Work/Clients"));
    }

    [Fact]
    public void ANewFolderPathSplitsBackIntoItsParentAndName()
    {
        var account = SlashAccount();
        // The name is trimmed, and the é is encoded the IMAP mailbox-name way (modified UTF-7);
        // the next check shows it decodes back.
        var path = MailFolders.PathFor(" Café ", "Work", account);
        Assert.Equal("Work/Caf&AOk-", path);
        Assert.Equal(["Work", "Café"], MailFolders.Components(path, MailFolders.Delimiter(account)));
        Assert.Equal("Work", MailFolders.ParentOf(path, account));
    }

    [Fact]
    public void WhereEveryFolderIsInsideTheInboxNewOnesGoThereToo()
    {
        var account = Guid.NewGuid();
        MailboxStore.SeedSaved(account, [
            new("INBOX", "Inbox", ".", MailboxRole.Inbox, true, 0, 0),
            new("INBOX.Receipts", "Receipts", ".", MailboxRole.Other, true, 0, 0),
        ]);
        // With "." as separator and every folder under INBOX, a folder given no parent is still
        // placed under INBOX.
        Assert.Equal("INBOX.Travel", MailFolders.PathFor("Travel", null, account));
        // INBOX counts as no parent here, matching the null passed to PathFor.
        Assert.Null(MailFolders.ParentOf("INBOX.Travel", account));
        Assert.Equal("There's already a folder called “receipts” there.", MailFolders.NameProblem("receipts", null, account));
    }
}
