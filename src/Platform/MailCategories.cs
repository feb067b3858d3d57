/*
 * Puts one message into at most one light folder by running fixed checks in order: security,
 * receipts, social, newsletters, promotions, then updates. It returns null when none of them
 * match. Phrase checks run on the lowercased subject plus the start of the snippet. The newsletter
 * phrase check looks at the subject only. The nullable bulk flag decides whether promotions and
 * updates apply.
 */
using System.Text.RegularExpressions;

namespace Obdevel.Platform;

/// <summary>
/// On-device sort of mail into light folders — sender rules
/// (domain and mailbox local-part) together with subject and
/// snippet words.
/// </summary>
internal static partial class MailCategories
{
    /// <summary>Receipts: confirmations, invoices, payment notices.</summary>
    public const string Receipts = "receipts";

    /// <summary>Promotions: sales, offers, invitations.</summary>
    public const string Promotions = "promotions";

    /// <summary>Security: codes, resets, new sign-ins.</summary>
    public const string Security = "security";

    /// <summary>Social: mail from social networks.</summary>
    public const string Social = "social";

    /// <summary>Updates: automated and bulk notifications.</summary>
    public const string Updates = "updates";

    /// <summary>Newsletters: digests and newsletter platforms.</summary>
    public const string Newsletters = "newsletters";

    /// <summary>Sort one message. <paramref name="isBulk"/> tells whether
    /// the message is bulk mail, when known.</summary>
    public static string? Classify(string fromEmail, string fromName, string subject,
        string snippet, bool? isBulk)
    {
        var address = fromEmail.ToLowerInvariant();
        // An address without '@' gives the whole string as both the local part and the domain.
        var local = address.Split('@').FirstOrDefault() ?? "";
        var domain = address.Split('@').LastOrDefault() ?? "";
        var sub = subject.ToLowerInvariant();
        var body = snippet.ToLowerInvariant();
        // Only the first 300 snippet characters count, so phrases deep in the body cannot change
        // the folder.
        var text = sub + " " + (body.Length > 300 ? body[..300] : body);

        // Order decides ties: a login-code mail that also says "purchase" is still filed as
        // Security, because the first match returns.
        if (SecurityWords().IsMatch(text)) return Security;

        string[] receiptLocalParts = ["receipt", "receipts", "billing", "invoice", "invoices",
            "payments", "payment", "orders", "order", "accounts-payable"];
        if (receiptLocalParts.Contains(local) || ReceiptWords().IsMatch(text)) return Receipts;

        string[] socialDomains = ["linkedin.com", "facebookmail.com", "facebook.com",
            "twitter.com", "x.com", "instagram.com", "reddit.com", "redditmail.com",
            "pinterest.com", "tiktok.com", "discord.com", "threads.net", "quora.com",
            "meetup.com", "nextdoor.com", "snapchat.com", "youtube.com"];
        // Matches the domain exactly or as a subdomain. "mail.linkedin.com" matches, but
        // "notlinkedin.com" does not, because a leading dot is required.
        if (socialDomains.Any(d => domain == d || domain.EndsWith("." + d, StringComparison.Ordinal))) return Social;

        string[] newsletterDomains = ["substack.com", "beehiiv.com", "buttondown.email",
            "convertkit.com", "ghost.io", "mailchimpapp.com", "revue.email"];
        if (newsletterDomains.Any(d => domain == d || domain.EndsWith("." + d, StringComparison.Ordinal))
            || NewsletterWords().IsMatch(sub)) return Newsletters;

        string[] promoLocalParts = ["news", "newsletter", "marketing", "promo", "promotions",
            "offers", "deals", "hello", "team", "info", "events"];
        // A local part counts as transactional when it equals a listed word or uses it with a
        // separator. "noreply", "noreply+abc", "alerts-eu" and "shop-notifications" all match, but
        // "supporter" does not.
        var transactional = new[] { "noreply", "no-reply", "donotreply", "do-not-reply",
            "notifications", "notification", "notify", "updates", "alerts", "alert",
            "mailer", "automated", "system", "support" }
            .Any(s => local == s || local.StartsWith(s + "+", StringComparison.Ordinal)
                || local.StartsWith(s + "-", StringComparison.Ordinal) || local.EndsWith("-" + s, StringComparison.Ordinal));
        // A null bulk flag passes this check, so promotional wording is enough unless the message
        // is known not to be bulk.
        if (isBulk != false && PromoWords().IsMatch(text)) return Promotions;
        // Marketing-style sender names such as "team" or "info" count only when the message is
        // confirmed bulk.
        if (isBulk == true && promoLocalParts.Contains(local)) return Promotions;
        // Automated senders land in Updates even when they are not bulk. Any bulk message that
        // reaches this point also lands here.
        if (transactional || isBulk == true) return Updates;
        return null;
    }

    /// <summary>
    /// The \b word boundaries require whole words. "security code" matches, but "securitycode" does
    /// not.
    /// </summary>
    [GeneratedRegex(@"\b(verification|login|sign[- ]?in|security|one[- ]time|confirmation) code\b|\bsecurity alert\b|\bnew (sign[- ]?in|login)\b|\b(reset|change) your password\b|\bpassword reset\b|\btwo[- ]factor\b|\b2fa\b|\bverify your (email|account|identity)\b|\bconfirm (your )?(business )?(account )?login\b|\bsuspicious\b|\bapp password\b|\bsecure link\b", RegexOptions.IgnoreCase)]
    private static partial Regex SecurityWords();

    /// <summary>
    /// "\breceipt\b" does not match "receipts", so plural subjects need other phrases, such as
    /// "your order", to match.
    /// </summary>
    [GeneratedRegex(@"\breceipt\b|\binvoice\b|\border (confirmation|confirmed|#)|\byour order\b|\bpayment (received|confirmation|successful|failed)\b|\bamount paid\b|\byou paid\b|\bpurchase\b|\bsubscription (renewed|renewal|confirmation)\b|\brefund\b|\bbilling statement\b|\bstatement is (ready|available)\b", RegexOptions.IgnoreCase)]
    private static partial Regex ReceiptWords();

    [GeneratedRegex(@"\bnewsletter\b|\bweekly digest\b|\bdigest\b|\bissue #?\d+\b|\bthis week in\b|\broundup\b", RegexOptions.IgnoreCase)]
    private static partial Regex NewsletterWords();

    /// <summary>
    /// Catches forms such as "20% off", "20 % off", "$10 off", "save up to" and "launching".
    /// </summary>
    [GeneratedRegex(@"\d+\s?% off\b|\bsale\b|\bdeals?\b|\boffer\b|\bdiscount\b|\bsave (up to|\d)|\bfree trial\b|\blimited[- ]time\b|\bexclusive\b|\bintroducing\b|\blaunch(ed|ing)?\b|\bwebinar\b|\binvitation\b|\byou'?re invited\b|\bnew arrivals\b|\blast chance\b|\bblack friday\b|\bcyber monday\b|\bcoupon\b|\bpromo\b|\b\$\d+ off\b|\bearly access\b|\bdon'?t miss\b|\bspecial\b|\bupgrade (now|today)\b", RegexOptions.IgnoreCase)]
    private static partial Regex PromoWords();
}
