// Stand-in for the mail library's file writers (no registry serves that library): OutlookMessage.Save
// writes .eml through MimeKit, .msg through MsgKit and .emlx in Apple Mail's layout (a line with
// the message's byte count, the message, then a property list); the calendar collection saves one
// .ics through Ical.Net (see Calendar.cs) and the contact collection one .vcf through
// FolkerKinzel.VCards.
using System;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using Beryl.Mail.Calendar;
using Beryl.Mail.Common;
using FolkerKinzel.VCards;
using FolkerKinzel.VCards.Enums;
using MimeKit;

namespace Beryl.Mail.MailApi
{
    public partial class OutlookMessage
    {
        public void Save(string path, SaveOptions options)
        {
            if (options.Format == SaveOptions.Kind.Msg) { SaveMsg(path); return; }
            var mime = ToMailMessage().ToMime();
            if (options.Format == SaveOptions.Kind.Eml) { mime.WriteTo(path); return; }
            using var ms = new MemoryStream();
            var format = FormatOptions.Default.Clone();
            format.NewLineFormat = NewLineFormat.Unix;
            mime.WriteTo(format, ms);
            var sent = ClientSubmitTime ?? DeliveryTime;
            string plist = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n"
                + "<!DOCTYPE plist PUBLIC \"-//Apple//DTD PLIST 1.0//EN\" \"http://www.apple.com/DTDs/PropertyList-1.0.dtd\">\n"
                + "<plist version=\"1.0\">\n<dict>\n"
                + $"\t<key>date-sent</key>\n\t<integer>{(sent > DateTime.UnixEpoch ? new DateTimeOffset(DateTime.SpecifyKind(sent, DateTimeKind.Utc)).ToUnixTimeSeconds() : 0)}</integer>\n"
                + "\t<key>flags</key>\n\t<integer>1</integer>\n"
                + $"\t<key>subject</key>\n\t<string>{SecurityElement.Escape(Subject ?? "")}</string>\n"
                + "</dict>\n</plist>\n";
            using var file = File.Create(path);
            var count = Encoding.ASCII.GetBytes(ms.Length + "\n");
            file.Write(count, 0, count.Length);
            ms.Position = 0;
            ms.CopyTo(file);
            var tail = Encoding.UTF8.GetBytes(plist);
            file.Write(tail, 0, tail.Length);
        }

        private void SaveMsg(string path)
        {
            using var email = new MsgKit.Email(new MsgKit.Sender(SenderEmailAddress ?? "", SenderName ?? SenderEmailAddress ?? ""), Subject ?? "");
            foreach (var r in Recipients)
            {
                if (r.Kind == "cc") email.Recipients.AddCc(r.Email ?? "", r.Name ?? r.Email ?? "");
                else if (r.Kind == "bcc") email.Recipients.AddBcc(r.Email ?? "", r.Name ?? r.Email ?? "");
                else email.Recipients.AddTo(r.Email ?? "", r.Name ?? r.Email ?? "");
            }
            email.BodyText = Body;
            email.BodyHtml = BodyHtml;
            var sent = ClientSubmitTime ?? DeliveryTime;
            if (sent != DateTime.MinValue) email.SentOn = DateTime.SpecifyKind(sent, DateTimeKind.Utc);
            if (InternetMessageId != null) email.InternetMessageId = InternetMessageId;
            foreach (var att in Attachments)
            {
                bool inline = att.ContentId != null && BodyHtml != null && BodyHtml.Contains("cid:" + att.ContentId);
                email.Attachments.Add(new MemoryStream(att.Data), att.FileName ?? att.DisplayName ?? "attachment", -1, inline, att.ContentId);
            }
            email.Save(path);
        }
    }

    public partial class MailApiCalendarCollection
    {
        /// <summary>Writes one calendar file holding an event for each appointment.</summary>
        public void Save(string path)
        {
            using var writer = new CalendarWriter(path);
            foreach (var item in _items) writer.Write(item);
        }
    }

    public partial class MailApiContactCollection
    {
        /// <summary>Writes one vCard 3.0 file holding a card for each contact.</summary>
        public void Save(string path)
        {
            var cards = _items.Select(c =>
            {
                var builder = VCardBuilder.Create(false, false);
                string name = c.NameInfo.DisplayName ?? "";
                int space = name.LastIndexOf(' ');
                builder.DisplayNames.Add(name)
                       .NameViews.Add(NameBuilder.Create().AddSurname(name.Substring(space + 1)).AddGiven(space > 0 ? name.Substring(0, space) : "").Build());
                if (c.ElectronicAddresses.Email1?.EmailAddress is string email) builder.EMails.Add(email);
                var phones = c.Telephones;
                if (phones?.PrimaryTelephoneNumber != null) builder.Phones.Add(phones.PrimaryTelephoneNumber, p => p.Preference = 1);
                if (phones?.BusinessTelephoneNumber != null) builder.Phones.Add(phones.BusinessTelephoneNumber, p => { p.PropertyClass = PCl.Work; p.PhoneType = Tel.Voice; });
                if (phones?.MobileTelephoneNumber != null) builder.Phones.Add(phones.MobileTelephoneNumber, p => p.PhoneType = Tel.Cell);
                if (phones?.HomeTelephoneNumber != null) builder.Phones.Add(phones.HomeTelephoneNumber, p => { p.PropertyClass = PCl.Home; p.PhoneType = Tel.Voice; });
                if (c.ProfessionalInfo.CompanyName != null) builder.Organizations.Add(c.ProfessionalInfo.CompanyName);
                if (c.ProfessionalInfo.Title != null) builder.Titles.Add(c.ProfessionalInfo.Title);
                var addresses = c.PhysicalAddresses;
                foreach (var (address, kind) in new[] { (addresses?.WorkAddress, PCl.Work), (addresses?.HomeAddress, PCl.Home), (addresses?.OtherAddress, (PCl)0) })
                {
                    if (address?.Address == null) continue;
                    var a = AddressBuilder.Create().AddStreet(address.Address);
                    if (address.City != null) a.AddLocality(address.City);
                    if (address.StateOrProvince != null) a.AddRegion(address.StateOrProvince);
                    if (address.PostalCode != null) a.AddPostalCode(address.PostalCode);
                    if (address.Country != null) a.AddCountry(address.Country);
                    builder.Addresses.Add(a.Build(), p => { if (kind != 0) p.PropertyClass = kind; });
                }
                return builder.VCard;
            }).ToList();
            Vcf.Save(cards, path, VCdVersion.V3_0);
        }
    }
}
