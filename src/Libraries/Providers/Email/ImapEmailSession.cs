/*
 * Connects to an IMAP server over implicit TLS, authenticates with either a password or an OAuth2
 * token, and wraps the connected MailKit client in a session. The session lists folders, message
 * summaries, message headers and single messages. ConnectAsync is the only way to build a session,
 * and the session owns the client until DisposeAsync. Each message method opens the named folder
 * read-only before fetching. Message identifiers are IMAP UIDs written as decimal strings, which
 * GetMessageAsync parses back. Full messages are decoded into attachments and raw MIME bytes
 * through size-capped in-memory streams, so oversized content gives null bytes rather than growing
 * without limit.
 */
using System.Globalization;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using MimeKit;

namespace Providers.Email;

public sealed class ImapEmailSession : IEmailSession
{
    private readonly ImapClient _client;
    /// <summary>
    /// Set only by DisposeAsync; ThrowIfDisposed reads it.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Private, so a session exists only after ConnectAsync has connected and authenticated its
    /// client.
    /// </summary>
    private ImapEmailSession(ImapClient client)
    {
        _client = client;
    }

    public static async Task<IEmailSession> ConnectAsync(
        EmailAccountCredentials credentials,
        string host,
        int port,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        ArgumentException.ThrowIfNullOrWhiteSpace(credentials.Username);

        // A password is required only when no OAuth access token is given; with a token the
        // password is never read.
        if (string.IsNullOrWhiteSpace(credentials.OAuthAccessToken))
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(credentials.Password);
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(host);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(port);

        // Server certificate revocation is checked, and Timeout is in milliseconds, so each server
        // operation may wait up to 30 seconds.
        var client = new ImapClient
        {
            CheckCertificateRevocation = true,
            Timeout = 30_000
        };
        try
        {
            // SslOnConnect starts TLS as soon as the socket opens; it does not negotiate STARTTLS
            // on a plain port.
            await client
                .ConnectAsync(host, port, SecureSocketOptions.SslOnConnect, cancellationToken)
                .ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(credentials.OAuthAccessToken))
            {
                await client
                    .AuthenticateAsync(
                        credentials.Username,
                        credentials.Password,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            else
            {
                await client
                    .AuthenticateAsync(
                        new SaslMechanismOAuth2(credentials.Username, credentials.OAuthAccessToken),
                        cancellationToken)
                    .ConfigureAwait(false);
            }

            return new ImapEmailSession(client);
        }
        catch
        {
            // Disposing on any failure, cancellation included, keeps a half-open connection from
            // outliving the exception; on success the new session takes ownership instead.
            client.Dispose();
            throw;
        }
    }

    public async Task<IReadOnlyList<EmailFolder>> GetFoldersAsync(
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();

        var folders = new List<EmailFolder>();
        // Reads the whole subtree of each top-level folder in each personal namespace; the awaits
        // run one after another, one round trip per folder.
        foreach (var ns in _client.PersonalNamespaces)
        {
            var topLevel = await _client
                .GetFolder(ns).GetSubfoldersAsync(cancellationToken: cancellationToken)
                .ConfigureAwait(false);
            foreach (var folder in topLevel)
            {
                folders.Add(await ReadFolderAsync(folder, cancellationToken).ConfigureAwait(false));
            }
        }

        // If the namespaces yield no folders, the inbox and its subtree are returned alone; with
        // no inbox the list stays empty.
        if (folders.Count == 0 && _client.Inbox is { } inbox)
        {
            folders.Add(await ReadFolderAsync(inbox, cancellationToken).ConfigureAwait(false));
        }

        return folders;
    }

    public async Task<IReadOnlyList<EmailMessageSummary>> GetMessagesAsync(
        string folderName,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();

        var folder = _client.GetFolder(folderName);
        // Read-only open leaves message flags such as Seen unchanged.
        await folder.OpenAsync(FolderAccess.ReadOnly, cancellationToken).ConfigureAwait(false);
        if (folder.Count == 0)
        {
            return [];
        }

        // Indexes 0 to -1 cover every message; BodyStructure is requested because the attachment
        // flag below is derived from it.
        var summaries = await folder.FetchAsync(
                0,
                -1,
                MessageSummaryItems.UniqueId | MessageSummaryItems.Envelope | MessageSummaryItems.BodyStructure,
                cancellationToken)
            .ConfigureAwait(false);

        // The UID, unlike a sequence index, does not shift when other messages are expunged.
        // Sorting is newest first, and a null date compares lowest, so undated messages come last.
        return summaries
            .Select(summary => new EmailMessageSummary(
                summary.UniqueId.Id.ToString(CultureInfo.InvariantCulture),
                folder.FullName,
                summary.Envelope?.From?.ToString() ?? string.Empty,
                summary.Envelope?.Subject ?? string.Empty,
                summary.Envelope?.Date,
                summary.Attachments.Any()))
            .OrderByDescending(summary => summary.Date)
            .ToArray();
    }

    public async Task<IReadOnlyList<EmailMessageHeaders>> GetMessageHeadersAsync(
        string folderName,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();

        var folder = _client.GetFolder(folderName);
        await folder.OpenAsync(FolderAccess.ReadOnly, cancellationToken).ConfigureAwait(false);
        if (folder.Count == 0)
        {
            return [];
        }

        var summaries = await folder.FetchAsync(
                0,
                -1,
                MessageSummaryItems.UniqueId | MessageSummaryItems.Headers,
                cancellationToken)
            .ConfigureAwait(false);

        // Unlike GetMessagesAsync, results keep fetch order; a summary without headers gives an
        // empty header list.
        return summaries.Select(summary => new EmailMessageHeaders(
                summary.UniqueId.Id.ToString(CultureInfo.InvariantCulture),
                summary.Headers?.Select(header => new EmailHeader(header.Field, header.Value)).ToArray() ?? []))
            .ToArray();
    }

    public async Task<EmailMessageContent> GetMessageAsync(
        string folderName,
        string messageId,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();

        // NumberStyles.None accepts plain digits only, so "42" parses while " 42", "+42" and "-1"
        // do not; zero is rejected because IMAP UIDs start at 1.
        if (!uint.TryParse(
                messageId,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var uid)
            || uid == 0)
        {
            throw new ArgumentException(
                "The selected email message identifier is invalid.",
                nameof(messageId));
        }

        var folder = _client.GetFolder(folderName);
        await folder.OpenAsync(FolderAccess.ReadOnly, cancellationToken).ConfigureAwait(false);
        var message = await folder.GetMessageAsync(new UniqueId(uid), cancellationToken)
            .ConfigureAwait(false);

        // Attachments and raw bytes use separate bounded streams, so a message too large to
        // serialize still returns attachments within their own limits.
        var attachments = ReadAttachments(message);
        var rawMimeBytes = TrySerializeMessage(message);
        // The caller's messageId is echoed unchanged, while the folder name comes from the opened
        // folder's FullName.
        return new EmailMessageContent(
            messageId,
            folder.FullName,
            message.From.ToString(),
            FormatRecipients(message),
            message.Subject ?? string.Empty,
            message.Date,
            message.Headers.Select(header => new EmailHeader(header.Field, header.Value)).ToArray(),
            message.HtmlBody,
            message.TextBody,
            attachments,
            rawMimeBytes);
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        // Marked before disconnecting, so a failed logout still makes later calls throw
        // ObjectDisposedException and a repeat dispose does nothing.
        _disposed = true;
        try
        {
            if (_client.IsConnected)
            {
                await _client.DisconnectAsync(quit: true).ConfigureAwait(false);
            }
        }
        finally
        {
            // Runs even when disconnecting throws, so the client is always released.
            _client.Dispose();
        }
    }

    /// <summary>
    /// Depth-first: children are read before the parent record is built, and FullName is the value
    /// later passed back to GetFolder.
    /// </summary>
    private async Task<EmailFolder> ReadFolderAsync(
        IMailFolder folder,
        CancellationToken cancellationToken)
    {
        var subfolders = await folder.GetSubfoldersAsync(cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        var children = new List<EmailFolder>(subfolders.Count);
        foreach (var subfolder in subfolders)
        {
            children.Add(await ReadFolderAsync(subfolder, cancellationToken).ConfigureAwait(false));
        }

        return new EmailFolder(folder.FullName, folder.Name, children);
    }

    private static IReadOnlyList<EmailAttachmentContent> ReadAttachments(
        MimeMessage message)
    {
        var content = new List<EmailAttachmentContent>();
        // The per-attachment cap is 8 MiB (8,388,608 bytes); the running total across one message
        // is capped at 20 MiB.
        const int MaxAttachmentBytes = 8 * 1024 * 1024;
        const long MaxTotalAttachmentBytes = 20L * 1024 * 1024;
        var totalAttachmentBytes = 0L;

        foreach (var attachment in message.Attachments)
        {
            // The name falls back from the disposition filename to the content-type name to
            // "attachment"; Path.GetFileName drops directory parts, so "../docs/a.pdf" becomes
            // "a.pdf", and a blank result falls back again.
            var rawName = attachment.ContentDisposition?.FileName
                ?? attachment.ContentType.Name
                ?? "attachment";
            var fileName = Path.GetFileName(rawName).Trim();
            if (string.IsNullOrWhiteSpace(fileName))
            {
                fileName = "attachment";
            }

            var contentType = attachment.ContentType.MimeType.ToLowerInvariant();
            // A write past 8 MiB throws IOException, which the catch below turns into an entry
            // with null size and null bytes.
            using var stream = new BoundedMemoryStream(MaxAttachmentBytes);
            byte[]? bytes = null;
            long? size = null;
            try
            {
                // A MIME part is decoded, removing transfer encoding such as base64; an attached
                // message is written as MIME; any other entity is written whole, headers included.
                if (attachment is MimePart { Content: { } partContent })
                {
                    partContent.DecodeTo(stream);
                }
                else if (attachment is MessagePart { Message: { } embeddedMessage })
                {
                    embeddedMessage.WriteTo(stream);
                }
                else
                {
                    attachment.WriteTo(stream);
                }

                size = stream.Length;
                // Over the total cap the size is kept but bytes stay null. Example: three 7 MiB
                // attachments total 7, then 14 MiB; the third would reach 21, so it is listed by
                // size only, and a later small one can still fit.
                if (totalAttachmentBytes + stream.Length <= MaxTotalAttachmentBytes)
                {
                    bytes = stream.ToArray();
                    totalAttachmentBytes += stream.Length;
                }
            }
            catch (IOException)
            {
                size = null;
            }

            // Each attachment is listed, whether or not its bytes were kept.
            content.Add(new EmailAttachmentContent(fileName, contentType, size, bytes));
        }

        return content;
    }

    private static byte[]? TrySerializeMessage(MimeMessage message)
    {
        // Raw MIME is capped at 30 MiB; a larger message gives null rather than a partial copy.
        const int maxRawBytes = 30 * 1024 * 1024;
        using var stream = new BoundedMemoryStream(maxRawBytes);
        try
        {
            message.WriteTo(stream);
            return stream.ToArray();
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Every write overload and SetLength are overridden, so whichever one a MimeKit writer calls,
    /// growth past the limit throws IOException before the base stream writes anything.
    /// </summary>
    private sealed class BoundedMemoryStream : MemoryStream
    {
        private readonly int _maximumLength;

        public BoundedMemoryStream(int maximumLength)
        {
            _maximumLength = maximumLength;
        }

        private void EnsureCapacityFor(int count)
        {
            // Length is long, so the sum cannot overflow, and a negative count is rejected too.
            if (count < 0 || Length + count > _maximumLength)
            {
                throw new IOException("The mail content exceeded the in-memory processing limit.");
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            EnsureCapacityFor(count);
            base.Write(buffer, offset, count);
        }

        public override void Write(ReadOnlySpan<byte> buffer)
        {
            EnsureCapacityFor(buffer.Length);
            base.Write(buffer);
        }

        public override void WriteByte(byte value)
        {
            EnsureCapacityFor(1);
            base.WriteByte(value);
        }

        public override Task WriteAsync(
            byte[] buffer,
            int offset,
            int count,
            CancellationToken cancellationToken)
        {
            EnsureCapacityFor(count);
            return base.WriteAsync(buffer, offset, count, cancellationToken);
        }

        public override ValueTask WriteAsync(
            ReadOnlyMemory<byte> buffer,
            CancellationToken cancellationToken = default)
        {
            EnsureCapacityFor(buffer.Length);
            return base.WriteAsync(buffer, cancellationToken);
        }

        public override void SetLength(long value)
        {
            if (value > _maximumLength)
            {
                throw new IOException("The mail content exceeded the in-memory processing limit.");
            }

            base.SetLength(value);
        }
    }

    /// <summary>
    /// Builds one line per non-empty list in To, Cc, Bcc order, joined by the platform newline; a
    /// message with To and Bcc only gives "To: …" then "Bcc: …", and no recipients give an empty
    /// string.
    /// </summary>
    private static string FormatRecipients(MimeMessage message)
    {
        var recipients = new List<string>();
        if (message.To.Count > 0)
        {
            recipients.Add($"To: {message.To}");
        }
        if (message.Cc.Count > 0)
        {
            recipients.Add($"Cc: {message.Cc}");
        }
        if (message.Bcc.Count > 0)
        {
            recipients.Add($"Bcc: {message.Bcc}");
        }
        return string.Join(Environment.NewLine, recipients);
    }

    /// <summary>
    /// Called first by each public method except DisposeAsync.
    /// </summary>
    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }
}
