using System;
using System.Text.Json.Serialization;

namespace Obdevel.Bookmarks;

/// <summary>
/// One saved bookmark: a web link (Url) or an email (Mail), stored by its field names.
/// </summary>
internal sealed class Bookmark
{
    [JsonPropertyName("id")]
    public Guid Id { get; set; } = Guid.NewGuid();

    [JsonPropertyName("added")]
    public DateTimeOffset Added { get; set; } = DateTimeOffset.Now;

    [JsonPropertyName("title")]
    public string Title { get; set; } = "";

    [JsonPropertyName("url")]
    public string? Url { get; set; }

    [JsonPropertyName("note")]
    public string Note { get; set; } = "";

    [JsonPropertyName("mail")]
    public Email? Mail { get; set; }

    /// <summary>A bookmark with an address is a link; one without is a saved email.</summary>
    [JsonIgnore]
    public bool IsLink => Url != null;

    /// <summary>A snapshot of the saved message, enough to list it and find it again.</summary>
    internal sealed class Email
    {
        [JsonPropertyName("messageId")]
        public string? MessageId { get; set; }

        [JsonPropertyName("accountId")]
        public Guid AccountId { get; set; }

        [JsonPropertyName("mailboxPath")]
        public string MailboxPath { get; set; } = "";

        [JsonPropertyName("uid")]
        public long Uid { get; set; }

        [JsonPropertyName("subject")]
        public string Subject { get; set; } = "";

        [JsonPropertyName("senderName")]
        public string SenderName { get; set; } = "";

        [JsonPropertyName("senderEmail")]
        public string SenderEmail { get; set; } = "";

        [JsonPropertyName("date")]
        public DateTimeOffset Date { get; set; }

        [JsonPropertyName("snippet")]
        public string Snippet { get; set; } = "";
    }
}
