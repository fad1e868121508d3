/*
 * Runs the backend's cloud commands, validate and export for the o365 and exchange variants, with
 * BERYL_MAILBOX_ROOT pointed at a fresh temp directory. It then reads back the .eml files the
 * exports leave under that root. Each test sends several requests in one Backend.Run and checks
 * the replies by their position in Replies. The export checks look inside root/mailbox/folder
 * through Subjects.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MimeKit;
using Xunit;

namespace lanberia.Tests
{
    public class CloudTests
    {
        /// <summary>
        /// xUnit builds a new class instance for every test, so each test gets its own mailbox
        /// root.
        /// </summary>
        private readonly string _root = Backend.TempDir();
        /// <summary>
        /// This dictionary is rebuilt on each access and passed as the backend's environment, so
        /// mailbox writes land under _root.
        /// </summary>
        private Dictionary<string, string> Env => new Dictionary<string, string> { ["BERYL_MAILBOX_ROOT"] = _root };

        /// <summary>The subjects of the .eml files in a stand-in mailbox folder, sorted.</summary>
        private IEnumerable<string> Subjects(params string[] path)
            => Directory.GetFiles(Path.Combine(new[] { _root }.Concat(path).ToArray()), "*.eml").Select(f => MimeMessage.Load(f).Subject).OrderBy(s => s);

        [Fact]
        public void ValidateAcceptsFullCredentialsAndRefusesABlankField()
        {
            // Each service gets two requests: a full credential set, then the same set with one
            // field blank. The blank field is a whitespace-only secret for o365 and an empty
            // password for exchange, so both kinds of blank are expected to be refused.
            var replies = Backend.Run(Env,
                new { command = "validate-o365", tenantId = "contoso", clientId = "app", clientSecret = "secret", authEmail = "amy@contoso.test" },
                new { command = "validate-o365", tenantId = "contoso", clientId = "app", clientSecret = " ", authEmail = "amy@contoso.test" },
                new { command = "validate-exchange", exchangeServerUrl = "https://mail.contoso.test/EWS/Exchange.asmx", authEmail = "amy@contoso.test", authPassword = "pw" },
                new { command = "validate-exchange", exchangeServerUrl = "https://mail.contoso.test/EWS/Exchange.asmx", authEmail = "amy@contoso.test", authPassword = "" }).Replies;
            Assert.Equal("Microsoft 365 Authentication Successful", replies[0].GetProperty("message").GetString());
            // A refusal comes back under error rather than message, and only the prefix of its
            // text is checked.
            Assert.StartsWith("Microsoft 365 Auth Error: Sign-in refused", replies[1].GetProperty("error").GetString());
            Assert.Equal("Exchange Authentication Successful", replies[2].GetProperty("message").GetString());
            Assert.StartsWith("Exchange Auth Error: Sign-in refused", replies[3].GetProperty("error").GetString());
        }

        [Fact]
        public void ExportO365WritesEveryMessageUnderTheLabelAndTakesAnAccessToken()
        {
            // The first request signs in with tenant, client and secret fields, and its query
            // "null" means no options. The second signs in with an authPassword of the form
            // oauth:token and keeps the folder tree. The third has nothing after oauth: and has no
            // folderName.
            var run = Backend.Run(Env,
                new { command = "export-o365", pstPath = Backend.Sample, tenantId = "contoso", clientId = "app", clientSecret = "secret", authEmail = "amy@contoso.test", folderName = "Archive", query = "null" },
                new { command = "export-o365", pstPath = Backend.Sample, authPassword = "oauth:token", authEmail = "amy@contoso.test", folderName = "Tree", query = "{\"preserveFolderStructure\":true}" },
                new { command = "export-o365", pstPath = Backend.Sample, authPassword = "oauth:", authEmail = "amy@contoso.test", query = "null" });
            Assert.Equal("Successfully uploaded 10 messages to Microsoft 365 mailbox amy@contoso.test.", run.Replies[0].GetProperty("message").GetString());
            // Without preserveFolderStructure, every message goes flat into the Archive folder, so
            // the sorted subjects match the whole sample.
            Assert.Equal(ImapTests.AllSubjects.OrderBy(s => s), Subjects("amy@contoso.test", "Archive"));
            // With the tree kept, the data file's Inbox/Projects path is recreated under the Tree
            // label, one level per path segment.
            Assert.Equal(new[] { "Budget review" }, Subjects("amy@contoso.test", "Tree", "Inbox", "Projects"));
            Assert.Equal(new[] { "Quarterly report", "Team lunch" }, Subjects("amy@contoso.test", "Tree", "Inbox"));
            // The empty token after oauth: is refused like a blank password.
            Assert.StartsWith("Microsoft 365 Export Error: Sign-in refused", run.Replies[2].GetProperty("error").GetString());
        }

        [Fact]
        public void ExportExchangeReachesTheMailboxThroughTheFallbackFields()
        {
            // This request has no exchangeServerUrl; the server URL comes in imapHost and a
            // tenantId is given. The test expects that to reach the mailbox. The second request
            // has neither field and must be refused.
            var run = Backend.Run(Env,
                new { command = "export-exchange", pstPath = Backend.Sample, imapHost = "https://mail.contoso.test/EWS/Exchange.asmx", tenantId = "CONTOSO",
                      authEmail = "bob@contoso.test", authPassword = "pw", folderName = "Old", query = "{\"preserveFolderStructure\":true}" },
                new { command = "export-exchange", pstPath = Backend.Sample, authEmail = "bob@contoso.test", authPassword = "pw", folderName = "Old", query = "null" });
            Assert.Equal("Successfully uploaded 10 messages to Exchange mailbox bob@contoso.test.", run.Replies[0].GetProperty("message").GetString());
            // The folder tree is kept under the label Old, so Sent Items and Contacts items land
            // in their own subfolders. The contact is written as a message whose subject is the
            // contact's name.
            Assert.Equal(new[] { "Re: Quarterly report" }, Subjects("bob@contoso.test", "Old", "Sent Items"));
            Assert.Equal(new[] { "John Smith" }, Subjects("bob@contoso.test", "Old", "Contacts"));
            Assert.StartsWith("Exchange Export Error: Sign-in refused", run.Replies[1].GetProperty("error").GetString());
        }
    }
}
