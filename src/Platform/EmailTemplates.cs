using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obdevel.Platform;

/// <summary>
/// The values a template's fields stand for: their name, your name, the date.
///
/// Literal braces, so never a <see cref="System.Text.RegularExpressions.Regex"/>.
/// </summary>
internal static class TemplateFields
{
    public static readonly Field[] All =
    [
        new("first name", "Their First Name", "First name",
            "Their first name, or \"there\" when it isn't known, so \"Hi {first name},\" still reads."),
        new("last name", "Their Last Name", "Last name",
            "Their last name, when their name has one."),
        new("full name", "Their Full Name", "Full name",
            "Their whole name, or \"there\" when it isn't known."),
        new("email", "Their Email", "Email", "Their email address."),
        new("my name", "Your Name", "My name",
            "Your name, as the account you send from has it."),
        new("my first name", "Your First Name", "My first name", "Your first name."),
        new("date", "Today's Date", "Date", "The day it's used, like November 6, 2026."),
    ];

    /// <summary>
    /// The field, by the name inside its braces.
    /// </summary>
    public sealed record Field(string Key, string Name, string ShortName, string Detail)
    {
        /// <summary>The field as it's typed, braces and all.</summary>
        public string Token => "{" + Key + "}";
    }

    /// <summary>
    /// The text, with its fields filled in.
    ///
    /// A field that doesn't know a value leaves nothing behind.
    /// </summary>
    public static string Fill(string text, MailAddress? recipient, string sender,
        DateTime? date = null)
    {
        // Text with no opening brace can hold no field, so it comes back untouched and no other
        // work is done.
        if (!text.Contains('{'))
        {
            return text;
        }

        // A name that is only spaces counts as unknown, so the "there" fallbacks below still apply
        // to it.
        var name = recipient?.Name.Trim() is { Length: > 0 } n ? n : null;
        // Empty entries are dropped, so "Ann  Lee" gives two words, not three, and the last word
        // is the surname.
        var words = name is { Length: > 0 } ? name.Split(' ',
            StringSplitOptions.RemoveEmptyEntries) : [];
        // The ?. guards a null sender even though the parameter is typed non-null.
        var they = sender?.Trim() is { Length: > 0 } s ? s : null;

        foreach (var field in All)
        {
            // Any key not named above is taken as the date, so a new field added to All needs its
            // own case here or it is filled with today's date.
            var value = field.Key switch
            {
                "first name" => words.FirstOrDefault() ?? "there",

                "last name" => words.Length > 1 ? words[^1] : "",

                "full name" => name ?? "there",

                "email" => recipient?.Email ?? "",

                "my name" => they ?? "",

                "my first name" => they?.Split(' ',
                    StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "",

                _ => (date ?? DateTime.Now).ToString("D",
                    CultureInfo.CurrentCulture),
            };

            // Matching ignores case, so "{First Name}" fills the same as "{first name}". Fields
            // are replaced one after another, so a value that itself holds a later token, such as
            // a name with "{date}" in it, is filled again.
            text = text.Replace(field.Token, value, StringComparison.OrdinalIgnoreCase);
        }

        return text;
    }

    /// <summary>Each piece's text, with its fields filled in.</summary>
    public static List<SignaturePiece> Fill(List<SignaturePiece> pieces, MailAddress? recipient,
        string sender) =>
        pieces.Select(p =>
        {
            // Each piece is copied before its text is replaced, so the template's stored styles
            // are never changed by filling them.
            var copy = p.Copy();
            copy.Text = Fill(p.Text, recipient, sender);
            return copy;
        }).ToList();

    /// <summary>
    /// The template's own styled body, filled in, or <c>null</c> when it has none
    /// or its styles no longer match its body.
    /// </summary>
    public static List<SignaturePiece>? FilledStyles(EmailTemplate template,
        MailAddress? recipient, string sender) =>
        template.Styles is { } styles
            && SignaturePiece.PlainText(styles) == template.Body
            ? Fill(styles, recipient, sender)
            : null;
}

/// <summary>
/// The outgoing attachment a template carries.
/// </summary>
internal sealed class TemplateFile
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Filename { get; set; } = "";
    public string MimeType { get; set; } = "application/octet-stream";
    public byte[] Data { get; set; } = [];

    /// <summary>
    /// The JSON names here keep the "ID" spelling the files already hold, so renaming the property
    /// leaves the stored value readable.
    /// </summary>
    [JsonPropertyName("inlineID")]
    public string? InlineId { get; set; }

    public OutgoingAttachment Attachment =>
        new(Filename, MimeType, Data);

    public static TemplateFile From(OutgoingAttachment file) => new()
    {
        Filename = file.Filename,
        MimeType = file.MimeType,
        Data = file.Data,
    };
}

/// <summary>
/// An address a template keeps.
/// </summary>
internal sealed class TemplateAddress
{
    public string? Name { get; set; }
    public string Email { get; set; } = "";

    /// <summary>The address, the way a message carries it.</summary>
    public MailAddress Address => new(Name ?? "", Email);

    public static TemplateAddress From(MailAddress address) => new()
    {
        // An empty name is kept as null.
        Name = address.Name.Length > 0 ? address.Name : null,
        Email = address.Email,
    };
}

/// <summary>
/// One email template — a whole message, saved for writing again.
///
/// <see cref="Styles"/> is the body as the fields type it, styling and all.
/// A template may carry only the body instead.
/// </summary>
internal sealed class EmailTemplate
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public List<TemplateAddress> To { get; set; } = [];
    public List<TemplateAddress> Cc { get; set; } = [];
    public List<TemplateAddress> Bcc { get; set; } = [];
    public string Subject { get; set; } = "";

    /// <summary>The body as ordinary text — <see cref="Styles"/>, without the styling.</summary>
    public string Body { get; set; } = "";

    /// <summary>The body as it's typed, or <c>null</c> when it carries none.</summary>
    public List<SignaturePiece>? Styles { get; set; }
    public List<TemplateFile> Attachments { get; set; } = [];

    [JsonPropertyName("fromAccountID")]
    public Guid? FromAccountId { get; set; }

    [JsonPropertyName("fromAliasID")]
    public Guid? FromAliasId { get; set; }

    /// <summary>The order they're in the list, which <see cref="EmailTemplates.Move"/> keeps.</summary>
    public int Position { get; set; }

    /// <summary>When it was last used.</summary>
    public double? LastUsed { get; set; }

    /// <summary>Its name, or its subject where it hasn't got one.</summary>
    [JsonIgnore] public string Title => Name.Trim().Length > 0
        ? Name.Trim()
        : (Subject.Trim().Length > 0 ? Subject.Trim() : "Untitled Template");

    /// <summary>Whether it's still the blank one that was added and not written yet.</summary>
    [JsonIgnore] public bool IsEmpty =>
        Body.Trim().Length == 0
            && Subject.Trim().Length == 0
            && Attachments.Count == 0;

    /// <summary>
    /// The copy goes through JSON, so lists, addresses and attachments are new objects and changing
    /// the copy leaves the original alone.
    /// </summary>
    public EmailTemplate Copy()
    {
        var json = JsonSerializer.Serialize(this, Signatures.Json);
        return JsonSerializer.Deserialize<EmailTemplate>(json, Signatures.Json)!;
    }
}

/// <summary>
/// Email templates, one file each on the disk.
/// </summary>
internal sealed class EmailTemplates
{
    public static EmailTemplates Shared { get; } = new();

    public static readonly string Folder = Path.Combine(AppSettings.Folder, "Templates");

    private readonly List<EmailTemplate> all = [];
    private readonly HashSet<Guid> inWindow = [];

    /// <summary>Built around the first read of the disk.</summary>
    private EmailTemplates() => Reload();

    public event EventHandler? Changed;

    public IReadOnlyList<EmailTemplate> All => all;

    public void Reload()
    {
        all.Clear();
        try
        {
            if (Directory.Exists(Folder))
            {
                // Only *.json is read, so a leftover .tmp from a write that failed partway is
                // never loaded.
                foreach (var file in Directory.GetFiles(Folder, "*.json"))
                {
                    try
                    {
                        var template = JsonSerializer.Deserialize<EmailTemplate>(
                            File.ReadAllText(file), Signatures.Json);
                        if (template is not null)
                        {
                            all.Add(template);
                        }
                    }
                    catch (Exception)
                    {
                        // One that won't read doesn't keep the rest off the screen.
                    }
                }
            }
        }
        catch (Exception)
        {
        }

        // Templates that share a Position, as freshly read files may, fall back to title order, so
        // the list stays stable between reloads.
        all.Sort((a, b) => a.Position == b.Position
            ? string.Compare(a.Title, b.Title, StringComparison.CurrentCulture)
            : a.Position.CompareTo(b.Position));
    }

    /// <summary>
    /// A null id matches nothing, since every template has an Id.
    /// </summary>
    public EmailTemplate? Template(Guid? id) => all.FirstOrDefault(t => t.Id == id);

    /// <summary>Only once there are more than three to pick between.</summary>
    public List<EmailTemplate> RecentlyUsed => all.Count > 3
        ? all.Where(t => t.LastUsed is not null)
            .OrderByDescending(t => t.LastUsed).Take(3).ToList()
        : [];

    /// <summary>
    /// The name a template signs with, taken off the last thirty letters the
    /// account sent — what a template's fields read as its sender's name.
    ///
    /// Null where nothing says.
    /// </summary>
    public static string? SenderName(Guid? account)
    {
        // With no account, or no mailbox with the Sent role, no name can be found.
        if (account is not { } id || MailboxStore.Shared.Mailboxes(id)
            .FirstOrDefault(m => m.Role == MailboxRole.Sent) is not { } sent)
        {
            return null;
        }

        // Only the newest thirty sent messages are looked at. The first of them with a sender name
        // that isn't blank wins.
        return MessageStore.Shared.Messages(id, sent.Path)
            .OrderByDescending(m => m.Date)
            .Take(30)
            .Select(m => m.From.Name)
            .FirstOrDefault(n => !string.IsNullOrWhiteSpace(n));
    }

    /// <summary>Seconds since January 1 2001 — the timestamps' own clock.</summary>
    public static double Now =>
        (DateTimeOffset.UtcNow - new DateTimeOffset(2001, 1, 1, 0, 0, 0, TimeSpan.Zero))
            .TotalSeconds;

    /// <summary>Stamps a template as just used, and keeps the stamp.</summary>
    public void MarkUsed(Guid id)
    {
        if (Template(id) is { } template)
        {
            template.LastUsed = Now;
            Write(template);
        }
    }

    /// <summary>The ones whose fields hold what was asked for, none asked for all.</summary>
    public List<EmailTemplate> Matching(string query)
    {
        query = query.Trim();
        return query.Length == 0
            ? all.ToList()
            : all.Where(t => new[]
                {
                    t.Name, t.Subject, t.Body,
                }.Any(s => s.Contains(query,
                    StringComparison.CurrentCultureIgnoreCase)))
                .ToList();
    }

    public void Save(EmailTemplate template)
    {
        var i = all.FindIndex(t => t.Id == template.Id);
        if (i >= 0)
        {
            all[i] = template;
        }
        else
        {
            all.Add(template);
        }

        Write(template);
    }

    /// <summary>A new one, named past the ones already here, at the end of the list.</summary>
    public EmailTemplate Add(EmailTemplate? template = null)
    {
        template ??= new EmailTemplate();
        if (template.Name.Trim().Length == 0)
        {
            template.Name = NewName("New Template");
        }

        // The new one goes one past the highest Position, not the count, so gaps left by deletions
        // never put it in front of an existing template.
        template.Position = all.Count == 0 ? 0 : all.Max(t => t.Position) + 1;
        all.Add(template);

        Write(template);
        return template;
    }

    /// <summary>A copy of one, with a new id and never having been used.</summary>
    public EmailTemplate? Duplicate(Guid id)
    {
        if (Template(id) is not { } original)
        {
            return null;
        }

        var copy = original.Copy();
        copy.Id = Guid.NewGuid();
        // The copy's name is built from the original's Title, so a template with no name is copied
        // under its subject.
        copy.Name = NewName(original.Title + " Copy");
        copy.LastUsed = null;
        // Add gives the copy a Position at the end of the list and writes its file.
        return Add(copy);
    }

    public void Delete(Guid id)
    {
        all.RemoveAll(t => t.Id == id);
        try
        {
            // A file that is already gone is no reason to keep the template in the list, so a
            // failed delete is ignored.
            File.Delete(FileFor(id));
        }
        catch (Exception)
        {
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Moves one a place up (<c>-1</c>) or down, and keeps the new order.</summary>
    public void Move(Guid id, int offset)
    {
        var index = all.FindIndex(t => t.Id == id);
        // Moves go only within the list's bounds; an unknown id or a step past either end does
        // nothing.
        var to = index + offset;
        if (index < 0 || to < 0 || to >= all.Count)
        {
            return;
        }

        var template = all[index];
        all.RemoveAt(index);
        all.Insert(to, template);

        // Every template is renumbered to its index, so Position stays unique and gap-free after a
        // move. Only the ones that changed are written, quietly, and Changed is raised once after
        // the loop.
        for (var i = 0; i < all.Count; i++)
        {
            if (all[i].Position != i)
            {
                all[i].Position = i;
                Write(all[i], quietly: true);
            }
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Marks one as in its own window, so the list marks which.</summary>
    public void OpenInWindow(Guid id) => inWindow.Add(id);

    public void CloseInWindow(Guid id)
    {
        inWindow.Remove(id);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public bool IsInWindow(Guid id) => inWindow.Contains(id);

    private string NewName(string name)
    {
        var names = all.Select(t => t.Name).ToHashSet();
        if (!names.Contains(name))
        {
            return name;
        }

        // Numbering starts at 2, so the second "New Template" is "New Template 2".
        var n = 2;
        while (names.Contains($"{name} {n}"))
        {
            n++;
        }

        return $"{name} {n}";
    }

    /// <summary>
    /// The file name is the upper-case id, so each id always maps to one path.
    /// </summary>
    private static string FileFor(Guid id) =>
        Path.Combine(Folder, id.ToString().ToUpperInvariant() + ".json");

    private void Write(EmailTemplate template, bool quietly = false)
    {
        try
        {
            Directory.CreateDirectory(Folder);

            // Temp file and rename, so nothing reads a half-written template.
            var path = FileFor(template.Id);
            File.WriteAllText(path + ".tmp",
                JsonSerializer.Serialize(template, Signatures.Json));
            // Overwrite lets the rename replace the template's earlier file.
            File.Move(path + ".tmp", path, overwrite: true);
        }
        catch (Exception)
        {
            // A template that couldn't be kept is said so, not announced as saved.
            App.ShowBanner("Couldn't save the template.");
            return;
        }

        // Move writes quietly and raises Changed itself once at the end, instead of once per
        // template.
        if (!quietly)
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }
}
