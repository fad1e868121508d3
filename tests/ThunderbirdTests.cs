/*
 * Tests export-thunderbird, where authPassword carries the profile directory, folderName the label
 * and query the filters. The mbox files written are read back with MimeKit to check subjects per
 * folder, the filters, and how failures are reported.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MimeKit;
using Xunit;

namespace lanberia.Tests
{
    public class ThunderbirdTests
    {
        /// <summary>
        /// The request uses the sample file unless another pst is given.
        /// </summary>
        private static Session Export(string profile, string label, string filters, string pst = null)
            => Backend.Run(new { command = "export-thunderbird", pstPath = pst ?? Backend.Sample, authPassword = profile, folderName = label, query = filters });

        /// <summary>
        /// Parses messages until the end of the stream and keeps the subjects in file order.
        /// </summary>
        private static List<string> Subjects(string mbox)
        {
            using var stream = File.OpenRead(mbox);
            var parser = new MimeParser(stream, MimeFormat.Mbox);
            var subjects = new List<string>();
            while (!parser.IsEndOfStream) subjects.Add(parser.ParseMessage().Subject);
            return subjects;
        }

        [Fact]
        public void PreservedStructureWritesOneMboxPerFolderUnderTheLabel()
        {
            var profile = Backend.TempDir();
            // Mail/Local Folders is created first, and the preserved export is expected there.
            var local = Path.Combine(profile, "Mail", "Local Folders");
            Directory.CreateDirectory(local);
            var run = Export(profile, "Archive", "{\"preserveFolderStructure\":true}");

            Assert.Equal("Successfully exported 10 messages to Thunderbird.", run.Reply.GetProperty("message").GetString());
            // The label gets both an "Archive" file and an "Archive.sbd" directory that holds the
            // subfolders.
            Assert.True(File.Exists(Path.Combine(local, "Archive")));
            var sbd = Path.Combine(local, "Archive.sbd");
            Assert.Equal(new[] { "Quarterly report", "Team lunch" }, Subjects(Path.Combine(sbd, "Inbox")));
            Assert.Equal(new[] { "Budget review" }, Subjects(Path.Combine(sbd, "Inbox.sbd", "Projects")));
            Assert.Equal(new[] { "John Smith" }, Subjects(Path.Combine(sbd, "Contacts")));
            // Eight folder files plus the Inbox.sbd directory for Projects make nine entries.
            Assert.Equal(new[] { "Calendar", "Contacts", "Deleted Items", "Inbox", "Inbox.sbd", "Journal", "Notes", "Sent Items", "Tasks" },
                Directory.GetFileSystemEntries(sbd).Select(Path.GetFileName).OrderBy(n => n));
        }

        [Fact]
        public void FlatExportAppendsToOneFileAndHonoursTheFilters()
        {
            var profile = Backend.TempDir();
            // A blank label writes to PST_Import in the profile directory.
            Export(profile, " ", "{}");
            Assert.Equal(10, Subjects(Path.Combine(profile, "PST_Import")).Count);

            // Limiting to Inbox with one item leaves only Quarterly report.
            var run = Export(profile, "Only", "{\"itemLimit\":1,\"specificFolders\":[\"Inbox\"]}");
            Assert.Equal(new[] { "Quarterly report" }, Subjects(Path.Combine(profile, "Only")));
            Assert.Equal("Successfully exported 1 messages to Thunderbird.", run.Reply.GetProperty("message").GetString());

            var blocked = Path.Combine(profile, "Only");
            // "Only" is a file written by the export above, so a profile path beneath it cannot be
            // used and the export returns an error.
            Assert.StartsWith("Thunderbird Export Error: ", Export(Path.Combine(blocked, "profile"), "x", "{}").Reply.GetProperty("error").GetString());

            // A message that fails to convert (an attachment type MimeKit cannot parse) is left out and reported, in both modes.
            var odd = Backend.SampleWithUnparsableAttachmentType();
            Assert.Contains(Export(profile, "Odd", "{}", odd).Errors, e => e.StartsWith("[Thunderbird Export Error] Quarterly report"));
            // Nine of the ten messages remain once Quarterly report is left out.
            Assert.Equal(9, Subjects(Path.Combine(profile, "Odd")).Count);
            Assert.Contains(Export(profile, "OddTree", "{\"preserveFolderStructure\":true}", odd).Errors, e => e.StartsWith("[Thunderbird Export Error] Quarterly report"));
            Assert.Equal(new[] { "Team lunch" }, Subjects(Path.Combine(profile, "OddTree.sbd", "Inbox")));
        }
    }
}
