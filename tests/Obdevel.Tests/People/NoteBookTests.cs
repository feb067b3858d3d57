/*
 * Exercises the shared NoteBook through its public calls. Each test adds notes with Write and then
 * checks several things: how the title and preview come from the text, search across words in any
 * order and any case, what Save writes to notes.json, pinning, deletion, and dropping blank notes.
 * Both tests use NoteBook.Shared, so some checks filter down to their own note ids.
 */
using Obdevel.Notes;
using Obdevel.Platform;
using Xunit;

namespace Obdevel.Tests.People;

public class NoteBookTests
{
    readonly NoteBook book = NoteBook.Shared;

    // SetText waits on a WinUI timer before writing, so the tests write the text and save at once.
    Note Write(string text)
    {
        var note = book.Add();
        note.Text = text;
        note.Modified = DateTimeOffset.Now;
        book.Save();
        return note;
    }

    [Fact]
    public void NoteIsWrittenFoundPinnedAndDeleted()
    {
        var older = Write("Groceries\n\n  oat milk, lemons");
        // Back-dating by five minutes makes newer the more recent note, so Matching is expected to
        // list it before older.
        older.Modified = DateTimeOffset.Now.AddMinutes(-5);
        var newer = Write("Packing list\nlemons for the trip");
        // The first line becomes the title; the preview skips the blank line and leading spaces.
        Assert.Equal(("Groceries", "oat milk, lemons"), (older.Title, older.Preview));

        // Filtered to these two ids, since the shared book may hold other notes containing
        // "lemons".
        Assert.Equal([newer.Id, older.Id], book.Matching("LEMONS").Where(n => n.Id == older.Id || n.Id == newer.Id).Select(n => n.Id));
        Assert.Equal([older.Id], book.Matching("milk groceries").Select(n => n.Id));
        // Reads the file back from disk to confirm that Save wrote the note's text.
        var saved = PageKit.Load<List<Note>>(Path.Combine(AppSettings.Folder, "Notes", "notes.json"));
        Assert.Contains(saved!, n => n.Id == older.Id && n.Text == older.Text);

        book.TogglePinned(older.Id);
        Assert.True(book.Find(older.Id)!.IsPinned);
        // Pinned sorts ahead of newer even though it was modified earlier.
        Assert.Equal([older.Id, newer.Id], book.Sorted.Where(n => n.Id == older.Id || n.Id == newer.Id).Select(n => n.Id));

        book.Delete(older.Id);
        Assert.Null(book.Find(older.Id));
        Assert.Empty(book.Matching("milk groceries"));
    }

    [Fact]
    public void OnlyABlankNoteIsDropped()
    {
        // Whitespace alone counts as blank.
        var blank = Write(" \n\t");
        var kept = Write("Call the bank");
        book.DropIfEmpty(blank.Id);
        book.DropIfEmpty(kept.Id);
        Assert.Null(book.Find(blank.Id));
        Assert.NotNull(book.Find(kept.Id));
        Assert.Equal("New Note", new Note().Title);
    }
}
