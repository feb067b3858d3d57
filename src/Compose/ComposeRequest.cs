using System;
using Obdevel.Platform;

namespace Obdevel.Compose;

/// <summary>
/// Carries the seed (source message / text / link / outbox item)
/// for the editor.
/// </summary>
internal abstract record ComposeRequest
{
    /// <summary>Compose window with an optional pre-selected account.</summary>
    public sealed record New(Guid? AccountId) : ComposeRequest;

    /// <summary>Reply / Reply-All editor seeded from the source message.</summary>
    public sealed record Reply(
        MessageSummary Message,
        bool All,
        string? Text = null) : ComposeRequest;

    /// <summary>Forward editor seeded from the source message.</summary>
    public sealed record Forward(MessageSummary Message) : ComposeRequest;

    /// <summary>Open a Drafts folder message for editing.</summary>
    public sealed record EditDraft(MessageSummary Message) : ComposeRequest;

    /// <summary>mailto: link with an optional pre-selected account.</summary>
    public sealed record Mailto(string Link, Guid? AccountId) : ComposeRequest;

    /// <summary>Edit an outbox message.</summary>
    public sealed record FromOutbox(OutboxItem Item) : ComposeRequest;
}
