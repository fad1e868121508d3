/*
 * Builds damaged copies of the sample file and checks recovery end to end. The checks cover the
 * progress events, the rebuilt folder tree with and without the isCorrupt flag, the repaired copy
 * written to the temp directory, and that its messages read back like the intact sample's. A file
 * with no readable record must give a recovery error without stopping the next request.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

namespace lanberia.Tests
{
    public class RecoveryTests
    {
        /// <summary>A copy of sample.pst whose Sent Items folder record is noise and whose last record (the journal) is cut off.</summary>
        private static string Damaged()
        {
            // The Sent Items record is replaced by a noise line that holds an unterminated JSON
            // fragment.
            var lines = File.ReadAllLines(Backend.Sample).Select(l => l.Contains("\"name\": \"Sent Items\"") ? "\u0001#~ noise {\"folder\": " : l).ToList();
            // Keeps the first half of the last line. For example, an 80-character line keeps 40.
            lines[^1] = lines[^1].Substring(0, lines[^1].Length / 2);
            // The GUID gives each damaged copy its own name. This matters because the repaired
            // copy is later found by that name with Single().
            var path = Path.Combine(Backend.TempDir(), "damaged" + Guid.NewGuid().ToString("N") + ".pst");
            File.WriteAllText(path, string.Join("\n", lines));
            return path;
        }

        /// <summary>
        /// Renders the tree as name:count with children in parentheses, recursively. An example is
        /// Inbox:2(Projects:1).
        /// </summary>
        private static string Tree(JsonElement folders)
            => string.Join(",", folders.EnumerateArray().Select(f => $"{f.GetProperty("name").GetString()}:{f.GetProperty("count").GetInt32()}" +
                (f.GetProperty("children").GetArrayLength() > 0 ? "(" + Tree(f.GetProperty("children")) + ")" : "")));

        /// <summary>
        /// Sent Items is absent, a top-level Carved Folder holds one message, and Journal stays
        /// listed with no messages.
        /// </summary>
        private const string RecoveredTree = "Top of Outlook data file:0(Inbox:2(Projects:1),Deleted Items:1,Contacts:1,Calendar:1,Tasks:1,Notes:1,Journal:0),Carved Folder:1";

        [Fact]
        public void ListFoldersWithIsCorruptRebuildsWhatStillParses()
        {
            var run = Backend.Run(new { command = "list-folders", pstPath = Damaged(), isCorrupt = true });
            Assert.Contains(run.Progress, p => p.GetProperty("type").GetString() == "recovery_progress" && p.GetProperty("phase").GetString() == "Scanning records");
            var done = run.Progress.Single(p => p.GetProperty("type").GetString() == "recovery_complete");
            // Eight messages kept apart from the deleted newsletter; ten folder records and the carved one.
            Assert.Equal((8, 1, 11), (done.GetProperty("itemsRecovered").GetInt32(), done.GetProperty("deletedItemsRecovered").GetInt32(), done.GetProperty("foldersScanned").GetInt32()));
            Assert.Equal(RecoveredTree, Tree(run.Reply.GetProperty("folders")));
        }

        [Fact]
        public void DamagedFileWithoutTheFlagFallsBackToRecovery()
        {
            // Without the flag the damaged file must still go through recovery exactly once.
            var run = Backend.Run(new { command = "list-folders", pstPath = Damaged() });
            Assert.Single(run.Progress, p => p.GetProperty("type").GetString() == "recovery_complete");
            Assert.Equal(RecoveredTree, Tree(run.Reply.GetProperty("folders")));
        }

        [Fact]
        public void RecoveredMessagesKeepTheirFieldsAndAttachments()
        {
            var damaged = Damaged();
            // Runs four list-messages requests in one go. The message progress events are
            // collected into a map from subject to id, and ToDictionary throws if a subject
            // repeats.
            var listed = Backend.Run(new[] { "Inbox", "Contacts", "Calendar", "Carved Folder" }
                .Select(f => (object)new { command = "list-messages", pstPath = damaged, folderName = f, isCorrupt = true }).ToArray());
            var ids = listed.Progress.Where(p => p.GetProperty("type").GetString() == "message")
                .ToDictionary(p => p.GetProperty("message").GetProperty("subject").GetString(), p => p.GetProperty("message").GetProperty("id").GetString());
            Assert.Equal(new[] { "Quarterly report", "Team lunch", "John Smith", "Project kickoff", "Re: Quarterly report" }, ids.Keys);

            // The repaired copy is written under the temp directory's LANBERIA_Suite_Recovered
            // folder, named after the damaged file plus "_repaired_".
            var repaired = Directory.GetFiles(Path.Combine(Path.GetTempPath(), "LANBERIA_Suite_Recovered"), Path.GetFileNameWithoutExtension(damaged) + "_repaired_*.pst").Single();
            var subjects = new[] { "Quarterly report", "John Smith", "Project kickoff" };
            // The ids reported during recovery must match the ids that Backend.IdOf finds in the
            // repaired file.
            Assert.All(subjects, s => Assert.Equal(Backend.IdOf(s, repaired), ids[s]));
            // Replies 0–2 come from the repaired file and replies 3–5 from the sample, in the same
            // subject order. Each reply is compared with the one three places later.
            var replies = Backend.Run(subjects.Select(s => (object)new { command = "get-message", pstPath = repaired, entryId = ids[s] })
                .Concat(subjects.Select(s => new { command = "get-message", pstPath = Backend.Sample, entryId = Backend.IdOf(s) })).ToArray()).Replies;

            Assert.Equal(replies[3].GetRawText(), replies[0].GetRawText());
            Assert.Equal("report.txt", replies[0].GetProperty("attachments")[0].GetProperty("name").GetString());
            Assert.Equal(replies[4].GetRawText(), replies[1].GetRawText());
            // For Project kickoff only the mapiItem part is compared.
            Assert.Equal(replies[5].GetProperty("mapiItem").GetRawText(), replies[2].GetProperty("mapiItem").GetRawText());
        }

        [Fact]
        public void FileWithNoReadableRecordGivesRecoveryErrorAndTheNextRequestIsRead()
        {
            var noise = Path.Combine(Backend.TempDir(), "noise.pst");
            // The file holds a header line, a noise line and a cut-off folder record. The second
            // path is never created.
            File.WriteAllText(noise, "BERYL-STANDIN-DATAFILE 1\n\u0001\u0002 noise\n{\"folder\": \"A1\", \"na");
            var missing = Path.Combine(Backend.TempDir(), "missing.pst");
            var run = Backend.Run(new { command = "list-folders", pstPath = noise }, new { command = "list-folders", pstPath = missing, isCorrupt = true },
                new { command = "list-folders", pstPath = Backend.Sample });

            var errors = run.Progress.Where(p => p.GetProperty("type").GetString() == "recovery_error").Select(p => p.GetProperty("pstPath").GetString());
            // Both failing files must report recovery_error in request order, and the third
            // request on the sample is still answered.
            Assert.Equal(new[] { noise, missing }, errors);
            Assert.Contains("No readable record", run.Replies[0].GetProperty("error").GetString());
            Assert.Contains("missing.pst", run.Replies[1].GetProperty("error").GetString());
            Assert.Equal("Top of Outlook data file", run.Replies[2].GetProperty("folders")[0].GetProperty("name").GetString());
        }
    }
}
