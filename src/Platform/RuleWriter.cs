/*
 * Turns a user's plain-language description of email rules into MailRule objects by asking an AI
 * model for JSON and parsing the answer. Write builds the instructions from the user's accounts,
 * folders, labels and frequent senders, sends the description, and passes the reply to Read. Read
 * pulls out the JSON and builds each rule with RuleFrom, which uses ConditionFrom and ActionFrom.
 * Those resolve loosely spelled names through Match and drop parts they can't use. Encode runs the
 * other way: it turns an existing rule back into the same JSON shape, so the model can edit it.
 * Sentence puts a parsed rule into plain words, including labels that don't exist yet.
 */
using System.Text.Json.Nodes;
using Obdevel.Platform.AI;

namespace Obdevel.Platform;

internal static class RuleWriter
{
    /// <summary>
    /// Instructions uses this as the first words of the prompt.
    /// </summary>
    public const string Opening = "You turn a description of email rules into JSON";

    /// <summary>
    /// The words a rule is written in: its conditions and its actions, as the model is told to
    /// answer them.
    /// </summary>
    public const string Vocabulary = """
        A condition is {"field": ..., "comparison": ..., "value": ...}.
        Fields: from, to, cc, any_recipient (to or cc), reply_to, subject, body (the email's text), attachment_name, has_attachments, mailing_list (sent to a list, like newsletters), category, ai (below).
        Comparisons for text fields: contains, does_not_contain, is, is_not, begins_with, ends_with, matches_pattern (a regular expression).
        has_attachments and mailing_list take "is" (yes) or "is_not" (no), and no value.
        category takes "is" or "is_not" and a value: receipts, promotions, security, social, updates or newsletters.
        Match a company by its domain with "ends_with", like {"field": "from", "comparison": "ends_with", "value": "@chase.com"}.
        ai: an AI reads each new email and decides whether it's the kind the value describes. It takes "is" or "is_not" and a value that says plainly what makes an email that kind, like {"field": "ai", "comparison": "is", "value": "cold outreach: someone the person hasn't dealt with before, pitching a product, service, award or partnership"}. Use it when what they want is about what an email is or asks for, and no sender, domain or words would catch it; use the other fields when they would. It can go with other conditions, like an account or a sender.

        An action is {"action": ...} with what it needs:
        move_to and copy_to with "folder" (a folder's name), archive, trash, junk, mark_read, star, add_label with "label" (a label's name; a new name makes a new label), forward with "to" (addresses, comma-separated), reply with "text" (what to answer), dont_notify, always_notify (notify even when notifications only show important mail).
        """;

    /// <summary>
    /// Why rules can't be written from a description right now: AI turned off, or the
    /// provider's own problem.
    /// </summary>
    public static Obdevel.Platform.AI.AIProblem? Problem()
        => AISettings.IsEnabled ? AISettings.Problem(AISettings.Provider, "write rules") : new Obdevel.Platform.AI.AIProblem("AI is turned off. Turn it on to describe rules in your own words.", RequiresSettings: true);

    /// <summary>
    /// Writes the rules for a request in the user's own words. Throws an <see cref="AccountException"/>
    /// worth showing on an answer that can't be decoded, or when no rule comes of the request.
    /// </summary>
    public static async Task<(List<WrittenRule> Rules, string? Note)> Write(string description, RuleWritingContext context, MailRule? editing = null)
    {
        // The trimmed description is the user message, and the instructions built from the context
        // are the system side.
        AIRequest request = AIRequest.Current(Instructions(context, editing), description.Trim());
        // This token cap limits how long the JSON answer can be, and so how many rules one request
        // can return.
        request.MaxTokens = 1500;

        // The call passes no cancellation token, so it can't be cancelled from here. Any decoding
        // failure surfaces as an AccountException from Read.
        return Read(await AIClient.Complete(request, CancellationToken.None), context, editing);
    }

    /// <summary>
    /// Everything the model knows about the user's own email, and the rule words the app writes.
    /// </summary>
    private static string Instructions(RuleWritingContext context, MailRule? editing)
    {
        // Accounts are listed by address, which is how the "account" field in the answer must name
        // them.
        string accounts = string.Join(", ", context.Accounts.Select(a => a.Email));
        // Folders are grouped one line per account, as "- address: name, name". A group whose
        // AccountId matches no account in the context becomes null, and OfType<string> drops it.
        string folders = string.Join("\n", context.Folders.GroupBy(f => f.AccountId).Select(g =>
        {
            var account = context.Accounts.FirstOrDefault(a => a.Id == g.Key);
            return account == null ? null : $"- {account.Email}: {string.Join(", ", g.Select(f => f.Name))}";
        }).OfType<string>());
        string labels = string.Join(", ", context.Labels.Select(l => l.Name));
        // Only the first 60 senders are listed, which keeps the prompt bounded.
        string senders = string.Join("\n", context.Senders.Take(60));

        string instructions = $$"""
            {{Opening}} for an email app. A rule runs on each new email that arrives in the Inbox: if its conditions are true, its actions happen.

            Answer with JSON only, no other words, in this shape:
            {"rules": [{"name": "Short name", "account": null, "match": "all", "conditions": [...], "actions": [...], "stop_other_rules": false}], "note": ""}

            "account": one of the person's addresses to look only at that account's mail, or null for every account.
            "match": "all" when every condition must be true, "any" when one is enough.

            {{Vocabulary}}

            Make one rule for each separate thing they ask for. Name each in a few words, like "Bank alerts to Finance".
            Use their real senders, folders and labels below when the description points to them. Don't invent addresses: when you can't tell who they mean, use words that would be in the sender's name or address.
            If they ask for something rules can't do, leave it out and say so in "note", in one short sentence to them. Otherwise "note" is "".

            Their accounts: {{accounts}}
            Their folders:
            {{(folders.Length == 0 ? "(none)" : folders)}}
            Their labels: {{(labels.Length == 0 ? "(none)" : labels)}}
            Who writes to them most:
            {{(senders.Length == 0 ? "(unknown)" : senders)}}
            """;

        // When editing, the current rule is appended in the answer's own JSON shape, and the model
        // is told to return exactly one rule. Read enforces the one-rule part.
        if (editing != null)
        {
            instructions += "\n\nThey're changing this rule. Answer with exactly one rule: the whole rule as it should be after their change.\n" +
                            Encode(editing, context);
        }

        return instructions;
    }

    /// <summary>
    /// A rule, back in the format its instructions said it in, so the model sees the rule it's
    /// changing the way it would have written it.
    /// </summary>
    private static string Encode(MailRule rule, RuleWritingContext context)
    {
        // Builds JSON in the shape the instructions describe, so Read could parse it back into the
        // same kind of rule.
        JsonArray actions = [];

        foreach (RuleAction action in rule.Actions)
        {
            // Kind names are turned into the prompt's spelling: MoveTo becomes moveTo and then
            // move_to. Mute is the one exception: it is spelled dontNotify, which becomes
            // dont_notify, to match the vocabulary.
            JsonObject item = new()
            {
                ["action"] = Snake(action.Kind == RuleActionKind.Mute ? "dontNotify" : Camel(action.Kind.ToString()))
            };

            if (action.FolderPath != null)
            {
                // Shows the folder's display name when a folder with that path and account is
                // known. Otherwise the raw path is shown.
                item["folder"] = context.Folders.FirstOrDefault(f => f.Path == action.FolderPath && f.AccountId == action.FolderAccountId)?.Name ?? action.FolderPath;
            }

            if (action.LabelKey != null)
            {
                // Shows the label's name when the key is known, and the key itself otherwise.
                item["label"] = context.Labels.FirstOrDefault(l => l.Key == action.LabelKey)?.Name ?? action.LabelKey;
            }

            if (action.Kind == RuleActionKind.Forward)
            {
                // Forward stores its comma-separated addresses in Text, and the vocabulary calls
                // that "to". Reply keeps it as "text".
                item["to"] = action.Text;
            }

            if (action.Kind == RuleActionKind.Reply)
            {
                item["text"] = action.Text;
            }

            actions.Add(item);
        }

        JsonArray conditions = [];

        foreach (RuleCondition condition in rule.Conditions)
        {
            // Comparison and field get the same casing conversion, for example DoesNotContain
            // becomes does_not_contain and AnyRecipient becomes any_recipient.
            conditions.Add(new JsonObject
            {
                ["comparison"] = Snake(Camel(condition.Comparison.ToString())),
                ["field"] = Snake(Camel(condition.Field.ToString())),
                ["value"] = condition.Value
            });
        }

        // If the rule's account is no longer in the context, "account" comes out null. The model
        // then reads the rule as applying to every account.
        return new JsonObject
        {
            ["account"] = rule.AccountId is { } id ? context.Accounts.FirstOrDefault(a => a.Id == id)?.Email : null,
            ["actions"] = actions,
            ["conditions"] = conditions,
            ["match"] = rule.Match == RuleMatch.Any ? "any" : "all",
            ["name"] = rule.Name,
            ["stop_other_rules"] = rule.StopsOtherRules
        }.ToJsonString();
    }

    /// <summary>Reads the answer into the rules it asked for, in words the user can change.</summary>
    public static (List<WrittenRule> Rules, string? Note) Read(string answer, RuleWritingContext context, MailRule? editing = null)
    {
        // The model sometimes adds a sentence around the JSON, so take the part between the
        // braces instead of assuming the whole answer is one.
        int start = answer.IndexOf('{');
        // If there is no closing brace after the first opening one, nothing is parsed, and the
        // code below throws.
        int end = answer.LastIndexOf('}');

        JsonObject? document = null;

        if (start >= 0 && end > start)
        {
            try
            {
                // JSON that parses to something other than an object, such as an array, becomes
                // null the same way invalid JSON does.
                document = JsonNode.Parse(answer[start..(end + 1)]) as JsonObject;
            }
            catch (System.Text.Json.JsonException)
            {
            }
        }

        if (document == null)
        {
            throw new AccountException("The AI's answer couldn't be read as a rule. Try saying it another way.");
        }

        // A blank or whitespace-only note counts as no note.
        string? note = Str(document["note"])?.Trim() is { Length: > 0 } text ? text : null;
        JsonArray? items = document["rules"] as JsonArray;
        // If there is no "rules" array, a top-level object that has "conditions" is taken as a
        // single bare rule. Anything else yields no rules. Entries in the array that aren't
        // objects are skipped.
        List<JsonObject> parsed = items == null ? document["conditions"] == null ? [] : [document] : [.. items.OfType<JsonObject>()];

        // RuleFrom returns null for an entry with neither a usable condition nor a usable action,
        // and that entry is dropped here.
        var rules = parsed.Select(item => RuleFrom(item, context)).OfType<WrittenRule>().ToList();

        if (editing != null && rules.Count > 0)
        {
            // The edited rule keeps the original's identity, order and enabled state, so it
            // replaces the original instead of being added as a new rule. Any extra rules the
            // model returned are discarded.
            WrittenRule first = rules[0];
            first.Rule.Id = editing.Id;
            first.Rule.Position = editing.Position;
            first.Rule.IsEnabled = editing.IsEnabled;
            rules = [first];
        }

        if (rules.Count == 0)
        {
            // The model's own note, such as why it left a request out, is the more specific
            // message, so it is shown when there is one.
            throw new AccountException(note ?? "The AI couldn't make a rule from that. Try saying which emails, and what should happen to them.");
        }

        return (rules, note);
    }

    /// <summary>
    /// Only JSON string values count. Numbers, booleans, objects and missing keys all give null.
    /// </summary>
    private static string? Str(JsonNode? node) => node is JsonValue value && value.TryGetValue<string>(out string? text) ? text : null;

    // --- From the answer to MailRules -------------------------------------

    private static WrittenRule? RuleFrom(JsonObject item, RuleWritingContext context)
    {
        // WrittenRule carries the rule together with its problems (Issues) and any labels still to
        // be made (NewLabels).
        var written = new WrittenRule { Rule = new MailRule() };

        written.Rule.Name = Str(item["name"])?.Trim() ?? "";

        string? email = Str(item["account"]);

        if (email != null)
        {
            // Addresses are compared case-insensitively. An address that matches no account leaves
            // AccountId null, which means every account.
            written.Rule.AccountId = context.Accounts.FirstOrDefault(a => string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase))?.Id;
        }

        // Anything other than "any", in any casing, counts as "all".
        written.Rule.Match = Str(item["match"]) is { } match && string.Equals(match, "any", StringComparison.OrdinalIgnoreCase) ? RuleMatch.Any : RuleMatch.All;
        // Only a real JSON true stops other rules. A string "true" does not.
        written.Rule.StopsOtherRules = item["stop_other_rules"] is JsonValue stop && stop.TryGetValue<bool>(out bool stops) && stops;
        written.Rule.Conditions = (item["conditions"] as JsonArray ?? []).OfType<JsonObject>().Select(ConditionFrom).OfType<RuleCondition>().ToList();
        written.Rule.Actions = [];

        foreach (JsonObject action in (item["actions"] as JsonArray ?? []).OfType<JsonObject>())
        {
            // The account is passed in so that folder lookups stay within that account's own
            // folders.
            RuleAction? made = ActionFrom(action, written.Rule.AccountId, context, written);

            if (made != null)
            {
                written.Rule.Actions.Add(made);
            }
        }

        // If nothing usable came through, there is nothing to show the user, so the rule is
        // dropped.
        if (written.Rule.Conditions.Count == 0 && written.Rule.Actions.Count == 0)
        {
            return null;
        }

        // A rule always has at least one condition and action: one left for the user to fill in
        // is better than a rule dropped with no explanation.
        if (written.Rule.Conditions.Count == 0)
        {
            written.Rule.Conditions = [new RuleCondition()];
            written.Issues.Add("Say which emails it's for.");
        }

        if (written.Rule.Actions.Count == 0)
        {
            written.Rule.Actions = [new RuleAction()];
            written.Issues.Add("Choose what it does.");
        }

        return written;
    }

    private static RuleCondition? ConditionFrom(JsonObject item)
    {
        // Exact enum names are matched first. The aliases catch other words the model might use,
        // for example "sender" becomes From.
        RuleField? field = Match(Str(item["field"]), new Dictionary<string, RuleField>
        {
            ["sender"] = RuleField.From,
            ["recipient"] = RuleField.AnyRecipient,
            ["recipients"] = RuleField.AnyRecipient,
            ["text"] = RuleField.Body,
            ["message"] = RuleField.Body,
            ["content"] = RuleField.Body,
            ["attachment"] = RuleField.AttachmentName,
            ["attachments"] = RuleField.HasAttachments,
            ["list"] = RuleField.MailingList,
            ["aidecides"] = RuleField.Ai,
            ["aijudged"] = RuleField.Ai,
            ["kind"] = RuleField.Ai,
            ["about"] = RuleField.Ai
        });

        // An unknown field drops the condition instead of guessing one.
        if (field == null)
        {
            return null;
        }

        var condition = new RuleCondition();
        // Change sets the condition to the field. The comparison chosen below only replaces what
        // Change set when the field allows it.
        condition.Change(field.Value);

        RuleComparison? comparison = Match(Str(item["comparison"]), new Dictionary<string, RuleComparison>
        {
            ["equals"] = RuleComparison.Is,
            ["isnt"] = RuleComparison.IsNot,
            ["notcontains"] = RuleComparison.DoesNotContain,
            ["startswith"] = RuleComparison.BeginsWith,
            ["regex"] = RuleComparison.MatchesPattern,
            ["matches"] = RuleComparison.MatchesPattern,
            ["not"] = RuleComparison.IsNot
        });

        // A comparison the field doesn't support is ignored rather than stored. For example,
        // "contains" on has_attachments leaves the comparison Change gave it.
        if (comparison is { } chosen && RuleFields.Comparisons(field.Value).Contains(chosen))
        {
            condition.Comparison = chosen;
        }

        // A JSON boolean becomes "yes" or "no", so {"value": false} on a yes/no field reads as
        // "no". Any other non-string value becomes empty.
        string value = (Str(item["value"]) ?? (item["value"] is JsonValue flag && flag.TryGetValue<bool>(out bool yes) ? yes ? "yes" : "no" : "")).Trim();

        switch (RuleFields.Kind(field.Value))
        {
            case RuleFieldKind.Text:
            case RuleFieldKind.Ai:
                // A text or AI condition with no value can't match anything useful, so it is
                // dropped.
                if (value.Length == 0)
                {
                    return null;
                }

                condition.Value = value;
                break;

            case RuleFieldKind.Category:
                (string Tag, string Heading) category = RuleCategories.All.FirstOrDefault(c => string.Equals(c.Raw, value, StringComparison.OrdinalIgnoreCase) || string.Equals(c.Title, value, StringComparison.OrdinalIgnoreCase));

                if (category.Tag == null)
                {
                    return null;
                }

                condition.Value = category.Tag;
                break;

            default:
                // A "no" for a yes/no field turns is into is not, and is not into is.
                if (value.Equals("no", StringComparison.OrdinalIgnoreCase) || value.Equals("false", StringComparison.OrdinalIgnoreCase))
                {
                    // For example, has_attachments "is" with value "no" is stored as "is_not", and
                    // "is_not" with "false" is stored as "is".
                    condition.Comparison = condition.Comparison == RuleComparison.Is ? RuleComparison.IsNot : RuleComparison.Is;
                }

                break;
        }

        return condition;
    }

    private static RuleAction? ActionFrom(JsonObject item, Guid? accountId, RuleWritingContext context, WrittenRule written)
    {
        // "move_to" is reduced to "moveto" and matches MoveTo. "dont_notify" matches no enum name,
        // so the "dontnotify" alias turns it into Mute.
        RuleActionKind? kind = Match(Str(item["action"]), new Dictionary<string, RuleActionKind>
        {
            ["move"] = RuleActionKind.MoveTo,
            ["copy"] = RuleActionKind.CopyTo,
            ["delete"] = RuleActionKind.Trash,
            ["spam"] = RuleActionKind.Junk,
            ["read"] = RuleActionKind.MarkRead,
            ["flag"] = RuleActionKind.Star,
            ["label"] = RuleActionKind.AddLabel,
            ["dontnotify"] = RuleActionKind.Mute,
            ["silence"] = RuleActionKind.Mute,
            ["notify"] = RuleActionKind.AlwaysNotify
        });

        if (kind == null)
        {
            return null;
        }

        var action = new RuleAction(kind.Value);

        switch (kind.Value)
        {
            case RuleActionKind.MoveTo or RuleActionKind.CopyTo:
            {
                // Only the account's own folders: a rule moving mail into another mailbox's
                // folder is one its account can't run.
                string name = (Str(item["folder"]) ?? "").Trim();
                // With no account on the rule, every account's folders are searched. The folder
                // found then decides FolderAccountId.
                var folders = context.Folders.Where(f => accountId == null || f.AccountId == accountId).ToList();

                // A match on the display name wins over a match on the path, so both a name and a
                // full path given by the model resolve.
                if ((folders.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.CurrentCultureIgnoreCase))
                    ?? folders.FirstOrDefault(f => string.Equals(f.Path, name, StringComparison.CurrentCultureIgnoreCase))) is { } folder)
                {
                    action.FolderAccountId = folder.AccountId;
                    action.FolderPath = folder.Path;
                }
                else
                {
                    // Say so rather than leaving a rule that quietly never moves mail.
                    written.Issues.Add(name.Length == 0 ? "Choose a folder to move them to." : $"There's no folder called “{name}”. Choose one, or make it in Settings → Folders first.");
                }

                break;
            }
            case RuleActionKind.AddLabel:
            {
                // A label action with no name is dropped. Unlike a move with no folder, there is
                // nothing to prompt for.
                string name = (Str(item["label"]) ?? "").Trim();

                if (name.Length == 0)
                {
                    return null;
                }

                if (context.Labels.FirstOrDefault(l => string.Equals(l.Name, name, StringComparison.CurrentCultureIgnoreCase)) is { } label)
                {
                    action.LabelKey = label.Key;
                }
                else
                {
                    // An unknown name is recorded against this action's Id to be created later.
                    // Sentence reads it back from here.
                    written.NewLabels[action.Id] = name;
                }

                break;
            }
            case RuleActionKind.Forward:
            {
                // The model may put the addresses under "text" instead of "to". The Addresses
                // result is joined back with ", ", and if no addresses are found the action is
                // dropped.
                action.Text = string.Join(", ", RuleAction.Addresses(Str(item["to"]) ?? Str(item["text"]) ?? ""));

                if (action.Text.Length == 0)
                {
                    return null;
                }

                break;
            }
            case RuleActionKind.Reply:
            {
                // A reply with no text is dropped.
                action.Text = (Str(item["text"]) ?? "").Trim();

                if (action.Text.Length == 0)
                {
                    return null;
                }

                break;
            }
        }

        return action;
    }

    private static T? Match<T>(string? value, Dictionary<string, T> aliases) where T : struct, Enum
    {
        if (value == null)
        {
            return null;
        }

        // Only letters are kept, in lower case, so "Move_To", "move-to" and "move to" all become
        // "moveto". Digits and spaces are removed too.
        string key = new(value.ToLowerInvariant().Where(char.IsLetter).ToArray());

        foreach (T possible in Enum.GetValues<T>())
        {
            // Enum names are compared in lower case, so any casing of an exact name wins over the
            // alias table.
            if (possible.ToString().ToLowerInvariant() == key)
            {
                return possible;
            }
        }

        // Unknown words give null, and callers drop that part of the rule.
        return aliases.TryGetValue(key, out T known) ? known : null;
    }

    /// <summary>moveTo becomes move_to, the way the instructions spell it.</summary>
    private static string Snake(string name) => string.Concat(name.Select(c => char.IsUpper(c) ? "_" + char.ToLowerInvariant(c) : c.ToString()));

    /// <summary>MoveTo becomes moveTo.</summary>
    private static string Camel(string name) => name.Length == 0 ? name : char.ToLowerInvariant(name[0]) + name[1..];

    // --- For the detail --------------------------------------------------

    /// <summary>A rule, in plain words, the way the editor's Sentence reads it.</summary>
    public static string Sentence(WrittenRule written, RuleWritingContext context)
    {
        // An account that is no longer in the context gives a null address.
        string? email = written.Rule.AccountId is { } account ? context.Accounts.FirstOrDefault(a => a.Id == account)?.Email : null;

        // Folder and label names are resolved from the context. A label not made yet falls back to
        // the name kept in NewLabels, so the sentence still names it.
        return written.Rule.Sentence(email, action => context.Folders.FirstOrDefault(f => f.Path == action.FolderPath && f.AccountId == action.FolderAccountId)?.Name,
            action => context.Labels.FirstOrDefault(l => l.Key == action.LabelKey)?.Name ?? written.NewLabels.GetValueOrDefault(action.Id));
    }
}
