/*
 * Integration tests of the IMAP provider against a local server reached over TLS on port 10993.
 * Each test that needs data first signs in directly with MailKit, creates a uniquely named folder
 * and appends messages built by NewMessage. It then opens a session through the provider and
 * checks what that session reports. Unique folder names keep tests apart from each other and from
 * earlier runs, because nothing here deletes the folders.
 */
using System.Globalization;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using MimeKit;

namespace Providers.Email.Tests;

// Runs against the Dovecot server and accounts of tests/start-imap-server.
public sealed class ImapEmailSessionTests
{
    private const string Host = "localhost";
    private const int Port = 10993;
    private const int Megabyte = 1024 * 1024;
    /// <summary>
    /// Tests derive variants from this record with with-expressions, so the shared instance itself
    /// is never changed.
    /// </summary>
    private static readonly EmailAccountCredentials Alice = new("alice@localhost", "alice-password");
    private static readonly IEmailProvider Provider = new ImapEmailProvider("Local Dovecot", Host, Port);
    private static readonly DateTimeOffset Date = new(2026, 3, 1, 9, 30, 0, TimeSpan.Zero);

    [Theory]
    [InlineData("alice@localhost", "alice-password", null)]
    [InlineData("bob@localhost", "", "bob-access-token")]
    public async Task SignsInWithPasswordOrAccessToken(string username, string password, string? accessToken)
    {
        await using var session = await Provider.ConnectAsync(new EmailAccountCredentials(username, password, accessToken));

        Assert.Contains(await session.GetFoldersAsync(), folder => folder.FullName == "INBOX");
    }

    [Fact]
    public async Task ServerRefusesWrongPassword()
    {
        // ThrowsAsync matches the exact type, so the session must let MailKit's
        // AuthenticationException through rather than wrap or replace it.
        await Assert.ThrowsAsync<AuthenticationException>(() => Provider.ConnectAsync(Alice with { Password = "wrong" }));
    }

    [Fact]
    public async Task ConnectChecksItsArguments()
    {
        // A blank username, an empty password and an empty host must each fail as plain
        // ArgumentException, and port 0 must fail as ArgumentOutOfRangeException, since
        // ThrowsAsync checks exact types.
        await Assert.ThrowsAsync<ArgumentException>(() => ImapEmailSession.ConnectAsync(Alice with { Username = " " }, Host, Port));
        await Assert.ThrowsAsync<ArgumentException>(() => ImapEmailSession.ConnectAsync(Alice with { Password = "" }, Host, Port));
        await Assert.ThrowsAsync<ArgumentException>(() => ImapEmailSession.ConnectAsync(Alice, "", Port));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => ImapEmailSession.ConnectAsync(Alice, Host, 0));
    }

    [Fact]
    public async Task ListsFolderTreeWithNestedFolderOnce()
    {
        string parentName = "Archive-" + Guid.NewGuid().ToString("N"), childFullName;
        using (var client = await SignInAsync())
        {
            // The false argument makes the parent a folder that holds subfolders rather than
            // messages, and the true argument makes the child able to hold messages.
            var parent = await client.GetFolder(client.PersonalNamespaces[0]).CreateAsync(parentName, false);
            childFullName = (await parent!.CreateAsync("2024", true))!.FullName;
        }
        await using var session = await Provider.ConnectAsync(Alice);

        var folders = await session.GetFoldersAsync();

        // The nested folder must appear only under its parent and never again at the top level of
        // the list.
        Assert.DoesNotContain(folders, folder => folder.FullName == childFullName);
        var child = Assert.Single(Assert.Single(folders, folder => folder.Name == parentName).Children);
        Assert.Equal(childFullName, child.FullName);
        Assert.Equal("2024", child.Name);
    }

    [Fact]
    public async Task ListsMessagesNewestFirst()
    {
        var (folder, _) = await NewFolderAsync(
            NewMessage("Older", Date.AddDays(-1)),
            NewMessage("Newer", Date, ("report.pdf", [1, 2, 3])));
        var (emptyFolder, _) = await NewFolderAsync();
        await using var session = await Provider.ConnectAsync(Alice);

        var messages = await session.GetMessagesAsync(folder);

        Assert.Equal(["Newer", "Older"], messages.Select(message => message.Subject));
        Assert.Equal([true, false], messages.Select(message => message.HasAttachments));
        // Contains rather than Equal, because the sender text may include the display name Carol
        // as well as the address.
        Assert.Contains("carol@example.com", messages[0].Sender);
        Assert.Equal(Date, messages[0].Date);
        // An empty folder must yield an empty list rather than an exception.
        Assert.Empty(await session.GetMessagesAsync(emptyFolder));
    }

    [Fact]
    public async Task ListsEachMessagesHeaders()
    {
        var (folder, ids) = await NewFolderAsync(NewMessage("First", Date), NewMessage("Second", Date));
        await using var session = await Provider.ConnectAsync(Alice);

        var headers = await session.GetMessageHeadersAsync(folder);

        // Headers are expected in append order, matching the UIDs from NewFolderAsync, unlike the
        // newest-first order of GetMessagesAsync.
        Assert.Equal(ids, headers.Select(message => message.Id));
        Assert.Equal(["First", "Second"], headers.Select(message => message.Headers.Single(header => header.Name == "Subject").Value));
    }

    [Fact]
    public async Task ReadsWholeMessage()
    {
        var (folder, ids) = await NewFolderAsync(NewMessage("Report", Date, ("report.pdf", [1, 2, 3])));
        await using var session = await Provider.ConnectAsync(Alice);

        var message = await session.GetMessageAsync(folder, ids[0]);

        Assert.Equal("Report", message.Subject);
        // Recipients is a single string, with a To line and a Cc line joined by
        // Environment.NewLine.
        Assert.Equal($"To: dave@example.com{Environment.NewLine}Cc: erin@example.com", message.Recipients);
        // Bodies are compared after trimming, so trailing whitespace added during MIME encoding
        // does not affect the result.
        Assert.Equal("Text of Report", message.TextBody.Trim());
        Assert.Equal("<p>Report</p>", message.HtmlBody.Trim());
        var attachment = Assert.Single(message.Attachments);
        // The content type application/pdf is set by MimeKit from the .pdf file name when
        // BodyBuilder adds the attachment.
        Assert.Equal(("report.pdf", "application/pdf", 3L), (attachment.Name, attachment.ContentType, attachment.Size));
        Assert.Equal([1, 2, 3], attachment.ContentBytes);
        Assert.Equal("Report", MimeMessage.Load(new MemoryStream(message.RawMimeBytes!)).Subject);
        // An id of 0 and a negative id are not valid UIDs, and both must be rejected as
        // ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => session.GetMessageAsync(folder, "0"));
        await Assert.ThrowsAsync<ArgumentException>(() => session.GetMessageAsync(folder, "-1"));
    }

    [Fact]
    public async Task KeepsAttachmentsAndRawMimeUnderTheirCaps()
    {
        // The attachments are 9, 7, 7 and 7 MB, so the whole message is larger than any of them,
        // and its raw MIME is expected to be dropped.
        var (folder, ids) = await NewFolderAsync(NewMessage(
            "Large",
            Date,
            ("over.bin", new byte[9 * Megabyte]),
            ("first.bin", new byte[7 * Megabyte]),
            ("second.bin", new byte[7 * Megabyte]),
            ("past-total.bin", new byte[7 * Megabyte])));
        await using var session = await Provider.ConnectAsync(Alice);

        var message = await session.GetMessageAsync(folder, ids[0]);

        Assert.Equal("Large", message.Subject);
        // The 9 MB attachment is expected to report neither size nor bytes. The two 7 MB
        // attachments after it keep both. The last one keeps its size but loses its bytes, because
        // adding another 7 MB to the 14 MB already kept would pass the total cap.
        Assert.Equal(
            [("over.bin", null, null), ("first.bin", 7 * Megabyte, 7 * Megabyte), ("second.bin", 7 * Megabyte, 7 * Megabyte), ("past-total.bin", 7 * Megabyte, null)],
            message.Attachments.Select(attachment => (attachment.Name, attachment.Size, (long?)attachment.ContentBytes?.Length)));
        Assert.Null(message.RawMimeBytes);
    }

    [Fact]
    public async Task CallsAfterDisposeThrow()
    {
        // The session is disposed by hand instead of with await using, so that it can still be
        // called after disposal.
        var session = await Provider.ConnectAsync(Alice);
        await session.DisposeAsync();

        await Assert.ThrowsAsync<ObjectDisposedException>(() => session.GetFoldersAsync());
    }

    /// <summary>
    /// Signs in through MailKit directly, bypassing the provider, to set up test data; callers
    /// dispose the returned client.
    /// </summary>
    private static async Task<ImapClient> SignInAsync()
    {
        var client = new ImapClient();
        await client.ConnectAsync(Host, Port, SecureSocketOptions.SslOnConnect);
        await client.AuthenticateAsync(Alice.Username, Alice.Password);
        return client;
    }

    private static async Task<(string Folder, string[] Ids)> NewFolderAsync(params MimeMessage[] messages)
    {
        using var client = await SignInAsync();
        // The folder gets a unique name and holds messages. The ids are the server-assigned UIDs,
        // formatted with the invariant culture and kept in append order.
        var folder = await client.GetFolder(client.PersonalNamespaces[0]).CreateAsync("test-" + Guid.NewGuid().ToString("N"), true);
        var ids = new List<string>();
        foreach (var message in messages)
        {
            var uid = await folder!.AppendAsync(new AppendRequest(message));
            ids.Add(uid!.Value.Id.ToString(CultureInfo.InvariantCulture));
        }

        return (folder!.FullName, ids.ToArray());
    }

    private static MimeMessage NewMessage(string subject, DateTimeOffset date, params (string Name, byte[] Bytes)[] attachments)
    {
        var body = new BodyBuilder { TextBody = "Text of " + subject, HtmlBody = $"<p>{subject}</p>" };
        foreach (var (name, bytes) in attachments)
        {
            body.Attachments.Add(name, bytes);
        }

        // The fixed Carol sender and the To and Cc addresses are the values that the sender and
        // recipient assertions check.
        var message = new MimeMessage { Subject = subject, Date = date, Body = body.ToMessageBody() };
        message.From.Add(new MailboxAddress("Carol", "carol@example.com"));
        message.To.Add(MailboxAddress.Parse("dave@example.com"));
        message.Cc.Add(MailboxAddress.Parse("erin@example.com"));
        return message;
    }
}
