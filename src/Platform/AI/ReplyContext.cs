namespace Obdevel.Platform.AI;

// Who sent the message and what it is about.
internal sealed record ReplyContext(
    string Sender,
    string SenderName,
    string Subject,
    string Text,
    bool IsForward = false,
    bool IsFollowUp = false,
    string SenderEmail = "");
