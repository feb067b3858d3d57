using System.Globalization;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Obdevel.Platform;

/// <summary>
/// One condition on a rule: a part of the email to look at, how to compare it, and
/// the value it is compared with.
/// </summary>
internal sealed class RuleCondition
{
    [JsonPropertyName("id")] public Guid Id { get; set; } = Guid.NewGuid();
    [JsonPropertyName("field")] public RuleField Field { get; set; }
    [JsonPropertyName("comparison")] public RuleComparison Comparison { get; set; }
    [JsonPropertyName("value")] public string Value { get; set; } = "";

    /// Switches the field, keeping the comparison if the new field offers it, and
    /// resetting the value when the kind of field changes.
    public void Change(RuleField field)
    {
        // Holds the old field, so the kind can be compared after Field is overwritten.
        var kind = Field;
        Field = field;
        // A comparison the new field doesn't offer falls back to its first one, e.g. Contains
        // becomes Is when switching from Subject to Mailing List.
        if (!field.Comparisons().Contains(Comparison)) Comparison = field.Comparisons()[0];
        // A value only carries over between fields of the same kind; words typed for Subject would
        // mean nothing as a category.
        if (field.Kind() != kind.Kind()) Value = field.Kind() == RuleFieldKind.Category ? RuleCategories.All[0].Raw : "";
    }

    /// The description the AI is asked about.
    [JsonIgnore] public string JudgedDescription => Value.Trim();

    /// Whether the condition has what it needs to filter and to run.
    [JsonIgnore]
    public bool IsComplete => Field.Kind() switch
    {
        RuleFieldKind.YesNo => true,
        RuleFieldKind.Category => RuleCategories.Title(Value) is not null,
        RuleFieldKind.Ai => JudgedDescription.Length > 0,
        _ => Value.Trim().Length > 0 && (Comparison != RuleComparison.MatchesPattern || RuleText.Pattern(Value) is not null),
    };

    /// How the condition reads back to the person, e.g. "Subject contains “Invoice”".
    [JsonIgnore]
    public string Phrase => Field switch
    {
        RuleField.HasAttachments => Comparison == RuleComparison.IsNot ? "it has no attachments" : "it has attachments",
        RuleField.MailingList => Comparison == RuleComparison.IsNot ? "it isn't from a mailing list" : "it's from a mailing list",
        RuleField.Category => Comparison == RuleComparison.IsNot
            ? $"it isn't sorted as {RuleCategories.Title(Value) ?? Value}"
            : $"it's sorted as {RuleCategories.Title(Value) ?? Value}",
        RuleField.Ai => Comparison == RuleComparison.IsNot ? $"the AI decides it isn't “{JudgedDescription}”" : $"the AI decides it's “{JudgedDescription}”",
        _ => $"{Field.Title()} {Comparison.Title(Field)} “{Value.Trim()}”",
    };

    /// Whether the email settles the condition.
    public bool Matches(RuleMessage message)
    {
        // Yes-or-no, category and AI fields return here; only text fields go on to compare words.
        switch (Field.Kind())
        {
            case RuleFieldKind.YesNo:
                // An attachment with an unknown name is kept as an empty name, so the count still
                // sees it.
                var has = Field == RuleField.HasAttachments ? message.AttachmentNames.Count > 0 : message.IsBulk;
                return Comparison == RuleComparison.IsNot ? !has : has;

            case RuleFieldKind.Category:
                var sorted = message.CategoryRaw == Value;
                return Comparison == RuleComparison.IsNot ? !sorted : sorted;

            case RuleFieldKind.Ai:
                // A description the AI hasn't judged yet comes out as UnjudgedMatches whichever
                // way the comparison points.
                return message.Judgements.TryGetValue(JudgedDescription, out var judged)
                    ? Comparison == RuleComparison.IsNot ? !judged : judged
                    : message.UnjudgedMatches;
        }

        // It is enough for one of the texts the field means to match.
        var any = Texts(message).Any(Compare);
        // Negative comparisons invert the whole result, so "doesn't contain" holds only when no
        // text contains the value, and holds when there is no text at all.
        return Comparison.IsNegative() ? !any : any;
    }

    /// What the field means in this email: the words the condition looks at.
    private List<string> Texts(RuleMessage message)
    {
        // A name and an address are matched separately; empty parts are dropped so "is" can't
        // match an empty value against a missing name.
        List<string> Parts(IEnumerable<MailAddress> addresses) => addresses
            .SelectMany(address => new[] { address.Name ?? "", address.Email ?? "" })
            .Where(part => part.Length > 0).ToList();
        return Field switch
        {
            RuleField.From => Parts([message.From]),
            RuleField.To => Parts(message.To),
            RuleField.Cc => Parts(message.Cc),
            RuleField.AnyRecipient => Parts(message.To.Concat(message.Cc)),
            RuleField.ReplyTo => Parts(message.ReplyTo),
            RuleField.Subject => [message.Subject],
            RuleField.Body => [message.Body ?? message.Preview],
            RuleField.AttachmentName => [.. message.AttachmentNames],
            _ => [],
        };
    }

    /// <summary>
    /// Case and accents are ignored throughout, so "cafe" matches "Café".
    /// </summary>
    private bool Compare(string text)
    {
        var value = Value.Trim();
        var compare = CultureInfo.InvariantCulture.CompareInfo;
        const CompareOptions relaxed = CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace;
        switch (Comparison)
        {
            case RuleComparison.Contains:
            case RuleComparison.DoesNotContain:
                return compare.IndexOf(text, value, relaxed) >= 0;
            case RuleComparison.Is:
            case RuleComparison.IsNot:
                // Only the email's text is trimmed here; the value was trimmed above.
                return compare.Compare(text.Trim(), value, relaxed) == 0;
            case RuleComparison.BeginsWith:
                return compare.IsPrefix(text, value, relaxed);
            case RuleComparison.EndsWith:
                return compare.IsSuffix(text, value, relaxed);
            default:
                var regex = RuleText.Pattern(value);
                // A pattern that doesn't parse matches nothing rather than failing the rule.
                return regex is not null && SafeMatch(regex, text);
        }
    }

    /// Matches the text against a person-written pattern, counting a pattern that
    /// times out as no match.
    private static bool SafeMatch(Regex regex, string text)
    {
        try { return regex.IsMatch(text); }
        catch (RegexMatchTimeoutException) { return false; }
    }
}
