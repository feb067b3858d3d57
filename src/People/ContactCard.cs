/*
 * Defines the label vocabulary for contact fields and the labelled value that cards hold for
 * emails, phones, addresses and links, with a fixed list of labels offered for each kind of field.
 */
namespace Obdevel.People;

/// <summary>
/// As a record, two labels with the same Key compare equal, so a label rebuilt from its Key matches
/// the static instance.
/// </summary>
internal sealed record ContactLabel(string Key)
{
    public static readonly ContactLabel Home = new("home");
    public static readonly ContactLabel Work = new("work");
    public static readonly ContactLabel Other = new("other");
    public static readonly ContactLabel Mobile = new("mobile");
    public static readonly ContactLabel IPhone = new("iphone");
    public static readonly ContactLabel Main = new("main");
    public static readonly ContactLabel School = new("school");
    public static readonly ContactLabel Homepage = new("homepage");

    public static readonly ContactLabel[] EmailChoices = [Home, Work, School, Other];
    public static readonly ContactLabel[] PhoneChoices = [Mobile, IPhone, Home, Work, Main, Other];
    public static readonly ContactLabel[] AddressChoices = [Home, Work, School, Other];
    public static readonly ContactLabel[] UrlChoices = [Homepage, Home, Work, Other];

    /// <summary>
    /// Kept out of JSON, so only Key is stored; "iphone" is the only key whose title differs from
    /// it.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Title => Key == "iphone" ? "iPhone" : Key;
}

/// <summary>One labelled value — an email, a phone number or an address.</summary>
internal sealed class ContactField
{
    /// <summary>
    /// A new field gets a fresh upper-case GUID string unless an id is assigned.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString().ToUpperInvariant();
    public ContactLabel Label { get; set; } = ContactLabel.Other;
    public string Value { get; set; } = "";

    /// <summary>
    /// Whitespace-only values count as empty; not serialized.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public bool IsEmpty => string.IsNullOrWhiteSpace(Value);
}
