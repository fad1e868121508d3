// Stand-in for the mail library's message model (Beryl.Mail.MailApi): no registry serves that
// library, so it is written from what the program calls. A message is a bag of MAPI properties
// keyed by tag, with its recipients and attachments; the named properties (Subject, Body, …)
// read and write the same tags that the program reads straight from Properties.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Beryl.Mail.Common;
using Beryl.Mail.Mime;

namespace Beryl.Mail.MailApi
{
    /// <summary>The MAPI tags the stand-in stores. The low 16 bits give the value's type.</summary>
    internal static class Tags
    {
        public const uint MessageClass = 0x001A001F, Subject = 0x0037001F, ClientSubmitTime = 0x00390040;
        public const uint SentRepresentingName = 0x0042001F, SenderName = 0x0C1A001F, SenderEmail = 0x0C1F001F;
        public const uint DeliveryTime = 0x0E060040, Body = 0x1000001F, RtfBody = 0x1009001F, HtmlBody = 0x1013001F;
        public const uint InternetMessageId = 0x1035001F, DisplayName = 0x3001001F, EmailAddress = 0x3003001F;
        public const uint AttachFileName = 0x3707001F, AttachMimeTag = 0x370E001F, AttachContentId = 0x3712001F;
        public const uint CompanyName = 0x3A16001F, Title = 0x3A17001F, BusinessPhone = 0x3A08001F, HomePhone = 0x3A09001F;
        public const uint PrimaryPhone = 0x3A1A001F, MobilePhone = 0x3A1C001F, HomePage = 0x3A50001F;
        public const uint WorkStreet = 0x3A29001F, WorkCity = 0x3A27001F, WorkState = 0x3A28001F, WorkPostalCode = 0x3A2A001F, WorkCountry = 0x3A26001F;
        public const uint HomeStreet = 0x3A5D001F, OtherStreet = 0x3A63001F;
        public const uint StartDate = 0x00600040, EndDate = 0x00610040, Location = 0x8208001F, AllDay = 0x8215000B, Organizer = 0x8240001F;
        public const uint TaskStatus = 0x81010003, PercentComplete = 0x81020003, TaskStart = 0x81040040, TaskDue = 0x81050040;
        public const uint NoteColor = 0x8B000003, NoteWidth = 0x8B020003, NoteHeight = 0x8B030003, Companies = 0x8539101F;
    }

    internal class MailApiRecipient
    {
        public string Kind { get; set; } = "to";
        public string Name { get; set; }
        public string Email { get; set; }
    }

    public partial class OutlookMessage
    {
        internal readonly Dictionary<uint, object> Values = new Dictionary<uint, object>();
        internal readonly List<MailApiRecipient> Recipients = new List<MailApiRecipient>();

        public MailApiPropertyCollection Properties { get; }
        public MailApiAttachmentCollection Attachments { get; } = new MailApiAttachmentCollection();
        public string EntryIdString { get; internal set; }

        internal OutlookMessage()
        {
            Properties = new MailApiPropertyCollection(Values);
        }

        public OutlookMessage(string from, string to, string subject, string body) : this()
        {
            MessageClass = "IPM.Note";
            Set(Tags.SenderEmail, from);
            Set(Tags.SenderName, from);
            Set(Tags.Subject, subject);
            Set(Tags.Body, body);
            foreach (var address in (to ?? "").Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                Recipients.Add(new MailApiRecipient { Kind = "to", Email = address });
        }

        internal string Get(uint tag) => Values.TryGetValue(tag, out var v) ? v as string : null;

        internal void Set(uint tag, object value)
        {
            if (value == null) Values.Remove(tag);
            else Values[tag] = value;
        }

        public string MessageClass { get => Get(Tags.MessageClass); set => Set(Tags.MessageClass, value); }
        public DateTime? ClientSubmitTime { get => Properties.Time(Tags.ClientSubmitTime); set => Set(Tags.ClientSubmitTime, value); }
        public DateTime DeliveryTime { get => Properties.Time(Tags.DeliveryTime) ?? DateTime.MinValue; set => Set(Tags.DeliveryTime, value); }
        public string Subject => Get(Tags.Subject);
        public string Body => Get(Tags.Body);
        public string BodyHtml => Get(Tags.HtmlBody);
        public string SenderName => Get(Tags.SenderName);
        public string SenderEmailAddress => Get(Tags.SenderEmail);
        public string SenderRepresentativeName => Get(Tags.SentRepresentingName) ?? SenderName;
        public string DisplayTo => Display("to");
        public string DisplayCc => Display("cc");
        public string InternetMessageId => Get(Tags.InternetMessageId);

        private string Display(string kind)
        {
            var names = Recipients.Where(r => r.Kind == kind).Select(r => string.IsNullOrEmpty(r.Name) ? r.Email : r.Name).ToList();
            return names.Count == 0 ? null : string.Join("; ", names);
        }

        public void SetBodyContent(string content, BodyContentType contentType, bool flag)
            => Set(contentType == BodyContentType.Html ? Tags.HtmlBody : Tags.Body, content);

        public void SetBodyRtf(string rtf, bool flag) => Set(Tags.RtfBody, rtf);

        internal OutlookMessage Clone()
        {
            var copy = new OutlookMessage { EntryIdString = EntryIdString };
            foreach (var pair in Values) copy.Values[pair.Key] = pair.Value is List<string> list ? new List<string>(list) : pair.Value;
            copy.Recipients.AddRange(Recipients.Select(r => new MailApiRecipient { Kind = r.Kind, Name = r.Name, Email = r.Email }));
            foreach (var a in Attachments) copy.Attachments.Add(a.Clone());
            return copy;
        }

        /// <summary>The contact, appointment, task or note that this message holds; null for other classes.</summary>
        public MailApiMessageItemBase ToMapiMessageItem()
        {
            MailApiMessageItemBase item;
            switch (MessageClass)
            {
                case "IPM.Contact":
                    var contact = new MailApiContact(Get(Tags.DisplayName) ?? Subject, Get(Tags.EmailAddress), Get(Tags.CompanyName), Get(Tags.Title));
                    if (Get(Tags.BusinessPhone) != null || Get(Tags.MobilePhone) != null || Get(Tags.HomePhone) != null || Get(Tags.PrimaryPhone) != null)
                        contact.Telephones = new MailApiContactTelephonePropertySet
                        {
                            PrimaryTelephoneNumber = Get(Tags.PrimaryPhone),
                            BusinessTelephoneNumber = Get(Tags.BusinessPhone),
                            MobileTelephoneNumber = Get(Tags.MobilePhone),
                            HomeTelephoneNumber = Get(Tags.HomePhone)
                        };
                    if (Get(Tags.WorkStreet) != null || Get(Tags.HomeStreet) != null || Get(Tags.OtherStreet) != null)
                        contact.PhysicalAddresses = new MailApiContactPhysicalAddressPropertySet
                        {
                            WorkAddress = Get(Tags.WorkStreet) == null ? null : new MailApiContactPhysicalAddress
                            {
                                Address = Get(Tags.WorkStreet), City = Get(Tags.WorkCity), StateOrProvince = Get(Tags.WorkState),
                                PostalCode = Get(Tags.WorkPostalCode), Country = Get(Tags.WorkCountry)
                            },
                            HomeAddress = Get(Tags.HomeStreet) == null ? null : new MailApiContactPhysicalAddress { Address = Get(Tags.HomeStreet) },
                            OtherAddress = Get(Tags.OtherStreet) == null ? null : new MailApiContactPhysicalAddress { Address = Get(Tags.OtherStreet) }
                        };
                    contact.PersonalInfo.PersonalHomePage = Get(Tags.HomePage);
                    item = contact;
                    break;
                case "IPM.Appointment":
                    var start = Properties.Time(Tags.StartDate) ?? ClientSubmitTime ?? DateTime.MinValue;
                    var calendar = new MailApiCalendar(Get(Tags.Location), Subject, Body, start, Properties.Time(Tags.EndDate) ?? start);
                    calendar.IsAllDay = Properties.ContainsKey(Tags.AllDay) && Properties[Tags.AllDay].GetBoolean();
                    if (Get(Tags.Organizer) != null) calendar.Organizer = new MailApiElectronicAddress(Get(Tags.Organizer), SenderEmailAddress, "SMTP");
                    item = calendar;
                    break;
                case "IPM.Task":
                    var task = new MailApiTask(Subject, Body, Properties.Time(Tags.TaskStart) ?? DateTime.MinValue, Properties.Time(Tags.TaskDue) ?? DateTime.MinValue);
                    if (Properties.ContainsKey(Tags.PercentComplete)) task.PercentComplete = (int)Properties[Tags.PercentComplete].GetLong();
                    if (Properties.ContainsKey(Tags.TaskStatus)) task.StoredStatus = (MailApiTaskStatus)Properties[Tags.TaskStatus].GetLong();
                    item = task;
                    break;
                case "IPM.StickyNote":
                    var note = new MailApiNote(Subject, Body);
                    if (Properties.ContainsKey(Tags.NoteColor)) note.Color = (NoteColor)Properties[Tags.NoteColor].GetLong();
                    if (Properties.ContainsKey(Tags.NoteWidth)) note.Width = (int)Properties[Tags.NoteWidth].GetLong();
                    if (Properties.ContainsKey(Tags.NoteHeight)) note.Height = (int)Properties[Tags.NoteHeight].GetLong();
                    item = note;
                    break;
                default:
                    return null;
            }
            item.Subject = Subject;
            item.Body = Body;
            if (Values.TryGetValue(Tags.Companies, out var companies) && companies is List<string> list) item.Companies.AddRange(list);
            return item;
        }
    }

    public class MailApiPropertyCollection
    {
        private readonly Dictionary<uint, object> _values;
        internal MailApiPropertyCollection(Dictionary<uint, object> values) { _values = values; }

        public bool ContainsKey(uint tag) => _values.ContainsKey(tag);
        public MailApiProperty this[uint tag] => new MailApiProperty(_values[tag]);
        internal DateTime? Time(uint tag) => _values.TryGetValue(tag, out var v) ? new MailApiProperty(v).GetDateTime() : null;
    }

    public class MailApiProperty
    {
        private readonly object _value;
        internal MailApiProperty(object value) { _value = value; }

        public string GetString() => _value is List<string> list ? string.Join("; ", list) : Convert.ToString(_value, System.Globalization.CultureInfo.InvariantCulture);
        public bool GetBoolean() => _value is bool b ? b : _value is long l && l != 0;
        public long GetLong() => _value is long l ? l : _value is bool b && b ? 1 : 0;
        public DateTime? GetDateTime() => _value is DateTime d ? d : null;
    }

    public class MailApiAttachment
    {
        public MailApiPropertyCollection Properties { get; }
        internal readonly Dictionary<uint, object> Values = new Dictionary<uint, object>();

        public MailApiAttachment(string fileName, byte[] data, string mimeType)
        {
            Properties = new MailApiPropertyCollection(Values);
            if (fileName != null) Values[Tags.DisplayName] = Values[Tags.AttachFileName] = fileName;
            if (mimeType != null) Values[Tags.AttachMimeTag] = mimeType;
            Data = data ?? Array.Empty<byte>();
        }

        public string DisplayName => Values.TryGetValue(Tags.DisplayName, out var v) ? v as string : null;
        public string FileName => Values.TryGetValue(Tags.AttachFileName, out var v) ? v as string : null;
        public byte[] Data { get; }
        internal string ContentId => Values.TryGetValue(Tags.AttachContentId, out var v) ? v as string : null;
        internal string MimeType => Values.TryGetValue(Tags.AttachMimeTag, out var v) ? v as string : null;

        public void Save(Stream stream) => stream.Write(Data, 0, Data.Length);
        public void Save(string path) => File.WriteAllBytes(path, Data);

        internal MailApiAttachment Clone()
        {
            var copy = new MailApiAttachment(null, Data, null);
            foreach (var pair in Values) copy.Values[pair.Key] = pair.Value;
            return copy;
        }
    }

    public class MailApiAttachmentCollection : IEnumerable<MailApiAttachment>
    {
        private readonly List<MailApiAttachment> _items = new List<MailApiAttachment>();
        public int Count => _items.Count;
        public MailApiAttachment this[int index] => _items[index];
        internal void Add(MailApiAttachment attachment) => _items.Add(attachment);
        public void Clear() => _items.Clear();
        public IEnumerator<MailApiAttachment> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum MailApiItemType { Contact, Calendar, Task, Note, Journal }

    public abstract class MailApiMessageItemBase
    {
        protected MailApiMessageItemBase() { }
        public abstract MailApiItemType SupportedType { get; }
        public abstract OutlookMessage GetUnderlyingMessage();
        public string MessageClass { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public List<string> Companies { get; } = new List<string>();

        /// <summary>The message with this item's class, subject, body and companies, for the item's own tags to be added.</summary>
        protected OutlookMessage NewMessage()
        {
            var msg = new OutlookMessage { MessageClass = MessageClass };
            msg.Set(Tags.Subject, Subject);
            msg.Set(Tags.Body, Body);
            if (Companies.Count > 0) msg.Set(Tags.Companies, new List<string>(Companies));
            return msg;
        }
    }

    public class MailApiContact : MailApiMessageItemBase
    {
        public MailApiContact(string displayName, string email, string companyName, string jobTitle)
        {
            MessageClass = "IPM.Contact";
            Subject = displayName;
            NameInfo.DisplayName = displayName;
            ProfessionalInfo.CompanyName = companyName;
            ProfessionalInfo.Title = jobTitle;
            if (!string.IsNullOrEmpty(email)) ElectronicAddresses.Email1 = new MailApiElectronicAddress(displayName, email, "SMTP");
        }

        public override MailApiItemType SupportedType => MailApiItemType.Contact;
        public MailApiContactTelephonePropertySet Telephones { get; set; }
        public MailApiContactPhysicalAddressPropertySet PhysicalAddresses { get; set; }
        public MailApiContactNamePropertySet NameInfo { get; } = new MailApiContactNamePropertySet();
        public MailApiContactProfessionalPropertySet ProfessionalInfo { get; } = new MailApiContactProfessionalPropertySet();
        public MailApiContactElectronicAddressPropertySet ElectronicAddresses { get; } = new MailApiContactElectronicAddressPropertySet();
        public MailApiContactPersonalInfoPropertySet PersonalInfo { get; } = new MailApiContactPersonalInfoPropertySet();

        public override OutlookMessage GetUnderlyingMessage()
        {
            var msg = NewMessage();
            msg.Set(Tags.DisplayName, NameInfo.DisplayName);
            msg.Set(Tags.EmailAddress, ElectronicAddresses.Email1?.EmailAddress);
            msg.Set(Tags.CompanyName, ProfessionalInfo.CompanyName);
            msg.Set(Tags.Title, ProfessionalInfo.Title);
            msg.Set(Tags.PrimaryPhone, Telephones?.PrimaryTelephoneNumber);
            msg.Set(Tags.BusinessPhone, Telephones?.BusinessTelephoneNumber);
            msg.Set(Tags.MobilePhone, Telephones?.MobileTelephoneNumber);
            msg.Set(Tags.HomePhone, Telephones?.HomeTelephoneNumber);
            var work = PhysicalAddresses?.WorkAddress;
            msg.Set(Tags.WorkStreet, work?.Address);
            msg.Set(Tags.WorkCity, work?.City);
            msg.Set(Tags.WorkState, work?.StateOrProvince);
            msg.Set(Tags.WorkPostalCode, work?.PostalCode);
            msg.Set(Tags.WorkCountry, work?.Country);
            msg.Set(Tags.HomeStreet, PhysicalAddresses?.HomeAddress?.Address);
            msg.Set(Tags.OtherStreet, PhysicalAddresses?.OtherAddress?.Address);
            msg.Set(Tags.HomePage, PersonalInfo.PersonalHomePage);
            return msg;
        }
    }

    public class MailApiContactTelephonePropertySet
    {
        public string PrimaryTelephoneNumber { get; internal set; }
        public string BusinessTelephoneNumber { get; set; }
        public string MobileTelephoneNumber { get; set; }
        public string HomeTelephoneNumber { get; set; }
    }

    public class MailApiContactPhysicalAddressPropertySet
    {
        public MailApiContactPhysicalAddress WorkAddress { get; set; }
        public MailApiContactPhysicalAddress HomeAddress { get; internal set; }
        public MailApiContactPhysicalAddress OtherAddress { get; internal set; }
    }

    public class MailApiContactPhysicalAddress
    {
        public string Address { get; set; }
        public string City { get; set; }
        public string StateOrProvince { get; set; }
        public string PostalCode { get; set; }
        public string Country { get; set; }
    }

    public class MailApiContactNamePropertySet { public string DisplayName { get; internal set; } }
    public class MailApiContactProfessionalPropertySet { public string CompanyName { get; internal set; } public string Title { get; internal set; } }
    public class MailApiContactElectronicAddressPropertySet { public MailApiElectronicAddress Email1 { get; internal set; } }
    public class MailApiContactPersonalInfoPropertySet { public string PersonalHomePage { get; internal set; } }

    public class MailApiElectronicAddress
    {
        public MailApiElectronicAddress(string displayName, string emailAddress, string addressType)
        {
            DisplayName = displayName;
            EmailAddress = emailAddress;
            AddressType = addressType;
        }

        public string DisplayName { get; }
        public string EmailAddress { get; }
        public string AddressType { get; }
    }

    public class MailApiCalendar : MailApiMessageItemBase
    {
        public MailApiCalendar(string location, string summary, string description, DateTime startDate, DateTime endDate)
        {
            MessageClass = "IPM.Appointment";
            Location = location;
            Subject = summary;
            Body = description;
            StartDate = startDate;
            EndDate = endDate;
        }

        public override MailApiItemType SupportedType => MailApiItemType.Calendar;
        public MailApiElectronicAddress Organizer { get; set; }
        public string Location { get; }
        public DateTime StartDate { get; }
        public DateTime EndDate { get; }
        public bool IsAllDay { get; internal set; }

        public override OutlookMessage GetUnderlyingMessage()
        {
            var msg = NewMessage();
            msg.Set(Tags.Location, Location);
            msg.Set(Tags.StartDate, StartDate);
            msg.Set(Tags.EndDate, EndDate);
            msg.Set(Tags.AllDay, IsAllDay);
            msg.Set(Tags.Organizer, Organizer?.DisplayName);
            msg.Set(Tags.SenderEmail, Organizer?.EmailAddress);
            msg.Set(Tags.SenderName, Organizer?.DisplayName);
            msg.ClientSubmitTime = StartDate;
            return msg;
        }
    }

    public enum MailApiTaskStatus { NotStarted, InProgress, Completed, WaitingOnOthers, Deferred }

    public class MailApiTask : MailApiMessageItemBase
    {
        public MailApiTask(string subject, string body, DateTime startDate, DateTime dueDate)
        {
            MessageClass = "IPM.Task";
            Subject = subject;
            Body = body;
            StartDate = startDate;
            DueDate = dueDate;
        }

        public override MailApiItemType SupportedType => MailApiItemType.Task;
        public int PercentComplete { get; set; }
        public DateTime StartDate { get; }
        public DateTime DueDate { get; }
        internal MailApiTaskStatus? StoredStatus { get; set; }
        /// <summary>The stored status, else the one the percentage gives.</summary>
        public MailApiTaskStatus Status => StoredStatus ?? (PercentComplete >= 100 ? MailApiTaskStatus.Completed : PercentComplete > 0 ? MailApiTaskStatus.InProgress : MailApiTaskStatus.NotStarted);

        public override OutlookMessage GetUnderlyingMessage()
        {
            var msg = NewMessage();
            msg.Set(Tags.TaskStart, StartDate);
            msg.Set(Tags.TaskDue, DueDate);
            msg.Set(Tags.PercentComplete, (long)PercentComplete);
            msg.Set(Tags.TaskStatus, (long)Status);
            return msg;
        }
    }

    public enum NoteColor { Blue, Green, Pink, Yellow, White }

    public class MailApiNote : MailApiMessageItemBase
    {
        public MailApiNote(string subject, string body)
        {
            MessageClass = "IPM.StickyNote";
            Subject = subject;
            Body = body;
        }

        public override MailApiItemType SupportedType => MailApiItemType.Note;
        public NoteColor Color { get; set; } = NoteColor.Yellow;
        public int Width { get; internal set; } = 200;
        public int Height { get; internal set; } = 166;

        public override OutlookMessage GetUnderlyingMessage()
        {
            var msg = NewMessage();
            msg.Set(Tags.NoteColor, (long)Color);
            msg.Set(Tags.NoteWidth, (long)Width);
            msg.Set(Tags.NoteHeight, (long)Height);
            return msg;
        }
    }

    public partial class MailApiCalendarCollection : IEnumerable<MailApiCalendar>
    {
        private readonly List<MailApiCalendar> _items = new List<MailApiCalendar>();
        internal MailApiCalendarCollection(IEnumerable<MailApiCalendar> items) { _items.AddRange(items); }
        public int Count => _items.Count;
        public IEnumerator<MailApiCalendar> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class MailApiContactCollection : IEnumerable<MailApiContact>
    {
        private readonly List<MailApiContact> _items = new List<MailApiContact>();
        public MailApiContactCollection() { }
        internal MailApiContactCollection(IEnumerable<MailApiContact> items) { _items.AddRange(items); }
        public int Count => _items.Count;
        public void Add(MailApiContact contact) => _items.Add(contact);
        public IEnumerator<MailApiContact> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
