/*
 * Reads PST data files for a command-line front end and returns anonymous result objects, while
 * writing per-folder and per-message rows to standard output as lines prefixed with
 * PROGRESS_JSON:. Every PST entry point opens the file through OpenPstSafely with a using
 * declaration, so the file is disposed when that method returns. Folder lookups go through
 * FindFolder, and both ListMessages and SearchMessages write rows through EmitMessageLine, so the
 * front end gets one row shape from both. GetMessage builds a detailed view of one message and
 * numbers its attachments by list position; SaveAttachment and PreviewAttachment take that same
 * index. AddItemsToFolder works the other way, converting recovered items into items of a target
 * folder, and two utilities report disk space and read a profiles.ini.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Text.Json;
using Beryl.Mail.DataFile;
using Beryl.Mail.MailApi;
using PdfSharpCore.Pdf;
using PdfSharpCore.Drawing;
using PdfSharpCore.Fonts;
using System.Threading.Tasks;
using System.Text;

namespace lanberia
{
    /// <summary>
    /// Command-line bridge for reading PST data files: folder and message listing,
    /// message details and attachment extraction.
    /// </summary>
    internal partial class Program
    {
        /// <summary>
        /// Converts recovered items into MAPI items and adds them to the target folder.
        /// Progress is reported on the first item, on every 50th item, or once more than 300 ms have passed.
        /// </summary>
        private static void AddItemsToFolder(DataFolder targetFolder, IEnumerable<AprEngine.Models.OutlookItem> items, string folderName, ref int processedItems, int totalItems, System.Diagnostics.Stopwatch sw, Action<string> reportProgress)
        {
            // Items are handled one at a time. processedItems is passed by ref, so the count
            // carries across successive calls for different folders. Any failure inside one item
            // is caught at the bottom of the loop body, and the loop moves on to the next item.
            foreach (var item in items)
            {
                // The count goes up before conversion is tried, so items that fail to convert
                // still advance the progress count.
                processedItems++;

                // Throttled streaming progress outputs
                if (processedItems == 1 || processedItems % 50 == 0 || sw.ElapsedMilliseconds > 300)
                {
                    // Restarting the watch makes the 300 ms test measure the time since the last
                    // report. For example, items 1, 50 and 100 always report, and item 73 also
                    // reports if it arrives more than 300 ms after the previous report.
                    sw.Restart();
                    reportProgress(folderName);
                }

                // The type tests run in this order: contact, calendar, task, note, journal. Any
                // other item, mail items included, falls through to the MIME branch at the end.
                try
                {
                    if (item is AprEngine.Models.ContactItem contact)
                    {
                        // The display name falls back from full name to subject to a fixed label.
                        // The other text fields become empty strings rather than null.
                        string displayName = contact.FullName ?? contact.Subject ?? "Recovered Contact";
                        string email = contact.EmailAddress ?? "";
                        string company = contact.Company ?? "";
                        string jobTitle = contact.JobTitle ?? "";

                        var apiContact = new MailApiContact(displayName, email, company, jobTitle);

                        // The telephone set is created only when at least one of the three numbers
                        // is present. Contacts without phones keep Telephones unset.
                        if (!string.IsNullOrEmpty(contact.BusinessPhone) || !string.IsNullOrEmpty(contact.MobilePhone) || !string.IsNullOrEmpty(contact.HomePhone))
                        {
                            apiContact.Telephones = new MailApiContactTelephonePropertySet
                            {
                                BusinessTelephoneNumber = contact.BusinessPhone,
                                MobileTelephoneNumber = contact.MobilePhone,
                                HomeTelephoneNumber = contact.HomePhone
                            };
                        }

                        // Only street, city and state decide whether a work address is created.
                        // Postal code and country are copied when it is created, but they cannot
                        // trigger it on their own.
                        if (!string.IsNullOrEmpty(contact.StreetAddress) || !string.IsNullOrEmpty(contact.City) || !string.IsNullOrEmpty(contact.State))
                        {
                            apiContact.PhysicalAddresses = new MailApiContactPhysicalAddressPropertySet();
                            apiContact.PhysicalAddresses.WorkAddress = new MailApiContactPhysicalAddress
                            {
                                Address = contact.StreetAddress,
                                City = contact.City,
                                StateOrProvince = contact.State,
                                PostalCode = contact.PostalCode,
                                Country = contact.Country
                            };
                        }

                        if (!string.IsNullOrEmpty(contact.Notes))
                        {
                            apiContact.Body = contact.Notes;
                        }

                        targetFolder.AddMapiMessageItem(apiContact);
                    }
                    else if (item is AprEngine.Models.CalendarItem calendar)
                    {
                        // DateTime.MinValue is treated as the missing marker. Start falls back
                        // first to the item time stamp and then to the current time.
                        var start = calendar.StartTime != DateTime.MinValue ? calendar.StartTime : item.DateTimeStamp != DateTime.MinValue ? item.DateTimeStamp : DateTime.Now;
                        // A missing end becomes one hour after the chosen start, so a 09:00 start
                        // gives a 10:00 end.
                        var end = calendar.EndTime != DateTime.MinValue ? calendar.EndTime : start.AddHours(1);

                        var apiCalendar = new MailApiCalendar(calendar.Location ?? "", calendar.Subject ?? "Recovered Appointment", calendar.Description ?? "", start, end);

                        if (!string.IsNullOrEmpty(calendar.Organizer))
                        {
                            // The organizer text becomes the display name. The address itself is a
                            // fixed placeholder, with SMTP as the address type.
                            apiCalendar.Organizer = new MailApiElectronicAddress(calendar.Organizer, "organizer@recovery.local", "SMTP");
                        }

                        targetFolder.AddMapiMessageItem(apiCalendar);
                    }
                    else if (item is AprEngine.Models.TaskItem task)
                    {
                        // Task dates are nullable here. A missing start becomes now, and a missing
                        // due date becomes one day from now, each read from the clock separately.
                        var start = task.StartDate ?? DateTime.Now;
                        var due = task.DueDate ?? DateTime.Now.AddDays(1);
                        var apiTask = new MailApiTask(task.Subject ?? "Recovered Task", task.Description ?? "", start, due);
                        apiTask.PercentComplete = task.PercentComplete;
                        targetFolder.AddMapiMessageItem(apiTask);
                    }
                    else if (item is AprEngine.Models.NoteItem note)
                    {
                        var apiNote = new MailApiNote(note.Subject ?? "Recovered Note", note.Content ?? "");
                        // The color text is parsed case-insensitively into NoteColor. If it is
                        // empty or does not parse, the note keeps whatever color MailApiNote
                        // starts with.
                        if (!string.IsNullOrEmpty(note.Color) && Enum.TryParse<NoteColor>(note.Color, true, out var noteColor))
                        {
                            apiNote.Color = noteColor;
                        }
                        targetFolder.AddMapiMessageItem(apiNote);
                    }
                    else if (item is AprEngine.Models.JournalItem journal)
                    {
                        // Unlike the calendar branch, a missing journal start goes straight to the
                        // current time, with no fallback to the item time stamp.
                        var start = journal.StartTime != DateTime.MinValue ? journal.StartTime : DateTime.Now;
                        // A duration of zero or less becomes 30 minutes. A 14:00 start with
                        // duration 0 ends at 14:30; with duration 45 it ends at 14:45.
                        var end = start.AddMinutes(journal.DurationMinutes > 0 ? journal.DurationMinutes : 30);
                        // When the entry type is null it defaults to "Phone call", and a null
                        // companies value becomes an empty string.
                        var apiJournal = new MapiJournal(journal.Subject ?? "Recovered Journal", journal.Description ?? "", journal.EntryType ?? "Phone call", journal.Companies ?? "");
                        apiJournal.StartTime = start;
                        apiJournal.EndTime = end;
                        targetFolder.AddMapiMessageItem(apiJournal);
                    }
                    else
                    {
                        // Mail item: build a MIME message and convert it to an Outlook message
                        var mailMsg = new Beryl.Mail.Mime.MailMessage();
                        // A blank or whitespace subject is replaced, and deleted items get a label
                        // of their own so they stand out in the rebuilt folder.
                        string subject = item.Subject;
                        if (string.IsNullOrWhiteSpace(subject))
                        {
                            subject = item.IsDeleted ? "[Recovered Deleted Message]" : "No Subject";
                        }
                        mailMsg.Subject = subject;

                        // The sender is a placeholder address unless the item is a MailItem with a
                        // non-blank From.
                        string fromAddr = "recovered@local";
                        if (item is AprEngine.Models.MailItem mailItem && !string.IsNullOrWhiteSpace(mailItem.From))
                        {
                            fromAddr = mailItem.From;
                        }

                        // If From does not parse as an address, the placeholder address is used
                        // with the original text as its display name, so the sender text is kept.
                        try { mailMsg.From = new Beryl.Mail.Mime.MailAddress(fromAddr); }
                        catch { mailMsg.From = new Beryl.Mail.Mime.MailAddress("recovered@local", fromAddr); }

                        // Only MailItem instances carry recipients and bodies. Other non-special
                        // items get only subject, sender, date and attachments.
                        if (item is AprEngine.Models.MailItem m)
                        {
                            if (!string.IsNullOrWhiteSpace(m.To))
                            {
                                foreach (var addr in m.To.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
                                {
                                    try { mailMsg.To.Add(addr.Trim()); } catch { mailMsg.To.Add(new Beryl.Mail.Mime.MailAddress("recovered@local", addr.Trim())); }
                                }
                            }
                            if (!string.IsNullOrWhiteSpace(m.Cc))
                            {
                                foreach (var addr in m.Cc.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
                                {
                                    try { mailMsg.CC.Add(addr.Trim()); } catch { mailMsg.CC.Add(new Beryl.Mail.Mime.MailAddress("recovered@local", addr.Trim())); }
                                }
                            }
                            if (!string.IsNullOrWhiteSpace(m.Bcc))
                            {
                                foreach (var addr in m.Bcc.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
                                {
                                    try { mailMsg.Bcc.Add(addr.Trim()); } catch { mailMsg.Bcc.Add(new Beryl.Mail.Mime.MailAddress("recovered@local", addr.Trim())); }
                                }
                            }

                            // The HTML body wins. The plain text body is used only when there is
                            // no HTML.
                            if (!string.IsNullOrEmpty(m.BodyHtml))
                                mailMsg.HtmlBody = m.BodyHtml;
                            else if (!string.IsNullOrEmpty(m.BodyText))
                                mailMsg.Body = m.BodyText;
                        }

                        // A missing time stamp gives the message the current time as its date.
                        mailMsg.Date = item.DateTimeStamp != DateTime.MinValue ? item.DateTimeStamp : DateTime.Now;

                        // Attach every attachment that carries data; unnamed ones get a generated file name
                        if (item.HasAttachments && item.Attachments != null)
                        {
                            // attIdx counts every attachment, skipped ones included, so generated
                            // names follow each attachment's position in the original list. An
                            // unnamed third attachment becomes Attachment_2.dat.
                            int attIdx = 0;
                            foreach (var att in item.Attachments)
                            {
                                // Attachments whose data is null or zero bytes long are skipped
                                // entirely.
                                if (att.Data != null && att.Data.Length > 0)
                                {
                                    string fileName = string.IsNullOrWhiteSpace(att.FileName) ? $"Attachment_{attIdx}.dat" : att.FileName;
                                    mailMsg.Attachments.Add(new Attachment(new MemoryStream(att.Data), fileName));
                                }
                                attIdx++;
                            }
                        }

                        // The conversion runs only after subject, addresses, body, date and
                        // attachments are all set on the MIME message.
                        var apiMessage = OutlookMessage.FromMailMessage(mailMsg);

                        // The RTF body is applied only when the MailItem has RTF and no HTML.
                        // Errors are swallowed, so the message keeps the body it got from the MIME
                        // conversion.
                        if (item is AprEngine.Models.MailItem mapiMail && !string.IsNullOrEmpty(mapiMail.BodyRtf) && string.IsNullOrEmpty(mapiMail.BodyHtml))
                        {
                            try { apiMessage.SetBodyRtf(mapiMail.BodyRtf, true); } catch { }
                        }

                        // Mail goes in through AddMessage, while the other item kinds above use
                        // AddMapiMessageItem.
                        targetFolder.AddMessage(apiMessage);
                    }
                }
                catch (Exception itemEx)
                {
                    // Report the failed item and continue with the next one
                    Console.Error.WriteLine($"[Item Conversion Warning] {itemEx.Message}");
                }
            }
        }

        /// <summary>
        /// UTILITY: Checks available free disk capacity on a given destination path drive.
        /// </summary>
        private static object CheckDiskSpace(string path)
        {
            // Failures come back as an object with only an error field, which is a different shape
            // from the success object.
            try
            {
                // A null or empty path measures the drive of the current working directory.
                if (string.IsNullOrEmpty(path)) path = Directory.GetCurrentDirectory();
                var fullPath = Path.GetFullPath(path);
                // The drive is taken from the root of the full path, so a relative path measures
                // the drive it resolves to.
                var driveInfo = new DriveInfo(Path.GetPathRoot(fullPath));
                // AvailableFreeSpace is the space usable by the current user, which can be less
                // than the drive's total free space when quotas apply.
                return new { success = true, availableBytes = driveInfo.AvailableFreeSpace, totalBytes = driveInfo.TotalSize, driveName = driveInfo.Name, path = fullPath };
            }
            catch (Exception ex)
            {
                return new { error = ex.Message };
            }
        }

        /// <summary>
        /// UTILITY: Discovers default Mozilla Thunderbird user profiles by parsing profiles.ini.
        /// </summary>
        private static object ListThunderbirdProfiles()
        {
            try
            {
                string root = "";
                // The profile root depends on the operating system: the roaming application data
                // folder on Windows, Library under the home folder on macOS, and a dotted folder
                // under home elsewhere.
                if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
                {
                    root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Thunderbird");
                }
                else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
                {
                    root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Thunderbird");
                }
                else
                {
                    root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".thunderbird");
                }

                string iniPath = Path.Combine(root, "profiles.ini");
                // If profiles.ini is missing under the chosen root, the dotted folder under home
                // is tried next. When neither file exists, the result is an empty profile list
                // rather than an error.
                if (!File.Exists(iniPath))
                {
                    string altRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".thunderbird");
                    string altIni = Path.Combine(altRoot, "profiles.ini");
                    if (File.Exists(altIni))
                    {
                        root = altRoot;
                        iniPath = altIni;
                    }
                    else
                    {
                        return new { profiles = new object[] { } };
                    }
                }

                var profiles = new List<object>();
                var lines = File.ReadAllLines(iniPath);
                // These three values hold the profile section currently being read. They are
                // flushed into the list when the next [Profile header starts, and once more after
                // the loop.
                string currentName = "";
                string currentPath = "";
                bool currentIsRelative = true;

                foreach (var line in lines)
                {
                    var trimmed = line.Trim();
                    // Only headers starting with "[Profile" flush and reset the state. Lines under
                    // any other header still reach the key tests below.
                    if (trimmed.StartsWith("[Profile"))
                    {
                        // A profile is kept only when both its name and its path are non-empty.
                        // Sections missing either key are dropped silently.
                        if (!string.IsNullOrEmpty(currentName) && !string.IsNullOrEmpty(currentPath))
                        {
                            profiles.Add(new
                            {
                                name = currentName,
                                path = currentIsRelative ? Path.Combine(root, currentPath) : currentPath
                            });
                        }
                        currentName = "";
                        currentPath = "";
                        currentIsRelative = true;
                    }
                    else if (trimmed.StartsWith("Name="))
                    {
                        // Substring(5) removes the five characters of "Name=", and the Path=
                        // branch below does the same. Surrounding spaces in the value are trimmed.
                        currentName = trimmed.Substring(5).Trim();
                    }
                    else if (trimmed.StartsWith("Path="))
                    {
                        currentPath = trimmed.Substring(5).Trim();
                    }
                    else if (trimmed.StartsWith("IsRelative="))
                    {
                        // Only the exact value "1" marks a path as relative, and any other value
                        // marks it absolute. A section with no IsRelative key keeps the default,
                        // relative.
                        currentIsRelative = trimmed.Substring(11).Trim() == "1";
                    }
                }

                // The last section has no following header to trigger its flush, so it is added
                // here.
                if (!string.IsNullOrEmpty(currentName) && !string.IsNullOrEmpty(currentPath))
                {
                    profiles.Add(new
                    {
                        name = currentName,
                        path = currentIsRelative ? Path.Combine(root, currentPath) : currentPath
                    });
                }

                return new { profiles };
            }
            catch (Exception ex)
            {
                return new { error = ex.Message };
            }
        }

        /// <summary>
        /// MAPI Folder Tree Traversal: Returns the recursive Folder structure with EntryID-based identification,
        /// so that folders can later be looked up with GetFolderById.
        /// </summary>
        static object ListFolders(string pstPath, bool isCorrupt)
        {
            // The whole folder tree is built in memory before anything is returned, unlike the
            // streaming variant below.
            using var pst = OpenPstSafely(pstPath, isCorrupt);
            var root = pst.RootFolder;
            return new { rootName = root.DisplayName, folders = GetSubFolders(root) };
        }

        /// <summary>
        /// STREAMING MAPI PROTOCOL: Emits folder metadata incrementally as NDJSON lines
        /// prefixed with PROGRESS_JSON: as each folder is visited.
        /// Each line includes the pst path, folder metadata, and a root flag.
        /// </summary>
        static object ListFoldersStreaming(string pstPath, bool isCorrupt)
        {
            using var pst = OpenPstSafely(pstPath, isCorrupt);
            var root = pst.RootFolder;

            // Emit root folder entry first
            var rootEntry = new {
                pstPath,
                folder = new {
                    name = Path.GetFileName(pstPath),
                    entryId = root.EntryIdString,
                    count = root.ContentCount,
                    parentId = "ROOT",
                    isRoot = true
                }
            };
            // The root row uses the PST file name instead of the root folder's display name, with
            // "ROOT" as its parent id, so the front end can attach it to the file it opened.
            Console.WriteLine("PROGRESS_JSON:" + JsonSerializer.Serialize(rootEntry));

            // Recursively emit each subfolder as it is discovered
            StreamSubFolders(pstPath, root, root.EntryIdString);

            // The returned object only signals completion, because every folder row has already
            // been written.
            return new { success = true, pstPath };
        }

        /// <summary>
        /// Recursive helper for streaming: emits sub-folder metadata as PROGRESS_JSON lines
        /// as each folder is visited.
        /// </summary>
        static void StreamSubFolders(string pstPath, DataFolder folder, string parentId)
        {
            // The walk is depth-first pre-order: each folder's row is written before its
            // children's, so a parent's row always comes before any row that names it as parentId.
            // There is no exception handling here, so a failure ends the stream part-way.
            foreach (var sub in folder.GetSubFolders())
            {
                var entry = new {
                    pstPath,
                    folder = new {
                        name = sub.DisplayName,
                        entryId = sub.EntryIdString,
                        count = sub.ContentCount,
                        parentId,
                        isRoot = false
                    }
                };
                Console.WriteLine("PROGRESS_JSON:" + JsonSerializer.Serialize(entry));
                // A child's own entry id becomes the parentId of its subfolders.
                StreamSubFolders(pstPath, sub, sub.EntryIdString);
            }
        }

        static List<object> GetSubFolders(DataFolder folder)
        {
            // This method never throws. If one child fails, that child and its whole subtree are
            // left out; if enumeration fails part-way, the children gathered so far are returned.
            var list = new List<object>();
            try
            {
                var children = folder.GetSubFolders();
                if (children != null)
                {
                    foreach (var sub in children)
                    {
                        try
                        {
                            // children is filled by a recursive call that catches its own errors,
                            // so only a failure reading this folder's fields can drop its entry.
                            list.Add(new {
                                name = sub.DisplayName ?? "Unnamed Folder",
                                entryId = sub.EntryIdString,
                                count = sub.ContentCount,
                                children = GetSubFolders(sub)
                            });
                        }
                        catch { }
                    }
                }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// MAPI Message List Extraction utilizing EntryID-based folder lookup.
        /// PAGINATION: Supports skip/take for chunked streaming of thousands of messages in large PST.
        /// PROGRESS: Emits PROGRESS_JSON:{...} metadata lines for progressive frontend rendering.
        /// </summary>
        static object ListMessages(string pstPath, string folderEntryId, bool isCorrupt, int skip = 0, int take = 0)
        {
            using var pst = OpenPstSafely(pstPath, isCorrupt);

            // A folder name is also accepted in place of an entry id, through FindFolder's
            // fallback search.
            var folder = FindFolder(pst, folderEntryId);

            // An unknown folder returns success with a count of zero, not an error.
            if (folder == null) return new { success = true, count = 0 };

            var iterator = folder.GetContents();
            // Paging applies only when take is positive, and skip is ignored when take is zero.
            // With skip 100 and take 50, items 101 to 150 are written; with skip 100 and take 0,
            // every item is written.
            if (take > 0)
            {
                iterator = iterator.Skip(skip).Take(take);
            }

            int emittedCount = 0;
            // Each message row is written as soon as it is read, so the front end can render rows
            // before the call returns.
            foreach (var m in iterator)
            {
                EmitMessageLine(m);
                emittedCount++;
            }

            // count is the number of rows written by this call, not the total in the folder.
            return new { success = true, count = emittedCount };
        }

        /// <summary>
        /// Finds a folder by entry id, else by display name or entry id anywhere in the tree; null when none matches.
        /// </summary>
        static DataFolder FindFolder(OutlookDataFile pst, string folderEntryId)
        {
            // Always use GetFolderById first as it is reliable
            var folder = pst.GetFolderById(folderEntryId);

            // Fallback: search by display name or entry ID if the lookup failed
            if (folder == null && !string.IsNullOrWhiteSpace(folderEntryId))
            {
                // The fallback walks every folder in the tree and returns the first whose display
                // name or EntryId matches case-insensitively. When two folders share a name, the
                // one met first in enumeration wins.
                folder = pst.RootFolder.EnumerateFolders(true).FirstOrDefault(f =>
                    string.Equals(f.DisplayName, folderEntryId, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(f.EntryId, folderEntryId, StringComparison.OrdinalIgnoreCase));
            }

            // Null means nothing matched, including the case where the id is blank and the lookup
            // by id found nothing.
            return folder;
        }

        /// <summary>
        /// Writes one listed message as the PROGRESS_JSON "message" line that the front end renders.
        /// </summary>
        static void EmitMessageLine(OutlookMessage m)
        {
            // Check deleted flags: the deletion time (PR_DELETED_ON) or the MSGSTATUS_DELMARKED bit
            // of PR_MSG_STATUS
            bool isDeleted = false;
            // The deletion-time property marks the message deleted only when it holds a date
            // value.
            if (m.Properties.ContainsKey(0x668F0040u)) isDeleted = m.Properties[0x668F0040u].GetDateTime() != null;
            if (!isDeleted && m.Properties.ContainsKey(0x0E170003u))
            {
                // The status flags are read only when the deletion time has not already marked the
                // message. Any value with bit 8 set counts as deleted, so 0x0C counts and 0x04
                // does not.
                long flags = m.Properties[0x0E170003u].GetLong();
                isDeleted = (flags & 8L) != 0;
            }

            // First available of delivery, client submit, creation and last modification time
            DateTime actualDelivery = DateTime.MinValue;
            // The tags are tried in the listed order, and the first non-MinValue date wins. A
            // property that is present but null leaves MinValue and the search continues. If none
            // of the four is found, MinValue is sent.
            uint[] dateTags = { 0x0E060040u, 0x00390040u, 0x30070040u, 0x30080040u };
            foreach (var dt in dateTags)
            {
                if (m.Properties.ContainsKey(dt))
                {
                    var val = m.Properties[dt].GetDateTime();
                    actualDelivery = val ?? DateTime.MinValue;
                    if (actualDelivery != DateTime.MinValue) break;
                }
            }

            // Prefer the subject and sender name properties when present
            string subjectVal = m.Subject;
            // Both values start from the message's own properties and are then overwritten by the
            // raw properties when present. If a read throws, the value assigned before the failure
            // is kept.
            string senderVal = m.SenderRepresentativeName;
            try
            {
                // Each property is looked up under two tags. The first tag that is present wins,
                // and the second is used only when the first is absent.
                if (m.Properties.ContainsKey(0x0037001Fu)) // PR_SUBJECT
                {
                    subjectVal = m.Properties[0x0037001Fu].GetString();
                }
                else if (m.Properties.ContainsKey(0x0037001Eu)) // PR_SUBJECT
                {
                    subjectVal = m.Properties[0x0037001Eu].GetString();
                }

                if (m.Properties.ContainsKey(0x0C1A001Fu)) // PR_SENDER_NAME
                {
                    senderVal = m.Properties[0x0C1A001Fu].GetString();
                }
                else if (m.Properties.ContainsKey(0x0C1A001Eu)) // PR_SENDER_NAME
                {
                    senderVal = m.Properties[0x0C1A001Eu].GetString();
                }
            }
            catch { }

            // Clean leading binary control noise characters if any slipped through
            if (!string.IsNullOrEmpty(subjectVal))
            {
                // Only leading bytes 1 to 4 and spaces are removed, so "\x01\x02 Invoice" becomes
                // "Invoice". The same characters inside the text are kept.
                subjectVal = subjectVal.TrimStart('\x01', '\x02', '\x03', '\x04', ' ');
            }

            // ListMessages and SearchMessages both write this shape, so the front end parses one
            // row format.
            var metadata = new
            {
                type = "message",
                message = new
                {
                    subject = subjectVal,
                    sender = senderVal,
                    id = m.EntryIdString,
                    isDeleted = isDeleted,
                    deliveryTime = actualDelivery,
                    messageClass = m.MessageClass
                }
            };

            // Stream progress NDJSON line incrementally to stdout pipe
            Console.WriteLine("PROGRESS_JSON:" + JsonSerializer.Serialize(metadata));
        }

        /// <summary>
        /// SEARCH: Streams each message whose subject, sender, recipients or body holds the query (case-insensitive)
        /// as the same PROGRESS_JSON "message" line that ListMessages writes. A named folder limits the search to it.
        /// </summary>
        static object SearchMessages(string pstPath, string folderName, string query, bool isCorrupt)
        {
            // A blank query is rejected before the file is opened.
            if (string.IsNullOrWhiteSpace(query)) return new { error = "Search query is empty" };
            using var pst = OpenPstSafely(pstPath, isCorrupt);

            // The root folder is prepended to the recursive enumeration so that its own items are
            // searched as well.
            IEnumerable<DataFolder> folders = pst.RootFolder.EnumerateFolders(true).Prepend(pst.RootFolder);
            // The folder can be given by entry id or by display name through FindFolder. An
            // unmatched folder returns a count of zero rather than an error.
            if (!string.IsNullOrWhiteSpace(folderName))
            {
                var folder = FindFolder(pst, folderName);
                if (folder == null) return new { success = true, count = 0 };
                folders = new[] { folder };
            }

            int emittedCount = 0;
            foreach (var folder in folders)
            {
                foreach (var m in folder.GetContents())
                {
                    // Every message is fully extracted to reach its recipients and body, so search
                    // cost grows with message size, not just message count.
                    var full = pst.ExtractMessage(m);
                    string[] fields = { full.Subject, full.SenderName, full.SenderEmailAddress, full.DisplayTo, full.DisplayCc, full.Body };
                    // Null fields are skipped and the query is trimmed for each comparison. A
                    // query of " invoice " matches a subject of "Invoice 42".
                    if (fields.Any(f => f != null && f.Contains(query.Trim(), StringComparison.OrdinalIgnoreCase)))
                    {
                        // The row is written from the listing entry, not the extracted copy, so it
                        // matches what ListMessages would write for the same message.
                        EmitMessageLine(m);
                        emittedCount++;
                    }
                }
            }

            return new { success = true, count = emittedCount };
        }

        /// <summary>
        /// PORTABLE BODY EXTRACTION: Returns Sender, To, Subject, Body and HTML along with attachment metadata.
        /// INLINE CID RESOLUTION: Resolves cid: inline image references in HTML.
        /// CHARSET NORMALIZATION: Rewrites the charset in HTML <meta> tags to utf-8 to ensure accurate UI text display.
        /// </summary>
        static object GetMessage(string pstPath, string entryId, bool isCorrupt)
        {
            using var pst = OpenPstSafely(pstPath, isCorrupt);
            var msg = pst.ExtractMessage(entryId);

            string bodyHtml = msg.BodyHtml;
            // Inline image replacement happens only when the message has an HTML body.
            if (!string.IsNullOrEmpty(bodyHtml))
            {
                foreach (var att in msg.Attachments)
                {
                    // The content id is read from either of two property tags, preferring the
                    // first, and stays null when neither is present.
                    string contentId = att.Properties.ContainsKey(0x3712001Fu) ? att.Properties[0x3712001Fu].GetString() :
                                       att.Properties.ContainsKey(0x3712001Eu) ? att.Properties[0x3712001Eu].GetString() : null;

                    // Only attachments whose content id appears right after "cid:" in the HTML are
                    // embedded.
                    if (contentId != null && bodyHtml.Contains("cid:" + contentId))
                    {
                        using var ms = new MemoryStream();
                        // The whole attachment is buffered in memory and base64-encoded, which
                        // makes the text about a third larger than the data.
                        att.Save(ms);
                        var bytes = ms.ToArray();
                        var base64 = Convert.ToBase64String(bytes);
                        // The type defaults to image/png unless the attachment carries the single
                        // type tag read here.
                        string contentType = "image/png";
                        if (att.Properties.ContainsKey(0x370E001Fu)) contentType = att.Properties[0x370E001Fu].GetString();

                        // Replace swaps every occurrence, so each "cid:logo1" reference becomes a
                        // data:image/png;base64,... URI.
                        bodyHtml = bodyHtml.Replace("cid:" + contentId, $"data:{contentType};base64,{base64}");
                    }
                }
            }

            // Prefer the PR_SUBJECT property when present
            string resolvedSubject = msg.Subject;
            try
            {
                if (msg.Properties.ContainsKey(0x0037001Fu))
                {
                    resolvedSubject = msg.Properties[0x0037001Fu].GetString();
                }
                else if (msg.Properties.ContainsKey(0x0037001Eu))
                {
                    resolvedSubject = msg.Properties[0x0037001Eu].GetString();
                }
            }
            catch { }

            // This is the same leading-character trim that EmitMessageLine applies, so the list
            // and detail views show the same subject.
            if (!string.IsNullOrEmpty(resolvedSubject))
            {
                resolvedSubject = resolvedSubject.TrimStart('\x01', '\x02', '\x03', '\x04', ' ');
            }

            // MAPI OBJECT RESOLUTION: Unpack contact, calendar, and custom objects based on message class
            string messageClass = msg.MessageClass;
            // This stays null for any other message class, for a conversion that throws, or for a
            // converted item of an unexpected type.
            object resolvedMapiItem = null;
            // The class is compared by exact equality, so a class that only starts with one of
            // these names gets no resolved item.
            if (messageClass == "IPM.Contact")
            {
                try
                {
                    var converted = msg.ToMapiMessageItem();
                    if (converted is MailApiContact apiContact)
                    {
                        // The phone number falls back in order: primary, mobile, business, then
                        // home.
                        string phone = apiContact.Telephones?.PrimaryTelephoneNumber;
                        if (string.IsNullOrEmpty(phone)) phone = apiContact.Telephones?.MobileTelephoneNumber;
                        if (string.IsNullOrEmpty(phone)) phone = apiContact.Telephones?.BusinessTelephoneNumber;
                        if (string.IsNullOrEmpty(phone)) phone = apiContact.Telephones?.HomeTelephoneNumber;

                        // The address falls back in order: work, home, then other. Only the street
                        // line is returned.
                        string address = apiContact.PhysicalAddresses?.WorkAddress?.Address;
                        if (string.IsNullOrEmpty(address)) address = apiContact.PhysicalAddresses?.HomeAddress?.Address;
                        if (string.IsNullOrEmpty(address)) address = apiContact.PhysicalAddresses?.OtherAddress?.Address;

                        resolvedMapiItem = new
                        {
                            fullName = apiContact.NameInfo?.DisplayName,
                            company = apiContact.ProfessionalInfo?.CompanyName,
                            jobTitle = apiContact.ProfessionalInfo?.Title,
                            phone = phone,
                            email = apiContact.ElectronicAddresses?.Email1?.EmailAddress,
                            address = address
                        };
                    }
                }
                catch { }
            }
            else if (messageClass == "IPM.Appointment")
            {
                try
                {
                    // Each branch converts the message and keeps the result only if it is the
                    // expected API type.
                    var converted = msg.ToMapiMessageItem();
                    if (converted is MailApiCalendar cal)
                    {
                        resolvedMapiItem = new
                        {
                            location = cal.Location,
                            startTime = cal.StartDate,
                            endTime = cal.EndDate,
                            isAllDay = cal.IsAllDay,
                            description = cal.Body
                        };
                    }
                }
                catch { }
            }
            else if (messageClass == "IPM.Task")
            {
                try
                {
                    var converted = msg.ToMapiMessageItem();
                    if (converted is MailApiTask task)
                    {
                        resolvedMapiItem = new
                        {
                            startDate = task.StartDate,
                            dueDate = task.DueDate,
                            percentComplete = task.PercentComplete,
                            status = task.Status.ToString(),
                            companies = task.Companies
                        };
                    }
                }
                catch { }
            }
            else if (messageClass == "IPM.Activity")
            {
                try
                {
                    var converted = msg.ToMapiMessageItem();
                    if (converted is MapiJournal journal)
                    {
                        resolvedMapiItem = new
                        {
                            startTime = journal.StartTime,
                            endTime = journal.EndTime,
                            companies = journal.Companies
                        };
                    }
                }
                catch { }
            }
            else if (messageClass == "IPM.StickyNote")
            {
                try
                {
                    var converted = msg.ToMapiMessageItem();
                    if (converted is MailApiNote note)
                    {
                        resolvedMapiItem = new
                        {
                            color = note.Color.ToString(),
                            width = note.Width,
                            height = note.Height
                        };
                    }
                }
                catch { }
            }

            var attachments = new List<object>();
            // The duplicate key is name plus size, compared case-insensitively. Two "logo.png"
            // attachments of 512 bytes each are listed once, under the index of the first.
            var seenAttachments = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < msg.Attachments.Count; i++)
            {
                var a = msg.Attachments[i];
                var safeContentId = a.Properties.ContainsKey(0x3712001Fu) ? a.Properties[0x3712001Fu].GetString() :
                                     a.Properties.ContainsKey(0x3712001Eu) ? a.Properties[0x3712001Eu].GetString() : null;

                // An attachment counts as inline when the HTML holds a data: URI and no longer
                // contains this attachment's cid reference, which is true after the replacement
                // above. An attachment whose content id was never referenced also counts as inline
                // whenever any data: URI is present.
                bool isInline = !string.IsNullOrEmpty(bodyHtml) && !string.IsNullOrEmpty(safeContentId) &&
                                bodyHtml.Contains("data:") && !bodyHtml.Contains("cid:" + safeContentId);

                if (!isInline)
                {
                    // The name falls back from display name to file name to a fixed label.
                    var name = a.DisplayName ?? a.FileName ?? "Attachment";
                    // The size is the attachment's data length, or 0 when there is no data.
                    var size = a.Data?.Length ?? 0;
                    var uniqueKey = $"{name}_{size}";

                    if (seenAttachments.Add(uniqueKey))
                    {
                        // index is the position in msg.Attachments, which is the index
                        // SaveAttachment and PreviewAttachment expect. Skipped inline and
                        // duplicate entries leave gaps in the numbering.
                        attachments.Add(new
                        {
                            name = name,
                            index = i,
                            size = size
                        });
                    }
                }
            }

            string plainTextBody = msg.Body;

            // UTF-8 CHARSET NORMALIZATION:
            // Replaces the <meta charset> value with UTF-8 so UI browsers decode correctly,
            // or wraps a plain text body in a UTF-8 HTML document.
            if (!string.IsNullOrEmpty(bodyHtml))
            {
                // The pattern captures the meta tag up to "charset=" with an optional quote, then
                // the charset token, then the rest of the tag, and swaps only the token. For
                // example, <meta charset="windows-1252"> becomes <meta charset="utf-8">, and
                // content="text/html; charset=iso-8859-1" becomes charset=utf-8.
                bodyHtml = System.Text.RegularExpressions.Regex.Replace(
                    bodyHtml,
                    @"(<meta[^>]*?charset\s*=\s*[""']?)([a-zA-Z0-9_\-]+)([^>]*?>)",
                    "${1}utf-8$3",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase
                );
            }
            else if (!string.IsNullOrEmpty(plainTextBody))
            {
                // The text is HTML-encoded so characters such as < and & show as text. The
                // pre-wrap style keeps the original line breaks.
                bodyHtml = "<html><head><meta charset=\"utf-8\"></head><body style=\"font-family:sans-serif;white-space:pre-wrap;\">" + System.Net.WebUtility.HtmlEncode(plainTextBody) + "</body></html>";
            }

            // When there is no text body, a plain text version is derived from the HTML, using the
            // HTML after cid replacement.
            if (string.IsNullOrEmpty(plainTextBody) && !string.IsNullOrEmpty(bodyHtml))
            {
                try
                {
                    // Style and script blocks are removed before the tags, because stripping the
                    // tags alone would leave their contents as text.
                    string textPart = System.Text.RegularExpressions.Regex.Replace(bodyHtml, @"<style[^>]*>[\s\S]*?</style>", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    textPart = System.Text.RegularExpressions.Regex.Replace(textPart, @"<script[^>]*>[\s\S]*?</script>", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    // Each tag is replaced with a space so adjacent words do not merge.
                    // "<p>Hi</p><p>there</p>" becomes " Hi  there " and then "Hi  there" after
                    // decoding and trimming.
                    textPart = System.Text.RegularExpressions.Regex.Replace(textPart, @"<[^>]+>", " ");
                    plainTextBody = System.Net.WebUtility.HtmlDecode(textPart).Trim();
                }
                catch { }
            }

            // The sender prefers the email address and falls back to the display name.
            return new
            {
                subject = resolvedSubject,
                sender = msg.SenderEmailAddress ?? msg.SenderName,
                to = msg.DisplayTo,
                body = plainTextBody,
                bodyHtml = bodyHtml,
                deliveryTime = msg.DeliveryTime,
                messageClass = messageClass,
                mapiItem = resolvedMapiItem,
                attachments = attachments
            };
        }

        /// <summary>
        /// SAVE ATTACHMENT: Writes the data of a message attachment to the given path.
        /// </summary>
        static object SaveAttachment(string pstPath, string entryId, int index, string savePath, bool isCorrupt)
        {
            try
            {
                using var pst = OpenPstSafely(pstPath, isCorrupt);
                var msg = pst.ExtractMessage(entryId);
                // The index is checked against the same attachment list GetMessage numbers. An
                // out-of-range index returns an error object instead of throwing.
                if (index >= 0 && index < msg.Attachments.Count)
                {
                    var att = msg.Attachments[index];
                    // Write failures, such as an unwritable path, are caught below and returned as
                    // an error message.
                    att.Save(savePath);
                    return new { success = true, path = savePath };
                }
                return new { error = "Attachment index out of range" };
            }
            catch (Exception ex)
            {
                return new { error = ex.Message };
            }
        }

        /// <summary>
        /// PREVIEW ATTACHMENT: Extracts, resolves MIME types, and outputs the attachment data encoded in base64.
        /// </summary>
        static object PreviewAttachment(string pstPath, string entryId, int index, bool isCorrupt)
        {
            try
            {
                using var pst = OpenPstSafely(pstPath, isCorrupt);
                var msg = pst.ExtractMessage(entryId);
                if (index >= 0 && index < msg.Attachments.Count)
                {
                    var att = msg.Attachments[index];
                    // The whole attachment is buffered in memory before being base64-encoded.
                    using var ms = new MemoryStream();
                    att.Save(ms);
                    var bytes = ms.ToArray();
                    var base64 = Convert.ToBase64String(bytes);
                    // The extension is taken from the display name, or the file name when that is
                    // null, then lowercased with the dot removed, so "Scan.JPG" gives "jpg".
                    var ext = Path.GetExtension(att.DisplayName ?? att.FileName).ToLower().Replace(".", "");

                    // Any extension not listed here is sent as application/octet-stream.
                    string mime = ext switch
                    {
                        "png" => "image/png",
                        "jpg" or "jpeg" => "image/jpeg",
                        "gif" => "image/gif",
                        "pdf" => "application/pdf",
                        "txt" => "text/plain",
                        "mp4" => "video/mp4",
                        "mp3" => "audio/mpeg",
                        _ => "application/octet-stream"
                    };

                    // The name returned follows the same fallback order used to find the
                    // extension.
                    return new { success = true, data = base64, mime = mime, name = att.DisplayName ?? att.FileName };
                }
                return new { error = "Attachment index out of range" };
            }
            catch (Exception ex)
            {
                return new { error = ex.Message };
            }
        }
    }
}
