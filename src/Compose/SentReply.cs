using System;
using System.Linq;

namespace Obdevel.Compose
{
    /// <summary>
    /// A message the connected account sent, kept so that it can be put forward
    /// as a reply: the account, the thread it belongs to, the server's message
    /// identifier, the sender, the text, the date and the outbox item it was sent from.
    /// </summary>
    internal sealed record SentReply(Guid AccountId, string ThreadKey,
        string MessageId, string SenderEmail, string Text, DateTimeOffset Date, Guid OutboxId);
}
