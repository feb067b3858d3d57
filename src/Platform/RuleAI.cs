using System.Text.Json.Nodes;
using Obdevel.Platform.AI;

namespace Obdevel.Platform;

/// <summary>
/// The part of Rules that is allowed to be wrong.
///
/// Understanding "emails from my manager about anything" defeats a plain filter: there is no condition
/// to write for anything, since the subjects, the people and the phrasing all range freely. A model that
/// is shown a batch of emails answers which of them fit.
///
/// The batch answers for everything it was shown: Rules judges a whole sweep with one call rather than
/// an email at a time, which is how a loop with a model in it has to be written. Anything the model
/// falls over on is treated the way it treats an email it could not reach - the rule fails that way.
///
/// A rule that declines to say yes says no. So a model that falls over on an email is an email the rule
/// passes over, not one it blocks.
/// </summary>
internal static class RuleAI
{
    /// <summary>How many emails a single call is asked about.</summary>
    public const int Batch = 20;

    /// <summary>Null when the model can be asked, otherwise how it can be helped.</summary>
    public static string? JudgeProblem()
    {
        // Sample mail is never sent out, even when a classifier route exists.
        if (ScreenshotMode.IsOn)
            return "The AI isn't asked about sample mail.";

        if (EmailClassifier.CurrentRoute != null)
            return null;

        if (!AISettings.IsEnabled)
            return "AI is turned off. Turn it on in AI settings for the AI to decide.";

        var problem = AISettings.Problem(AISettings.Provider, "let the AI decide for rules");
        return problem?.Message;
    }

    /// <summary>
    /// Answers which of the emails is the kind of email described, one answer per email, in order.
    ///
    /// A null means the model said it could not place the email - different from saying no, and the rule
    /// treats it as it treated an email that could not be reached.
    /// </summary>
    public static async Task<List<bool?>> Judge(IReadOnlyList<MessageSummary> emails, string description)
    {
        // A classifier route goes first and skips both the enabled check and the prompt below,
        // matching the order in JudgeProblem.
        if (EmailClassifier.CurrentRoute is { } classifier)
        {
            var verdicts = await EmailClassifier.Judge(emails.Select(Lean).ToList(), description, classifier, CancellationToken.None);
            return verdicts;
        }

        const string instructions =
            "You sort emails for an email app's rules. For each numbered email, decide whether it is the " +
            "kind of email described. Answer with JSON only, no other words: " +
            "{\"answers\": [true, false, ...]}, one answer for each email, in order.";

        // The numbering starts at 1 so the answer order can follow the prompt's list.
        var lines = emails.Select((e, i) =>
            $"{i + 1}. From: {(e.From.Name.Length > 0 ? e.From.Name + " <" + e.From.Email + ">" : e.From.Email)}\n" +
            $"   Subject: {e.Subject}\n" +
            $"   Preview: {Preview(e.Snippet)}\n" +
            $"   Sent to a mailing list: {(e.IsBulk ? "yes" : "no")}");

        var object_ = $"The kind of email: {description}\n\nThe emails:\n{string.Join("\n", lines)}";

        var request = AIRequest.Current(instructions, object_);
        // Twenty answers fit well within this, which leaves room for any words around the JSON.
        request.MaxTokens = 400;

        var reply = await AIClient.Complete(request, CancellationToken.None);

        // The model may wrap its JSON in other words, so the outermost braces are cut out before
        // parsing.
        var start = reply.IndexOf('{');
        var end = reply.LastIndexOf('}');
        // An empty list comes back when the reply holds no braces, when the closing brace comes
        // first, or when "answers" is missing or is not an array. Anything that is not a JSON true
        // or false turns into null. The count is not checked against the batch, so the list can be
        // shorter or longer than the emails.
        return start < 0 || end <= start || JsonNode.Parse(reply[start..(end + 1)])?["answers"] is not JsonArray array
            ? []
            : array.Select(n => n is JsonValue v && v.TryGetValue<bool>(out var b) ? b : (bool?)null).ToList();
    }

    /// <summary>
    /// A blank or whitespace name falls back to the bare address, whereas the prompt path only
    /// checks for an empty name.
    /// </summary>
    private static ClassifierEmail Lean(MessageSummary e) =>
        new(string.IsNullOrWhiteSpace(e.From.Name) ? e.From.Email : e.From.Name + " <" + e.From.Email + ">",
            e.Subject,
            Preview(e.Snippet),
            TriageGroup.IsAutomatic(e.From.Email),
            e.IsBulk);

    /// <summary>
    /// This cuts at 280 UTF-16 units, so a longer snippet keeps exactly 280 and a surrogate pair
    /// can be split.
    /// </summary>
    private static string Preview(string snippet) =>
        snippet.Length > 280 ? snippet[..280] : snippet;
}
