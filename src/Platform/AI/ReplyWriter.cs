/*
 * Turns a user's instruction into AI requests for three kinds of output: short reply suggestions,
 * a whole new email or reply, and a rewrite of an existing draft. Suggest sends one completion
 * request and splits the answer into lines with Lines. Write and Rewrite build their prompt and
 * instructions and hand them to Stream, which passes each streamed chunk through Cleaned before
 * giving it to the caller's update callback. Only one operation runs at a time: each new one
 * cancels the previous one's token, and late results from a cancelled operation are dropped. Every
 * state change raises Changed, so listeners read State, Suggestions and UndoText after it fires.
 */
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace Obdevel.Platform.AI;

/// <summary>
/// Shared by the reply sheet and a full new email, which can both use it.
/// </summary>
internal sealed class ReplyWriter
{
    /// <summary>
    /// A closed set of states: Suggesting and Writing count as busy, Failed carries the text to
    /// show the user, and Unavailable holds the problem AISettings reported for the chosen
    /// provider.
    /// </summary>
    public abstract record WriterState
    {
        public sealed record Idle : WriterState;
        public sealed record Suggesting : WriterState;
        public sealed record Writing : WriterState;
        public sealed record Failed(string Message) : WriterState;
        public sealed record Unavailable(AIProblem Problem) : WriterState;
    };

    public WriterState State { get; private set; } = new WriterState.Idle();
    public List<string> Suggestions { get; private set; } = [];
    /// <summary>What was on the page before the last write, to put back if it's undone.</summary>
    public string? UndoText { get; private set; }
    public bool IsBusy => State is WriterState.Suggesting or WriterState.Writing;
    public bool IsWriting => State is WriterState.Writing;
    public bool IsSuggesting => State is WriterState.Suggesting;
    /// <summary>
    /// Read again by every Request call, so it shows the provider the last request was checked
    /// against.
    /// </summary>
    public AIProvider Provider { get; private set; } = AISettings.Provider;

    /// <summary>
    /// Cancellation source of the one running suggestion or write, shared by Suggest, Stream, Stop
    /// and Request; cancelling it makes a stale operation leave State alone.
    /// </summary>
    CancellationTokenSource? task;

    public event EventHandler? Changed;

    /// <summary>
    /// State only changes through here, so Changed fires on each change; ClearSuggestions and Offer
    /// raise Changed themselves because they leave State as it is.
    /// </summary>
    void Set(WriterState state)
    {
        State = state;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Only human mail gets offered suggestions on its own — system mail is often
    /// written from no reply address at all, so there's nobody to answer and the
    /// service has nothing useful to suggest.
    /// </summary>
    public static bool SuggestsAutomatically(MessageSummary message)
    {
        // Automated senders never get suggestions, whatever their category.
        if (IsAutomated(message.From.Email)) return false;
        // Uncategorised mail gets suggestions; "updates" mail only from an address starting with
        // "support" in any case, such as "Support@…"; any other category gets none.
        return message.Category switch
        {
            "" => true,
            "updates" => message.From.Email.StartsWith("support", StringComparison.OrdinalIgnoreCase),
            _ => false
        };
    }

    /// <summary>A sender it can't write back to — one-way mail, not a reply to be made.</summary>
    public static bool IsNoReply(string email)
    {
        // The local part is the text before the first '@', or the whole string when there is none,
        // lowercased so matching ignores case.
        var local = email.ToLowerInvariant().Split('@')[0];
        // This is a substring match, so "team-noreply" counts as no-reply.
        return new[] { "noreply", "no-reply", "donotreply", "do-not-reply", "mailer-daemon" }.Any(local.Contains);
    }

    static bool IsAutomated(string email)
    {
        var local = email.ToLowerInvariant().Split('@')[0];
        // Unlike IsNoReply, this needs the whole local part to match, so "news" is automated but
        // "newsroom" is not.
        var automated = new HashSet<string>
        {
            "notifications", "notification", "notify", "alerts", "alert", "newsletter", "news",
            "updates", "info", "marketing", "bounce", "postmaster"
        };
        return IsNoReply(email) || automated.Contains(local);
    }

    /// <summary>
    /// Async void: callers can't await it and learn the outcome only through Changed, State and
    /// Suggestions.
    /// </summary>
    public async void Suggest(ReplyContext context, Guid? accountId = null)
    {
        var request = Request("write replies",
            "You suggest replies to an email, for the person who received it. Give exactly three short replies they might send, each under 7 words, and each a different stance: for example agreeing, showing interest without committing, declining or asking a question. Say each one's commitment plainly, so \"Interested, tell me more\" and \"Yes, I'll do it\" are clearly different. Put each on its own line, with no numbers, bullets or quotation marks. Write them in the language of the email.",
            Describe(context, 3000));
        // When the provider can't do this task, Request has already set Unavailable, so nothing
        // else happens.
        if (request is not { } ai) return;

        // Any running suggestion or write is cancelled first, since both share the same token
        // source.
        task?.Cancel();
        task = new CancellationTokenSource();
        var cancel = task.Token;
        // Cleared before the state change, so listeners see no old suggestions while Suggesting.
        Suggestions = [];
        Set(new WriterState.Suggesting());
        try
        {
            // What they told it to leave out affects the replies it suggests too.
            if (ReplyMemory.IsEnabled)
            {
                var notes = ReplyMemory.Shared.AnswerNotes(context, accountId);
                if (notes is not null) ai.Instructions += $"\n\n{notes}";
            }

            var reply = await AIClient.Complete(ai, cancel);
            // When Stop or a newer operation cancelled this one, it owns State now and this result
            // is thrown away.
            if (cancel.IsCancellationRequested) return;
            // Lines drops empty lines and lines over 50 characters, so fewer than three
            // suggestions can come back.
            Suggestions = Lines(reply).Take(3).ToList();
            Set(new WriterState.Idle());
        }
        catch (Exception)
        {
            // A failed suggestion returns to Idle with the empty list, not Failed, so no error is
            // shown.
            if (!cancel.IsCancellationRequested) Set(new WriterState.Idle());
        }
    }

    public void ClearSuggestions()
    {
        // Only a suggestion in progress is cancelled; a running write keeps going.
        if (State is WriterState.Suggesting) Stop();
        Suggestions = [];
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Shows suggestions supplied by the caller without changing State or sending a request.
    /// </summary>
    public void Offer(List<string> suggestions)
    {
        Suggestions = suggestions;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Writes a new email when there's nothing being answered, or a reply when there is.
    /// </summary>
    /// <param name="draft">What's already written, when this is a further revision.</param>
    public void Write(string instruction, ReplyContext? context, IReadOnlyList<MailAddress> recipients,
        string subject, VoiceProfile voice, string body, Action<string> update, bool isSuggestion = false, string? draft = null)
    {
        var name = voice.Name ?? "the person";
        // Recipients with a blank name are named by their email address.
        var names = recipients.Select(r => string.IsNullOrWhiteSpace(r.Name) ? r.Email : r.Name).ToList();

        string prompt;
        if (context is not null)
        {
            var quoted = context.Text.Trim();
            // The quoted email is cut to its first 8000 characters.
            if (quoted.Length > 8000) quoted = quoted[..8000];

            // The order decides the prompt: follow-up before forward, and isSuggestion only
            // matters for a plain reply.
            if (context.IsFollowUp)
                prompt = $"""
                    {name} sent {context.SenderName} this email, "{context.Subject}", and hasn't had an answer:

                    {quoted}

                    Write {name}'s short, friendly follow-up to {context.SenderName} about it. {name} wants to say: {instruction}
                    """;
            else if (context.IsForward)
                prompt = $"""
                    {name} is forwarding this email from {context.Sender}, "{context.Subject}":

                    {quoted}

                    Write the short note {name} puts above it. {name} wants to say: {instruction}
                    """;
            else if (isSuggestion)
                prompt =
                    $"{context.Sender} sent {name} this email, \"{context.Subject}\":\n\n" +
                    $"{quoted}\n\n" +
                    $"{name} picked this as the gist of the reply: \"{instruction}\". Write {name}'s " +
                    $"whole reply to {context.SenderName} from it, ready to send: greet them by first name, " +
                    $"say it in two to four friendly, clear sentences, then sign off. Don't just repeat the " +
                    $"gist. Keep exactly the stance and commitment of the gist: if it shows interest, asks " +
                    $"something or holds off, don't turn it into a yes, a promise or a no. Say nothing {name} " +
                    $"didn't pick, and take nothing they decide from their past emails.";
            else
                prompt = $"{context.Sender} sent {name} this email, \"{context.Subject}\":\n\n{quoted}\n\n" +
                         $"Write {name}'s reply to {context.SenderName}. {name} wants to say: {instruction}";
        }
        else
        {
            // For example, with no voice name, no recipients, subject "Plans" and instruction
            // "Friday?", this gives: Write a new email from the person, about "Plans". the person
            // wants to say: Friday?
            prompt = $"Write a new email from {name}";
            if (names.Count > 0) prompt += " to " + string.Join(", ", names);
            if (subject.Length > 0) prompt += $", about \"{subject}\"";
            prompt += $". {name} wants to say: {instruction}";
        }

        // A draft is added after any of the prompts above, so every kind of email can be revised.
        if (!string.IsNullOrWhiteSpace(draft))
            prompt +=
                $"\n\n{name} has already written this:\n\n{draft.Trim()}\n\n" +
                $"Write it again as {name} asks, keeping what they wrote and didn't ask to change: what it " +
                $"says, its facts and its language.";

        // The topic joins the subject, the first 1000 characters of the email being answered and
        // the instruction; with no context that middle entry is null and OfType drops it.
        var recall = new Recall(
            string.Join("\n", new[] { subject, context?.Text[..Math.Min(1000, context.Text.Length)], instruction }.OfType<string>()),
            recipients.Select(r => r.Email).ToList(),
            voice.AccountId);

        // The signer name goes to Stream only when a signature is added below, so Cleaned can
        // strip a name line the model wrote.
        Stream("write emails", WritingInstructions(voice, recall),
            prompt, body, voice.HasSignature ? voice.Name : null, update, recall);
    }

    /// <summary>
    /// Writes the same draft in another style, keeping its meaning.
    /// </summary>
    public void Rewrite(string text, RewriteStyle style, string body, Action<string> update,
        IReadOnlyList<MailAddress>? recipients = null, Guid? accountId = null)
    {
        var recall = new Recall(text, (recipients ?? []).Select(r => r.Email).ToList(), accountId);

        // The default style may switch to the person's usual greeting and sign-off; every other
        // style may not add a greeting, sign-off or name.
        var baseInstructions = style == default
            ? $"Rewrite the email draft you're given {RewriteStyles.Instruction(style)}. Keep its meaning, facts, names and language. You may change the greeting and sign-off to the ones they usually use, but don't add their name: their signature is added below. Never use placeholders in square brackets. Reply with only the rewritten email."
            : $"Rewrite the email draft you're given {RewriteStyles.Instruction(style)}. Keep its meaning, facts, names and language. Don't add a greeting, sign-off or name it doesn't already have, and never use placeholders in square brackets. Reply with only the rewritten email.";
        // Proofreading and the default style don't get the "sounding like the person" line.
        if (style != default && style != RewriteStyle.Proofread)
            baseInstructions += " Keep it sounding like the person wrote it.";

        // Proofreading gets no recall, so Stream adds no memory notes or tools for it; no signer
        // is passed, so no name line is stripped.
        Stream("rewrite emails", baseInstructions, text, body, null, update,
            style == RewriteStyle.Proofread ? null : recall);
    }

    async void Stream(string taskName, string instructions, string prompt, string body, string? signer,
        Action<string> update, Recall? recall = null)
    {
        var request = Request(taskName, instructions, prompt);
        if (request is not { } ai) return;

        task?.Cancel();
        task = new CancellationTokenSource();
        var cancel = task.Token;
        // Set only after the request is allowed, so an Unavailable provider leaves the previous
        // undo text alone; a write that later fails still replaces it.
        UndoText = body;
        Set(new WriterState.Writing());

        try
        {
            // Remembered notes and past replies, checked against its own account only.
            var tools = new List<AITool>();
            // Recall and memory must both be present; otherwise the model gets no notes and an
            // empty tool list.
            if (recall is not null && ReplyMemory.IsEnabled)
            {
                var memory = ReplyMemory.Shared;
                if (memory.Notes(recall.Topic, recall.Recipients, recall.AccountId) is { } notes)
                    ai.Instructions += $"\n\n{notes}";
                // The tool description is added only when the account has tools, so the model is
                // never told about tools it can't call.
                tools = memory.Tools(recall.AccountId);
                if (tools.Count > 0)
                    ai.Instructions +=
                        "\n\nYou can look things up before you write: search_past_replies finds emails they " +
                        "sent that are like this one, writing_style says how they write to someone, and " +
                        "search_mailbox finds facts in their mail. Use them only when they'd make the email " +
                        "sound more like them or get a fact right, and don't write anything until you're " +
                        "done with them. Use a fact from their mail only when it clearly applies; otherwise " +
                        "leave it out.";
            }

            // Tracks whether any chunk had text left after cleaning, to tell an empty answer from
            // a real one.
            var wrote = false;
            await foreach (var chunk in AIAgent.Stream(ai, tools, cancel))
            {
                if (cancel.IsCancellationRequested) return;
                // Each chunk is cleaned with the signer, and chunks that clean to nothing are not
                // passed on.
                var text = Cleaned(chunk, signer);
                if (text.Length == 0) continue;
                wrote = true;
                update(text);
            }
            // A stream that ends without any usable text counts as a failure with a retry hint.
            if (!cancel.IsCancellationRequested)
                Set(wrote ? new WriterState.Idle() : new WriterState.Failed("Nothing came back. Try again, or say it another way."));
        }
        catch (Exception error)
        {
            // The exception's message becomes the shown error, unless the operation was cancelled.
            if (!cancel.IsCancellationRequested) Set(new WriterState.Failed(error.Message));
        }
    }

    /// <summary>
    /// Raises Changed even when already Idle, and leaves UndoText untouched.
    /// </summary>
    public void Stop()
    {
        task?.Cancel();
        task = null;
        Set(new WriterState.Idle());
    }

    /// <summary>Takes back the reply the last action wrote, so the page is what it was.</summary>
    public string? TakeUndo()
    {
        // A second call returns null because the undo text is used up; any write still running is
        // stopped so it can't overwrite the restored text.
        var text = UndoText;
        UndoText = null;
        Stop();
        return text;
    }

    public void DismissError()
    {
        // Only Failed is cleared; Unavailable stays until a later request finds the provider
        // usable.
        if (State is WriterState.Failed) Set(new WriterState.Idle());
    }

    AIRequest? Request(string taskName, string instructions, string prompt)
    {
        Provider = AISettings.Provider;
        var problem = AISettings.Problem(Provider, taskName);
        if (problem is not null)
        {
            // An unusable provider also cancels whatever was running before Unavailable is shown.
            task?.Cancel();
            task = null;
            Set(new WriterState.Unavailable(problem));
            return null;
        }
        return AIRequest.Current(instructions, prompt);
    }

    static string Describe(ReplyContext context, int limit)
    {
        // Trimmed, then cut to limit characters (3000 for suggestions), under From and Subject
        // header lines.
        var quoted = context.Text.Trim();
        if (quoted.Length > limit) quoted = quoted[..limit];
        return $"From: {context.Sender}\nSubject: {context.Subject}\n\n{quoted}";
    }

    static string WritingInstructions(VoiceProfile voice, Recall? recall)
    {
        var name = voice.Name ?? "the person";
        var rules =
            $"You write emails for {name}. You are {name}: write what they send, in their voice. " +
            $"Write only the email body: no subject line, no notes. Never use placeholders in square " +
            $"brackets; leave out anything you don't know. Say only what {name} asked to say, with no new " +
            $"facts, dates, prices or promises. Keep it short. Write in the language of the email being " +
            $"answered, or of their request when there isn't one.";
        // With a signature added below, the model must leave the name out; without one, it signs
        // with the name.
        rules += voice.HasSignature
            ? " End with a short sign-off like \"Thanks,\" but don't write their name: their signature is added below."
            : " End with a short sign-off and their name, the way they usually do.";

        // When memory is on it supplies examples that fit the email being written, rather
        // than the same handful every time.
        var samples = ReplyMemory.IsEnabled && ReplyMemory.Shared.Count > 0 ? [] : voice.Samples;
        // Stored voice samples are used only when memory is off or empty, and at most six are
        // included.
        if (samples.Count > 0)
        {
            rules += $"\n\nHow {name} writes (match the tone and length, not the content):";
            foreach (var sample in samples.Take(6)) rules += $"\n\n---\n{sample}";
            rules += "\n---";
        }
        return rules;
    }

    /// <summary>
    /// What Stream needs to look up memory: the text to match, the recipients' addresses and the
    /// account to search.
    /// </summary>
    private sealed record Recall(string Topic, IReadOnlyList<string> Recipients, Guid? AccountId);

    /// <summary>
    /// Each line loses a leading "-", "*", "•", "1." or "2)" marker and surrounding quotes, so 1.
    /// "Sounds good!" becomes Sounds good!; empty lines and lines over 50 characters are dropped.
    /// </summary>
    public static List<string> Lines(string text) =>
        text.Split('\n').Select(line => Regex.Replace(line.Trim(), @"^([-*•]|\d+[.)])\s*", "").Trim().Trim('"', '“', '”', '\'').Trim())
            .Where(line => line.Length > 0 && line.Length <= 50).ToList();

    public static string Cleaned(string text, string? name = null)
    {
        text = text.Trim();
        // A leading subject line is removed by keeping the text from the first newline; with no
        // newline the text is kept whole.
        if (text.StartsWith("subject:", StringComparison.OrdinalIgnoreCase))
        {
            var newline = text.IndexOf('\n');
            if (newline >= 0) text = text[newline..].Trim();
        }
        // Lines that are only a bracketed placeholder, such as "[Your Name]", are removed.
        var lines = text.Replace("\r\n", "\n").Split('\n')
            .Where(l => !Regex.IsMatch(l.Trim(), @"^\[[^\]]*\]$")).ToList();
        // The signature is added below, so the model's own name line is taken off.
        if (name is not null && lines.Count > 0)
        {
            var last = lines[^1].Trim();
            // The last line goes when the signer name contains it, ignoring case: with signer
            // "Support Team", a last line "team" is removed.
            if (last.Length > 0 && name.Contains(last, StringComparison.CurrentCultureIgnoreCase))
                lines.RemoveAt(lines.Count - 1);
        }
        return string.Join("\n", lines).Trim();
    }
}
