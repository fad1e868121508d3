/*
 * Exercises export-pst, which writes a data file's items in the format named by folderName under
 * savePath, with the options passed as JSON in query. Each test exports into a fresh temp
 * directory and then loads the output with a library for that format: MimeKit, MsgKit, Ical.Net or
 * the vCard reader. PST output is instead re-listed through list-folders so its tree can be
 * compared. SecondFile builds a second data file whose entry ids differ from the sample's,
 * optionally with one large extra message, for the split, two-file and duplicate tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using FolkerKinzel.VCards;
using MimeKit;
using Xunit;

namespace lanberia.Tests
{
    public class ExportTests
    {
        /// <summary>
        /// folderName carries the output format and the filter object becomes JSON text in query.
        /// pst defaults to the sample file.
        /// </summary>
        private static Session Export(string format, string dest, object filters, string pst = null)
            => Backend.Run(new { command = "export-pst", pstPath = pst ?? Backend.Sample, folderName = format, query = JsonSerializer.Serialize(filters), savePath = dest });

        /// <summary>
        /// The search goes into all subdirectories, because exports with preserveFolderStructure
        /// nest their files.
        /// </summary>
        private static string[] Files(string dir, string pattern = "*") => Directory.GetFiles(dir, pattern, SearchOption.AllDirectories);

        /// <summary>
        /// Returns the single match, failing the test if there are none or several.
        /// </summary>
        private static string Only(string dir, string pattern) => Assert.Single(Files(dir, pattern));

        /// <summary>A copy of sample.pst with every entry id reversed, so the two files share none; with big, a first mail in "Top of Outlook data file" with a 900 KB attachment and a body line starting with "From ".</summary>
        private static string SecondFile(bool big = false)
        {
            string path = Path.Combine(Backend.TempDir(), "second.pst");
            // The data file is read as text and every quoted 32-character uppercase hex string is
            // reversed. For example, an id starting 01 ends with 10 in the copy. Everything else,
            // folder names included, stays the same.
            string text = Regex.Replace(File.ReadAllText(Backend.Sample), "\"([0-9A-F]{32})\"", m => "\"" + new string(m.Groups[1].Value.Reverse().ToArray()) + "\"");
            if (big)
            {
                // Random(1) is seeded, so these 900,000 bytes are the same on every run. That size
                // alone nearly fills the 1 MB split limit used below.
                var data = new byte[900_000];
                new Random(1).NextBytes(data);
                // Appends one more JSON line. Its folder field is the top folder's reversed id, to
                // match the reversed ids above. Its body has a line beginning with "From ", for
                // the mbox escaping check.
                text += JsonSerializer.Serialize(new
                {
                    message = "B16B16B16B16B16B16B16B16B16B16B1",
                    folder = new string(Backend.IdOf("Top of Outlook data file").Reverse().ToArray()),
                    props = new Dictionary<string, string> { ["001A001F"] = "IPM.Note", ["0037001F"] = "Big file", ["1000001F"] = "Hello\nFrom here on, data." },
                    recipients = new object[0],
                    attachments = new[] { new { props = new Dictionary<string, string> { ["3707001F"] = "big.bin" }, data = Convert.ToBase64String(data) } }
                }) + "\n";
            }
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Returns the subjects of every matching file in the tree, sorted so the result does not
        /// depend on file order.
        /// </summary>
        private static List<string> Subjects(string dir, string pattern)
            => Files(dir, pattern).Select(f => MimeMessage.Load(f).Subject).OrderBy(s => s).ToList();

        /// <summary>
        /// The ten items of the sample file, listed in the sorted order Subjects produces.
        /// </summary>
        private static readonly string[] AllSubjects = { "Budget review", "Call the bank", "John Smith", "Old newsletter", "Phone call with Contoso", "Prepare slides", "Project kickoff", "Quarterly report", "Re: Quarterly report", "Team lunch" };

        [Fact]
        public void EmlExportWritesOneMessageFilePerItemUnderTheFolderTree()
        {
            var dest = Backend.TempDir();
            // preserveFolderStructure nests the files under Unnamed_Folder and then the data
            // file's folder path.
            Assert.True(Export("EML", dest, new { preserveFolderStructure = true }).Reply.GetProperty("success").GetBoolean());
            Assert.Equal(AllSubjects, Subjects(dest, "*.eml"));

            var budget = MimeMessage.Load(Only(Path.Combine(dest, "Unnamed_Folder", "Top of Outlook data file", "Inbox", "Projects"), "*.eml"));
            Assert.Equal("dave@example.com", budget.From.Mailboxes.Single().Address);
            Assert.Equal(("Bob Lane", "bob@example.com"), budget.To.Mailboxes.Select(m => (m.Name, m.Address)).Single());
            Assert.Equal(("Erin Fox", "erin@example.com"), budget.Cc.Mailboxes.Select(m => (m.Name, m.Address)).Single());
            Assert.Equal(new DateTimeOffset(2024, 3, 6, 14, 15, 0, TimeSpan.Zero), budget.Date);
            // File names are the subject, an underscore, then a suffix, which is why the pattern
            // ends in _*.
            var report = MimeMessage.Load(Only(dest, "Quarterly report_*.eml"));
            var att = (MimePart)report.Attachments.Single();
            Assert.Equal("report.txt", att.FileName);
            Assert.Contains("Revenue: 120", new StreamReader(att.Content.Open()).ReadToEnd());
        }

        [Fact]
        public void MsgExportWritesOutlookFilesThatConvertBackToTheMessage()
        {
            var dest = Backend.TempDir();
            Export("MSG", dest, new { });
            // One .msg is written per item, ten in all, whatever each item's class.
            Assert.Equal(10, Files(dest, "*.msg").Length);
            using var msg = File.OpenRead(Only(dest, "Budget review_*.msg"));
            var eml = new MemoryStream();
            // MsgKit turns the .msg back into MIME so MimeKit can check its fields.
            MsgKit.Converter.ConvertMsgToEml(msg, eml);
            eml.Position = 0;
            var mime = MimeMessage.Load(eml);
            Assert.Equal("Budget review", mime.Subject);
            Assert.Equal("dave@example.com", mime.From.Mailboxes.Single().Address);
            Assert.Equal("erin@example.com", mime.Cc.Mailboxes.Single().Address);
            Assert.Contains("Keyword: pineapple.", mime.TextBody);

            using var lunch = File.OpenRead(Only(dest, "Team lunch_*.msg"));
            eml = new MemoryStream();
            MsgKit.Converter.ConvertMsgToEml(lunch, eml);
            eml.Position = 0;
            // In the .msg, the HTML body keeps its cid: reference to the inline image, unlike the
            // HTML export below.
            Assert.Contains("cid:logo@sample", MimeMessage.Load(eml).HtmlBody);
        }

        [Fact]
        public void EmlxExportWritesTheByteCountTheMessageAndItsPropertyList()
        {
            var dest = Backend.TempDir();
            Export("EMLX", dest, new { });
            var bytes = File.ReadAllBytes(Only(dest, "Quarterly report_*.emlx"));
            // The .emlx layout read here is: an ASCII byte count and a newline, then the message
            // of that many bytes, then an XML property list to the end of the file.
            int newline = Array.IndexOf(bytes, (byte)'\n');
            int count = int.Parse(Encoding.ASCII.GetString(bytes, 0, newline));
            // For example, a first line of 1234 means the MIME message is the 1234 bytes after the
            // newline, and the plist starts right after them.
            var mime = MimeMessage.Load(new MemoryStream(bytes, newline + 1, count));
            Assert.Equal("Quarterly report", mime.Subject);
            Assert.Equal("report.txt", mime.Attachments.Single().ContentDisposition.FileName);
            string plist = Encoding.UTF8.GetString(bytes, newline + 1 + count, bytes.Length - newline - 1 - count);
            Assert.StartsWith("<?xml", plist);
            Assert.Contains("<string>Quarterly report</string>", plist);
        }

        [Fact]
        public void HtmlExportEmbedsTheInlineImageAndSavesAttachmentsBeside()
        {
            var dest = Backend.TempDir();
            Export("HTML", dest, new { });
            string lunch = Only(dest, "Team lunch_*.html");
            string html = File.ReadAllText(lunch);
            Assert.DoesNotContain("cid:", html);
            Assert.Contains("src=\"data:image/png;base64,iVBORw0KGgo", html);
            // Attachments go in a folder named after the HTML file without its extension plus
            // _Attachments. So a Team lunch_*.html file gets a Team lunch_*_Attachments/logo.png
            // beside it.
            Assert.True(File.Exists(Path.Combine(Path.ChangeExtension(lunch, null) + "_Attachments", "logo.png")));
            // A plain-text body is wrapped in pre in the HTML output.
            Assert.Contains("<pre>Hello Bob,", File.ReadAllText(Only(dest, "Quarterly report_*.html")));
        }

        [Fact]
        public void TxtExportWritesTheBodyAndAttachmentsOnlyModeWritesOnlyAttachments()
        {
            var dest = Backend.TempDir();
            Export("TXT", dest, new { });
            string report = Only(dest, "Quarterly report_*.txt");
            Assert.Equal("Hello Bob,\nthe quarterly figures are attached.\nRegards, Alice", File.ReadAllText(report));
            // The TXT export follows the same _Attachments folder rule as HTML.
            Assert.Equal("Revenue: 120\nCosts: 80\n", File.ReadAllText(Path.Combine(Path.ChangeExtension(report, null) + "_Attachments", "report.txt")));
            Assert.Contains("Location: Room 4", File.ReadAllText(Only(dest, "Project kickoff_*.txt")));

            var only = Backend.TempDir();
            // With exportOnlyAttachments, no .txt files are written at all, only the sample's two
            // attachments.
            Export("TXT", only, new { exportOnlyAttachments = true });
            Assert.Equal(new[] { "logo.png", "report.txt" }, Files(only).Select(Path.GetFileName).OrderBy(n => n));
        }

        [Fact]
        public void CsvExportWritesTheHeaderARowPerMessageAndTheAttachments()
        {
            var dest = Backend.TempDir();
            Export("CSV", dest, new { });
            // Every item goes into one Combined_Export.csv.
            var lines = File.ReadAllLines(Path.Combine(dest, "Combined_Export.csv"));
            Assert.Equal("Type,Sender,Recipient,Subject,Date,Timezone,HasAttachments", lines[0]);
            // There is one header line plus ten rows, one per item.
            Assert.Equal(11, lines.Length);
            // Every field is quoted. The date is written as yyyy-MM-dd HH:mm:ss, with the timezone
            // in its own column.
            Assert.Contains("\"IPM.Note\",\"alice@example.com\",\"Bob Lane\",\"Quarterly report\",\"2024-03-01 09:30:00\",\"UTC\",\"True\"", lines);
            Assert.Equal(new[] { "logo.png", "report.txt" }, Files(Path.Combine(dest, "Combined_Export_Attachments")).Select(Path.GetFileName).OrderBy(n => n));
        }

        private static List<MimeMessage> ReadMbox(string path)
        {
            using var stream = File.OpenRead(path);
            // MimeFormat.Mbox makes the parser cut the stream at its From lines, giving one
            // message per call until the end.
            var parser = new MimeParser(stream, MimeFormat.Mbox);
            var list = new List<MimeMessage>();
            while (!parser.IsEndOfStream) list.Add(parser.ParseMessage());
            return list;
        }

        [Fact]
        public void MboxExportWritesEveryMessageAfterAFromLineAndSplitsIntoNumberedParts()
        {
            var dest = Backend.TempDir();
            Export("MBOX", dest, new { });
            string path = Path.Combine(dest, "Combined_Export.mbox");
            // There are ten From lines, one per message; escaped body lines begin with >From and
            // are not counted.
            Assert.Equal(10, File.ReadAllLines(path).Count(l => l.StartsWith("From ")));
            Assert.Equal(AllSubjects, ReadMbox(path).Select(m => m.Subject).OrderBy(s => s));

            var split = Backend.TempDir();
            // The split is 1 MB, on the second file with the big message. That message fills the
            // first part, so the other ten items go into Combined_Export_1.mbox.
            Export("MBOX", split, new { splitPstMbox = true, splitSize = "1", splitUnit = "MB" }, SecondFile(big: true));
            Assert.Equal(2, Files(split).Length);
            var first = ReadMbox(Path.Combine(split, "Combined_Export.mbox"));
            Assert.Equal("Big file", Assert.Single(first).Subject);
            // The body line beginning with "From " is written as >From so a reader does not take
            // it for a new message.
            Assert.Contains("\n>From here on, data.", File.ReadAllText(Path.Combine(split, "Combined_Export.mbox")));
            Assert.Equal(10, ReadMbox(Path.Combine(split, "Combined_Export_1.mbox")).Count);

            // A message that fails to convert (an attachment type MimeKit cannot parse) is left out and logged.
            var odd = Backend.SampleWithUnparsableAttachmentType();
            var logged = Backend.TempDir();
            Export("MBOX", logged, new { detailedLogging = true }, odd);
            // Nine of the ten messages survive, and the log names the one left out.
            Assert.Equal(9, ReadMbox(Path.Combine(logged, "Combined_Export.mbox")).Count);
            Assert.Contains("[ERROR] MBOX: Quarterly report", File.ReadAllText(Path.Combine(logged, "Export_Log_Report.txt")));
        }

        [Fact]
        public void IcsExportWritesTheAppointmentToOneFileOrOnePerFolder()
        {
            var dest = Backend.TempDir();
            Export("ICS", dest, new { });
            // Combined_Calendar.ics holds all the appointments, and the sample has one.
            var ev = Ical.Net.Calendar.Load(File.ReadAllText(Path.Combine(dest, "Combined_Calendar.ics"))).Events.Single();
            Assert.Equal(("Project kickoff", "Room 4", "Kickoff of the new project."), (ev.Summary, ev.Location, ev.Description));
            // Times are compared in UTC: 09:00 to 10:30 on the same day.
            Assert.Equal(new DateTime(2024, 3, 11, 9, 0, 0, DateTimeKind.Utc), ev.Start.AsUtc);
            Assert.Equal(new DateTime(2024, 3, 11, 10, 30, 0, DateTimeKind.Utc), ev.End.AsUtc);
            // The organizer is written as a mailto: URI.
            Assert.Equal("mailto:alice@example.com", ev.Organizer.Value.ToString());

            var tree = Backend.TempDir();
            Export("ICS", tree, new { preserveFolderStructure = true });
            string file = Assert.Single(Files(tree));
            // With the tree kept, the file is named after its folder and sits inside that folder's
            // path.
            Assert.Equal(Path.Combine(tree, "Unnamed_Folder", "Top of Outlook data file", "Calendar", "Calendar.ics"), file);
            Assert.Single(Ical.Net.Calendar.Load(File.ReadAllText(file)).Events);
        }

        [Fact]
        public void VcfExportWritesTheContactToOneFileOrOnePerFolder()
        {
            var dest = Backend.TempDir();
            Export("VCF", dest, new { });
            var card = Vcf.Load(Path.Combine(dest, "Combined_Contacts.vcf")).Single();
            Assert.Equal("John Smith", card.DisplayNames.Single().Value);
            Assert.Equal("john.smith@example.com", card.EMails.Single().Value);
            // Both of the contact's phone numbers are written, in this order.
            Assert.Equal(new[] { "+1 555 0100", "+1 555 0101" }, card.Phones.Select(p => p.Value));
            Assert.Equal("Contoso", card.Organizations.Single().Value.Name);
            Assert.Equal("Engineer", card.Titles.Single().Value);
            var address = card.Addresses.Single().Value;
            Assert.Equal(("1 Main Street", "Springfield", "62701", "USA"), (address.Street.Single(), address.Locality.Single(), address.PostalCode.Single(), address.Country.Single()));

            var tree = Backend.TempDir();
            // VCARD gives the same output as VCF, a .vcf file.
            Export("VCARD", tree, new { preserveFolderStructure = true });
            string file = Assert.Single(Files(tree));
            Assert.Equal(Path.Combine(tree, "Unnamed_Folder", "Top of Outlook data file", "Contacts", "Contacts.vcf"), file);
            Assert.Single(Vcf.Load(file));
        }

        /// <summary>
        /// Renders a folder tree recursively as name:count(children), so two data files can be
        /// compared as one string. For example, Inbox with two items and Projects holding one reads
        /// Inbox:2(Projects:1()).
        /// </summary>
        private static string Tree(JsonElement folders)
            => string.Join(",", folders.EnumerateArray().Select(f => f.GetProperty("name").GetString() + ":" + f.GetProperty("count").GetInt32() + "(" + Tree(f.GetProperty("children")) + ")"));

        /// <summary>
        /// Lists a data file through the backend and renders its tree with Tree.
        /// </summary>
        private static string ListFolders(string pst) => Tree(Backend.Run(new { command = "list-folders", pstPath = pst }).Reply.GetProperty("folders"));

        [Fact]
        public void PstExportWritesADataFileWithTheSameFoldersAndSplitsIntoPartsThatOpen()
        {
            var dest = Backend.TempDir();
            Export("PST", dest, new { });
            // The PST export reproduces the source's folder tree and its per-folder counts.
            Assert.Equal(ListFolders(Backend.Sample), ListFolders(Path.Combine(dest, "Combined_Export.pst")));

            var split = Backend.TempDir();
            // At 1 MB the parts are numbered from 1, unlike the mbox split, whose first part has
            // no number.
            Export("PST", split, new { splitPstMbox = true, splitSize = "1", splitUnit = "MB" }, SecondFile(big: true));
            var parts = Files(split).Select(Path.GetFileName).OrderBy(n => n).ToList();
            Assert.Equal(new[] { "Combined_Export_1.pst", "Combined_Export_2.pst" }, parts);
            var trees = parts.Select(p => ListFolders(Path.Combine(split, p))).ToList();
            // The first part holds the big message in the top folder, with Inbox and Projects
            // present but empty.
            Assert.StartsWith("Top of Outlook data file:1(Inbox:0(Projects:0())", trees[0]);
            // The second part matches the sample exactly, holding its ten items.
            Assert.Equal(ListFolders(Backend.Sample), trees[1]);
        }

        [Fact]
        public void FoldersLimitsDatesAttachmentsAndLoggingFilterTheExport()
        {
            var dest = Backend.TempDir();
            // specificFolders mixes a folder name and an entry id. Projects is taken alone: none
            // of its parent Inbox's own mails are exported.
            Export("EML", dest, new { specificFolders = new[] { "Projects", Backend.IdOf("Sent Items") } });
            Assert.Equal(new[] { "Budget review", "Re: Quarterly report" }, Subjects(dest, "*.eml"));

            dest = Backend.TempDir();
            // The range runs from March 2 to March 6. Budget review (March 6, 14:15) passes, so
            // the end date takes in the whole of its day.
            Export("EML", dest, new { itemLimit = 1, startDate = "2024-03-02", endDate = "2024-03-06", excludeAttachments = true, detailedLogging = true });
            // One item read per folder: Inbox's first (Quarterly report) is before the start date; mails without a date pass.
            Assert.Equal(new[] { "Budget review", "Call the bank", "John Smith", "Prepare slides" }, Subjects(dest, "*.eml"));
            // Exports again into the same directory without limits, so Quarterly report is written
            // and can be checked for stripped attachments.
            Export("EML", dest, new { excludeAttachments = true });
            Assert.Empty(MimeMessage.Load(Files(dest, "Quarterly report_*.eml").Single()).Attachments);
            var log = File.ReadAllText(Path.Combine(dest, "Export_Log_Report.txt"));
            Assert.Contains("[SUCCESS] EML: Budget review", log);
            Assert.Contains("Export Finished. Total Processed: 9/9", log);
        }

        [Fact]
        public void IncrementalRunSkipsWhatTheHistoryHoldsAndTwoDataFilesExportTogether()
        {
            var dest = Backend.TempDir();
            string history = Path.Combine(dest, ".incremental_export_history.log");
            // The history file lists entry ids, one per line, and an incremental run skips those
            // items.
            File.WriteAllLines(history, new[] { Backend.IdOf("Quarterly report"), Backend.IdOf("Team lunch") });
            Export("MBOX", dest, new { incrementalBackup = true });
            Assert.Equal(AllSubjects.Except(new[] { "Quarterly report", "Team lunch" }), ReadMbox(Path.Combine(dest, "Combined_Export.mbox")).Select(m => m.Subject).OrderBy(s => s));
            Assert.False(File.Exists(history));

            string second = SecondFile();
            var both = Backend.TempDir();
            // pstPaths exports both files in one run. SecondFile only reverses the ids, so each
            // subject appears twice.
            Export("EML", both, new { pstPaths = new[] { Backend.Sample, second } });
            Assert.Equal(AllSubjects.Concat(AllSubjects).OrderBy(s => s), Subjects(both, "*.eml"));
            var unique = Backend.TempDir();
            // With excludeDuplicates, the second file's items, which differ only in their ids, are
            // dropped, so the result matches the sample alone.
            Export("PST", unique, new { pstPaths = new[] { Backend.Sample, second }, excludeDuplicates = true });
            Assert.Equal(ListFolders(Backend.Sample), ListFolders(Path.Combine(unique, "Combined_Export.pst")));
        }
    }
}
