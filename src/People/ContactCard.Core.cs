/*
 * Models a contact as a mutable record that holds lists of fields, addresses and an optional
 * birthday, and is stored as JSON. Properties marked JsonIgnore are computed from the stored
 * fields on each read and are never written. Copy makes a deep copy by serialising and then
 * deserialising with the shared camelCase options. Trimmed builds on Copy, so cleaning a card
 * never changes the original. Serialize and Deserialize move whole lists of cards through the same
 * options.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obdevel.People;

/// <summary>
/// A single contact - Obdevel's own, or one imported from Apple Contacts.
/// Serialised as plain JSON.
/// </summary>
internal sealed class ContactCard
{
    public string Id { get; set; } = "";

    /// <summary>"obdevel" for a card made in the app; "apple" for one imported or
    /// pulled from Apple Contacts.</summary>
    public string Source { get; set; } = "obdevel";

    public string GivenName { get; set; } = "";
    public string FamilyName { get; set; } = "";
    public string Nickname { get; set; } = "";
    public string Company { get; set; } = "";
    public string JobTitle { get; set; } = "";

    public List<ContactField> Emails { get; set; } = new();
    public List<ContactField> Phones { get; set; } = new();
    public List<ContactAddress> Addresses { get; set; } = new();
    public List<ContactField> Urls { get; set; } = new();
    public string Notes { get; set; } = "";

    public ContactBirthday? Birthday { get; set; }

    public byte[]? Photo { get; set; }

    public string? AccountTitle { get; set; }

    /// <summary>A blank Obdevel card with a fresh id.</summary>
    public static ContactCard NewObdevel()
        => new() { Id = "obdevel|" + Guid.NewGuid().ToString().ToUpperInvariant(), Source = "obdevel" };

    /// <summary>
    /// Any source other than "apple" counts as a Obdevel card, including an empty one.
    /// </summary>
    [JsonIgnore]
    public bool IsObdevel => Source != "apple";

    /// <summary>
    /// Joins the trimmed given and family names with one space and skips empty parts, so "Ann" and
    /// "  " gives "Ann".
    /// </summary>
    [JsonIgnore]
    public string FullName
        => string.Join(" ", new[] { GivenName, FamilyName }
            .Select(s => s.Trim()).Where(s => s.Length > 0));

    /// <summary>
    /// Uses the first non-empty value of full name, nickname and company. For a card with only
    /// Company "Acme" the result is "Acme". If all three are empty it uses the first non-empty
    /// email, and otherwise returns "".
    /// </summary>
    [JsonIgnore]
    public string DisplayName
        => FullName.Length > 0 ? FullName
         : Nickname.Length > 0 ? Nickname
         : Company.Length > 0 ? Company
         : Emails.FirstOrDefault(e => !e.IsEmpty)?.Value ?? "";

    /// <summary>
    /// For example, "Engineer" and "Acme" give "Engineer · Acme", and a card with only a company
    /// gives just "Acme".
    /// </summary>
    [JsonIgnore]
    public string Role
        => string.Join(" · ", new[] { JobTitle, Company }
            .Select(s => s.Trim()).Where(s => s.Length > 0));

    [JsonIgnore]
    public List<string> EmailKeys
        => Emails.Select(e => e.Value.Trim().ToLowerInvariant())
                 .Where(e => e.Contains('@')).ToList();

    /// <summary>This contact minus every blank row and stray space, ready to
    /// save.</summary>
    public ContactCard Trimmed()
    {
        // The card is copied first, so the caller's card and its lists stay untouched.
        var c = Copy();
        c.Emails.RemoveAll(f => f.IsEmpty);
        c.Phones.RemoveAll(f => f.IsEmpty);
        c.Urls.RemoveAll(f => f.IsEmpty);
        c.Addresses.RemoveAll(a => a.IsEmpty);
        c.GivenName = c.GivenName.Trim();
        c.FamilyName = c.FamilyName.Trim();
        c.Nickname = c.Nickname.Trim();
        c.Company = c.Company.Trim();
        c.JobTitle = c.JobTitle.Trim();
        c.Notes = c.Notes.Trim();
        return c;
    }

    /// <summary>No name, no email, no phone.</summary>
    [JsonIgnore]
    public bool IsBlank
    {
        get
        {
            // Whitespace-only names count as absent because the check runs on a trimmed copy.
            // Urls, addresses and notes are ignored.
            var c = Trimmed();
            return c.FullName.Length == 0 && c.Nickname.Length == 0 && c.Company.Length == 0
                && c.Emails.Count == 0 && c.Phones.Count == 0;
        }
    }

    public ContactCard Copy()
        => JsonSerializer.Deserialize<ContactCard>(JsonSerializer.Serialize(this, Json), Json)!;

    /// <summary>
    /// Null properties such as Birthday or Photo are left out of the output and read back as null.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public static string Serialize(List<ContactCard> cards)
        => JsonSerializer.Serialize(cards, new JsonSerializerOptions(Json) { WriteIndented = true });

    /// <summary>
    /// JSON whose content is null yields an empty list rather than null.
    /// </summary>
    public static List<ContactCard> Deserialize(string json)
        => JsonSerializer.Deserialize<List<ContactCard>>(json, Json) ?? new();
}

/// <summary>A street address. Every part is optional.</summary>
internal sealed class ContactAddress
{
    /// <summary>
    /// Each new address gets a fresh uppercase GUID. Deserialising replaces it with the saved id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString().ToUpperInvariant();
    public ContactLabel Label { get; set; } = ContactLabel.Home;
    public string Street { get; set; } = "";
    public string City { get; set; } = "";
    public string State { get; set; } = "";
    public string PostalCode { get; set; } = "";
    public string Country { get; set; } = "";

    [JsonIgnore]
    public bool IsEmpty => new[] { Street, City, State, PostalCode, Country }
        .All(string.IsNullOrWhiteSpace);

    /// <summary>
    /// Street "1 Main", City "Springfield", State "IL", PostalCode "62701" and empty Country give
    /// ["1 Main", "Springfield, IL 62701"].
    /// </summary>
    [JsonIgnore]
    public List<string> Lines => new[]
    {
        Street,
        string.Join(", ", new[] { City, string.Join(" ", new[] { State, PostalCode }
            .Where(s => s.Length > 0)) }.Where(s => s.Length > 0)),
        Country
    }.Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
}

internal sealed class ContactBirthday
{
    /// <summary>
    /// Each part is nullable on its own, so a birthday can be stored with, for example, no year.
    /// </summary>
    public int? Year { get; set; }
    public int? Month { get; set; }
    public int? Day { get; set; }
}
