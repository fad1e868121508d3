/*
 * Adapter types and extension methods that add load options, stream-based attachments, journal
 * items and IMAP append overloads on top of the Beryl.Mail API. Attachment reads any stream into a
 * byte array before passing it to the MailApiAttachment base. MapiJournal holds journal fields and
 * builds an OutlookMessage from them when asked. The IMAP extensions convert a MailMessage with
 * ToMapiMessage, then call ImapClient.AppendMessage with the message first and the folder second.
 */
using System;
using System.IO;
using Beryl.Mail.MailApi;
using Beryl.Mail.Mime;
using Beryl.Mail.Clients.Imap;

namespace lanberia
{
    // --- PersonalStorageLoadOptions ---
    public class PersonalStorageLoadOptions
    {
        public bool Writable { get; set; } = false;
    }

    // --- MailConversionOptions ---
    public class MailConversionOptions {}

    // --- EmlLoadOptions ---
    public class EmlLoadOptions {}

    // --- lanberia.Attachment ---
    public class Attachment : MailApiAttachment
    {
        public Attachment(System.IO.Stream stream, string fileName)
            : base(fileName, StreamToBytes(stream), null) { }

        private static byte[] StreamToBytes(System.IO.Stream stream)
        {
            // ToArray on a MemoryStream returns all of its contents whatever its position, while
            // other streams are copied only from their current position to the end.
            if (stream is System.IO.MemoryStream ms) return ms.ToArray();
            using var m2 = new System.IO.MemoryStream();
            stream.CopyTo(m2);
            return m2.ToArray();
        }
    }

    // --- MapiJournal: extends MailApiMessageItemBase ---
    public class MapiJournal : MailApiMessageItemBase
    {
        public override MailApiItemType SupportedType => MailApiItemType.Journal;
        public DateTime StartTime { get; set; } = DateTime.Now;
        /// <summary>
        /// Each default reads the clock separately, so EndTime is about, not exactly, 30 minutes
        /// after StartTime.
        /// </summary>
        public DateTime EndTime { get; set; } = DateTime.Now.AddMinutes(30);
        public string EntryType { get; set; } = "Phone call";

        public MapiJournal()
        {
            MessageClass = "IPM.Activity";
        }

        public MapiJournal(string subject, string description, string entryType, string companies)
            : this()
        {
            Subject = subject;
            Body = description;
            EntryType = entryType;
            // Null or empty input skips the split; otherwise "a; b,,c" gives a, b and c, since
            // each piece is trimmed and empty pieces are dropped.
            if (!string.IsNullOrEmpty(companies))
                Companies.AddRange(companies.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        }

        /// <summary>
        /// A new message is built on each call, and only Subject, Body and StartTime carry over;
        /// EndTime, EntryType and Companies are not copied.
        /// </summary>
        public override OutlookMessage GetUnderlyingMessage()
        {
            var msg = new OutlookMessage("recovered@local", "", Subject, Body);
            msg.MessageClass = "IPM.Activity";
            msg.ClientSubmitTime = StartTime;
            msg.DeliveryTime = StartTime;
            return msg;
        }
    }

    public static class CompatibilityExtensions
    {
        // --- MailMessage extensions ---
        public static MailMessage ToMailMessage(this OutlookMessage msg, MailConversionOptions? options = null)
            => msg.ToMailMessage();

        // --- ImapClient extensions ---
        public static void AppendMessage(this ImapClient client, string folderName, MailMessage msg)
            => client.AppendMessage(msg.ToMapiMessage(), folderName);

        public static void AppendMessage(this ImapClient client, string folderName, OutlookMessage msg)
            => client.AppendMessage(msg, folderName);

        /// <summary>
        /// With no folder name given, the message goes to INBOX.
        /// </summary>
        public static void AppendMessage(this ImapClient client, MailMessage msg)
            => client.AppendMessage(msg.ToMapiMessage(), "INBOX");

        // --- MailMessage static Load extension ---
        public static MailMessage Load(this MailMessage _, Stream stream, EmlLoadOptions? options = null)
            => MailMessage.Load(stream);
    }
}
