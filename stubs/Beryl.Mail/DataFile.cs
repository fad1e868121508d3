// Stand-in for the mail library's Outlook data file (Beryl.Mail.DataFile). No registry serves a
// library that reads or writes Outlook data files, so this keeps one as UTF-8 text:
//   line 1: the header "BERYL-STANDIN-DATAFILE 1"
//   then one JSON record a line, either a folder
//     {"folder":"<id>","parent":"<parent id, empty for the root>","name":"Inbox","class":"IPF.Note"}
//   or a message
//     {"message":"<id>","folder":"<folder id>","props":{"0037001F":"Subject",…},
//      "recipients":[{"kind":"to|cc|bcc","name":"…","email":"…"}],
//      "attachments":[{"props":{"3707001F":"a.txt",…},"data":"<base64>"}]}
// Property keys are MAPI tags in hex; the tag's type gives the value's JSON form: 001F/001E text,
// 000B true/false, 0003/0014 a number, 0040 an ISO 8601 UTC time, 0102 base64, 101F a text array.
// Entry ids are random hex strings stored in the file, so they stay the same at every open and
// differ between files.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using Beryl.Mail.Common;
using Beryl.Mail.MailApi;

namespace Beryl.Mail.DataFile
{
    public enum StandardFolder { ipm_subtree, inbox, outbox, sentitems, deleteditems, drafts }

    public class OutlookDataFile : IDisposable
    {
        internal const string Header = "BERYL-STANDIN-DATAFILE 1";

        private readonly string _path;
        private readonly bool _writable;
        private readonly Dictionary<string, DataFolder> _folders = new Dictionary<string, DataFolder>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, OutlookMessage> _messages = new Dictionary<string, OutlookMessage>(StringComparer.OrdinalIgnoreCase);

        public DataFolder RootFolder { get; private set; }

        private OutlookDataFile(string path, bool writable)
        {
            _path = path;
            _writable = writable;
        }

        /// <summary>Reads the whole file; throws on a missing header or any record that does not parse.</summary>
        public static OutlookDataFile FromFile(string path, bool writable)
        {
            var lines = File.ReadAllLines(path, Encoding.UTF8);
            if (lines.Length == 0 || lines[0].Trim('\uFEFF') != Header)
                throw new InvalidDataException($"'{path}' is not a data file: the header is missing.");
            var file = new OutlookDataFile(path, writable);
            for (int i = 1; i < lines.Length; i++)
            {
                if (string.IsNullOrWhiteSpace(lines[i])) continue;
                JsonObject record;
                try { record = JsonNode.Parse(lines[i]).AsObject(); }
                catch (Exception ex) { throw new InvalidDataException($"Damaged record on line {i + 1} of '{path}': {ex.Message}", ex); }
                file.Load(record, i + 1);
            }
            if (file.RootFolder == null) throw new InvalidDataException($"'{path}' has no root folder.");
            return file;
        }

        public static OutlookDataFile Create(string path, FileFormatVersion version, FileFormat format = FileFormat.Pst)
        {
            File.WriteAllText(path, Header + "\n", new UTF8Encoding(false));
            var file = new OutlookDataFile(path, true);
            file.RootFolder = new DataFolder(file, NewId(), null, "", "IPF.Note");
            file._folders[file.RootFolder.EntryIdString] = file.RootFolder;
            file.Append(file.RootFolder.ToRecord());
            return file;
        }

        internal static string NewId() => Guid.NewGuid().ToString("N").ToUpperInvariant();

        private void Load(JsonObject record, int line)
        {
            if (record["message"] == null && record["folder"] is JsonNode id)
            {
                var parentId = (string)record["parent"];
                DataFolder parent = null;
                if (!string.IsNullOrEmpty(parentId) && !_folders.TryGetValue(parentId, out parent))
                    throw new InvalidDataException($"Folder on line {line} names an unknown parent.");
                var folder = new DataFolder(this, (string)id, parent, (string)record["name"], (string)record["class"]);
                _folders[folder.EntryIdString] = folder;
                if (parent == null) RootFolder ??= folder;
                else parent.Children.Add(folder);
            }
            else if (record["message"] != null)
            {
                var msg = Records.ReadMessage(record);
                if (!_folders.TryGetValue((string)record["folder"] ?? "", out var folder))
                    throw new InvalidDataException($"Message on line {line} names an unknown folder.");
                _messages[msg.EntryIdString] = msg;
                folder.Messages.Add(msg);
            }
            else throw new InvalidDataException($"Record on line {line} is neither a folder nor a message.");
        }

        internal void Append(JsonObject record)
        {
            if (!_writable) throw new InvalidOperationException("The data file is open read-only.");
            File.AppendAllText(_path, record.ToJsonString() + "\n", new UTF8Encoding(false));
        }

        internal void Register(DataFolder folder) => _folders[folder.EntryIdString] = folder;
        internal void Register(OutlookMessage msg) => _messages[msg.EntryIdString] = msg;

        public DataFolder GetPredefinedFolder(StandardFolder folder, bool flag)
        {
            string[] names = folder switch
            {
                StandardFolder.ipm_subtree => new[] { "Top of Outlook data file", "Top of Personal Folders" },
                StandardFolder.inbox => new[] { "Inbox" },
                StandardFolder.outbox => new[] { "Outbox" },
                StandardFolder.sentitems => new[] { "Sent Items" },
                StandardFolder.deleteditems => new[] { "Deleted Items" },
                _ => new[] { "Drafts" }
            };
            return RootFolder.EnumerateFolders(true).FirstOrDefault(f => names.Contains(f.DisplayName, StringComparer.OrdinalIgnoreCase));
        }

        public DataFolder GetFolderById(string entryId)
            => !string.IsNullOrWhiteSpace(entryId) && _folders.TryGetValue(entryId.Trim(), out var folder) ? folder : null;

        /// <summary>A copy of the stored message; throws on an unknown id.</summary>
        public OutlookMessage ExtractMessage(string entryId)
        {
            if (string.IsNullOrEmpty(entryId) || !_messages.TryGetValue(entryId, out var msg))
                throw new ArgumentException($"No message with entry id '{entryId}'.");
            return msg.Clone();
        }

        public OutlookMessage ExtractMessage(OutlookMessage listed) => listed == null ? null : ExtractMessage(listed.EntryIdString);

        /// <summary>
        /// Writes the folders and messages into numbered data files beside each other
        /// ("name_1.pst", "name_2.pst", …), each holding the whole folder tree and as many messages
        /// as fit under the size; a message larger than the size gets a part of its own.
        /// </summary>
        public void SplitInto(long chunkSizeBytes, string destinationDirectory)
        {
            var folderLines = RootFolder.EnumerateFolders(true).Prepend(RootFolder).Select(f => f.ToRecord().ToJsonString() + "\n").ToList();
            string head = Header + "\n" + string.Concat(folderLines);
            string name = Path.GetFileNameWithoutExtension(_path), ext = Path.GetExtension(_path);
            int part = 0;
            StringBuilder current = null;
            int messagesInPart = 0;
            long size = 0;
            void Flush()
            {
                if (current != null) File.WriteAllText(Path.Combine(destinationDirectory, $"{name}_{part}{ext}"), current.ToString(), new UTF8Encoding(false));
            }
            foreach (var folder in RootFolder.EnumerateFolders(true).Prepend(RootFolder))
            {
                foreach (var msg in folder.Messages)
                {
                    string line = Records.WriteMessage(msg, folder.EntryIdString).ToJsonString() + "\n";
                    long lineSize = Encoding.UTF8.GetByteCount(line);
                    if (current == null || (messagesInPart > 0 && size + lineSize > chunkSizeBytes))
                    {
                        Flush();
                        part++;
                        current = new StringBuilder(head);
                        size = Encoding.UTF8.GetByteCount(head);
                        messagesInPart = 0;
                    }
                    current.Append(line);
                    size += lineSize;
                    messagesInPart++;
                }
            }
            if (current == null) { part = 1; current = new StringBuilder(head); }
            Flush();
        }

        public void Dispose() { }
    }

    public class DataFolder
    {
        private readonly OutlookDataFile _file;
        internal readonly List<DataFolder> Children = new List<DataFolder>();
        internal readonly List<OutlookMessage> Messages = new List<OutlookMessage>();
        internal DataFolder Parent { get; }
        internal string ContainerClass { get; }

        internal DataFolder(OutlookDataFile file, string id, DataFolder parent, string name, string containerClass)
        {
            _file = file;
            EntryIdString = id;
            Parent = parent;
            DisplayName = name;
            ContainerClass = containerClass;
        }

        public string EntryIdString { get; }
        public string EntryId => EntryIdString;
        public string DisplayName { get; }
        public int ContentCount => Messages.Count;

        public DataFolderCollection GetSubFolders() => new DataFolderCollection(Children);

        public IEnumerable<DataFolder> EnumerateFolders(bool recursive)
        {
            foreach (var child in Children)
            {
                yield return child;
                if (recursive)
                    foreach (var sub in child.EnumerateFolders(true)) yield return sub;
            }
        }

        public DataFolder GetSubFolder(string name, bool ignoreCase)
            => Children.FirstOrDefault(c => string.Equals(c.DisplayName, name, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal));

        /// <summary>Adds and stores a subfolder; throws on a blank name or one the folder already has.</summary>
        public DataFolder AddSubFolder(string name, string containerClass)
        {
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("A folder name must not be blank.");
            if (GetSubFolder(name, true) != null) throw new InvalidOperationException($"The folder '{DisplayName}' already has a subfolder named '{name}'.");
            var folder = new DataFolder(_file, OutlookDataFile.NewId(), this, name, containerClass);
            _file.Append(folder.ToRecord());
            Children.Add(folder);
            _file.Register(folder);
            return folder;
        }

        public MessageCollection GetContents() => new MessageCollection(Messages);

        /// <summary>Stores a copy of the message in this folder under a new entry id.</summary>
        public void AddMessage(OutlookMessage message)
        {
            var copy = message.Clone();
            copy.EntryIdString = OutlookDataFile.NewId();
            _file.Append(Records.WriteMessage(copy, EntryIdString));
            Messages.Add(copy);
            _file.Register(copy);
        }

        public void AddMapiMessageItem(MailApiMessageItemBase item) => AddMessage(item.GetUnderlyingMessage());

        public MailApiCalendarCollection GetCalendarItems(bool recursive)
            => new MailApiCalendarCollection(Items(recursive).OfType<MailApiCalendar>());

        public MailApiContactCollection GetContactItems(bool recursive)
            => new MailApiContactCollection(Items(recursive).OfType<MailApiContact>());

        private IEnumerable<MailApiMessageItemBase> Items(bool recursive)
        {
            var folders = recursive ? EnumerateFolders(true).Prepend(this) : new[] { this };
            return folders.SelectMany(f => f.Messages).Select(m => m.ToMapiMessageItem()).Where(i => i != null);
        }

        internal JsonObject ToRecord() => new JsonObject
        {
            ["folder"] = EntryIdString,
            ["parent"] = Parent?.EntryIdString ?? "",
            ["name"] = DisplayName,
            ["class"] = ContainerClass
        };
    }

    public class DataFolderCollection : IEnumerable<DataFolder>
    {
        private readonly List<DataFolder> _items;
        internal DataFolderCollection(IEnumerable<DataFolder> items) { _items = items.ToList(); }
        public int Count => _items.Count;
        public IEnumerator<DataFolder> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MessageCollection : IEnumerable<OutlookMessage>
    {
        private readonly List<OutlookMessage> _items;
        internal MessageCollection(IEnumerable<OutlookMessage> items) { _items = items.ToList(); }
        public int Count => _items.Count;
        public MessageCollection Skip(int count) => new MessageCollection(Enumerable.Skip(_items, count));
        public MessageCollection Take(int count) => new MessageCollection(Enumerable.Take(_items, count));
        public IEnumerator<OutlookMessage> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Turns messages into the file's JSON records and back.</summary>
    internal static class Records
    {
        public static JsonObject WriteMessage(OutlookMessage msg, string folderId) => new JsonObject
        {
            ["message"] = msg.EntryIdString,
            ["folder"] = folderId,
            ["props"] = WriteProps(msg.Values),
            ["recipients"] = new JsonArray(msg.Recipients.Select(r => (JsonNode)new JsonObject { ["kind"] = r.Kind, ["name"] = r.Name, ["email"] = r.Email }).ToArray()),
            ["attachments"] = new JsonArray(msg.Attachments.Select(a => (JsonNode)new JsonObject { ["props"] = WriteProps(a.Values), ["data"] = Convert.ToBase64String(a.Data) }).ToArray())
        };

        public static OutlookMessage ReadMessage(JsonObject record)
        {
            var msg = new OutlookMessage { EntryIdString = (string)record["message"] };
            ReadProps(record["props"] as JsonObject, msg.Values);
            foreach (var r in (record["recipients"] as JsonArray) ?? new JsonArray())
                msg.Recipients.Add(new MailApiRecipient { Kind = (string)r["kind"] ?? "to", Name = (string)r["name"], Email = (string)r["email"] });
            foreach (var a in (record["attachments"] as JsonArray) ?? new JsonArray())
            {
                var att = new MailApiAttachment(null, Convert.FromBase64String((string)a["data"] ?? ""), null);
                ReadProps(a["props"] as JsonObject, att.Values);
                msg.Attachments.Add(att);
            }
            return msg;
        }

        private static JsonObject WriteProps(Dictionary<uint, object> values)
        {
            var props = new JsonObject();
            foreach (var pair in values.OrderBy(p => p.Key))
            {
                props[pair.Key.ToString("X8")] = pair.Value switch
                {
                    DateTime d => (d.Kind == DateTimeKind.Local ? d.ToUniversalTime() : DateTime.SpecifyKind(d, DateTimeKind.Utc)).ToString("o"),
                    byte[] b => Convert.ToBase64String(b),
                    List<string> list => new JsonArray(list.Select(s => (JsonNode)s).ToArray()),
                    bool b => b,
                    long l => l,
                    _ => Convert.ToString(pair.Value, System.Globalization.CultureInfo.InvariantCulture)
                };
            }
            return props;
        }

        private static void ReadProps(JsonObject props, Dictionary<uint, object> values)
        {
            if (props == null) return;
            foreach (var pair in props)
            {
                uint tag = Convert.ToUInt32(pair.Key, 16);
                values[tag] = (tag & 0xFFFF) switch
                {
                    0x000B => (object)pair.Value.GetValue<bool>(),
                    0x0003 or 0x0014 => pair.Value.GetValue<long>(),
                    0x0040 => DateTime.Parse((string)pair.Value, null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal),
                    0x0102 => Convert.FromBase64String((string)pair.Value),
                    0x101F => pair.Value.AsArray().Select(n => (string)n).ToList(),
                    _ => (string)pair.Value
                };
            }
        }
    }
}
