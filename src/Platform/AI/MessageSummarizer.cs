namespace Obdevel.Platform.AI;

/// <summary>
/// Sums up a message the person has opened, so they can decide whether to answer it without reading
/// the whole thing — and whether to bother with it at all. The model is the same one that drafts
/// replies, so there's nothing to download and nothing to turn on, and the email goes no further.
/// </summary>
internal sealed class MessageSummarizer
{
    public abstract record SummaryState
    {
        public sealed record Idle : SummaryState;
        public sealed record Working : SummaryState;
        public sealed record Summary(string Text, bool IsComplete) : SummaryState;
        public sealed record Unavailable(AIProblem Problem) : SummaryState;
        public sealed record Failed(string Message) : SummaryState;
    }

    public SummaryState State { get; private set; } = new SummaryState.Idle();

    /// <summary>
    /// Which model the current summary was written by — taken when the summarising starts, not re-read
    /// from the settings while it streams.
    /// </summary>
    public AIProvider Provider { get; private set; } = AISettings.Provider;
    public event EventHandler? Changed;

    public bool IsShowing => State is not SummaryState.Idle;
    /// <summary>
    /// A summary that is still streaming counts as working, even though it already has text to
    /// show.
    /// </summary>
    public bool IsWorking => State is SummaryState.Working or SummaryState.Summary { IsComplete: false };

    private CancellationTokenSource? task;

    /// <summary>Opens the panel and writes a summary of one email.</summary>
    public void Summarize(string subject, string sender, string text)
    {
        Run("summarise emails",
            "You summarise emails for the person who received them. Write two or three short, plain " +
            "sentences: what the email is about, and anything they're asked to do, with dates or " +
            "amounts if there are any. Don't add a heading or introduction, and don't mention that " +
            $"it's a summary. Write in {AISettings.ReplyLanguage}, whatever language the email is in.",
            subject, sender, text);
    }

    /// <summary>Catches the person up on everything unread — what needs them first, and what's worth
    /// knowing beyond that — as one short message rather than a panel of them.</summary>
    public void CatchUp(string text)
    {
        Run("catch you up on your mail",
            "You catch someone up on the unread emails in their inbox. Write three to five short, plain " +
            "sentences: first what needs them (questions to answer, things to do, with dates), then the " +
            "rest in a few words, grouping newsletters, notifications and receipts together. Name people " +
            "by their first names. Don't add a heading or introduction, and don't list every email. " +
            $"Write in {AISettings.ReplyLanguage}, whatever language the emails are in.",
            "Unread emails", "Inbox", text);
    }

    public static AIRequest Request(string instructions, string subject, string sender, string text)
    {
        var body = text.Trim();
        // The body is capped at 8000 characters after trimming, which bounds how long the prompt
        // can get. Longer emails are cut off partway through.
        if (body.Length > 8000)
            body = body[..8000];
        var prompt = $"Subject: {subject}\nFrom: {sender}\n\n{body}";
        return AIRequest.Current(instructions, prompt);
    }

    /// <summary>
    /// This is async void, so nothing awaits it. Every exception has to be caught here, or it would
    /// escape to the synchronisation context.
    /// </summary>
    private async void Run(string problemTask, string instructions, string subject, string sender, string text)
    {
        // The earlier stream is cancelled before Provider changes, so Provider always belongs to
        // the one summary still running.
        task?.Cancel();
        Provider = AISettings.Provider;
        var why = AISettings.Problem(Provider, problemTask);
        if (why != null)
        {
            Set(new SummaryState.Unavailable(why));
            return;
        }
        Set(new SummaryState.Working());

        var request = Request(instructions, subject, sender, text);
        task = new CancellationTokenSource();
        var token = task.Token;
        try
        {
            // Each piece received replaces the whole summary text, so a piece stands for the full
            // text so far rather than an addition to it.
            await foreach (var piece in AIClient.Stream(request, token))
            {
                // A newer Run, Show or Close cancels this token. Checking it after every await
                // stops an older stream from overwriting the state that replaced it.
                if (token.IsCancellationRequested)
                    return;
                Set(new SummaryState.Summary(piece, false));
            }

            if (token.IsCancellationRequested)
                return;
            // When the stream ended without a single piece, the state is still Working, and that
            // is reported as an empty summary.
            Set(State is SummaryState.Summary summary
                ? new SummaryState.Summary(summary.Text, true)
                : new SummaryState.Failed("The summary came back empty."));
        }
        catch (Exception exception)
        {
            // A cancellation from a newer request is expected, and it isn't shown as a failure.
            if (!token.IsCancellationRequested)
                Set(new SummaryState.Failed("Couldn't summarise this email. " + exception.Message));
        }
    }

    /// <summary>Shows text that has already been worked out, stopping any summary still being written.</summary>
    public void Show(string summary)
    {
        task?.Cancel();
        task = null;
        Set(new SummaryState.Summary(summary, true));
    }

    public void Close()
    {
        task?.Cancel();
        task = null;
        Set(new SummaryState.Idle());
    }

    private void Set(SummaryState state)
    {
        State = state;
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
