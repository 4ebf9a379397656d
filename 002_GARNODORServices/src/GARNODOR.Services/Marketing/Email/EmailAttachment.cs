/*
 * Holds one attachment's file name, raw bytes and content type in read-only properties, stored
 * exactly as given.
 */
namespace GARNODOR.Services.Marketing.Email;

public sealed class EmailAttachment
{
    public string FileName { get; }

    public byte[] Content { get; }

    public string ContentType { get; }

    public EmailAttachment(string fileName, byte[] content, string contentType)
    {
        FileName = fileName;

        Content = content;

        ContentType = contentType;
    }
}
