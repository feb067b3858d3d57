/*
 * Defines the mail data records (addresses, flag snapshots, message summaries) and a small object
 * that signals when a sync run finishes.
 */
namespace Obdevel.Platform;

using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

internal sealed record MailAddress(string Name, string Email)
{
    /// <summary>
    /// Falls back to Email when Name is null, empty or whitespace, and is left out of JSON so only
    /// Name and Email serialize.
    /// </summary>
    [JsonIgnore] public string DisplayName => string.IsNullOrWhiteSpace(Name) ? Email : Name;
}

internal readonly record struct MessageFlags(bool Seen, bool Flagged, bool Answered)
{
    /// <summary>
    /// Copies the three booleans so flag state can be compared apart from the rest of the summary.
    /// </summary>
    public static MessageFlags Of(MessageSummary message) =>
        new(message.IsSeen, message.IsFlagged, message.IsAnswered);
}

internal sealed record MessageSummary(
    Guid AccountId,
    string MailboxPath,
    long Uid,
    DateTimeOffset Date,
    MailAddress From,
    List<MailAddress> To,
    string Subject,
    string Snippet,
    bool IsSeen,
    bool IsFlagged,
    bool IsAnswered,
    bool HasAttachments,
    string Category,
    string ThreadKey,
    string MessageId,
    Invite? Invite = null,
    List<MailAddress>? Cc = null,
    List<MailAddress>? ReplyTo = null,
    List<string>? AttachmentNames = null,
    bool IsBulk = false);

internal sealed class SyncRun
{
    /// <summary>
    /// Completing it runs awaiting continuations asynchronously, not inline on the completing
    /// thread.
    /// </summary>
    public TaskCompletionSource Finished { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public bool Again { get; set; }
}
