/*
 * Stores an IMAP host and port, and each ConnectAsync call opens a new ImapEmailSession with the
 * given credentials; Name is stored as given and not used for connecting.
 */
namespace Providers.Email;

public sealed class ImapEmailProvider : IEmailProvider
{
    private readonly string _host;
    private readonly int _port;

    public ImapEmailProvider(string name, string host, int port)
    {
        Name = name;
        _host = host;
        _port = port;
    }

    public string Name { get; }

    public Task<IEmailSession> ConnectAsync(
        EmailAccountCredentials credentials,
        CancellationToken cancellationToken = default) =>
        ImapEmailSession.ConnectAsync(credentials, _host, _port, cancellationToken);
}
