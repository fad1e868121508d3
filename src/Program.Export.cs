/*
 * Exports one or more PST data files to a chosen format, applying filters read from a JSON string.
 * The formats are PDF, MBOX, CSV, ICS, vCard, PST, or any other format name, which goes to a
 * generic per-folder exporter. ExportPst first opens every source to count messages for progress.
 * It then reopens each source and walks its root folder, and the IPM subtree if not yet visited,
 * through a format-specific recursive walker. The walkers share a processed counter passed by
 * reference, a set of visited folder entry IDs, an optional log writer and one set of message keys
 * used for both duplicate exclusion and incremental history, which is saved to a hidden log in the
 * destination.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.Json;
using Beryl.Mail.DataFile;
using Beryl.Mail.Common;
using Beryl.Mail.MailApi;
using Beryl.Mail.Mbox;
using Beryl.Mail;
using Beryl.Mail.Mime;
using Beryl.Mail.Calendar;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;

namespace lanberia
{
    partial class Program
    {
        
        /// <summary>
        /// Returns an anonymous object holding success and message, or one holding error with the
        /// exception message. Exceptions inside, including the rethrown combined-PDF failure, are
        /// caught by the outer handler and reported this way instead of reaching the caller.
        /// </summary>
        private static object ExportPst(string pstPath, string destPath, string format, string filtersJson, bool isCorrupt)
        {
            try
            {
                // A JSON literal null deserializes to null and falls back to default filters;
                // malformed JSON throws and ends up in the outer catch as an error result.
                ExportFilters filters = JsonSerializer.Deserialize<ExportFilters>(filtersJson) ?? new ExportFilters();
                
                // A non-empty pstPaths list in the filters replaces the single pstPath argument,
                // which is then used only in the log header.
                List<string> pstPaths = (filters.pstPaths != null && filters.pstPaths.Count > 0) ? filters.pstPaths : new List<string> { pstPath };

                if (!Directory.Exists(destPath)) Directory.CreateDirectory(destPath);

                ReportStatus("Scanning PST structure...");
                // The count pass opens each source on its own and disposes it before export
                // begins, so every source is opened twice in total.
                int totalMessages = 0;
                
                
                foreach (var path in pstPaths)
                {
                    using (OutlookDataFile pst = OpenPstSafely(path, isCorrupt))
                    {

                        // Pass the itemLimit so the count reflects the items that will actually be processed
                        totalMessages += CountMessagesRecursive(pst.RootFolder, filters.itemLimit);
                        
                        var ipm = pst.GetPredefinedFolder(StandardFolder.ipm_subtree, true);
                        // The IPM subtree is counted separately only when it cannot be reached
                        // from the root; otherwise the root pass already counted its messages and
                        // adding it again would double them.
                        bool isIpmRoot = ipm != null && IsFolderInRoot(pst.RootFolder, ipm.EntryIdString);
                        if (ipm != null && !isIpmRoot)
                            totalMessages += CountMessagesRecursive(ipm, filters.itemLimit);

                    }
                }
                ReportStatus($"Found {totalMessages} messages to process.");



                int processedCount = 0;

                // Entry IDs of folders already walked; every walker checks it first, which is what
                // stops the IPM subtree pass below from repeating a subtree the root walk already
                // covered.
                HashSet<string> processedFolders = new HashSet<string>();

                string historyPath = Path.Combine(destPath, ".incremental_export_history.log");
                HashSet<string> processedMessageIdsHistory = new HashSet<string>();
                // The history holds keys from an earlier run that stopped short; it is read only
                // for incremental backups, and a read failure is swallowed so the export starts
                // with an empty set.
                if (filters.incrementalBackup && File.Exists(historyPath))
                {
                    try {
                        foreach(var line in File.ReadAllLines(historyPath))
                        {
                            if (!string.IsNullOrWhiteSpace(line)) processedMessageIdsHistory.Add(line.Trim());
                        }
                    } catch { }
                }

                // Initialize Detailed Logging Writer
                string logPath = Path.Combine(destPath, "Export_Log_Report.txt");
                StreamWriter? logWriter = null;
                if (filters.detailedLogging)
                {
                    // Opened with append set to false, so each run overwrites the previous report.
                    logWriter = new StreamWriter(logPath, false);
                    logWriter.WriteLine("--- EXPORT LOG REPORT ---");
                    logWriter.WriteLine($"Date: {DateTime.Now}");
                    logWriter.WriteLine("Source: " + pstPath);
                    logWriter.WriteLine("Format: " + format);
                    logWriter.WriteLine("Timezone: " + filters.timezone);
                    logWriter.WriteLine("----------------------------------");
                }

                try
                {
                    // Format names are compared after upper-casing, so pdf or Pdf also match; PDF
                    // without singlePdf falls through every branch to the generic exporter at the
                    // end.
                    if (format.ToUpper() == "PDF" && filters.singlePdf)
                    {
                        string combinedPdfPath = Path.Combine(destPath, "Combined_Export.pdf");
                        try {
                            // One PDF document gathers every message from every source and is
                            // saved only after all sources are walked, so a failure part way
                            // leaves no combined file.
                            PdfSharpCore.Pdf.PdfDocument doc = new PdfSharpCore.Pdf.PdfDocument();
                            // Passed by reference through all walks so only the first message of
                            // the whole export is treated as first, not the first of each folder
                            // or source.
                            bool isFirst = true;
                            foreach (var path in pstPaths)
                            {
                                using (OutlookDataFile pst = OpenPstSafely(path, isCorrupt))
                                {
                                    ProcessPdfDocRecursive(pst, pst.RootFolder, doc, ref isFirst, totalMessages, ref processedCount, filters, processedFolders, logWriter, processedMessageIdsHistory, historyPath);
                                    // Also handle IPM Subtree
                                    var ipm = pst.GetPredefinedFolder(StandardFolder.ipm_subtree, true);
                                    if (ipm != null && !processedFolders.Contains(ipm.EntryIdString))
                                        ProcessPdfDocRecursive(pst, ipm, doc, ref isFirst, totalMessages, ref processedCount, filters, processedFolders, logWriter, processedMessageIdsHistory, historyPath);
                                }
                            }
                            doc.Save(combinedPdfPath);
                            if (logWriter != null) logWriter.WriteLine($"[SUCCESS] Combined PDF saved: {combinedPdfPath}");
                        }
                        catch (Exception pdfex) { if (logWriter != null) logWriter.WriteLine($"[CRITICAL-PDF] {pdfex.Message}"); throw; }
                    }
                    else if (format.ToUpper() == "MBOX")
                    {
                        string mboxFilePath = Path.Combine(destPath, "Combined_Export.mbox");
                        // A destination ending in _TB_DIR makes the mbox file take that path with
                        // the marker removed, for example C:\out\Inbox_TB_DIR becomes the file
                        // C:\out\Inbox; Replace removes every occurrence of the marker, not only
                        // the trailing one.
                        if (destPath.EndsWith("_TB_DIR"))
                        {
                            mboxFilePath = destPath.Replace("_TB_DIR", "");
                        }
                        // Apply unique naming to prevent overwrites
                        mboxFilePath = GetUniqueFilePath(mboxFilePath);
                        
                        // Zero means no rollover. The unit is compared exactly with GB and
                        // anything else counts as megabytes: 2 with GB gives 2147483648 bytes, 500
                        // with MB gives 524288000. A splitSize that does not parse as a number
                        // leaves splitting off.
                        long maxSizeBytes = 0;
                        if (filters.splitPstMbox && 
                            long.TryParse(filters.splitSize, out long splitVal))
                        {
                            maxSizeBytes = filters.splitUnit == "GB" ? splitVal * 1024 * 1024 * 1024 : splitVal * 1024 * 1024;
                        }

                        FileStream mboxFs = new FileStream(mboxFilePath, FileMode.Create, FileAccess.Write);
                        // The context carries the current stream, writer, base path, limit and
                        // file index, so when the walker rolls over to a new file the change is
                        // seen by later folders and later sources.
                        var ctx = new MboxContext { Fs = mboxFs, Writer = new MboxStorageWriter(mboxFs, new MboxSaveOptions()), BasePath = mboxFilePath, MaxSizeBytes = maxSizeBytes };

                        try {
                            foreach (var path in pstPaths)
                            {
                                using (OutlookDataFile pst = OpenPstSafely(path, isCorrupt))
                                {
                                    ProcessMboxRecursive(pst, pst.RootFolder, ctx, totalMessages, ref processedCount, filters, processedFolders, logWriter, processedMessageIdsHistory, historyPath);
                                    var ipm = pst.GetPredefinedFolder(StandardFolder.ipm_subtree, true);
                                    if (ipm != null && !processedFolders.Contains(ipm.EntryIdString))
                                        ProcessMboxRecursive(pst, ipm, ctx, totalMessages, ref processedCount, filters, processedFolders, logWriter, processedMessageIdsHistory, historyPath);
                                }
                            }
                        }
                        finally 
                        {
                            // Runs even if a walk throws, and disposes the writer before its
                            // stream, the same order used during rollover.
                            ctx.Writer.Dispose();
                            ctx.Fs.Dispose();
                        }
                    }
                    else if (format.ToUpper() == "CSV")
                    {
                        string csvPath = GetUniqueFilePath(Path.Combine(destPath, "Combined_Export.csv"));
                        string header = "Type,Sender,Recipient,Subject,Date,Timezone,HasAttachments\n";
                        // The header is written once to a fresh unique path; the walker then
                        // appends one row per message.
                        File.WriteAllText(csvPath, header);
                        foreach (var path in pstPaths)
                        {
                            using (OutlookDataFile pst = OpenPstSafely(path, isCorrupt))
                            {
                                ProcessCsvRecursive(pst, pst.RootFolder, csvPath, totalMessages, ref processedCount, filters, processedFolders, logWriter, processedMessageIdsHistory, historyPath);
                                var ipm = pst.GetPredefinedFolder(StandardFolder.ipm_subtree, true);
                                if (ipm != null && !processedFolders.Contains(ipm.EntryIdString))
                                    ProcessCsvRecursive(pst, ipm, csvPath, totalMessages, ref processedCount, filters, processedFolders, logWriter, processedMessageIdsHistory, historyPath);
                            }
                        }
                    }
                    else if (format.ToUpper() == "ICS")
                    {
                        if (filters.preserveFolderStructure)
                        {
                            foreach (var path in pstPaths)
                            {
                                using (OutlookDataFile pst = OpenPstSafely(path, isCorrupt))
                                {
                                    ExportIcsFoldersRecursive(pst.RootFolder, destPath, totalMessages, ref processedCount, filters, processedFolders, logWriter);
                                    var ipm = pst.GetPredefinedFolder(StandardFolder.ipm_subtree, true);
                                    if (ipm != null && !processedFolders.Contains(ipm.EntryIdString))
                                        ExportIcsFoldersRecursive(ipm, destPath, totalMessages, ref processedCount, filters, processedFolders, logWriter);
                                }
                            }
                        }
                        else
                        {
                            string icsDestPath = GetUniqueFilePath(Path.Combine(destPath, "Combined_Calendar.ics"));
                            // A single calendar file receives items from all sources and is closed
                            // before the success line is logged.
                            using (var icsWriter = new CalendarWriter(icsDestPath))
                            {
                                foreach (var path in pstPaths)
                                {
                                    using (OutlookDataFile pst = OpenPstSafely(path, isCorrupt))
                                    {
                                        WriteIcsRecursive(pst.RootFolder, icsWriter, totalMessages, ref processedCount, filters, processedFolders, logWriter);
                                        var ipm = pst.GetPredefinedFolder(StandardFolder.ipm_subtree, true);
                                        if (ipm != null && !processedFolders.Contains(ipm.EntryIdString))
                                            WriteIcsRecursive(ipm, icsWriter, totalMessages, ref processedCount, filters, processedFolders, logWriter);
                                    }
                                }
                            }
                            if (logWriter != null) logWriter.WriteLine($"[SUCCESS] Combined ICS created: {icsDestPath}");
                        }
                    }
                    else if (format.ToUpper() == "VCARD" || format.ToUpper() == "VCF")
                    {
                        // With folder structure kept, each walker call gets the destination
                        // directory instead of a single shared output file.
                        if (filters.preserveFolderStructure)
                        {
                            foreach (var path in pstPaths)
                            {
                                using (OutlookDataFile pst = OpenPstSafely(path, isCorrupt))
                                {
                                    ExportVcfFoldersRecursive(pst.RootFolder, destPath, totalMessages, ref processedCount, filters, processedFolders, logWriter);
                                    var ipm = pst.GetPredefinedFolder(StandardFolder.ipm_subtree, true);
                                    if (ipm != null && !processedFolders.Contains(ipm.EntryIdString))
                                        ExportVcfFoldersRecursive(ipm, destPath, totalMessages, ref processedCount, filters, processedFolders, logWriter);
                                }
                            }
                        }
                        else
                        {
                            string vcfDestPath = GetUniqueFilePath(Path.Combine(destPath, "Combined_Contacts.vcf"));
                            
                            {
                                // Contacts from all sources accumulate in memory and are written
                                // in one save at the end.
                                MailApiContactCollection collection = new MailApiContactCollection();
                                foreach (var path in pstPaths)
                                {
                                    using (OutlookDataFile pst = OpenPstSafely(path, isCorrupt))
                                    {
                                        CollectContactsRecursive(pst.RootFolder, collection, totalMessages, ref processedCount, filters, processedFolders, logWriter);
                                        var ipm = pst.GetPredefinedFolder(StandardFolder.ipm_subtree, true);
                                        if (ipm != null && !processedFolders.Contains(ipm.EntryIdString))
                                            CollectContactsRecursive(ipm, collection, totalMessages, ref processedCount, filters, processedFolders, logWriter);
                                    }
                                }
                                // When no contacts were collected, no file is written and nothing
                                // is logged.
                                if (collection.Count > 0)
                                {
                                    collection.Save(vcfDestPath);
                                    if (logWriter != null) logWriter.WriteLine($"[SUCCESS] Combined VCF created: {vcfDestPath} ({collection.Count} contacts)");
                                }
                            }
                        }
                    }
                    else if (format.ToUpper() == "PST")
                    {
                        string targetPstFilePath = GetUniqueFilePath(Path.Combine(destPath, "Combined_Export.pst"));
                        // The target is created in Unicode 2003 format and closed at the end of
                        // this block, before the split step reads its size from disk.
                        using (OutlookDataFile targetPst = OutlookDataFile.Create(targetPstFilePath, FileFormatVersion.Unicode2003))
                        {
                            foreach (var path in pstPaths)
                            {
                                using (OutlookDataFile pst = OpenPstSafely(path, isCorrupt))
                                {
                                    // Copy source root items into target root
                                    CopyFoldersRecursiveWithProgress(pst, pst.RootFolder, () => targetPst.RootFolder, totalMessages, ref processedCount, filters, processedFolders, logWriter, processedMessageIdsHistory, historyPath);

                                    // Also copy the known standard folders, which may lie outside the root
                                    StandardFolder[] stdFolders = { 
                                        StandardFolder.ipm_subtree, 
                                        StandardFolder.inbox, 
                                        StandardFolder.outbox, 
                                        StandardFolder.sentitems, 
                                        StandardFolder.deleteditems, 
                                        StandardFolder.drafts 
                                    };
                                    
                                    // Each standard folder not already visited, such as one lying
                                    // outside the root, is copied under a same-named folder in the
                                    // target root; folders the root walk reached are skipped
                                    // through the visited set.
                                    foreach (var stdType in stdFolders)
                                    {
                                        var stdFolder = pst.GetPredefinedFolder(stdType, true);
                                        if (stdFolder != null && !processedFolders.Contains(stdFolder.EntryIdString))
                                        {
                                            // Define a creator that creates a subfolder in the target matching the name
                                            Func<Beryl.Mail.DataFile.DataFolder> targetParentCreator = () => 
                                                targetPst.RootFolder.GetSubFolder(stdFolder.DisplayName, true) 
                                                ?? targetPst.RootFolder.AddSubFolder(stdFolder.DisplayName, "IPF.Note");

                                            // A creator function is passed instead of a folder, so
                                            // the matching target folder is looked up, or added
                                            // with class IPF.Note, only when the copy needs it.
                                            CopyFoldersRecursiveWithProgress(pst, stdFolder, targetParentCreator, totalMessages, ref processedCount, filters, processedFolders, logWriter, processedMessageIdsHistory, historyPath);
                                        }
                                    }
                                }
                            }
                        }
                        // Split PST (Export Size Control)
                        if (filters.splitPstMbox && 
                            long.TryParse(filters.splitSize, out long pstMb))
                        {
                            // Same unit rule as MBOX: GB multiplies by 1024 three times, anything
                            // else by 1024 twice.
                            long limitBytes = filters.splitUnit == "GB" ? pstMb * 1024 * 1024 * 1024 : pstMb * 1024 * 1024;
                            var fi = new FileInfo(targetPstFilePath);
                            // Only an oversized result is split: it is reopened, split into parts
                            // of at most limitBytes in its own directory, and the combined
                            // original is deleted.
                            if (fi.Length > limitBytes)
                            {
                                ReportStatus("Splitting PST file...");
                                using (var f = OutlookDataFile.FromFile(targetPstFilePath, true))
                                {
                                    f.SplitInto(limitBytes, Path.GetDirectoryName(targetPstFilePath));
                                }
                                File.Delete(targetPstFilePath);
                            }
                        }
                    }
                    else
                    {
                        // Any other format name is handed unchanged to the generic per-folder
                        // exporter.
                        foreach (var path in pstPaths)
                        {
                            using (OutlookDataFile pst = OpenPstSafely(path, isCorrupt))
                            {
                                ProcessFolderForExportWithProgress(pst, pst.RootFolder, destPath, format, totalMessages, ref processedCount, filters, processedFolders, logWriter, processedMessageIdsHistory, historyPath);
                                // Also handle IPM Subtree which users expect to be the main folder
                                var ipm = pst.GetPredefinedFolder(StandardFolder.ipm_subtree, true);
                                if (ipm != null && !processedFolders.Contains(ipm.EntryIdString))
ProcessFolderForExportWithProgress(pst, ipm, destPath, format, totalMessages, ref processedCount, filters, processedFolders, logWriter, processedMessageIdsHistory, historyPath);
                            }
                        }
                    }
                }
                finally { 
                    if (!string.IsNullOrEmpty(destPath)) {
                        try {
                            string historyFilePath = Path.Combine(destPath, ".incremental_export_history.log");
                            // A run counts as complete when processedCount reaches the total or
                            // the item limit, and then the history is deleted so the next
                            // incremental run starts fresh. Skipped and failed messages also
                            // advance the counter, so a history is mainly left when an exception
                            // escapes a walker. Example: total 100 and no limit, stopped at 40,
                            // writes the history; 100 of 100 deletes it.
                            if (processedCount >= totalMessages || (filters.itemLimit > 0 && processedCount >= filters.itemLimit)) {
                                if (File.Exists(historyFilePath)) File.Delete(historyFilePath);
                            } else if (processedMessageIdsHistory.Count > 0) {
                                // The saved set mixes message entry IDs with any
                                // duplicate-exclusion keys that ShouldSkipMessage added.
                                File.WriteAllLines(historyFilePath, processedMessageIdsHistory);
                            }
                        } catch {}
                    }
                    if (logWriter != null) 
                    { 
                        logWriter.WriteLine("----------------------------------");
                        logWriter.WriteLine($"Export Finished. Total Processed: {processedCount}/{totalMessages}");
                        // Disposing flushes the report; it happens here so the footer is written
                        // even when a walker threw.
                        logWriter.Dispose(); 
                    } 
                }

                // The message echoes the format as given, not upper-cased.
                return new { success = true, message = "Exported to " + format + " successfully." };
            }
            catch (Exception ex) { return new { error = ex.Message }; }
        }

        /// <summary>
        /// Decides whether a message is filtered out and, as a side effect, records its duplicate
        /// key in messageIds, so a second call for the same message reports a duplicate. Checks run
        /// in the order attachments, start date, end date, duplicates, so a message rejected by an
        /// earlier check never registers a key.
        /// </summary>
        private static bool ShouldSkipMessage(OutlookMessage msg, ExportFilters filters, HashSet<string> messageIds)
        {
            // A message that failed to extract counts as skipped; callers still count it as
            // processed.
            if (msg == null) return true;

            // Attachment Filter
            if (filters.exportOnlyAttachments && msg.Attachments.Count == 0) return true;

            // Date Filter
            if (!string.IsNullOrEmpty(filters.startDate) && DateTime.TryParse(filters.startDate, out DateTime start))
            {
                // Messages without ClientSubmitTime pass both date bounds, and a date string that
                // does not parse disables its bound.
                if (msg.ClientSubmitTime.HasValue && msg.ClientSubmitTime.Value < start) return true;
            }
            // The test is strictly greater than the end date plus one day, so a message timed
            // exactly at the following midnight is still kept.
            if (!string.IsNullOrEmpty(filters.endDate) && DateTime.TryParse(filters.endDate, out DateTime end))
            {
                // Add 1 day to include the whole end date
                if (msg.ClientSubmitTime.HasValue && msg.ClientSubmitTime.Value > end.AddDays(1)) return true;
            }

            // Duplicate Exclusion (by Message ID or Subject + Date)
            if (filters.excludeDuplicates)
            {
                // Without an Internet message ID the key is subject plus submit-time ticks, with 0
                // when no time is set: two untimed messages titled Hi both give Hi_0 and the
                // second is dropped. A null subject joins as an empty string.
                string key = !string.IsNullOrEmpty(msg.InternetMessageId) 
                    ? msg.InternetMessageId 
                    : msg.Subject + "_" + (msg.ClientSubmitTime?.Ticks ?? 0);
                
                if (messageIds.Contains(key)) return true;
                messageIds.Add(key);
            }

            return false;
        }



        /// <summary>
        /// Returns the path unchanged if free; otherwise appends a counter in parentheses before
        /// the extension.
        /// </summary>
        private static string GetUniqueFilePath(string filePath)
        {
            if (!File.Exists(filePath)) return filePath;
            string? directory = Path.GetDirectoryName(filePath);
            string filename = Path.GetFileNameWithoutExtension(filePath);
            string extension = Path.GetExtension(filePath);
            
            // Counting starts at 1 on every call: with report.csv and report (1).csv present, the
            // result is report (2).csv.
            int count = 1;
            while (File.Exists(filePath))
            {
                filePath = Path.Combine(directory!, $"{filename} ({count}){extension}");
                count++;
            }
            return filePath;
        }

        /// <summary>
        /// MBOX walker that takes the writer, stream, limit and base path as separate arguments
        /// instead of a shared context. Its item limit is compared with the running processed
        /// count, so it caps the whole walk instead of each folder, and it neither enriches
        /// non-email items nor records entry IDs or history.
        /// </summary>
        private static void ProcessMboxRecursiveWithSplit(OutlookDataFile pst, DataFolder folder, MboxStorageWriter writer, int total, ref int processed, ExportFilters filters, HashSet<string> processedFolders, StreamWriter? logWriter, HashSet<string> messageIds, FileStream fs, long maxSizeBytes, string basePath, ref int fileIndex )
        {
            // Marking the folder before any filtering means a filtered-out folder is still never
            // walked again.
            if (processedFolders.Contains(folder.EntryIdString)) return;
            processedFolders.Add(folder.EntryIdString);

            // With emptyFolders set, a folder whose whole tree holds no messages is skipped along
            // with its subfolders.
            if (filters.emptyFolders && IsFolderEmptyRecursive(folder)) return;

            // A folder's own messages are exported when no folder list is given or the list names
            // it by entry ID or display name; subfolders are walked either way, so a selected
            // folder under an unselected parent is still reached.
            if (filters.specificFolders == null || filters.specificFolders.Count == 0 || 
                filters.specificFolders.Contains(folder.EntryIdString) || filters.specificFolders.Contains(folder.DisplayName))
            {
                foreach (OutlookMessage msgSlim in folder.GetContents())
                {
                    if (filters.itemLimit > 0 && processed >= filters.itemLimit) break;
                    try {
                        // Continue inside the try still runs the finally block, so entries skipped
                        // as already exported advance the progress count.
                        if (filters.incrementalBackup && messageIds.Contains(msgSlim.EntryIdString))
                        {

                            continue;
                        }

                        // The listing yields light items; the full message with body and
                        // attachments is extracted here.
                        OutlookMessage? msg = pst.ExtractMessage(msgSlim);
                        if (ShouldSkipMessage(msg, filters, messageIds)) continue;

                        if (msg != null) {
                            // Performance: Perform size check before potentially expensive rendering+byte conversion
                                if (maxSizeBytes > 0 && fs.Length >= maxSizeBytes)
                                {
                                    // When the current file has reached the limit, the next name
                                    // is the base with an index suffix, for example
                                    // Combined_Export.mbox then Combined_Export_1.mbox and
                                    // Combined_Export_2.mbox. The new stream and writer replace
                                    // this call's parameters for the rest of this folder and are
                                    // the ones passed to its subfolders; fileIndex is by reference
                                    // so numbering continues.
                                    fileIndex++;
                                    string ext = Path.GetExtension(basePath);
                                    string name = Path.GetFileNameWithoutExtension(basePath);
                                    string newPath = Path.Combine(Path.GetDirectoryName(basePath)!, name + "_" + fileIndex.ToString() + ext);
                                    fs.Flush();
                                    fs.Close();
                                    fs.Dispose();
                                    // FileMode.Create overwrites any file already at the indexed
                                    // name.
                                    fs = new FileStream(newPath, FileMode.Create, FileAccess.Write);
                                    writer = new MboxStorageWriter(fs, new MboxSaveOptions());
                                }


                            if (filters.excludeAttachments)
                            {
                                // Attachments are cleared before conversion, so the MIME output
                                // carries none.
                                msg.Attachments.Clear();
                            }
                            using (Beryl.Mail.Mime.MailMessage mailMsg = msg.ToMailMessage(new MailConversionOptions()))
                            {
                                writer.WriteMessage(mailMsg);
                            }
                        }
                    }
                    catch (Exception ex) { if (logWriter != null) logWriter.WriteLine($"[ERROR] MBOX: {msgSlim.Subject} - {ex.Message}"); }
                    finally { processed++; ReportProgress(processed, total); }
                }
            }

            // Recursion is depth-first: a folder's own messages are written before any of its
            // subfolders'.
            foreach (DataFolder sub in folder.GetSubFolders())
                ProcessMboxRecursiveWithSplit(pst, sub, writer, total, ref processed, filters, processedFolders, logWriter, messageIds, fs, maxSizeBytes, basePath, ref fileIndex);
        }

        /// <summary>
        /// Walks a folder tree depth-first, writing each kept message to the current mbox file in
        /// ctx and rolling over to a new numbered file at the size limit. The item limit is checked
        /// against a per-folder read counter, so each folder contributes at most itemLimit items,
        /// and skipped or failed items use up that allowance too.
        /// </summary>
        private static void ProcessMboxRecursive(OutlookDataFile pst, DataFolder folder, MboxContext ctx, int total, ref int processed, ExportFilters filters, HashSet<string> processedFolders, StreamWriter? logWriter, HashSet<string> messageIds, string historyPath)
        {
            if (processedFolders.Contains(folder.EntryIdString)) return;
            processedFolders.Add(folder.EntryIdString);

            if (filters.emptyFolders && IsFolderEmptyRecursive(folder)) return;

            // Counts every item read from this folder, whether exported, skipped or failed, and
            // resets for each subfolder.
            int folderReadCount = 0;

            if (filters.specificFolders == null || filters.specificFolders.Count == 0 || 
                filters.specificFolders.Contains(folder.EntryIdString) || filters.specificFolders.Contains(folder.DisplayName))
            {
                foreach (OutlookMessage msgSlim in folder.GetContents())
                {
                    if (filters.itemLimit > 0 && folderReadCount >= filters.itemLimit) break;
                    folderReadCount++;
                    
                    try {
                        // Continue inside the try still runs the finally block, so entries skipped
                        // from a previous run advance progress.
                        if (filters.incrementalBackup && messageIds.Contains(msgSlim.EntryIdString))
                        {

                            continue;
                        }

                        OutlookMessage? msg = pst.ExtractMessage(msgSlim);
                        if (ShouldSkipMessage(msg, filters, messageIds)) continue;

                        if (msg != null) {
                            // Size Limit / Split check before expensive rendering tasks + safety guard
                            if (ctx.MaxSizeBytes > 0 && ctx.Fs.Length >= ctx.MaxSizeBytes)
                            {
                                // The check comes before writing, so one file can exceed the limit
                                // by up to one message. The indexed name sits next to the base
                                // file, for example Combined_Export_1.mbox.
                                ctx.FileIndex++;
                                string ext = Path.GetExtension(ctx.BasePath);
                                string name = Path.GetFileNameWithoutExtension(ctx.BasePath);
                                string newPath = Path.Combine(Path.GetDirectoryName(ctx.BasePath)!, $"{name}_{ctx.FileIndex}{ext}");
                                ctx.Fs.Flush();
                                ctx.Writer.Dispose(); // Dispose writer for old file before closing FS to ensure 'From' line is flushed
                                ctx.Fs.Dispose();
                                // FileMode.Create overwrites any existing file at the indexed
                                // name.
                                ctx.Fs = new FileStream(newPath, FileMode.Create, FileAccess.Write);
                                ctx.Writer = new MboxStorageWriter(ctx.Fs, new MboxSaveOptions());
                            }


                            if (filters.excludeAttachments)
                            {
                                msg.Attachments.Clear();
                            }

                            EnrichNonEmailMessage(msg);

                            using (Beryl.Mail.Mime.MailMessage mailMsg = msg.ToMailMessage(new MailConversionOptions()))
                            {
                                ctx.Writer.WriteMessage(mailMsg);
                                // Flushing after each message keeps Fs.Length current, which the
                                // size check on the next message reads.
                                ctx.Fs.Flush();
                            }

                            // Recording the entry ID lets a later incremental run skip this
                            // message.
                            messageIds.Add(msgSlim.EntryIdString);

                            // Incremental Export History Tracking
                            if (processed % 5 == 0 && !string.IsNullOrEmpty(historyPath))
                            {
                                // processed is incremented only in finally, so this sees the count
                                // before the current message: saves happen at 0, 5, 10 and so on,
                                // each rewriting the whole set. A failed write is ignored and
                                // retried at the next multiple.
                                try {
                                    File.WriteAllLines(historyPath, messageIds);
                                } catch { }
                            }
                        }
                    }
                    catch (Exception ex) { if (logWriter != null) logWriter.WriteLine($"[ERROR] MBOX: {msgSlim.Subject} - {ex.Message}"); }
                    finally { processed++; ReportProgress(processed, total); }
                }
            }

            foreach (DataFolder sub in folder.GetSubFolders())
                ProcessMboxRecursive(pst, sub, ctx, total, ref processed, filters, processedFolders, logWriter, messageIds, historyPath);
        }

        /// <summary>
        /// Appends each kept message to the shared PDF document. firstMessage is by reference, so
        /// only the first message of the whole export passes false as the last argument of
        /// AddMessageToPdfDoc and every later message passes true.
        /// </summary>
        private static void ProcessPdfDocRecursive(OutlookDataFile pst, DataFolder folder, PdfSharpCore.Pdf.PdfDocument pdfDoc, ref bool firstMessage, int total, ref int processed, ExportFilters filters, HashSet<string> processedFolders, StreamWriter? logWriter, HashSet<string> messageIds, string historyPath)
        {
            if (processedFolders.Contains(folder.EntryIdString)) return;
            processedFolders.Add(folder.EntryIdString);

            // With emptyFolders set, a folder whose tree holds no messages is skipped along with
            // its subfolders.
            if (filters.emptyFolders && IsFolderEmptyRecursive(folder)) return;

            int folderReadCount = 0;
            if (filters.specificFolders == null || filters.specificFolders.Count == 0 || 
                filters.specificFolders.Contains(folder.EntryIdString) || filters.specificFolders.Contains(folder.DisplayName))
            {
                foreach (OutlookMessage msgSlim in folder.GetContents())
                {
                    // The limit applies per folder: each folder adds at most itemLimit items,
                    // counting skipped and failed ones.
                    if (filters.itemLimit > 0 && folderReadCount >= filters.itemLimit) break;
                    folderReadCount++;
                    
                    try {
                        // Continue still runs the finally block, so skipped entries advance
                        // progress.
                        if (filters.incrementalBackup && messageIds.Contains(msgSlim.EntryIdString))
                        {

                            continue;
                        }

                        OutlookMessage? msg = pst.ExtractMessage(msgSlim);
                        if (ShouldSkipMessage(msg, filters, messageIds)) continue;

                        if (msg != null) {
                            if (filters.excludeAttachments) msg.Attachments.Clear();
                            EnrichNonEmailMessage(msg);
                            ReportStatus($"Processing: {msg.Subject}");
                            AddMessageToPdfDoc(pdfDoc, msg, filters.timezone, !firstMessage);
                            // Cleared only after a successful add, so a message that throws while
                            // being added leaves the next one still treated as first.
                            firstMessage = false;
                            if (logWriter != null) logWriter.WriteLine($"[SUCCESS] PDF-Stream: {msg.Subject}");
                            // Recording the entry ID lets a later incremental run skip this
                            // message.
                            messageIds.Add(msgSlim.EntryIdString);

                            // Uses the count before this message, so saves happen at 0, 5, 10 and
                            // so on.
                            if (processed % 5 == 0 && !string.IsNullOrEmpty(historyPath))
                            {
                                try {
                                    File.WriteAllLines(historyPath, messageIds);
                                } catch { }
                            }
                        }
                    }
                    catch (Exception ex) { if (logWriter != null) logWriter.WriteLine($"[ERROR] PDF-Stream: {msgSlim.Subject} - {ex.Message}"); }
                    finally { processed++; ReportProgress(processed, total); }
                }
            }
            foreach (DataFolder sub in folder.GetSubFolders())
                ProcessPdfDocRecursive(pst, sub, pdfDoc, ref firstMessage, total, ref processed, filters, processedFolders, logWriter, messageIds, historyPath);
        }

        /// <summary>
        /// Appends one CSV row per kept message and saves its attachments into a per-message folder
        /// next to the CSV. Unlike the MBOX and PDF walkers it applies no emptyFolders check; the
        /// folder list, per-folder item limit and incremental skip work as in those walkers.
        /// </summary>
        private static void ProcessCsvRecursive(OutlookDataFile pst, DataFolder folder, string csvPath, int total, ref int processed, ExportFilters filters, HashSet<string> processedFolders, StreamWriter? logWriter, HashSet<string> messageIds, string historyPath)
        {
            if (processedFolders.Contains(folder.EntryIdString)) return;
            processedFolders.Add(folder.EntryIdString);

            int folderReadCount = 0;
            if (filters.specificFolders == null || filters.specificFolders.Count == 0 || 
                filters.specificFolders.Contains(folder.EntryIdString) || filters.specificFolders.Contains(folder.DisplayName))
            {
                foreach (OutlookMessage msgSlim in folder.GetContents())
                {
                    // Per-folder limit: each folder adds at most itemLimit rows, and skipped or
                    // failed items count toward it.
                    if (filters.itemLimit > 0 && folderReadCount >= filters.itemLimit) break;
                    folderReadCount++;

                    try {
                        // Continue still runs the finally block, so skipped entries advance
                        // progress.
                        if (filters.incrementalBackup && messageIds.Contains(msgSlim.EntryIdString))
                        {

                            continue;
                        }

                        OutlookMessage? msg = pst.ExtractMessage(msgSlim);
                        if (ShouldSkipMessage(msg, filters, messageIds)) continue;

                        if (msg != null) {
                            if (filters.excludeAttachments) msg.Attachments.Clear();
                            // Double quotes become apostrophes so each value can be wrapped in
                            // quotes without escaping.
                            string sender = (msg.SenderEmailAddress ?? "").Replace("\"", "'");
                            string to = (msg.DisplayTo ?? "").Replace("\"", "'");
                            string sub = (msg.Subject ?? "No Subject").Replace("\"", "'");
                            // The date is rendered in the user's chosen timezone, and the timezone
                            // name is written alongside it.
                            string date = ConvertToUserTimezone(msg.ClientSubmitTime, filters.timezone);
                            string tz = filters.timezone;
                            
                            // After excludeAttachments has cleared the list, this is False even
                            // for messages that had attachments.
                            bool hasAtt = msg.Attachments.Count > 0;
                            string msgType = msg.MessageClass; // Email type (IPM.Note, IPM.Task, etc.)
                            // Produces a row such as "IPM.Note","x","y","Hi","date","UTC","True",
                            // matching the seven header columns.
                            string line = $"\"{msgType}\",\"{sender}\",\"{to}\",\"{sub}\",\"{date}\",\"{tz}\",\"{hasAtt}\"\n";
                            
                            // Each row reopens the file and appends, so rows follow traversal
                            // order and rows already written survive a later failure.
                            File.AppendAllText(csvPath, line);
                            if (logWriter != null) logWriter.WriteLine($"[SUCCESS] CSV-Index: {msg.Subject}");

                            // Save attachments if not excluded and present
                            if (!filters.excludeAttachments && msg.Attachments.Count > 0)
                            {
                                string? directory = Path.GetDirectoryName(csvPath);
                                // All attachments go under one folder named after the CSV, for
                                // example Combined_Export_Attachments beside Combined_Export.csv.
                                string attachmentsFolderName = Path.GetFileNameWithoutExtension(csvPath) + "_Attachments";
                                string mainAttachPath = Path.Combine(directory!, attachmentsFolderName);
                                
                                // Path-unsafe characters become underscores, so Re: Q3/Plan?
                                // becomes Re_ Q3_Plan_, then the result is cut to 50 characters.
                                string safeSubject = (msg.Subject ?? "NoSubject").Replace("/", "_").Replace("\\", "_").Replace(":", "_").Replace("*", "_").Replace("?", "_").Replace("\"", "_").Replace("<", "_").Replace(">", "_").Replace("|", "_");
                                if (safeSubject.Length > 50) safeSubject = safeSubject.Substring(0, 50);
                                // The first 8 characters of a new GUID keep messages with equal
                                // subjects in separate folders.
                                string emailFolderName = safeSubject + "_" + Guid.NewGuid().ToString().Substring(0, 8);
                                string emailAttachPath = Path.Combine(mainAttachPath, emailFolderName);

                                // The folder is created on the first attachment only, inside the
                                // loop.
                                bool folderCreated = false;
                                foreach (MailApiAttachment att in msg.Attachments)
                                {
                                    if (!folderCreated) 
                                    {
                                        Directory.CreateDirectory(emailAttachPath);
                                        folderCreated = true;
                                    }
                                    // The display name is preferred over the file name, with
                                    // attachment as the last fallback; characters invalid in file
                                    // names become underscores.
                                    string attName = att.DisplayName ?? att.FileName ?? "attachment";
                                    // Clean filename
                                    char[] invalidChars = Path.GetInvalidFileNameChars();
                                    attName = new string(attName.Select(c => invalidChars.Contains(c) ? '_' : c).ToArray());
                                    // A failed attachment is logged and skipped without failing
                                    // the row already written.
                                    try { att.Save(Path.Combine(emailAttachPath, attName)); } 
                                    catch (Exception ax) { if (logWriter != null) logWriter.WriteLine($"[ATTACH-ERROR] {attName}: {ax.Message}"); }
                                }
                            }

                            // Recording the entry ID lets a later incremental run skip this
                            // message.
                            messageIds.Add(msgSlim.EntryIdString);

                            // Uses the count before this message, so the history is rewritten at
                            // 0, 5, 10 and so on.
                            if (processed % 5 == 0 && !string.IsNullOrEmpty(historyPath))
                            {
                                try {
                                    File.WriteAllLines(historyPath, messageIds);
                                } catch { }
                            }
                        }
                    }
                    catch (Exception ex) { if (logWriter != null) logWriter.WriteLine($"[ERROR] CSV-Index: {msgSlim.Subject} - {ex.Message}"); }
                    finally { processed++; ReportProgress(processed, total); }
                }
            }
            // Subfolders are walked after this folder's messages, whether or not this folder was
            // selected.
            foreach (DataFolder sub in folder.GetSubFolders())
                ProcessCsvRecursive(pst, sub, csvPath, total, ref processed, filters, processedFolders, logWriter, messageIds, historyPath);
        }

    }
}
