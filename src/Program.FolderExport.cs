/*
 * Walks a mail data file's folder tree to export its content: calendar folders as ICS files or
 * into one shared writer, contact folders as VCF files or into one collection, messages as one
 * file each in a chosen format, or messages copied into a folder tree of another data file. Every
 * walker takes the same set of visited entry ids, so a folder reached twice is handled once, and
 * the same filters for folder selection, per-folder item limit and skipping of folders whose whole
 * subtree is empty. A counter passed by ref adds up handled items across the recursion, and
 * ReportProgress prints it as throttled PROGRESS lines. The message walkers add each exported
 * message id to messageIds and now and then write that set to historyPath, so an incremental run
 * skips those messages. Helpers convert times to a chosen zone, put the details of contacts,
 * appointments and other non-mail items at the top of their bodies, and inline CID-referenced
 * images into HTML.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Runtime.InteropServices;
using Beryl.Mail.DataFile;
using Beryl.Mail.MailApi;
using Beryl.Mail.Common;
using PdfSharpCore.Pdf;
using PdfSharpCore.Drawing;

namespace lanberia;

internal partial class Program
{
    /// <summary>
    /// Writes one ICS file per selected calendar folder, named after the folder. With
    /// preserveFolderStructure each level adds a sanitized subdirectory, and that path becomes the
    /// base for the children, so the directories follow the folder tree; otherwise every file lands
    /// in baseDestPath. A folder that is not selected is not exported, but its subfolders are still
    /// walked. The directory is created only when the folder has at least one calendar item.
    /// </summary>
    private static void ExportIcsFoldersRecursive(DataFolder folder, string baseDestPath, int total, ref int processed, ExportFilters filters, HashSet<string> processedFolders, StreamWriter? logWriter = null)
    {
        // Entry ids are recorded before anything else, so a folder met again later in the walk,
        // even from another branch, returns at once.
        if (processedFolders.Contains(folder.EntryIdString)) return;
        processedFolders.Add(folder.EntryIdString);

        if (filters.emptyFolders && IsFolderEmptyRecursive(folder)) return;

        string currentFolderPath = filters.preserveFolderStructure 
            ? Path.Combine(baseDestPath, SanitizePath(folder.DisplayName)) 
            : baseDestPath;

        if (filters.specificFolders == null || filters.specificFolders.Count == 0 || filters.specificFolders.Contains(folder.EntryIdString) || filters.specificFolders.Contains(folder.DisplayName))
        {
            MailApiCalendarCollection calendarItems = folder.GetCalendarItems(false);
            if (calendarItems.Count > 0)
            {
                if (!Directory.Exists(currentFolderPath)) Directory.CreateDirectory(currentFolderPath);
                
                string safeName = SanitizePath(folder.DisplayName);
                // A display name made only of characters that sanitizing removes would give an
                // unnamed ".ics" file, so a fixed fallback name is used.
                if (string.IsNullOrWhiteSpace(safeName)) safeName = "Calendar";
                
                string destPath = Path.Combine(currentFolderPath, $"{safeName}.ics");
                calendarItems.Save(destPath);
                // The whole collection counts toward progress at once, since it is saved with a
                // single call.
                processed += calendarItems.Count;
                ReportProgress(processed, total);

                if (logWriter != null)
                {
                    logWriter.WriteLine($"[SUCCESS] ICS saved: {destPath} ({calendarItems.Count} items)");
                }
            }
        }

        foreach (DataFolder subFolder in folder.GetSubFolders())
        {
            ExportIcsFoldersRecursive(subFolder, currentFolderPath, total, ref processed, filters, processedFolders, logWriter);
        }
    }

    /// <summary>
    /// Streams each calendar item of the selected folders into one caller-owned writer, so the
    /// whole tree ends up in one output. Progress advances by one for each item written.
    /// </summary>
    private static void WriteIcsRecursive(DataFolder folder, Beryl.Mail.Calendar.CalendarWriter writer, int total, ref int processed, ExportFilters filters, HashSet<string> processedFolders, StreamWriter? logWriter = null)
    {
        if (processedFolders.Contains(folder.EntryIdString)) return;
        processedFolders.Add(folder.EntryIdString);

        if (filters.emptyFolders && IsFolderEmptyRecursive(folder)) return;

        if (filters.specificFolders == null || filters.specificFolders.Count == 0 || filters.specificFolders.Contains(folder.EntryIdString) || filters.specificFolders.Contains(folder.DisplayName))
        {
            foreach (var item in folder.GetCalendarItems(false))
            {
                writer.Write(item);
                processed++;
                ReportProgress(processed, total);
            }
        }
        
        foreach (DataFolder subFolder in folder.GetSubFolders())
        {
            WriteIcsRecursive(subFolder, writer, total, ref processed, filters, processedFolders, logWriter);
        }
    }

    /// <summary>
    /// Same walk as ExportIcsFoldersRecursive, but for contact items: one VCF file per selected
    /// contact folder, with "Contacts" as the fallback name.
    /// </summary>
    private static void ExportVcfFoldersRecursive(DataFolder folder, string baseDestPath, int total, ref int processed, ExportFilters filters, HashSet<string> processedFolders, StreamWriter? logWriter = null)
    {
        if (processedFolders.Contains(folder.EntryIdString)) return;
        processedFolders.Add(folder.EntryIdString);

        if (filters.emptyFolders && IsFolderEmptyRecursive(folder)) return;

        string currentFolderPath = filters.preserveFolderStructure 
            ? Path.Combine(baseDestPath, SanitizePath(folder.DisplayName)) 
            : baseDestPath;

        if (filters.specificFolders == null || filters.specificFolders.Count == 0 || filters.specificFolders.Contains(folder.EntryIdString) || filters.specificFolders.Contains(folder.DisplayName))
        {
            MailApiContactCollection contactItems = folder.GetContactItems(false);
            if (contactItems.Count > 0)
            {
                if (!Directory.Exists(currentFolderPath)) Directory.CreateDirectory(currentFolderPath);
                
                string safeName = SanitizePath(folder.DisplayName);
                if (string.IsNullOrWhiteSpace(safeName)) safeName = "Contacts";
                
                string destPath = Path.Combine(currentFolderPath, $"{safeName}.vcf");
                contactItems.Save(destPath);
                processed += contactItems.Count;
                ReportProgress(processed, total);

                if (logWriter != null)
                {
                    logWriter.WriteLine($"[SUCCESS] VCF saved: {destPath} ({contactItems.Count} contacts)");
                }
            }
        }

        foreach (DataFolder subFolder in folder.GetSubFolders())
        {
            ExportVcfFoldersRecursive(subFolder, currentFolderPath, total, ref processed, filters, processedFolders, logWriter);
        }
    }

    /// <summary>
    /// Adds the contacts of all selected folders to one caller-supplied collection, so the caller
    /// can save them together. The same visited-set, empty-subtree and selection rules apply as in
    /// the file-per-folder export.
    /// </summary>
    private static void CollectContactsRecursive(DataFolder folder, MailApiContactCollection coll, int total, ref int processed, ExportFilters filters, HashSet<string> processedFolders, StreamWriter? logWriter = null)
    {
        if (processedFolders.Contains(folder.EntryIdString)) return;
        processedFolders.Add(folder.EntryIdString);

        if (filters.emptyFolders && IsFolderEmptyRecursive(folder)) return;

        if (filters.specificFolders == null || filters.specificFolders.Count == 0 || filters.specificFolders.Contains(folder.EntryIdString) || filters.specificFolders.Contains(folder.DisplayName))
        {
            foreach (MailApiContact c in folder.GetContactItems(false))
            {
                coll.Add(c);
                processed++;
                ReportProgress(processed, total);
            }
        }
        
        foreach (DataFolder subFolder in folder.GetSubFolders())
        {
            CollectContactsRecursive(subFolder, coll, total, ref processed, filters, processedFolders, logWriter);
        }
    }

    /// <summary>
    /// Depth-first search of the subtree for a folder with the given entry id. The root itself
    /// counts as a match.
    /// </summary>
    private static bool IsFolderInRoot(DataFolder folder, string entryId)
    {
        if (folder.EntryIdString == entryId) return true;
        foreach (var sub in folder.GetSubFolders())
            if (IsFolderInRoot(sub, entryId)) return true;
        return false;
    }

    /// <summary>
    /// Adds up ContentCount over the subtree and caps each folder at itemLimit when that is
    /// positive, matching how the export loops stop per folder. Example: limit 10, a folder with 25
    /// items and one child with 3 gives 10 + 3 = 13; with limit 0 it gives 28.
    /// </summary>
    private static int CountMessagesRecursive(DataFolder folder, int itemLimit)
    {
        int count = folder.ContentCount;
        if (itemLimit > 0 && count > itemLimit) count = itemLimit;
        foreach (DataFolder subFolder in folder.GetSubFolders())
        {
            count += CountMessagesRecursive(subFolder, itemLimit);
        }
        return count;
    }

    /// <summary>
    /// A folder counts as empty only when it and every folder below it have no content. It stops at
    /// the first non-empty folder found, and null counts as empty.
    /// </summary>
    private static bool IsFolderEmptyRecursive(DataFolder? folder)
    {
        if (folder == null) return true;
        if (folder.ContentCount > 0) return false;
        foreach (var subFolder in folder.GetSubFolders())
        {
            if (!IsFolderEmptyRecursive(subFolder)) return false;
        }
        return true;
    }

    /// <summary>
    /// Copies messages from the source tree into a target data file and creates target folders only
    /// when needed. getTargetFolder is called at most once per source folder: ensureFolder caches
    /// its result, so a target folder is made only on the first message added or when a child needs
    /// a parent. Unlike the file exports, selection here matches specificFolders only by entry id,
    /// not by display name.
    /// </summary>
    private static void CopyFoldersRecursiveWithProgress(OutlookDataFile sourcePst, DataFolder sourceFolder, Func<DataFolder> getTargetFolder, int total, ref int processed, ExportFilters filters, HashSet<string> processedFolders, StreamWriter? logWriter, HashSet<string>? messageIds = null, string? historyPath = null)
    {
        if (processedFolders.Contains(sourceFolder.EntryIdString)) return;
        processedFolders.Add(sourceFolder.EntryIdString);

        if (filters.emptyFolders && IsFolderEmptyRecursive(sourceFolder)) return;

        int count = 0;
        bool isSelected = filters.specificFolders == null || filters.specificFolders.Count == 0 || 
                          filters.specificFolders.Contains(sourceFolder.EntryIdString);

        DataFolder? currentTargetFolder = null;
        Func<DataFolder> ensureFolder = () => currentTargetFolder ?? (currentTargetFolder = getTargetFolder());

        // When filters.emptyFolders is not set, the target folder is created even if no message
        // ends up in it, so the source tree is copied as is, empty folders included.
        if (!filters.emptyFolders) ensureFolder(); // Pre-create folder if not in "empty folders" mode

        if (isSelected)
        {
            foreach (OutlookMessage msg in sourceFolder.GetContents())
            {
                // count grows for each message tried, skipped ones included, so itemLimit bounds
                // the messages looked at, not the messages copied.
                if (filters.itemLimit > 0 && count >= filters.itemLimit) break;
                count++;
                try
                {
                    // The continue still runs the finally block, so a skipped message still
                    // advances the progress counter.
                    if (filters.incrementalBackup && messageIds!.Contains(msg.EntryIdString)) continue;
                    
                    OutlookMessage extracted = sourcePst.ExtractMessage(msg);
                    // ShouldSkipMessage is asked before the null check, so it also gets messages
                    // whose extraction returned null.
                    if (ShouldSkipMessage(extracted, filters, messageIds)) continue;

                    if (extracted != null)
                    {
                        if (filters.excludeAttachments) extracted.Attachments.Clear();
                        
                        ensureFolder().AddMessage(extracted);
                        // messageIds is dereferenced without a check, so callers must pass a set
                        // whenever a message can reach this point.
                        messageIds!.Add(msg.EntryIdString);

                        // processed has not yet been raised for this message, so the history is
                        // written when the counter stands at 0, 50, 100 and so on. A failed write
                        // is ignored and the copy goes on.
                        if (processed % 50 == 0 && !string.IsNullOrEmpty(historyPath))
                        {
                            // Periodically save the backup history
                            try { File.WriteAllLines(historyPath!, messageIds!); } catch { }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure on one message is logged and the loop moves on to the next
                    // message.
                    if (logWriter != null) logWriter.WriteLine("[ERROR] PST-Copy: " + msg.Subject + " - " + ex.Message);
                }
                finally
                {
                    processed++;
                    ReportProgress(processed, total);
                }
            }
        }
        
        // Each child gets a factory instead of a ready folder: the parent is created or fetched
        // only when the child actually needs its own target. An existing subfolder of the same
        // sanitized name is reused, and AddSubFolder runs only when none exists.
        foreach (DataFolder child in sourceFolder.GetSubFolders())
        {
            try
            {
                if (filters.emptyFolders && IsFolderEmptyRecursive(child)) continue;
                string safeName = SanitizePath(child.DisplayName);
                Func<DataFolder> nextTarget = () => {
                    var parent = ensureFolder();
                    return parent.GetSubFolder(safeName, true) ?? parent.AddSubFolder(safeName, "IPF.Note");
                };
                CopyFoldersRecursiveWithProgress(sourcePst, child, nextTarget, total, ref processed, filters, processedFolders, logWriter, messageIds, historyPath);
            }
            catch (Exception ex)
            {
                // An error in one child subtree is logged and does not stop its siblings.
                if (logWriter != null) logWriter.WriteLine("[ERROR] Folder-Create: " + child.DisplayName + " - " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Writes each selected message as its own file in the given format and recurses into
    /// subfolders, with folderPath as their base. Per-message and per-subfolder errors are logged
    /// and the walk goes on. The message id is recorded and the history file updated after each
    /// successful message, so incremental runs can skip it.
    /// </summary>
    private static void ProcessFolderForExportWithProgress(OutlookDataFile pst, DataFolder folder, string baseDestPath, string format, int total, ref int processed, ExportFilters filters, HashSet<string> processedFolders, StreamWriter? logWriter = null, HashSet<string>? messageIds = null, string? historyPath = null)
    {
        // Do not process the same folder twice (protects against some PST corruption)
        if (processedFolders.Contains(folder.EntryIdString)) return;
        processedFolders.Add(folder.EntryIdString);

        if (filters.emptyFolders && IsFolderEmptyRecursive(folder)) return;

        // Counts messages tried in this folder only; each recursive call starts again from zero.
        int count = 0;
        
        // Determine target directory - only create if not in "empty folders" mode
        string folderPath = filters.preserveFolderStructure 
            ? Path.Combine(baseDestPath, SanitizePath(folder.DisplayName)) 
            : baseDestPath;
        
        // Tracks whether folderPath is known to exist, so the on-demand creation below checks the
        // disk only once per folder.
        bool directoryCreated = false;
        if (!filters.emptyFolders && filters.preserveFolderStructure)
        {
            // Ensure directory exists immediately when in structure preservation mode (but not empty folders mode)
            if (!Directory.Exists(folderPath))
                Directory.CreateDirectory(folderPath);
            directoryCreated = true;
        }

        // A folder matches specificFolders by entry id or by display name; null or an empty list
        // selects every folder.
        if (filters.specificFolders == null || filters.specificFolders.Count == 0 || 
            filters.specificFolders.Contains(folder.EntryIdString) || filters.specificFolders.Contains(folder.DisplayName))
        {
            foreach (OutlookMessage msg in folder.GetContents())
            {
                // The limit counts every message tried, including ones skipped as already backed
                // up or by filter.
                if (filters.itemLimit > 0 && count >= filters.itemLimit) break;
                count++;
                try
                {
                    // A continue inside this try still reaches the finally block, so skipped
                    // messages still advance progress.
                    if (filters.incrementalBackup && messageIds!.Contains(msg.EntryIdString)) continue;
                    
                    var extracted = pst.ExtractMessage(msg);
                    if (ShouldSkipMessage(extracted, filters, messageIds)) continue;

                    if (extracted == null) continue;

                    // Create directory on-demand now (first time we actually have a message to save)
                    if (!directoryCreated)
                    {
                        if (!Directory.Exists(folderPath))
                            Directory.CreateDirectory(folderPath);
                        directoryCreated = true;
                    }

                    // Clearing here also removes attachments from MSG/EML/EMLX output and stops
                    // the separate attachment directory below from being written.
                    if (filters.excludeAttachments) extracted.Attachments.Clear();
                    
                    // In this mode the message body is not written; only its attachments are
                    // saved, in a new directory named after the subject plus a short random
                    // suffix, so two mails with the same subject do not collide.
                    if (filters.exportOnlyAttachments)
                    {
                        if (extracted.Attachments.Count > 0)
                        {
                            // Create a folder for this mail's attachments
                            string attDir = Path.Combine(folderPath, (extracted.Subject ?? "NoSubject").Replace("/", "_").Replace("\\", "_").Replace(":", "_").Replace("*", "_").Replace("?", "_").Replace("\"", "_").Replace("<", "_").Replace(">", "_").Replace("|", "_").Substring(0, Math.Min(50, (extracted.Subject ?? "").Length)) + "_" + Guid.NewGuid().ToString().Substring(0, 4));
                            if (!Directory.Exists(attDir)) Directory.CreateDirectory(attDir);
                            foreach (MailApiAttachment att in extracted.Attachments)
                            {
                                // Besides the platform's invalid characters, '/', '\\' and ':' are
                                // always replaced, because the platform list can leave some of
                                // them out. Example: "Q3:report.pdf" becomes "Q3_report.pdf".
                                string? attName = att.DisplayName ?? att.FileName ?? "attachment";
                                char[] invalidChars = Path.GetInvalidFileNameChars();
                                attName = new string(attName.Select(c => invalidChars.Contains(c) || c == '/' || c == '\\' || c == ':' ? '_' : c).ToArray());
                                // "." or ".." would point at the directory itself or its parent,
                                // so they are replaced like a blank name.
                                if (string.IsNullOrWhiteSpace(attName) || attName == "." || attName == "..") attName = "attachment";
                                att.Save(Path.Combine(attDir, attName));
                            }
                            if (logWriter != null) logWriter.WriteLine("[SUCCESS] Attachments Only: " + extracted.Subject);
                        }
                    }
                    else
                    {
                        // Nine characters are turned into '_', the result is cut to 50 characters,
                        // and 8 hex digits from a new GUID plus the lower-cased format follow.
                        // Example: subject "Re: Budget?" with format PDF gives "Re_
                        // Budget__1a2b3c4d.pdf".
                        string safeSubject = (extracted.Subject ?? "NoSubject").Replace("/", "_").Replace("\\", "_").Replace(":", "_").Replace("*", "_").Replace("?", "_").Replace("\"", "_").Replace("<", "_").Replace(">", "_").Replace("|", "_");
                        if (safeSubject.Length > 50) safeSubject = safeSubject.Substring(0, 50);
                        string destFile = Path.Combine(folderPath, 
                            safeSubject + "_" + Guid.NewGuid().ToString().Substring(0, 8) + "." + format.ToLower());
                        
                        // Enrich non-email items with their metadata in the body for better inspection
                        EnrichNonEmailMessage(extracted);

                        // Format names are matched in upper case. An unknown format is saved as
                        // MSG but keeps its own lower-cased extension from destFile.
                        switch (format.ToUpper())
                        {
                            case "MSG":
                                extracted.Save(destFile, SaveOptions.DefaultMsg);
                                break;
                            case "EML":
                                extracted.Save(destFile, SaveOptions.DefaultEml);
                                break;
                            case "EMLX":
                                extracted.Save(destFile, SaveOptions.DefaultEmlx);
                                break;
                            case "HTML":
                                // Embed attachments as inline base64 if they are referenced by CID
                                string htmlBody = GetHtmlWithEmbeddedImages(extracted);
                                File.WriteAllText(destFile, htmlBody);
                                break;
                            case "TXT":
                                File.WriteAllText(destFile, extracted.Body);
                                break;
                            // Each message gets its own PDF document. A PDF failure is caught
                            // here, so the message is still logged as a success and marked as
                            // backed up afterwards.
                            case "PDF":
                                try
                                {
                                    PdfDocument pdf = new PdfDocument();
                                    AddMessageToPdfDoc(pdf, extracted, filters.timezone, false);
                                    pdf.Save(destFile);
                                    // The VERIFIED line is written only if the file really exists
                                    // after saving.
                                    if (File.Exists(destFile) && logWriter != null) logWriter.WriteLine("[VERIFIED] PDF saved: " + Path.GetFileName(destFile));
                                }
                                catch (Exception pdfEx) 
                                { 
                                    if (logWriter != null) logWriter.WriteLine("[PDF-ERROR] " + extracted.Subject + ": " + pdfEx.Message);
                                    Console.WriteLine("PDF-ERROR: " + extracted.Subject + ": " + pdfEx.Message);
                                    Console.WriteLine("PDF-STACK: " + pdfEx.StackTrace);
                                }
                                break;
                            case "PNG":
                                try
                                {
                                    GenerateEmailImageSharp(extracted, destFile, filters.timezone);
                                    if (logWriter != null) logWriter.WriteLine("[SUCCESS] PNG generated: " + extracted.Subject);
                                }
                                catch (Exception pngEx)
                                {
                                    if (logWriter != null) logWriter.WriteLine("[PNG-ERROR] " + extracted.Subject + ": " + pngEx.Message);
                                }
                                break;
                            // These cases write no file for the message, yet it still reaches the
                            // success log and is marked as backed up below.
                            case "CSV":
                                // CSV is now a consolidated export, not per-message
                                break;
                            case "VCF":
                            case "ICS":
                            case "VCARD":
                                // These logic paths are handled in the high-level export command
                                break;
                            default:
                                extracted.Save(destFile, SaveOptions.DefaultMsg);
                                break;
                        }

                        // Save attachments separately for HTML/TXT/PNG/PDF if not excluded
                        if (!filters.excludeAttachments && extracted.Attachments.Count > 0)
                        {
                            string fmtUpper = format.ToUpper();
                            // MSG, EML and EMLX keep attachments inside the saved message; the
                            // other four output types cannot, so attachments go into a sibling
                            // directory named after the output file plus "_Attachments".
                            if (fmtUpper == "HTML" || fmtUpper == "TXT" || fmtUpper == "PNG" || fmtUpper == "PDF")
                            {
                                string? attSubDir = Path.GetFileNameWithoutExtension(destFile) + "_Attachments";
                                string? fullAttDir = Path.Combine(folderPath, attSubDir);
                                bool attDirCreated = false;
                                
                                foreach (MailApiAttachment att in extracted.Attachments)
                                {
                                    // The directory is created just before the first attachment is
                                    // saved, not for messages without attachments.
                                    if (!attDirCreated)
                                    {
                                        Directory.CreateDirectory(fullAttDir);
                                        attDirCreated = true;
                                    }
                                    string? attName = att.DisplayName ?? att.FileName ?? "attachment";
                                    char[] invalidChars = Path.GetInvalidFileNameChars();
                                    // Unlike the attachments-only branch, only the platform's
                                    // invalid file-name characters are replaced here.
                                    attName = new string(attName.Select(c => invalidChars.Contains(c) ? '_' : c).ToArray());
                                    try
                                    {
                                        // A failed attachment is logged, and the remaining
                                        // attachments and the message itself still count as
                                        // exported.
                                        att.Save(Path.Combine(fullAttDir, attName));
                                    }
                                    catch (Exception attEx)
                                    {
                                        if (logWriter != null) logWriter.WriteLine("[ATTACH-ERROR] " + attName + ": " + attEx.Message);
                                    }
                                }
                            }
                        }

                        if (logWriter != null) logWriter.WriteLine("[SUCCESS] " + format + ": " + extracted.Subject);
                    }
                    // The id is added for every message that got this far, whatever the format
                    // wrote, so incremental runs will skip it.
                    messageIds!.Add(msg.EntryIdString); // Mark as backed up

                    // Checked before processed is raised for this message, so the history is
                    // rewritten whenever the counter stands at a multiple of 5. The whole set is
                    // written each time, and a failed write is ignored.
                    if (processed % 5 == 0 && !string.IsNullOrEmpty(historyPath))
                    {
                        try { File.WriteAllLines(historyPath!, messageIds!); } catch { }
                    }
                }
                catch (Exception ex)
                {
                    if (logWriter != null) logWriter.WriteLine($"[ERROR] {format}: {msg.Subject} - {ex.Message}");
                }
                finally
                {
                    // Runs for exported, skipped and failed messages alike, so processed tracks
                    // messages tried, in line with the count from CountMessagesRecursive.
                    processed++;
                    ReportProgress(processed, total);
                }
            }
        }

        // Subfolders get folderPath as their base, so they nest on disk only when
        // preserveFolderStructure is set; otherwise everything goes flat into baseDestPath.
        foreach (DataFolder subFolder in folder.GetSubFolders())
        {
            // Skip empty subfolders when in "empty folders" mode
            if (filters.emptyFolders && IsFolderEmptyRecursive(subFolder))
                continue;
            
            try 
            { 
                ProcessFolderForExportWithProgress(pst, subFolder, folderPath, format, total, ref processed, filters, processedFolders, logWriter, messageIds, historyPath); 
            }
            catch (Exception ex) 
            { 
                if (logWriter != null) logWriter.WriteLine("[ERROR] Folder-Proc: " + subFolder.DisplayName + " - " + ex.Message); 
            }
        }
    }

    /// <summary>
    /// Prints at most one PROGRESS line per 100 ms, but always prints when processed reaches total,
    /// so the final 100% is not lost. Uses the shared static _lastReportTime to throttle.
    /// </summary>
    private static void ReportProgress(int processed, int total)
    {
        if ((DateTime.Now - _lastReportTime).TotalMilliseconds > 100 || processed == total)
        {
            // With zero total the method returns before printing and without updating the
            // timestamp, which also avoids dividing by zero.
            if (total == 0) return;
            if (processed > total) processed = total;
            // The percentage is truncated, not rounded. Example: 37 of 200 is 18.5, printed as
            // "PROGRESS:18|37|200".
            int percent = (int)((double)processed / total * 100);
            if (percent > 100) percent = 100;
            
            Console.WriteLine($"PROGRESS:{percent}|{processed}|{total}");
            Console.Out.Flush();
            _lastReportTime = DateTime.Now;
        }
    }

    /// <summary>
    /// Prefixes the line with "STATUS: " so it can be told apart from the PROGRESS lines on the
    /// same console output.
    /// </summary>
    private static void ReportStatus(string status)
    {
        Console.WriteLine("STATUS: " + status);
    }

    /// <summary>
    /// Shows a stored UTC time in the named zone (an IANA or Windows id). "UTC", a blank or an
    /// unknown id leave it in UTC; no time gives an empty string.
    /// </summary>
    private static string ConvertToUserTimezone(DateTime? time, string tz)
    {
        if (!time.HasValue) return "";
        // Local times are converted to UTC first; Unspecified values are taken to be UTC already,
        // not shifted.
        DateTime shown = time.Value.Kind == DateTimeKind.Local ? time.Value.ToUniversalTime() : DateTime.SpecifyKind(time.Value, DateTimeKind.Utc);
        if (!string.IsNullOrWhiteSpace(tz) && !string.Equals(tz, "UTC", StringComparison.OrdinalIgnoreCase))
        {
            // An unknown id makes the lookup throw; the catch keeps the UTC value. Example: 14:00
            // UTC with "Asia/Tokyo" shows 23:00.
            try { shown = TimeZoneInfo.ConvertTimeFromUtc(shown, TimeZoneInfo.FindSystemTimeZoneById(tz.Trim())); } catch { }
        }
        // 24-hour format with no zone marker, so the text does not show which zone was applied.
        return shown.ToString("yyyy-MM-dd HH:mm:ss");
    }

    /// <summary>
    /// For contacts, appointments, tasks, journal entries and sticky notes, puts a text block of
    /// the item's fields above the original body and replaces both the text and the HTML bodies.
    /// Any other message class is left unchanged.
    /// </summary>
    private static void EnrichNonEmailMessage(OutlookMessage msg)
    {
        StringBuilder details = new StringBuilder();
        bool handled = false;

        // Message classes are compared exactly, so a class with an added suffix falls through to
        // no change.
        if (msg.MessageClass == "IPM.Contact")
        {
            // If the conversion does not give the expected type, handled stays false and the body
            // is kept.
            var contact = msg.ToMapiMessageItem() as MailApiContact;
            if (contact != null)
            {
                details.AppendLine("--- CONTACT DETAILS ---");
                // Each contact field is written only when present and non-empty, so the block has
                // no blank labels.
                if (contact.NameInfo != null && !string.IsNullOrEmpty(contact.NameInfo.DisplayName)) details.AppendLine($"Name: {contact.NameInfo.DisplayName}");
                if (contact.ElectronicAddresses != null && contact.ElectronicAddresses.Email1 != null) details.AppendLine($"Email: {contact.ElectronicAddresses.Email1.EmailAddress}");
                
                if (contact.Telephones != null)
                {
                    if (!string.IsNullOrEmpty(contact.Telephones.PrimaryTelephoneNumber)) details.AppendLine($"Primary Phone: {contact.Telephones.PrimaryTelephoneNumber}");
                    if (!string.IsNullOrEmpty(contact.Telephones.BusinessTelephoneNumber)) details.AppendLine($"Business Phone: {contact.Telephones.BusinessTelephoneNumber}");
                    if (!string.IsNullOrEmpty(contact.Telephones.MobileTelephoneNumber)) details.AppendLine($"Mobile: {contact.Telephones.MobileTelephoneNumber}");
                    if (!string.IsNullOrEmpty(contact.Telephones.HomeTelephoneNumber)) details.AppendLine($"Home Phone: {contact.Telephones.HomeTelephoneNumber}");
                }

                if (contact.ProfessionalInfo != null)
                {
                    if (!string.IsNullOrEmpty(contact.ProfessionalInfo.CompanyName)) details.AppendLine($"Company: {contact.ProfessionalInfo.CompanyName}");
                    if (!string.IsNullOrEmpty(contact.ProfessionalInfo.Title)) details.AppendLine($"Job Title: {contact.ProfessionalInfo.Title}");
                }

                if (contact.PhysicalAddresses != null)
                {
                    if (contact.PhysicalAddresses.WorkAddress != null && !string.IsNullOrEmpty(contact.PhysicalAddresses.WorkAddress.Address)) details.AppendLine($"Work Address: {contact.PhysicalAddresses.WorkAddress.Address}");
                    if (contact.PhysicalAddresses.HomeAddress != null && !string.IsNullOrEmpty(contact.PhysicalAddresses.HomeAddress.Address)) details.AppendLine($"Home Address: {contact.PhysicalAddresses.HomeAddress.Address}");
                }

                if (contact.PersonalInfo != null && !string.IsNullOrEmpty(contact.PersonalInfo.PersonalHomePage)) details.AppendLine($"Website: {contact.PersonalInfo.PersonalHomePage}");
                
                handled = true;
            }
        }
        else if (msg.MessageClass == "IPM.Appointment")
        {
            var appt = msg.ToMapiMessageItem() as MailApiCalendar;
            if (appt != null)
            {
                details.AppendLine("--- APPOINTMENT DETAILS ---");
                if (!string.IsNullOrEmpty(appt.Location)) details.AppendLine($"Location: {appt.Location}");
                // Dates are written with the default DateTime formatting, with no conversion to
                // the user's time zone.
                details.AppendLine($"Start: {appt.StartDate}");
                details.AppendLine($"End: {appt.EndDate}");
                details.AppendLine($"All Day: {appt.IsAllDay}");
                handled = true;
            }
        }
        else if (msg.MessageClass == "IPM.Task")
        {
            var task = msg.ToMapiMessageItem() as MailApiTask;
            if (task != null)
            {
                details.AppendLine("--- TASK DETAILS ---");
                details.AppendLine($"Status: {task.Status}");
                details.AppendLine($"Percent Complete: {task.PercentComplete}%");
                details.AppendLine($"Start Date: {task.StartDate}");
                details.AppendLine($"Due Date: {task.DueDate}");
                if (task.Companies != null && task.Companies.Count > 0) details.AppendLine($"Companies: {string.Join(", ", task.Companies)}");
                handled = true;
            }
        }
        else if (msg.MessageClass == "IPM.Activity")
        {
            var journal = msg.ToMapiMessageItem() as MapiJournal;
            if (journal != null)
            {
                details.AppendLine("--- JOURNAL ACTIVITY ---");
                details.AppendLine($"Start Time: {journal.StartTime}");
                details.AppendLine($"End Time: {journal.EndTime}");
                if (journal.Companies != null && journal.Companies.Count > 0) details.AppendLine($"Companies: {string.Join(", ", journal.Companies)}");
                handled = true;
            }
        }
        else if (msg.MessageClass == "IPM.StickyNote")
        {
            var note = msg.ToMapiMessageItem() as MailApiNote;
            if (note != null)
            {
                details.AppendLine("--- STICKY NOTE ---");
                details.AppendLine($"Color: {note.Color}");
                handled = true;
            }
        }

        // The original body comes after a DESCRIPTION heading, so nothing of the old content is
        // lost.
        if (handled)
        {
            details.AppendLine();
            details.AppendLine("--- DESCRIPTION ---");
            details.AppendLine(msg.Body);
            msg.SetBodyContent(details.ToString(), Beryl.Mail.Common.BodyContentType.Text, true);

            // Also update HTML body for better inspection in apps using HTML
            string htmlBody = details.ToString().Replace("\r\n", "<br/>").Replace("\n", "<br/>");
            // CRLF is replaced before lone LF, so "a\r\nb" becomes "a<br/>b" and no stray CR stays
            // before a break.
            msg.SetBodyContent("<html><body><div style='font-family: sans-serif; font-size: 13px; color: #333;'>" + htmlBody + "</div></body></html>", Beryl.Mail.Common.BodyContentType.Html, true);
        }
    }

    /// <summary>
    /// Replaces each "cid:" reference in the HTML body with a base64 data URI of the matching
    /// attachment, so the saved HTML shows images without separate files. Without an HTML body it
    /// returns the plain body inside a pre element, with angle brackets escaped.
    /// </summary>
    private static string GetHtmlWithEmbeddedImages(OutlookMessage msg)
    {
        string html = msg.BodyHtml;
        if (!string.IsNullOrEmpty(html) && msg.Attachments != null)
        {
            foreach (var att in msg.Attachments)
            {
                // PR_ATTACH_CONTENT_ID = 0x3712001F (923926559)
                // PR_ATTACH_CONTENT_ID_A = 0x3712001E (923926558)
                string? cid = att.Properties.ContainsKey(0x3712001Fu) ? att.Properties[0x3712001Fu].GetString() : 
                             (att.Properties.ContainsKey(0x3712001Eu) ? att.Properties[0x3712001Eu].GetString() : null);
                
                // Only attachments that the HTML actually references are read and encoded.
                if (cid != null && html.Contains("cid:" + cid))
                {
                    using var ms = new MemoryStream();
                    att.Save(ms);
                    string base64 = Convert.ToBase64String(ms.ToArray());
                    // Used when the attachment has no MIME tag property.
                    string? mimeType = "image/png"; // default
                    
                    // PR_ATTACH_MIME_TAG = 0x370E001F (923664415)
                    if (att.Properties.ContainsKey(0x370E001Fu))
                    {
                        mimeType = att.Properties[0x370E001Fu].GetString();
                    }

                    // Replaces every occurrence of that reference, so an image used several times
                    // is encoded once and used in each place.
                    html = html.Replace("cid:" + cid, $"data:{mimeType};base64,{base64}");
                }
            }
        }
        // Only '<' and '>' are escaped in this fallback.
        return string.IsNullOrEmpty(html) ? $"<html><body><pre>{(msg.Body ?? "").Replace("<", "&lt;").Replace(">", "&gt;")}</pre></body></html>" : html;
    }
}
