/*
 * Two record hierarchies each tell a single account from a group: RailTarget refers to either by
 * Guid only, while AccountRailItem carries the objects, with a group's member accounts.
 */
using System;
using System.Collections.Generic;

namespace Obdevel.Platform;

internal abstract record RailTarget
{
    public sealed record Account(Guid Id) : RailTarget;
    public sealed record Group(Guid Id) : RailTarget;
}

internal abstract record AccountRailItem
{
    public sealed record Account(MailAccount Value) : AccountRailItem;
    public sealed record Group(AccountGroup Value, List<MailAccount> Members) : AccountRailItem;
}
