using System;
using System.Collections.Generic;
using System.Linq;
using Obdevel.Platform;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Graphics;
using Windows.Storage.Pickers;
using static Obdevel.Onboarding.Ui;

namespace Obdevel.Compose;

/// <summary>
///     Where the suggestions under a To field come from. Everyone someone has written to or heard
///     from is in the message store already.
/// </summary>
internal static class AddressBook
{
    /// <summary>
    ///     Up to <paramref name="limit"/> matches for what's been typed, best first. A match at the
    ///     start of the address or name counts for more than one inside it, and somebody written
    ///     to often outranks somebody written once.
    /// </summary>
    public static List<MailAddress> Suggestions(string query, IEnumerable<string> leaveOut, int limit = 6)
    {
        query = query.Trim();
        // A blank or spaces-only query suggests nothing rather than every known address.
        if (query.Length == 0) return [];
        // Addresses already in the field are left out, ignoring case.
        var taken = new HashSet<string>(leaveOut, StringComparer.OrdinalIgnoreCase);
        // The user's own account addresses are never suggested.
        var mine = new HashSet<string>(AccountStore.Shared.Accounts.Select(a => a.Email),
            StringComparer.OrdinalIgnoreCase);
        // The email matches anywhere in it, but the name only at the start of one of its words or
        // of the whole name; "ann" finds "joanne@x" by email but not "Joanne Smith" by name.
        return MessageStore.Shared.KnownAddresses()
            .Where(p => !taken.Contains(p.Who.Email) && !mine.Contains(p.Who.Email))
            .Where(p => p.Who.Email.Contains(query, StringComparison.OrdinalIgnoreCase)
                || p.Who.Name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Any(w =>
                    w.StartsWith(query, StringComparison.CurrentCultureIgnoreCase))
                || p.Who.Name.StartsWith(query, StringComparison.CurrentCultureIgnoreCase))
            .OrderByDescending(p =>
                p.Who.Email.StartsWith(query, StringComparison.OrdinalIgnoreCase)
                || p.Who.Name.StartsWith(query, StringComparison.CurrentCultureIgnoreCase))
            .ThenByDescending(p => p.Score)
            .Select(p => p.Who)
            .Take(limit)
            .ToList();
    }

    /// <summary>Whatever was written into a To box as text: commas to separate, each checked.</summary>
    public static List<MailAddress> Parse(string text) =>
        [.. MimeMessage.Addresses(text.Replace(';', ',')).Where(a => ServerDiscovery.IsValidEmail(a.Email))];
}
