/*
 * Builds the mail data the people tests read. Prepare appends one account to the JSON list kept
 * under the mailAccounts setting, keeping any accounts already there. It then seeds that account's
 * Inbox and Sent mailbox lists and their cached messages. Message fills in every MessageSummary
 * those caches hold.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Obdevel.Platform;

namespace Obdevel.Tests.People;

/// <summary>
/// One mail account for the contacts, notes and bookmarks tests. TestSetup writes it to the settings
/// once, before AccountStore first reads them, and its Inbox and Sent lists
/// are seeded through the stores' own seeding entries.
/// </summary>
static class PeopleTestData
{
    /// <summary>
    /// A fixed id, so tests can refer to the seeded account directly.
    /// </summary>
    public static readonly Guid AccountId = new("3f2a8c1e-5b7d-4e60-9a1f-0c2d4e6f8a10");
    public const string Me = "me@home.test";

    public static void Prepare()
    {
        // Enums are written as their names, for example MailProvider.Other as "Other".
        var json = new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } };
        // With the setting absent, or with JSON that deserializes to null, the list starts empty.
        var accounts = AppSettings.GetString("mailAccounts") is { } saved ? JsonSerializer.Deserialize<List<MailAccount>>(saved, json) ?? [] : [];
        // 993 and 587 are the usual ports for IMAP over TLS and SMTP submission.
        accounts.Add(new MailAccount(AccountId, Me, MailProvider.Other, Me, new("imap.home.test", 993), new("smtp.home.test", 587)));
        AppSettings.SetString("mailAccounts", JsonSerializer.Serialize(accounts, json));

        // The trailing 3 and 4 equal the number of messages seeded into each folder below.
        MailboxStore.SeedSaved(AccountId, [
            new MailboxInfo("INBOX", "Inbox", "/", MailboxRole.Inbox, true, 0, 3),
            new MailboxInfo("Sent", "Sent", "/", MailboxRole.Sent, true, 0, 4),
        ]);
        // Each message is dated a whole number of days after this, so their order by date is
        // fixed.
        var day = new DateTimeOffset(2026, 2, 1, 9, 0, 0, TimeSpan.Zero);
        MessageStore.SeedCache(AccountId, "INBOX", [
            Message(1, day, new("Ann Lee", "ann@people.test"), [new("", Me)], "Lunch"),
            Message(2, day.AddDays(1), new("Shop", "noreply@shop.test"), [new("", Me)], "Your order"),
            Message(3, day.AddDays(2), new("Cara Diaz", "cara@people.test"), [new("", Me)], "Photos"),
        ]);
        // Bob is written to twice, Ann once, and Cara once with no display name; the path passed
        // matches the seeded "Sent" mailbox.
        MessageStore.SeedCache(AccountId, "Sent", [
            Message(11, day.AddDays(3), new("", Me), [new("Bob Stone", "bob@people.test")], "Plans", "Sent"),
            Message(12, day.AddDays(4), new("", Me), [new("Bob Stone", "bob@people.test")], "Re: Plans", "Sent"),
            Message(13, day.AddDays(5), new("", Me), [new("Ann Lee", "ann@people.test")], "Re: Lunch", "Sent"),
            Message(14, day.AddDays(6), new("", Me), [new("", "cara@people.test")], "Re: Photos", "Sent"),
        ]);
    }

    public static MessageSummary Message(long uid, DateTimeOffset date, MailAddress from, List<MailAddress> to, string subject, string path = "INBOX") =>
        new(AccountId, path, uid, date, from, to, subject, "About " + subject.ToLowerInvariant(), false, false, false, false,
            "", "thread-" + uid, $"<{uid}.{subject.Length}@people.test>");
}
