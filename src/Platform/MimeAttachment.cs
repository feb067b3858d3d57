namespace Obdevel.Platform;

/// <summary>
/// One file from a MIME message, with its Content-ID when it is an
/// inline part.
/// </summary>
internal sealed record MimeAttachment(string Filename, string MimeType, byte[] Data,
    string? ContentId, bool IsInline);
