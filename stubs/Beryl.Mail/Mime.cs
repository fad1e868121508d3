// Stand-in for the mail library's MIME message (Beryl.Mail.Mime), handing on to MimeKit; with the
// conversions between it and OutlookMessage.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Beryl.Mail.MailApi;
using MimeKit;

namespace Beryl.Mail.Mime
{
    public class MailMessage : IDisposable
    {
        public string Subject { get; set; }
        public MailAddress From { get; set; }
        public MailAddressCollection To { get; } = new MailAddressCollection();
        public MailAddressCollection CC { get; } = new MailAddressCollection();
        public MailAddressCollection Bcc { get; } = new MailAddressCollection();
        public string HtmlBody { get; set; }
        public string Body { get; set; }
        public DateTime Date { get; set; }
        internal string MessageId { get; set; }
        public MimeAttachmentCollection Attachments { get; } = new MimeAttachmentCollection();

        public static MailMessage Load(Stream stream) => FromMime(MimeMessage.Load(stream));

        public OutlookMessage ToMapiMessage() => OutlookMessage.FromMailMessage(this);

        /// <summary>The message as MimeKit builds it: text and HTML bodies, attachments, and images the HTML names by cid: as linked parts.</summary>
        internal MimeMessage ToMime()
        {
            var mime = new MimeMessage();
            if (From != null) mime.From.Add(From.ToMailbox());
            mime.To.AddRange(To.Select(a => a.ToMailbox()));
            mime.Cc.AddRange(CC.Select(a => a.ToMailbox()));
            mime.Bcc.AddRange(Bcc.Select(a => a.ToMailbox()));
            mime.Subject = Subject ?? "";
            if (Date != default) mime.Date = new DateTimeOffset(Date.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(Date, DateTimeKind.Utc) : Date);
            if (!string.IsNullOrEmpty(MessageId)) mime.MessageId = MessageId.Trim('<', '>');
            var builder = new BodyBuilder { TextBody = Body, HtmlBody = HtmlBody };
            foreach (var att in Attachments)
            {
                var type = ContentType.Parse(att.MimeType ?? MimeTypes.GetMimeType(att.FileName ?? "attachment.bin"));
                bool linked = att.ContentId != null && HtmlBody != null && HtmlBody.Contains("cid:" + att.ContentId);
                var part = (linked ? builder.LinkedResources : builder.Attachments).Add(att.FileName ?? att.DisplayName ?? "attachment", att.Data, type);
                if (att.ContentId != null) part.ContentId = att.ContentId;
            }
            mime.Body = builder.ToMessageBody();
            return mime;
        }

        internal static MailMessage FromMime(MimeMessage mime)
        {
            var msg = new MailMessage
            {
                Subject = mime.Subject,
                From = mime.From.Mailboxes.Select(MailAddress.FromMailbox).FirstOrDefault(),
                Date = mime.Date.UtcDateTime,
                Body = mime.TextBody,
                HtmlBody = mime.HtmlBody,
                MessageId = mime.MessageId
            };
            msg.To.AddRange(mime.To.Mailboxes.Select(MailAddress.FromMailbox));
            msg.CC.AddRange(mime.Cc.Mailboxes.Select(MailAddress.FromMailbox));
            msg.Bcc.AddRange(mime.Bcc.Mailboxes.Select(MailAddress.FromMailbox));
            foreach (var part in mime.BodyParts.OfType<MimePart>().Where(p => p.IsAttachment || p.ContentId != null))
            {
                using var ms = new MemoryStream();
                part.Content.DecodeTo(ms);
                var att = new MailApiAttachment(part.FileName ?? part.ContentId, ms.ToArray(), part.ContentType.MimeType);
                if (part.ContentId != null) att.Values[Tags.AttachContentId] = part.ContentId;
                msg.Attachments.Add(att);
            }
            return msg;
        }

        public void Dispose() { }
    }

    public class MailAddress
    {
        /// <summary>Throws FormatException when the text is not an e-mail address.</summary>
        public MailAddress(string address)
        {
            if (!MailboxAddress.TryParse(new ParserOptions { AllowAddressesWithoutDomain = false }, address ?? "", out var mailbox) || !mailbox.Address.Contains('@'))
                throw new FormatException($"'{address}' is not an e-mail address.");
            Address = mailbox.Address;
            DisplayName = mailbox.Name;
        }

        public MailAddress(string address, string displayName)
        {
            Address = address;
            DisplayName = displayName;
        }

        public string Address { get; }
        public string DisplayName { get; }

        internal MailboxAddress ToMailbox() => new MailboxAddress(DisplayName ?? "", Address ?? "");
        internal static MailAddress FromMailbox(MailboxAddress m) => new MailAddress(m.Address, string.IsNullOrEmpty(m.Name) ? null : m.Name);
    }

    public class MailAddressCollection : List<MailAddress>
    {
        /// <summary>Throws FormatException when the text is not an e-mail address.</summary>
        public void Add(string address) => Add(new MailAddress(address));
    }

    public class MimeAttachmentCollection : List<MailApiAttachment>
    {
    }
}

namespace Beryl.Mail.MailApi
{
    using Beryl.Mail.Mime;

    public partial class OutlookMessage
    {
        public static OutlookMessage FromMailMessage(MailMessage message)
        {
            var msg = new OutlookMessage { MessageClass = "IPM.Note" };
            msg.Set(Tags.Subject, message.Subject);
            msg.Set(Tags.SenderEmail, message.From?.Address);
            msg.Set(Tags.SenderName, message.From?.DisplayName ?? message.From?.Address);
            msg.Set(Tags.Body, message.Body);
            msg.Set(Tags.HtmlBody, message.HtmlBody);
            msg.Set(Tags.InternetMessageId, message.MessageId);
            if (message.Date != default)
            {
                var utc = message.Date.Kind == DateTimeKind.Local ? message.Date.ToUniversalTime() : DateTime.SpecifyKind(message.Date, DateTimeKind.Utc);
                msg.ClientSubmitTime = utc;
                msg.DeliveryTime = utc;
            }
            foreach (var (kind, list) in new[] { ("to", message.To), ("cc", message.CC), ("bcc", message.Bcc) })
                msg.Recipients.AddRange(list.Select(a => new MailApiRecipient { Kind = kind, Name = a.DisplayName, Email = a.Address }));
            foreach (var att in message.Attachments) msg.Attachments.Add(att.Clone());
            return msg;
        }

        public MailMessage ToMailMessage()
        {
            var mail = new MailMessage
            {
                Subject = Subject,
                Body = Body,
                HtmlBody = BodyHtml,
                Date = ClientSubmitTime ?? (DeliveryTime != DateTime.MinValue ? DeliveryTime : default),
                MessageId = InternetMessageId
            };
            if (SenderEmailAddress != null || SenderName != null) mail.From = new MailAddress(SenderEmailAddress ?? "", SenderName);
            foreach (var r in Recipients)
                (r.Kind == "cc" ? mail.CC : r.Kind == "bcc" ? mail.Bcc : mail.To).Add(new MailAddress(r.Email ?? "", r.Name));
            foreach (var att in Attachments) mail.Attachments.Add(att.Clone());
            return mail;
        }
    }
}
