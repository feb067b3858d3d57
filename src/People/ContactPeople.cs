    using System.Globalization;

namespace Obdevel.People;

/// <summary>
/// One person as Contacts shows them in a list: a contact card when there is one, the mail
/// history otherwise.
/// </summary>
internal sealed record ContactPerson
    (string Id, ContactCard? Card, string? MailName, List<string> Emails)
{
    public DateTimeOffset? LastDate { get; set; }
    public int Received { get; set; }
    public int Sent { get; set; }

    public bool IsSaved => Card is not null;
    public int Count => Received + Sent;

    /// <summary>The card's name, else the name mail carried, else the address before the @.</summary>
    public string DisplayName => Card is { DisplayName.Length: > 0 } c
        ? c.DisplayName
        : string.IsNullOrEmpty(MailName)
            ? Emails.FirstOrDefault() is { } email ? Prefix(email) : "No Name"
            : MailName;

    private static string Prefix(string email)
    {
        string part = email.Split('@', 2)[0];
        return part.Length == 0 ? email : part;
    }

    /// <summary>One line under the name — the role, when there's a card, else the address.</summary>
    public string Subtitle => Card?.Role is { Length: > 0 } role
        ? role
        : PrimaryEmail ?? Card?.Phones.FirstOrDefault()?.Value ?? "";

    /// <summary>The letter the alphabet rail files this person under.</summary>
    public string SectionLetter =>
        ContactBook.Fold(DisplayName).FirstOrDefault(c => !char.IsWhiteSpace(c)) is var first
         && first != 0 && char.IsLetter(first)
            ? char.ToUpper(first, CultureInfo.CurrentCulture).ToString()
            : "#";

    public string? PrimaryEmail => Emails.FirstOrDefault();

    /// <summary>
    /// Every word of a search has to meet them somewhere — their name, their company,
    /// a phone or an address.
    /// </summary>
    public bool Matches(IReadOnlyList<string> words)
    {
        // MailName is searched even when a card supplies the display name, so the name mail
        // carried still finds them.
        var haystack = new List<string> { DisplayName, MailName ?? "" };
        if (Card is { } card)
        {
            haystack.AddRange([card.Company, card.JobTitle, card.Nickname]);
            haystack.AddRange(card.Phones.Select(p => p.Value));
        }
        haystack.AddRange(Emails);

        // Fields are joined with newlines so a search word can't match across the end of one field
        // and the start of the next.
        string text = string.Join("\n", haystack);
        // An empty word list matches everyone, since All holds over no words.
        return words.All(w => ContactBook.Contains(text, w));
    }
}

internal static class ContactGroups
{
    public static string Title(this ContactGroup group) => group switch
    {
        ContactGroup.All      => "All Contacts",
        ContactGroup.Starred  => "Starred",
        ContactGroup.Frequent => "Frequent",
        ContactGroup.Recent   => "Recent",
        ContactGroup.FromMail => "From Mail",
        _                     => "Saved in Obdevel",
    };

    /// <summary>
    /// These strings are what Parse and ParseSort compare against, so changing one breaks reading
    /// back values saved earlier.
    /// </summary>
    public static string Raw(this ContactGroup group) => group switch
    {
        ContactGroup.All      => "all",
        ContactGroup.Starred  => "starred",
        ContactGroup.Frequent => "frequent",
        ContactGroup.Recent   => "recent",
        ContactGroup.FromMail => "fromMail",
        _                     => "obdevel",
    };

    /// <summary>
    /// Null or unknown text falls back to All.
    /// </summary>
    public static ContactGroup Parse(string? raw) =>
        Enum.GetValues<ContactGroup>().FirstOrDefault(g => g.Raw() == raw, ContactGroup.All);

    public static string Title(this ContactSort sort) => sort switch
    {
        ContactSort.FirstName => "First Name",
        ContactSort.LastName => "Last Name",
        _ => "Most Recent",
    };

    public static string Raw(this ContactSort sort) => sort switch
    {
        ContactSort.FirstName => "firstName",
        ContactSort.LastName => "lastName",
        _ => "recent",
    };

    /// <summary>
    /// Null or unknown text falls back to FirstName, not to the Recent sort that Raw's default arm
    /// names.
    /// </summary>
    public static ContactSort ParseSort(string? raw) =>
        Enum.GetValues<ContactSort>().FirstOrDefault(s => s.Raw() == raw, ContactSort.FirstName);
}

/// <summary>What the mail history holds about one address.</summary>
internal sealed class MailPerson
{
    public string Email { get; init; } = "";
    public string? Name { get; set; }
    public DateTimeOffset LastDate { get; set; }
    public int Received { get; set; }
    public int Sent { get; set; }
    /// <summary>
    /// Lowercased with the invariant culture so the same address in different case gives one key.
    /// </summary>
    public string Key => Email.ToLowerInvariant();
}
