/*
 * Holds one fully fetched message with its headers, bodies and attachments, and optionally its
 * serialized MIME bytes, which default to null.
 */
namespace Providers.Email;

public sealed record EmailMessageContent(
    string Id,
    string FolderName,
    string Sender,
    string Recipients,
    string Subject,
    DateTimeOffset? Date,
    IReadOnlyList<EmailHeader> Headers,
    string HtmlBody,
    string TextBody,
    IReadOnlyList<EmailAttachmentContent> Attachments,
    byte[]? RawMimeBytes = null);
