/*
 * Pairs a contact card being edited with its prior identifier and a per-session Guid.
 */
using System;

namespace Obdevel.People;

internal sealed record ContactEditSession(ContactCard? Card, string? PreviousID)
{
    public Guid Id { get; } = Guid.NewGuid();
    public bool IsNew => PreviousID is null || PreviousID.StartsWith("mail|", StringComparison.Ordinal);
}
