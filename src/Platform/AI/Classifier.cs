/*
 * Defines the reader's triage groups for mail, stores a custom set as JSON in app settings, and
 * picks a group for each message. Current reads the stored set and falls back to the built-in
 * Defaults; Save writes it back and reports whether classification could change. Of tries a
 * recorded sorted decision first, then a fixed rule over invite, category and sender, resolving
 * against the list the caller passes. ClassifierEmail narrows the groups offered for mass mail.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Obdevel.Platform.AI;

/// <summary>
/// Equality is by value over all four fields, which Save's SequenceEqual against Defaults depends
/// on. Of, CanWait and IsForPersonalMail match on Id alone.
/// </summary>
sealed record TriageGroup(string Id, string Name, string Criteria, bool ShowsInFull)
{
    /// <summary>
    /// Other has an empty Id and is left out of Defaults; Of falls back to it. Services uses the Id
    /// "notifications", so stored sets and sorted decisions refer to it by that.
    /// </summary>
    public static readonly TriageGroup Customers = new(
            "customers", "Customers", """A person writing to the reader as a user of the reader's own product, where the reader is the seller: a support question, a bug report, a refund or cancellation request, feedback they offer. When the reader is the customer of another company (its survey, its receipt, its help desk answering the reader), it is not Customers. Someone who hasn't bought yet is Sales & Leads.""", true),
        Team = new("team", "Team", """From someone who works with the reader at their own company, about the work: a cofounder, an employee, a contractor.""", true),
        Investors = new("investors", "Investors", """From an investor, an advisor or a board member, or about raising money: investor updates, term sheets, introductions to funds, data room requests.""", true),
        Leads = new("leads", "Sales & Leads", """From someone who wants to buy from or partner with the reader and isn't a customer yet: a demo or pricing request, a partnership or integration proposal, a press or podcast invitation.""", true),
        Recruiting = new("recruiting", "Recruiting", """Hiring: a job application, someone asking to work with the reader, a candidate, a recruiter, an interview to schedule, a hiring site's applicants.""", false),
        People = new("people", "People", """Written personally by someone who isn't a customer, teammate, investor, lead or candidate: a friend, family, a new contact, someone from a community.""", true),
        Bills = new("bills", "Bills to Pay", """An invoice or bill the reader still has to pay, a payment that failed or a card that was declined, an overdue reminder. A receipt for something already paid is Receipts & Payments.""", false),
        Documents = new("documents", "Documents & Legal", """Contracts and agreements, a document to sign or e-signature request, a signed copy, legal notices, compliance and company filings.""", false),
        Meetings = new("meetings", "Meetings", """Calendar invitations and their changes, scheduling a time to meet, meeting notes, recordings and summaries.""", false),
        Travel = new("travel", "Travel", """Flight, train, bus, hotel, rental car and ride bookings, itineraries, boarding passes, check-in reminders and changes to a trip.""", false),
        Money = new("money", "Receipts & Payments", """Proof of money that already moved: receipts, payment confirmations, payouts, refunds issued, new-sale alerts, subscription renewals.""", false),
        Banking = new("banking", "Bank & Tax", """From a bank, a card issuer, an accountant, a payroll service or a tax office: statements, transfers, tax filings and payroll.""", false),
        Orders = new("orders", "Orders & Deliveries", """Things the reader bought: order confirmations, shipping and delivery updates, returns. An order confirmation goes here, not in Receipts & Payments.""", false),
        Services = new("notifications", "Services", """Automatic notices from the apps and services the reader uses: account changes, usage and plan limits, product and policy changes, status and outage alerts, developer tools such as GitHub, deploys and errors, replies from another company's help desk.""", false),
        Security = new("security", "Security", """Sign-in codes, password resets, new sign-in warnings and other security alerts.""", false),
        Social = new("social", "Social", """Notifications from social networks and communities: mentions, comments, replies, new followers, messages waiting there.""", false),
        Reading = new("reading", "Newsletters", """Something the reader subscribed to and reads at leisure: a newsletter, a blog post, an essay, a digest, a company update written to read.""", false),
        Outreach = new("outreach", "Cold Outreach", """Someone the reader doesn't know, pitching them: a vendor, agency, freelancer or service offering to sell something, often with a follow-up. Someone wanting to buy from the reader is Sales & Leads.""", false),
        Promotions = new("promotions", "Promotions", """Marketing from a company to many people: sales, discounts and offers, launches, event and webinar invitations, trial-ending reminders.""", false),
        Other = new("", "Other", "", false);

    /// <summary>
    /// Save compares against this order element by element, so the same groups saved in another
    /// order are stored rather than cleared.
    /// </summary>
    public static readonly TriageGroup[] Defaults =
        [
            Customers,
            Team,
            Investors,
            Leads,
            Recruiting,
            People,
            Bills,
            Documents,
            Meetings,
            Travel,
            Money,
            Banking,
            Orders,
            Services,
            Security,
            Social,
            Reading,
            Outreach,
            Promotions,
        ];

    /// <summary>
    /// Matched by Id, so a renamed copy of one of these groups still counts; because Other's empty
    /// Id is listed, any group with an empty Id can wait too.
    /// </summary>
    public bool CanWait =>
        new[] { Money.Id, Banking.Id, Orders.Id, Services.Id, Security.Id, Social.Id,
                Reading.Id, Outreach.Id, Promotions.Id, Other.Id }.Contains(Id);

    /// <summary>
    /// These are the groups Options removes for mass mail.
    /// </summary>
    public bool IsForPersonalMail =>
        new[] { Customers.Id, Team.Id, Investors.Id, Leads.Id, People.Id }.Contains(Id);

    public const string StorageKey = "welrobexGroups";
    public const int Limit = 24;

    public const string DefaultsVersionKey = "welrobexGroupsDefaultsVersion";

    public const int DefaultsVersion = 4;

    /// <summary>
    /// True while nothing is stored, which Save arranges whenever the saved list equals Defaults
    /// exactly.
    /// </summary>
    public static bool UsesDefaults => AppSettings.GetString(StorageKey) is null;

    public static List<TriageGroup> Current
    {
        get
        {
            try
            {
                // Missing JSON, JSON that reads as null or as an empty list, and malformed JSON
                // caught below all yield the defaults, so an empty saved set reads back as the
                // full default set.
                if (AppSettings.GetString(StorageKey) is { } json
                    && JsonSerializer.Deserialize<List<Stored>>(json) is { Count: > 0 } stored)
                    return stored.Select(g => new TriageGroup(g.id, g.name, g.criteria, g.showsInFull)).ToList();
            }
            catch (JsonException) { }
            // Returns a fresh copy, so callers may edit it without touching Defaults.
            return [.. Defaults];
        }
    }

    // Whether what the model decides can change for this same message: a group was added,
    // removed or had its name or description edited. Saving the configuration the defaults
    // already produce means no change and reports none.
    public static bool Save(IReadOnlyList<TriageGroup> groups)
    {
        // Signature ignores ShowsInFull and order, so toggling ShowsInFull on Recruiting returns
        // false even though the new list is still written.
        var changes = !Signature(groups).SetEquals(Signature(Current));
        // The defaults, always as the build means them, so a migration that switches the
        // shipped configuration reaches every reader; a change is kept as the reader chose it.
        AppSettings.SetString(StorageKey, groups.SequenceEqual(Defaults) ? null
            : JsonSerializer.Serialize(groups.Select(g => new Stored(g.Id, g.Name, g.Criteria, g.ShowsInFull)).ToList()));
        return changes;
    }

    // The group for a message: the model's choice where it stuck; otherwise the fixed rule.
    // Invitations go to Meetings, known categories to their group, uncategorized personal
    // mail to People and the rest to Services. A group the reader has deleted leads to Other.
    public static TriageGroup Of(MessageSummary message, IReadOnlyList<TriageGroup> groups)
    {
        // A recorded decision stands even when the rule now disagrees.
        var sorted = MailTriage.Shared.SortedGroup(message);
        // A decision naming a group absent from groups is ignored and the rule applies.
        if (sorted is { Length: > 0 } && groups.FirstOrDefault(g => g.Id == sorted) is { } chosen)
            return chosen;
        TriageGroup rule;
        if (message.Invite is not null) rule = Meetings;
        else if (message.Category switch
        {
            "receipts" => Money,
            "promotions" => Promotions,
            "newsletters" => Reading,
            "security" => Security,
            "social" => Social,
            _ => null,
        } is { } mapped) rule = mapped;
        else rule = message.Category == "" && !IsAutomatic(message.From.Email) ? People : Services;
        // The result is the caller's group with the rule's Id, carrying the reader's name; if that
        // group was deleted, for example Money for a "receipts" message, the result is Other.
        return groups.FirstOrDefault(g => g.Id == rule.Id) ?? Other;
    }

    /// <summary>
    /// Joins Id, Name and Criteria into one string per group, in a set so duplicates and order drop
    /// out.
    /// </summary>
    static HashSet<string> Signature(IEnumerable<TriageGroup> groups) =>
        groups.Select(g => g.Id + "|" + g.Name + "|" + g.Criteria).ToHashSet();

    public static bool IsAutomatic(string email) =>
        new[] { "noreply", "no-reply", "donotreply", "do-not-reply", "notification", "mailer-daemon",
                "alerts", "order", "shipment", "shipping", "tracking", "delivery",
                "receipt", "billing", "invoice", "auto-confirm" }
            .Any(email.ToLowerInvariant().Split('@')[0].Contains);

    // The shape the configuration is kept in.
    sealed record Stored(string id, string name, string criteria, bool showsInFull);
}

sealed record ClassifierEmail(
    string From,
    string Subject,
    string Preview,
    bool FromAutomatedAddress,
    bool SentToMailingList = false)
{
    // The category options for a message. Mail from an automated address or sent to a
    // mailing list is not personal correspondence, so the personal groups are not offered;
    // where that leaves none, all of them are.
    public bool IsMassMail => FromAutomatedAddress || SentToMailingList;

    public List<TriageGroup> Options(IReadOnlyList<TriageGroup> groups)
    {
        if (!IsMassMail) return [.. groups];
        var personal = groups.Where(g => !g.IsForPersonalMail).ToList();
        // A reader whose groups are only Customers and Team gets both back for mass mail rather
        // than an empty list.
        return personal.Count > 0 ? personal : [.. groups];
    }

    public WelrobexPicture? Photo { get; init; }
}
