/*
 * Signs in to one IMAP server from command-line arguments, prints the folder tree, lists the
 * messages and header counts of one folder, then prints the newest message in full. A single
 * session serves every call and is disposed by await using when the program returns.
 */
using Providers.Email;

if (args.Length < 4)
{
    Console.Error.WriteLine("usage: host port username password [folder] [oauth2-access-token]");
    return 1;
}

// The folder defaults to INBOX when only the four required arguments are given, and a sixth
// argument, when present, is passed as the OAuth2 access token.
var folderName = args.Length > 4 ? args[4] : "INBOX";
// int.Parse throws FormatException on a non-numeric port instead of printing the usage line.
IEmailProvider provider = new ImapEmailProvider("IMAP", args[0], int.Parse(args[1]));
await using var session = await provider.ConnectAsync(
    new EmailAccountCredentials(args[2], args[3], args.Length > 5 ? args[5] : null));

Console.WriteLine("Folders:");
foreach (var folder in await session.GetFoldersAsync())
{
    PrintFolder(folder, 1);
}

var messages = await session.GetMessagesAsync(folderName);
Console.WriteLine($"Messages in {folderName}:");
foreach (var message in messages)
{
    Console.WriteLine($"  {message.Id} {message.Date:u} {message.Sender} {message.Subject}{(message.HasAttachments ? " [attachments]" : "")}");
}

foreach (var headers in await session.GetMessageHeadersAsync(folderName))
{
    Console.WriteLine($"  {headers.Id}: {headers.Headers.Count} headers");
}

// Messages are listed newest first, so index 0 is the newest, and this check skips the fetch for
// an empty folder.
if (messages.Count > 0)
{
    var newest = await session.GetMessageAsync(folderName, messages[0].Id);
    Console.WriteLine($"Newest message:{Environment.NewLine}From: {newest.Sender}{Environment.NewLine}{newest.Recipients}");
    Console.WriteLine($"Subject: {newest.Subject}{Environment.NewLine}Date: {newest.Date:u}{Environment.NewLine}{newest.TextBody}");
    foreach (var attachment in newest.Attachments)
    {
        Console.WriteLine($"Attachment: {attachment.Name} {attachment.ContentType} {attachment.Size?.ToString() ?? "(over the size cap)"} bytes");
    }

    Console.WriteLine($"Raw MIME: {newest.RawMimeBytes?.Length.ToString() ?? "(over the size cap)"} bytes");
}

return 0;

static void PrintFolder(EmailFolder folder, int depth)
{
    Console.WriteLine($"{new string(' ', depth * 2)}{folder.Name}");
    foreach (var child in folder.Children)
    {
        PrintFolder(child, depth + 1);
    }
}
