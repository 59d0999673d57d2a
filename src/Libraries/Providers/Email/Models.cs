/*
 * Immutable records that hold email credentials, nested folder trees, message summaries, header
 * lists and attachment contents with their raw bytes.
 */
namespace Providers.Email;

public sealed record EmailAccountCredentials(string Username, string Password, string? OAuthAccessToken = null)
{
    /// <summary>
    /// Replaces the record's built-in ToString, which would print every property, so logging or
    /// interpolating credentials shows only placeholders.
    /// </summary>
    public override string ToString() =>
        "EmailAccountCredentials { Username = [redacted], Password = [redacted], OAuthAccessToken = [redacted] }";
}

public sealed record EmailFolder(string FullName, string Name, IReadOnlyList<EmailFolder> Children);

public sealed record EmailMessageSummary(
    string Id,
    string FolderName,
    string? Sender,
    string? Subject,
    DateTimeOffset? Date,
    bool HasAttachments = false);

public sealed record EmailHeader(string Name, string Value);

public sealed record EmailMessageHeaders(
    string Id,
    IReadOnlyList<EmailHeader> Headers);

public sealed record EmailAttachmentContent(
    string Name,
    string? ContentType,
    long? Size,
    byte[] ContentBytes);
