using System.Linq;
using Xunit;

namespace lanberia.Tests
{
    /// <summary>
    /// xUnit runs tests in one collection one after another, and the constructor receives the
    /// Dovecot instance from that collection.
    /// </summary>
    [Collection("Dovecot")]
    public class ImapTests
    {
        /// <summary>
        /// Holds the ten subjects in the sample file. The assertions sort both sides, so the order
        /// here does not matter.
        /// </summary>
        public static readonly string[] AllSubjects = { "Quarterly report", "Team lunch", "Budget review", "Re: Quarterly report", "Old newsletter",
            "John Smith", "Project kickoff", "Prepare slides", "Call the bank", "Phone call with Contoso" };
        private readonly Dovecot _server;

        public ImapTests(Dovecot server) { _server = server; }

        /// <summary>
        /// The filters default is the text "null", which is passed as the query string. The label
        /// defaults to empty.
        /// </summary>
        private object Imap(string command, string password, string label = "", string filters = "null") => new
        {
            command, pstPath = Backend.Sample, imapHost = "127.0.0.1", imapPort = _server.Port, encryption = "None",
            authEmail = Dovecot.User, authPassword = password, folderName = label, query = filters
        };

        [Fact]
        public void ValidateImapAcceptsTheRightPasswordOnly()
        {
            // Reply 0 is for the right password and reply 1 is for the wrong one.
            var run = Backend.Run(Imap("validate-imap", Dovecot.Password), Imap("validate-imap", "wrong"));
            Assert.Equal("Authentication Successful", run.Replies[0].GetProperty("message").GetString());
            Assert.True(run.Replies[1].TryGetProperty("error", out _));
        }

        [Fact]
        public void ExportImapUploadsEveryMessageKeepsTheFoldersAndHonoursTheItemLimit()
        {
            // Runs three exports in one go. The first is flat into "Flat", the second keeps the
            // folder structure under a blank label, and the third caps each folder at one item
            // under "Limited".
            var run = Backend.Run(Imap("export-imap", Dovecot.Password, "Flat"),
                Imap("export-imap", Dovecot.Password, " ", "{\"PreserveFolderStructure\":true}"),
                Imap("export-imap", Dovecot.Password, "Limited", "{\"itemLimit\":1}"));
            Assert.Equal("Successfully uploaded 10 messages to " + Dovecot.User + ".", run.Replies[0].GetProperty("message").GetString());
            // Both sides are sorted because only the set of uploaded subjects is checked, not
            // their order.
            Assert.Equal(AllSubjects.OrderBy(s => s), _server.Subjects("Flat").OrderBy(s => s));
            // The final progress line must show 100 with ten of ten.
            Assert.Contains("PROGRESS:100|10|10", run.Lines);

            // A blank label is PST_Import; the account root gets no folder of its own.
            Assert.Equal(new[] { "Quarterly report", "Team lunch" }, _server.Subjects("PST_Import/Inbox"));
            Assert.Equal(new[] { "Budget review" }, _server.Subjects("PST_Import/Inbox/Projects"));
            Assert.Equal(new[] { "John Smith" }, _server.Subjects("PST_Import/Contacts"));
            Assert.Empty(_server.Subjects("PST_Import"));

            // One message a folder: Inbox gives only its first.
            Assert.Equal(new[] { "Quarterly report" }, _server.Subjects("Limited").Take(1));
            // The sample has ten messages, two of them in Inbox. Cutting Inbox to one leaves nine.
            Assert.Equal(9, _server.Subjects("Limited").Count);
        }

        [Fact]
        public void NamedServersTakeTheUploadOverTlsAndOauthGoesToTheTokenProvider()
        {
            // Apart from the zoho request, these requests give no host or port, yet the assertions
            // expect the messages on the fixture's server.
            var run = Backend.Run(
                new { command = "export-gmail", pstPath = Backend.Sample, authEmail = Dovecot.User, authPassword = Dovecot.Password, folderName = "Gmail", query = "{\"specificFolders\":[\"Inbox\"]}" },
                new { command = "export-hostinger", pstPath = Backend.Sample, authEmail = Dovecot.User, authPassword = Dovecot.Password, folderName = "Hostinger", query = "null" },
                new { command = "export-icloud", pstPath = Backend.Sample, authEmail = Dovecot.User, authPassword = Dovecot.Password, folderName = "ICloud", query = "null" },
                new { command = "export-zoho", pstPath = Backend.Sample, imapHost = "localhost", authEmail = Dovecot.User, authPassword = Dovecot.Password, folderName = "Zoho", query = "null" },
                new { command = "export-gmail", pstPath = Backend.Sample, authEmail = Dovecot.User, authPassword = "oauth:token", folderName = "Refused", query = "null" });
            // Because specificFolders names only Inbox, only Inbox's two messages reach the
            // "Gmail" label.
            Assert.Equal(new[] { "Quarterly report", "Team lunch" }, _server.Subjects("Gmail"));
            foreach (var label in new[] { "Hostinger", "ICloud", "Zoho" }) Assert.Equal(10, _server.Subjects(label).Count);
            // A password starting with "oauth:" makes the fifth request fail with an IMAP Upload
            // Error.
            Assert.StartsWith("IMAP Upload Error: ", run.Replies[4].GetProperty("error").GetString());
        }

        [Fact]
        public void NamedServersValidateTheRightPasswordOnly()
        {
            // SelectMany builds six requests: three with the right password, then the same three
            // with the wrong one. Replies 0–2 should therefore succeed and replies 3–5 should
            // fail.
            var replies = Backend.Run(new[] { Dovecot.Password, "wrong" }.SelectMany(p => new object[] {
                new { command = "validate-zoho", imapHost = "localhost", authEmail = Dovecot.User, authPassword = p },
                new { command = "validate-hostinger", authEmail = Dovecot.User, authPassword = p },
                new { command = "validate-icloud", authEmail = Dovecot.User, authPassword = p } }).ToArray()).Replies;
            Assert.Equal(new[] { "Zoho Authentication Successful", "Hostinger Authentication Successful", "iCloud Authentication Successful" },
                replies.Take(3).Select(r => r.GetProperty("message").GetString()));
            // The substring runs up to the first colon plus two characters, which keeps a prefix
            // such as "Zoho Auth Error: " with its trailing space. The server's detail text after
            // it is dropped.
            Assert.Equal(new[] { "Zoho Auth Error: ", "Hostinger Auth Error: ", "iCloud Auth Error: " },
                replies.Skip(3).Select(r => r.GetProperty("error").GetString().Substring(0, r.GetProperty("error").GetString().IndexOf(':') + 2)));
        }
    }
}
