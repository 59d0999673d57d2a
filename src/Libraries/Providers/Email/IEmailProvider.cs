/*
 * Defines the provider contract: a named provider turns account credentials into an authenticated
 * session, and that session reads folders, message summaries, message headers and single full
 * messages, each addressed by folder name.
 */
namespace Providers.Email;

public interface IEmailProvider
{
    string Name { get; }
    Task<IEmailSession> ConnectAsync(
        EmailAccountCredentials credentials,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// A session owns a live connection, so callers dispose it asynchronously when done.
/// </summary>
public interface IEmailSession : IAsyncDisposable
{
    Task<IReadOnlyList<EmailFolder>> GetFoldersAsync(
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<EmailMessageSummary>> GetMessagesAsync(
        string folderName,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<EmailMessageHeaders>> GetMessageHeadersAsync(
        string folderName,
        CancellationToken cancellationToken = default);

    Task<EmailMessageContent> GetMessageAsync(
        string folderName,
        string messageId,
        CancellationToken cancellationToken = default);
}
