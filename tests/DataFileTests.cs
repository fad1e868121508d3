/*
 * Drives the backend's data-file commands against the sample file: listing the folder tree whole
 * or streamed, listing and searching messages, reading single items of several classes, and
 * fetching attachments. Request builds every command as JSON text, so each test can add its own
 * fields while command and pstPath are always set. Results come back as a final Reply or Replies,
 * as a series of Progress entries, or both, and each test reads whichever its command fills.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

namespace lanberia.Tests
{
    public class DataFileTests
    {
        /// <summary>
        /// Serializes the anonymous fields into a JSON object and then sets command and pstPath on
        /// it, so a field of either name in fields is overwritten. With no fields, an empty object
        /// is used.
        /// </summary>
        private static object Request(string command, object fields = null)
        {
            var request = JsonSerializer.SerializeToNode(fields ?? new { }).AsObject();
            request["command"] = command;
            request["pstPath"] = Backend.Sample;
            return request.ToJsonString();
        }

        [Fact]
        public void ListFoldersGivesTheTreeWithIdsAndCounts()
        {
            // folders[0] is the root of the data file, and its children are the top-level folders.
            var top = Backend.Run(Request("list-folders")).Reply.GetProperty("folders")[0];
            Assert.Equal("Top of Outlook data file", top.GetProperty("name").GetString());
            var inbox = top.GetProperty("children")[0];
            // Inbox's count is 2, its own two mails, so the mail in its Projects subfolder is not
            // included.
            Assert.Equal(("Inbox", Backend.IdOf("Inbox"), 2), (inbox.GetProperty("name").GetString(), inbox.GetProperty("entryId").GetString(), inbox.GetProperty("count").GetInt32()));
            Assert.Equal("Projects", inbox.GetProperty("children")[0].GetProperty("name").GetString());
            // The order is compared exactly, not as a set.
            Assert.Equal(new[] { "Inbox", "Sent Items", "Deleted Items", "Contacts", "Calendar", "Tasks", "Notes", "Journal" },
                top.GetProperty("children").EnumerateArray().Select(f => f.GetProperty("name").GetString()));
        }

        [Fact]
        public void ListFoldersStreamingWritesTheRootFirstThenEveryFolder()
        {
            // The streaming form sends each folder as a separate progress entry and ends with a
            // success reply.
            var run = Backend.Run(Request("list-folders-streaming"));
            var folders = run.Progress.Select(p => p.GetProperty("folder")).ToList();
            // There are eleven entries: one root entry named after the file, plus the top folder,
            // its eight children and Projects.
            Assert.Equal(11, folders.Count);
            Assert.Equal(("sample.pst", "ROOT", true), (folders[0].GetProperty("name").GetString(), folders[0].GetProperty("parentId").GetString(), folders[0].GetProperty("isRoot").GetBoolean()));
            var projects = folders.Single(f => f.GetProperty("name").GetString() == "Projects");
            // Projects carries Inbox's entry id as parentId, which is what lets a reader rebuild
            // the tree from the flat stream.
            Assert.Equal(Backend.IdOf("Inbox"), projects.GetProperty("parentId").GetString());
            Assert.True(run.Reply.GetProperty("success").GetBoolean());
        }

        [Fact]
        public void ListMessagesFindsTheFolderByIdOrNameAndPages()
        {
            // This local helper joins the subjects of the progress entries with |, so the order of
            // the entries matters.
            string Subjects(Session s) => string.Join("|", s.Progress.Select(p => p.GetProperty("message").GetProperty("subject").GetString()));
            var inbox = Backend.Run(Request("list-messages", new { entryId = Backend.IdOf("Inbox") }));
            Assert.Equal("Quarterly report|Team lunch", Subjects(inbox));
            // The report's has-attachment property and message flag bit mark no deletion.
            Assert.All(inbox.Progress, p => Assert.False(p.GetProperty("message").GetProperty("isDeleted").GetBoolean()));
            // The lookup by name ignores case ("inbox"). skip=1, take=1 drops Quarterly report and
            // returns only the second Inbox message.
            Assert.Equal("Team lunch", Subjects(Backend.Run(Request("list-messages", new { folderName = "inbox", skip = 1, take = 1 }))));

            // Deleted Items holds exactly one message, and it is reported with isDeleted true.
            var deleted = Backend.Run(Request("list-messages", new { folderName = "Deleted Items" })).Progress.Single().GetProperty("message");
            Assert.True(deleted.GetProperty("isDeleted").GetBoolean());
            // deliveryTime is compared as a DateTime with no offset.
            Assert.Equal(new DateTime(2023, 12, 20, 8, 0, 0), deleted.GetProperty("deliveryTime").GetDateTime());

            var unknown = Backend.Run(Request("list-messages", new { folderName = "No such folder" }));
            // An unknown folder name gives an empty result with count 0, not an error.
            Assert.Equal(0, unknown.Reply.GetProperty("count").GetInt32());
        }

        [Fact]
        public void GetMessageShowsMailsAndTheItemsOfOtherClasses()
        {
            // One get-message request is sent per item, each looked up by subject through IdOf.
            // The deconstruction below relies on Replies following request order.
            var run = Backend.Run(new[] { "Quarterly report", "Team lunch", "John Smith", "Project kickoff", "Prepare slides", "Call the bank" }
                .Select(s => Request("get-message", new { entryId = Backend.IdOf(s) })).ToArray());
            var (plain, html, contact, appointment, task, note) = (run.Replies[0], run.Replies[1], run.Replies[2], run.Replies[3], run.Replies[4], run.Replies[5]);

            Assert.Equal(("alice@example.com", "Bob Lane"), (plain.GetProperty("sender").GetString(), plain.GetProperty("to").GetString()));
            Assert.StartsWith("Hello Bob,", plain.GetProperty("body").GetString());
            Assert.Equal("report.txt", plain.GetProperty("attachments")[0].GetProperty("name").GetString());

            // In the HTML mail, the inline image's cid: reference is replaced by a data: URI.
            // Because the image is embedded, it is not listed again among the attachments.
            var bodyHtml = html.GetProperty("bodyHtml").GetString();
            Assert.Contains("src=\"data:image/png;base64,iVBOR", bodyHtml);
            Assert.Contains("charset=\"utf-8\"", bodyHtml);
            Assert.DoesNotContain("cid:", bodyHtml);
            Assert.Empty(html.GetProperty("attachments").EnumerateArray());

            var person = contact.GetProperty("mapiItem");
            // The six contact fields are read from mapiItem and joined with |, so one assertion
            // checks all of them in order.
            Assert.Equal("John Smith|Contoso|Engineer|+1 555 0101|john.smith@example.com|1 Main Street",
                string.Join("|", new[] { "fullName", "company", "jobTitle", "phone", "email", "address" }.Select(k => person.GetProperty(k).GetString())));
            Assert.Equal("Room 4", appointment.GetProperty("mapiItem").GetProperty("location").GetString());
            Assert.Equal(new DateTime(2024, 3, 11, 10, 30, 0), appointment.GetProperty("mapiItem").GetProperty("endTime").GetDateTime());
            // percentComplete comes back as an integer, 50, and status comes back as a name
            // string.
            Assert.Equal((50, "InProgress"), (task.GetProperty("mapiItem").GetProperty("percentComplete").GetInt32(), task.GetProperty("mapiItem").GetProperty("status").GetString()));
            Assert.Equal("Green", note.GetProperty("mapiItem").GetProperty("color").GetString());
        }

        [Fact]
        public void AttachmentsAreSavedAndPreviewedAndAnIndexOutOfRangeIsAnError()
        {
            // The file goes into a fresh temp directory so the saved bytes can be read back
            // without clashing with another test.
            var target = Path.Combine(Backend.TempDir(), "report.txt");
            var id = Backend.IdOf("Quarterly report");
            // All four requests target the first Inbox mail, which has one attachment. They save
            // index 0, preview index 0, then preview index 1 (past the end) and save index -1
            // (below zero).
            var run = Backend.Run(Request("save-attachment", new { entryId = id, attachmentIndex = 0, savePath = target }),
                Request("preview-attachment", new { entryId = id, attachmentIndex = 0 }),
                Request("preview-attachment", new { entryId = id, attachmentIndex = 1 }),
                Request("save-attachment", new { entryId = id, attachmentIndex = -1, savePath = target }));
            Assert.Equal("Revenue: 120\nCosts: 80\n", File.ReadAllText(target));
            // The preview returns the attachment's bytes base64-encoded in data, with the MIME
            // type beside it.
            Assert.Equal("Revenue: 120\nCosts: 80\n", System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(run.Replies[1].GetProperty("data").GetString())));
            Assert.Equal("text/plain", run.Replies[1].GetProperty("mime").GetString());
            // Skip(2) covers both the too-high and the negative index, which give the same error
            // text.
            Assert.All(run.Replies.Skip(2), r => Assert.Equal("Attachment index out of range", r.GetProperty("error").GetString()));
        }

        [Fact]
        public void SearchFindsOnlyTheMatchingMessagesWithinTheFolderGiven()
        {
            // PINEAPPLE matches only a body line ("Keyword: pineapple."), so the search covers
            // bodies and ignores case. "quarterly" matches two subjects across the file but only
            // one inside Sent Items. A blank query is rejected.
            var run = Backend.Run(Request("search-messages", new { query = "PINEAPPLE" }),
                Request("search-messages", new { query = "quarterly" }),
                Request("search-messages", new { query = "quarterly", folderName = "Sent Items" }),
                Request("search-messages", new { query = " " }));
            Assert.Equal("Budget review", run.Progress[0].GetProperty("message").GetProperty("subject").GetString());
            // The counts are 1, 2 and 1 for the first three queries; the fourth reply carries an
            // error instead.
            Assert.Equal(new[] { 1, 2, 1 }, run.Replies.Take(3).Select(r => r.GetProperty("count").GetInt32()));
            // The last progress entry is the Sent Items hit, so the blank query adds none.
            Assert.Equal("Re: Quarterly report", run.Progress.Last().GetProperty("message").GetProperty("subject").GetString());
            Assert.True(run.Replies[3].TryGetProperty("error", out _));
        }
    }
}
