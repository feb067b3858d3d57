/*
 * Each nested sealed record is one kind of content-slot target with its own data, compared by
 * value.
 */
using System;
using Obdevel.Platform;

namespace Obdevel.Mail
{
    /// <summary>
    /// Defines what the content slot should render.
    /// </summary>
    internal abstract record Destination
    {
        public sealed record Message(MessageSummary Summary) : Destination;
        public sealed record Mailbox(MailAccount Account, string Path) : Destination;
        public sealed record Combined(RailShortcut View) : Destination;
        /// <summary>
        /// Holds only the account's Guid, unlike Mailbox, which carries the MailAccount itself.
        /// </summary>
        public sealed record AccountView(Guid Id) : Destination;
    }
}
