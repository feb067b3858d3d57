using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.UI.Xaml;
using Obdevel.Platform;

namespace Obdevel.Notes;

/// <summary>All notes, persisted to one file.</summary>
internal sealed class NoteBook
{
    public static NoteBook Shared { get; } = new();

    private static readonly string FilePath =
        Path.Combine(AppSettings.Folder, "Notes", "notes.json");

    private readonly List<Note> notes;
    private DispatcherTimer? saving;

    public IReadOnlyList<Note> Notes => notes;
    /// <summary>Pinned first, then most recently edited.</summary>
    public List<Note> Sorted => notes
        .OrderByDescending(n => n.IsPinned)
        .ThenByDescending(n => n.Modified)
        .ToList();
    public Note? Find(Guid id) => notes.FirstOrDefault(n => n.Id == id);

    /// <summary>The notes matching <paramref name="query"/> (all of
    /// whose words appear, in any order), or all of them for a blank one.</summary>
    public List<Note> Matching(string query)
    {
        var words = PageKit.Words(query);
        // A query with no words returns every note in sorted order instead of filtering by an
        // empty condition.
        return words.Length == 0
            ? Sorted
            : Sorted.Where(n => words.All(w => PageKit.Contains(n.Text, w))).ToList();
    }

    public event EventHandler? Changed;

    private NoteBook()
    {
        // A missing or unreadable file starts an empty notebook, which the first save then
        // creates.
        notes = PageKit.Load<List<Note>>(FilePath) ?? [];
    }

    /// <summary>Revisions typed over the last half second coalesce into one
    /// write. Adding, deleting and pinning save at once.</summary>
    private void SaveSoon()
    {
        if (saving is null)
        {
            saving = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            saving.Tick += (_, _) => Save();
        }
        // Restarting on every call means the write happens half a second after the last keystroke,
        // not the first.
        saving.Stop();
        saving.Start();
    }

    /// <summary>Writes at once, cancelling any pending delayed write.</summary>
    public void Save()
    {
        // Stopping the timer keeps a pending delayed write from repeating this one a moment later.
        saving?.Stop();
        PageKit.Save(FilePath, notes);
    }

    public Note Add()
    {
        var note = new Note();
        notes.Add(note);
        Save();
        Changed?.Invoke(this, EventArgs.Empty);
        return note;
    }

    /// <summary>The note's revised text — done per keystroke, but written
    /// after a pause rather than with every one of them.</summary>
    public void SetText(string text, Guid id)
    {
        // Setting the same text again changes neither the edit time nor the order, and triggers no
        // write.
        if (Find(id) is { } note && note.Text != text)
        {
            note.Text = text;
            note.Modified = DateTimeOffset.Now;
            SaveSoon();
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    public void TogglePinned(Guid id)
    {
        if (Find(id) is not { } note) return;
        note.IsPinned = !note.IsPinned;
        Save();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Drops one note, if it exists.</summary>
    public void Delete(Guid id)
    {
        if (notes.RemoveAll(n => n.Id == id) > 0)
        {
            Save();
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Removes a note that was left blank.</summary>
    public void DropIfEmpty(Guid? id)
    {
        // A null id or one already deleted is ignored, so this can run whenever a note loses
        // focus.
        if (id is { } gone && Find(gone) is { IsEmpty: true }) Delete(gone);
    }
}
