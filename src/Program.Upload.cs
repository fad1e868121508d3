using System;
using System.IO;
using System.Text.Json;
using System.Collections.Generic;
using System.Linq;

using Beryl.Mail.Clients.Imap;
using Beryl.Mail.Mbox;
using Beryl.Mail.DataFile;
using Beryl.Mail.MailApi;
using Beryl.Mail.Mime;
using Beryl.Mail.Clients;
using Beryl.Mail.Clients.Graph;
using Beryl.Mail.Clients.ExchangeWebServices;
using System.Runtime.InteropServices;

using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Encodings.Web;
using SixLabors.Fonts;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Drawing.Processing;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;

namespace lanberia {
    internal partial class Program {

        /// <summary>
        /// Adds at least one page to pdfDoc and draws the header block and word-wrapped body of msg
        /// on it, adding a page whenever the next row would cross the bottom margin.
        /// </summary>
        static void AddMessageToPdfDoc(PdfDocument pdfDoc, OutlookMessage msg, string tz, bool addPageBreak)
        {
            PdfPage page = pdfDoc.AddPage();
            XGraphics gfx = XGraphics.FromPdfPage(page);
            // Both fonts are 10 point, so the fixed 15 point line height leaves about 5 points
            // between rows.
            XFont font = new XFont("Arial", 10, XFontStyle.Regular);
            XFont boldFont = new XFont("Arial", 10, XFontStyle.Bold);

            double margin = 40;
            double y = margin;
            double lineHeight = 15;
            // Usable text width is the page width less a 40 point margin on each side; the body
            // wrap measures against this.
            double maxWidth = page.Width - (margin * 2);

            // Draw Header
            Action<string, string> DrawHeaderLine = (label, value) => {
                // Draws the bold label at the left margin and the value 100 points to its right,
                // then moves y down one row; y is captured, so every call advances the same cursor
                // that the body later continues from.
                gfx.DrawString(label, boldFont, XBrushes.Black, margin, y);
                string safeVal = value ?? "";
                // Values longer than 80 characters are cut to their first 77 plus three dots, so
                // an 81-character recipient list prints as exactly 80 characters; header values
                // never wrap.
                if (safeVal.Length > 80) safeVal = safeVal.Substring(0, 77) + "...";
                gfx.DrawString(safeVal, font, XBrushes.Black, margin + 100, y);
                y += lineHeight;
            };

            // The sender falls back from address to display name to a fixed text. The CC row is
            // drawn only for a non-blank CC list, so when it is absent every later row sits one
            // line higher.
            DrawHeaderLine("FROM:", msg.SenderEmailAddress ?? msg.SenderName ?? "Unknown");
            DrawHeaderLine("TO:", msg.DisplayTo ?? string.Empty);
            if (!string.IsNullOrWhiteSpace(msg.DisplayCc)) DrawHeaderLine("CC:", msg.DisplayCc);
            // The suffix names tz, or says UTC when tz is null or empty.
            DrawHeaderLine("DATE:", ConvertToUserTimezone(msg.ClientSubmitTime, tz) + (string.IsNullOrEmpty(tz) ? " (UTC)" : $" ({tz})"));
            DrawHeaderLine("SUBJECT:", msg.Subject ?? "(No Subject)");

            // Attachments Header
            if (msg.Attachments != null && msg.Attachments.Count > 0) {
                // Each attachment shows its display name, else its file name, else a generic word.
                // The count suffix is singular only for exactly one, as in "(1 file)" against "(3
                // files)", and the whole row is still subject to the 80-character cut.
                var attNames = msg.Attachments.Select(a => a.DisplayName ?? a.FileName ?? "attachment").ToList();
                DrawHeaderLine("ATTACHMENTS:", string.Join(", ", attNames) + $" ({msg.Attachments.Count} file{(msg.Attachments.Count == 1 ? "" : "s")})");
            }

            // 10 points of padding, a gray rule across the text width, then 20 more points before
            // the first body row.
            y += 10; // Padding after headers
            gfx.DrawLine(XPens.Gray, margin, y, page.Width - margin, y);
            y += 20;

            // Draw Body
            string body = msg.Body ?? "No Content";
            // Splits on CRLF, CR and LF alike; empty entries are kept because they are blank lines
            // in the body.
            string[] lines = body.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);

            foreach (string line in lines)
            {
                // A blank line only advances y by one row. If that row would cross the bottom
                // margin, a new page starts instead and the blank is not carried over, so the next
                // page begins at the top margin.
                if (string.IsNullOrEmpty(line))
                {
                    if (y + lineHeight > page.Height - margin)
                    {
                        // The graphics object of the full page is released before the new page
                        // gets its own, and y resets to the top margin; the same steps recur
                        // before every draw below.
                        gfx.Dispose();
                        page = pdfDoc.AddPage();
                        gfx = XGraphics.FromPdfPage(page);
                        y = margin;
                    }
                    else
                    {
                        y += lineHeight;
                    }
                    continue;
                }

                // Manual Word Wrap
                string currentLine = "";
                // Wraps character by character: each character is added to a trial string whose
                // rendered width is measured, so a source line of n characters costs n
                // measurements.
                foreach (char c in line)
                {
                    string testLine = currentLine + c;
                    if (gfx.MeasureString(testLine, font).Width > maxWidth)
                    {
                        // On overflow the row breaks at the last space already in currentLine. For
                        // example, currentLine "alpha beta" followed by an overflowing g draws
                        // "alpha" and continues with "betag". A space at index 0 counts as no
                        // space, because breaking there would draw an empty part.
                        int lastSpace = currentLine.LastIndexOf(' ');
                        if (lastSpace > 0)
                        {
                            string wrappedPart = currentLine.Substring(0, lastSpace);
                            if (y + lineHeight > page.Height - margin)
                            {
                                gfx.Dispose();
                                page = pdfDoc.AddPage();
                                gfx = XGraphics.FromPdfPage(page);
                                y = margin;
                            }
                            gfx.DrawString(wrappedPart, font, XBrushes.Black, margin, y);
                            y += lineHeight;
                            // Keeps the fragment after the space plus the character that
                            // overflowed; the space itself is dropped.
                            currentLine = currentLine.Substring(lastSpace + 1) + c;
                        }
                        else
                        {
                            // Still too long, force split
                            if (y + lineHeight > page.Height - margin)
                            {
                                gfx.Dispose();
                                page = pdfDoc.AddPage();
                                gfx = XGraphics.FromPdfPage(page);
                                y = margin;
                            }
                            // With no usable space, currentLine is drawn as it stands and the
                            // overflowing character starts the next row, so a long unbroken token
                            // is cut wherever it reaches the width.
                            gfx.DrawString(currentLine, font, XBrushes.Black, margin, y);
                            y += lineHeight;
                            currentLine = c.ToString();
                        }
                    }
                    else
                    {
                        currentLine = testLine;
                    }
                }

                // Whatever remains after the last character is drawn as the final row of this
                // source line.
                if (!string.IsNullOrEmpty(currentLine))
                {
                    if (y + lineHeight > page.Height - margin)
                    {
                        gfx.Dispose();
                        page = pdfDoc.AddPage();
                        gfx = XGraphics.FromPdfPage(page);
                        y = margin;
                    }
                    gfx.DrawString(currentLine, font, XBrushes.Black, margin, y);
                    y += lineHeight;
                }
            }

            // Releases the graphics of the last page, the only one still open at this point.
            gfx.Dispose();
        }

        /// <summary>
        /// Draws msg onto a fixed 800 by 1500 pixel white canvas and saves it to path, where the
        /// image library chooses the encoder from the file extension. Nothing wraps or paginates:
        /// each source line is drawn on one row, and text past the canvas edge is lost.
        /// </summary>
        static void GenerateEmailImageSharp(OutlookMessage msg, string path, string tz)
        {
            using (Image<Rgba32> image = new Image<Rgba32>(800, 1500))
            {
                image.Mutate(ctx => {
                    ctx.Fill(Color.White);
                    // Uses the Helvetica family when it is installed, else the first system font
                    // family; First throws when no font family is found.
                    Font font = SystemFonts.TryGet("Helvetica", out var family) ? family.CreateFont(12) : SystemFonts.Families.First().CreateFont(12);
                    float y = 50;
                    ctx.DrawText("SENDER: " + (msg.SenderEmailAddress ?? "Unknown"), font, Color.Black, new PointF(50, y));
                    y += 25;
                    ctx.DrawText("SUBJECT: " + (msg.Subject ?? "No Subject"), font, Color.Black, new PointF(50, y));
                    y += 25;
                    // Unlike the PDF header, this date carries no time zone label.
                    ctx.DrawText("DATE: " + ConvertToUserTimezone(msg.ClientSubmitTime, tz), font, Color.Black, new PointF(50, y));
                    y += 35;
                    // A 1-pixel gray rule from x 40 to 760 separates the headers from the body.
                    ctx.Fill(Color.LightGray, new RectangleF(40, y, 720, 1));
                    y += 20;
                    string body = msg.Body ?? "No Content";
                    string[] lines = body.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
                    foreach (var line in lines)
                    {
                        // Body rows start at y 155 and step 18 pixels, so at most 72 rows are
                        // drawn: the row at 1433 is the last, because the next one at 1451 is past
                        // the 1450 cut-off.
                        if (y > 1450) break;
                        // Each line is trimmed, so indentation is lost; blank lines still take a
                        // row.
                        ctx.DrawText(line.Trim(), font, Color.DarkSlateGray, new PointF(50, y));
                        y += 18;
                    }
                });
                // Saved after the mutation finishes; the using block disposes the pixel buffer
                // even if saving throws.
                image.Save(path);
            }
        }

        // IMAP EXPORTERS

        static object ExportGmail(string pstPath, string email, string password, string destLabel, string filtersJson, bool isCorrupt)
        {
            // Uploads the data file into a Gmail mailbox over IMAP with SSL on port 993. A failure
            // before or around the upload, such as malformed filter JSON, becomes an ErrorResult
            // with the bare exception text.
            try
            {
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                // Property names match case-insensitively. A JSON literal null gives null and is
                // replaced by default filters, while invalid JSON throws into the catch below.
                var filters = JsonSerializer.Deserialize<ExportFilters>(filtersJson, options) ?? new ExportFilters();

                ReportStatus($"Connecting to Gmail IMAP...");
                using (var imapClient = new ImapClient("imap.gmail.com", 993))
                {
                    imapClient.SecurityOptions = SecurityOptions.SslOnConnect;
                    imapClient.Username = email;
                    
                    // A password starting with "oauth:" is treated as an access token: every
                    // occurrence of the prefix is removed and the rest goes to a token provider,
                    // so the client signs in with a token. Any other value is used as the password
                    // as given.
                    if (password.StartsWith("oauth:")) {
                        string token = password.Replace("oauth:", "");
                        imapClient.TokenProvider = new CustomTokenProvider(token);
                    } else {
                        imapClient.Password = password;
                    }

                    // UploadToImapClient catches its own failures, so this return carries both
                    // success and upload errors; the client is disposed once the call returns.
                    return UploadToImapClient(imapClient, pstPath, destLabel, filters, email, isCorrupt);
                }
            } catch (Exception ex) { 
                return new ErrorResult<string>(ex.Message); 
            }
        }

        /// <summary>
        /// Maps the user's encryption choice to a client security mode, matching names
        /// case-insensitively. Unknown, empty or null choices fall back on the port: 993 gives SSL
        /// on connect, 143 gives STARTTLS, and any other port, such as 587, gives Auto.
        /// </summary>
        static SecurityOptions ResolveImapSecurity(string encryption, int port)
        {
            if (string.Equals(encryption, "STARTTLS", StringComparison.OrdinalIgnoreCase)) return SecurityOptions.StartTls;
            // "SSL/TLS", "SSL" and "TLS" all mean TLS from the first byte, not an upgrade with
            // STARTTLS.
            if (string.Equals(encryption, "SSL/TLS", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(encryption, "SSL", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(encryption, "TLS", StringComparison.OrdinalIgnoreCase)) return SecurityOptions.SslOnConnect;
            if (string.Equals(encryption, "None", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(encryption, "Plain", StringComparison.OrdinalIgnoreCase)) return SecurityOptions.None;
            if (string.Equals(encryption, "Auto", StringComparison.OrdinalIgnoreCase)) return SecurityOptions.Auto;

            if (port == 993) return SecurityOptions.SslOnConnect;
            if (port == 143) return SecurityOptions.StartTls;
            return SecurityOptions.Auto;
        }

        /// <summary>
        /// Checks credentials without uploading. Selecting the Inbox makes the client connect and
        /// sign in, so success means the server accepted the login and has a folder named Inbox.
        /// </summary>
        static object ValidateImap(string host, int port, string encryption, string email, string password)
        {
            try
            {
                using (var imapClient = new ImapClient(host, port)) {
                    imapClient.SecurityOptions = ResolveImapSecurity(encryption, port);
                    imapClient.Username = email;
                    if (password.StartsWith("oauth:")) {
                        string token = password.Replace("oauth:", "");
                        imapClient.TokenProvider = new CustomTokenProvider(token);
                    } else {
                        imapClient.Password = password;
                    }
                    imapClient.SelectFolder("Inbox");
                    return new OperationResult<bool, string>(true, "Authentication Successful");
                }
            } catch (Exception ex) { return new ErrorResult<string>(ex.Message); }
        }

        /// <summary>
        /// Same flow as the Gmail export, but host, port and security come from the caller, and the
        /// port also decides the security mode when the encryption name is not recognised.
        /// </summary>
        static object ExportImap(string pstPath, string host, int port, string encryption, string email, string password, string destLabel, string filtersJson, bool isCorrupt)
        {
            try
            {
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var filters = JsonSerializer.Deserialize<ExportFilters>(filtersJson, options) ?? new ExportFilters();

                ReportStatus($"Connecting to IMAP Server...");
                using (var imapClient = new ImapClient(host, port))
                {
                    imapClient.SecurityOptions = ResolveImapSecurity(encryption, port);
                    imapClient.Username = email;

                    if (password.StartsWith("oauth:")) {
                        string token = password.Replace("oauth:", "");
                        imapClient.TokenProvider = new CustomTokenProvider(token);
                    } else {
                        imapClient.Password = password;
                    }

                    return UploadToImapClient(imapClient, pstPath, destLabel, filters, email, isCorrupt);
                }
            } catch (Exception ex) { 
                return new ErrorResult<string>(ex.Message); 
            }
        }

        static object ValidateZoho(string host, string email, string password)
        {
            // Login check against the host the caller gives, always on port 993 with SSL. The
            // error text gets a prefix so the caller can tell which check failed.
            try
            {
                ReportStatus("Validating Zoho Mail Connection...");
                using (var imapClient = new ImapClient(host, 993)) {
                    imapClient.SecurityOptions = SecurityOptions.SslOnConnect;
                    imapClient.Username = email;
                    if (password.StartsWith("oauth:")) {
                        string token = password.Replace("oauth:", "");
                        imapClient.TokenProvider = new CustomTokenProvider(token);
                    } else {
                        imapClient.Password = password;
                    }
                    imapClient.SelectFolder("Inbox");
                    return new OperationResult<bool, string>(true, "Zoho Authentication Successful");
                }
            } catch (Exception ex) { return new ErrorResult<string>("Zoho Auth Error: " + ex.Message); }
        }

        static object ExportZoho(string pstPath, string host, string email, string password, string destLabel, string filtersJson, bool isCorrupt)
        {
            // Upload over a fixed port 993 with SSL to the given host, with the same oauth: token
            // rule as the other IMAP exports.
            try
            {
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var filters = JsonSerializer.Deserialize<ExportFilters>(filtersJson, options) ?? new ExportFilters();

                ReportStatus($"Connecting to Zoho Mail IMAP...");
                using (var imapClient = new ImapClient(host, 993))
                {
                    imapClient.SecurityOptions = SecurityOptions.SslOnConnect;
                    imapClient.Username = email;
                    if (password.StartsWith("oauth:")) {
                        string token = password.Replace("oauth:", "");
                        imapClient.TokenProvider = new CustomTokenProvider(token);
                    } else {
                        imapClient.Password = password;
                    }
                    return UploadToImapClient(imapClient, pstPath, destLabel, filters, email, isCorrupt);
                }
            } catch (Exception ex) { return new ErrorResult<string>(ex.Message); }
        }

        static object ExportThunderbird(string pstPath, string profilePath, string destLabel, string filtersJson, bool isCorrupt)
        {
            // Writes the data file's messages as mbox files into a local mail profile instead of a
            // server. The success message counts every message visited, including skipped and
            // failed ones, because the counter rises in each finally block.
            try
            {
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var filters = JsonSerializer.Deserialize<ExportFilters>(filtersJson, options) ?? new ExportFilters();

                // Prefers the profile's Mail/Local Folders directory. If it is absent, the profile
                // path itself is used and is created when missing.
                string thundermailDir = Path.Combine(profilePath, "Mail", "Local Folders");
                if (!Directory.Exists(thundermailDir)) thundermailDir = profilePath;

                if (!Directory.Exists(thundermailDir)) Directory.CreateDirectory(thundermailDir);

                string finalFolderName = string.IsNullOrWhiteSpace(destLabel) ? "PST_Import" : destLabel.Trim();
                // Characters that are not allowed in file names become underscores, because the
                // label becomes both an mbox file name and part of the history file name.
                foreach (char c in Path.GetInvalidFileNameChars()) finalFolderName = finalFolderName.Replace(c, '_');

                ReportStatus($"Counting messages in PST...");
                int total = 0;
                // This first open only counts messages for progress reporting and is closed before
                // the export opens the file again.
                using (OutlookDataFile countPst = OpenPstSafely(pstPath, isCorrupt))
                {
                    total = CountMessagesRecursive(countPst.RootFolder, filters.itemLimit);
                }

                ReportStatus($"Found {total} messages. Starting Thunderbird export...");
                int processed = 0;
                var processedFolders = new HashSet<string>();
                var messageIds = new HashSet<string>();

                // The history file sits beside the mbox files with one entry ID per line, and its
                // name includes the destination, so different labels keep separate histories.
                string historyPath = Path.Combine(thundermailDir, ".incremental_thunderbird_" + finalFolderName + ".log");
                // Earlier IDs load only for incremental runs; a history that cannot be read is
                // ignored, and the run then exports everything.
                if (filters.incrementalBackup && File.Exists(historyPath)) {
                    try {
                        foreach (var line in File.ReadAllLines(historyPath)) {
                            if (!string.IsNullOrWhiteSpace(line)) messageIds.Add(line.Trim());
                        }
                    } catch {}
                }

                using (OutlookDataFile pst = OpenPstSafely(pstPath, isCorrupt))
                {
                    if (filters.preserveFolderStructure)
                    {
                        // Folder layout of the local client: the destination is an empty mbox file
                        // plus a same-named .sbd directory that holds its child folders, such as
                        // PST_Import and PST_Import.sbd.
                        string baseFile = Path.Combine(thundermailDir, finalFolderName);
                        if (!File.Exists(baseFile)) File.Create(baseFile).Dispose();

                        string sbdDir = Path.Combine(thundermailDir, finalFolderName + ".sbd");
                        if (!Directory.Exists(sbdDir)) Directory.CreateDirectory(sbdDir);

                        // processed is passed by reference, so the count keeps rising across the
                        // whole recursion.
                        ProcessThunderbirdFolderRecursive(pst, pst.RootFolder, sbdDir, total, ref processed, filters, processedFolders, messageIds, historyPath);
                    }
                    else
                    {
                        var outFile = Path.Combine(thundermailDir, finalFolderName);
                        // In flat mode every folder appends into one mbox file, so a rerun without
                        // incremental backup adds the same messages again. The stream keeps no
                        // buffer, so a message is on disk before the history names it.
                        using (FileStream fs = new FileStream(outFile, FileMode.Append, FileAccess.Write, FileShare.Read, 1))
                        using (MboxStorageWriter writer = new MboxStorageWriter(fs, new MboxSaveOptions()))
                        {
                            ProcessThunderbirdFlatRecursive(pst, pst.RootFolder, writer, total, ref processed, filters, processedFolders, messageIds, historyPath);
                        }
                    }
                }

                // The history is removed once the run reaches this point; a failure to delete it
                // is ignored.
                try { if (File.Exists(historyPath)) File.Delete(historyPath); } catch {}
                return new OperationResult<bool, string>(true, $"Successfully exported {processed} messages to Thunderbird.");
            }
            catch (Exception ex) { return new ErrorResult<string>("Thunderbird Export Error: " + ex.Message); }
        }

        /// <summary>
        /// Mirrors one folder as an mbox file inside currentSbdDir and recurses into its subfolders
        /// inside a matching .sbd directory, so Inbox/Work becomes Inbox and Inbox.sbd/Work. Root
        /// folders pass through without a file of their own.
        /// </summary>
        static void ProcessThunderbirdFolderRecursive(OutlookDataFile pst, DataFolder folder, string currentSbdDir, int total, ref int processed, ExportFilters filters, HashSet<string> processedFolders, HashSet<string> messageIds, string historyPath)
        {
            // Each folder is handled once per export, keyed by entry ID, even if the tree reaches
            // it twice.
            if (processedFolders.Contains(folder.EntryIdString)) return;
            processedFolders.Add(folder.EntryIdString);
            // With the empty-folders option, a folder whose whole subtree holds no messages is
            // skipped together with its subfolders.
            if (filters.emptyFolders && IsFolderEmptyRecursive(folder)) return;

            string nextSbdDir = currentSbdDir;

            if (!IsRootOrAccountRoot(pst, folder))
            {
                string sanitized = SanitizePath(folder.DisplayName);
                string fileName = Path.Combine(currentSbdDir, sanitized);

                // Messages are exported when no folder list is given or when the list names this
                // folder by entry ID or display name. The folder file and the recursion happen
                // either way, so a parent exists even when only a child was selected.
                bool shouldExportMsgs = filters.specificFolders == null || filters.specificFolders.Count == 0 || filters.specificFolders.Contains(folder.EntryIdString) || filters.specificFolders.Contains(folder.DisplayName);
                
                int count = 0;
                var messages = folder.GetContents();
                // An empty mbox file is created for every mirrored folder, so unselected and empty
                // folders still appear in the client.
                if (!File.Exists(fileName)) File.Create(fileName).Dispose();

                if (shouldExportMsgs && messages.Count > 0)
                {
                    // Opened in append mode, so a rerun without incremental mode adds the same
                    // messages after the ones already there.
                    using (FileStream fs = new FileStream(fileName, FileMode.Append, FileAccess.Write))
                    using (MboxStorageWriter writer = new MboxStorageWriter(fs, new MboxSaveOptions()))
                    {
                        foreach (var m in messages)
                        {
                            // itemLimit caps visits per folder, not per export. count rises before
                            // the incremental check, so already exported messages use up the limit
                            // too: with a limit of 5 and 8 messages, only the first 5 are looked
                            // at.
                            if (filters.itemLimit > 0 && count >= filters.itemLimit) break;
                            count++;

                            try
                            {
                                // Incremental runs skip entries already in the history; continue
                                // still runs the finally block, so skipped messages advance
                                // progress.
                                if (filters.incrementalBackup && messageIds.Contains(m.EntryIdString)) continue;

                                OutlookMessage message = pst.ExtractMessage(m);
                                if (ShouldSkipMessage(message, filters, messageIds)) continue;

                                if (message != null)
                                {
                                    // Attachments are cleared before conversion, so they stay out
                                    // of the written message.
                                    if (filters.excludeAttachments) message.Attachments.Clear();
                                    EnrichNonEmailMessage(message);
                                    using (MailMessage mailMessage = message.ToMailMessage(new MailConversionOptions()))
                                    {
                                        writer.WriteMessage(mailMessage);
                                        // Flushing after each message puts it on disk before its
                                        // ID can reach the history file.
                                        fs.Flush();
                                    }
                                    messageIds.Add(m.EntryIdString);
                                    
                                    // The history is rewritten in full, not appended, when
                                    // processed, counted before this message's increment, is a
                                    // multiple of 10, such as 0, 10 or 20. Write errors are
                                    // ignored, and a failed message is logged to standard error
                                    // with its subject without stopping the folder.
                                    if (processed % 10 == 0 && !string.IsNullOrEmpty(historyPath)) {
                                        try { File.WriteAllLines(historyPath, messageIds); } catch {}
                                    }
                                }
                            }
                            catch (Exception ex) { Console.Error.WriteLine($"[Thunderbird Export Error] {m.Subject}: {ex.Message}"); }
                            finally { processed++; ReportProgress(processed, total); }
                        }
                    }
                }

                string childSbdDir = Path.Combine(currentSbdDir, sanitized + ".sbd");
                // The child .sbd directory is created only when subfolders exist, but it becomes
                // their parent path either way.
                if (folder.GetSubFolders().Count > 0 && !Directory.Exists(childSbdDir)) Directory.CreateDirectory(childSbdDir);
                nextSbdDir = childSbdDir;
            }

            // For root folders nextSbdDir is still currentSbdDir, so their subfolders land
            // directly in the destination's .sbd directory.
            foreach (var sub in folder.GetSubFolders())
            {
                ProcessThunderbirdFolderRecursive(pst, sub, nextSbdDir, total, ref processed, filters, processedFolders, messageIds, historyPath);
            }
        }

        /// <summary>
        /// True for the data file root and the usual account root names, which exports that rebuild
        /// the tree elsewhere do not copy as folders of their own.
        /// </summary>
        static bool IsRootOrAccountRoot(OutlookDataFile pst, DataFolder folder)
        {
            // The data file root matches by entry ID. The named account roots match by display
            // name only, case-insensitively, so a user folder with one of those names also passes
            // through.
            bool isTopLevel = folder.EntryIdString == pst.RootFolder.EntryIdString;
            bool isAccountRoot = !isTopLevel && (string.Equals(folder.DisplayName, "Top of Outlook data file", StringComparison.OrdinalIgnoreCase) || 
                                                string.Equals(folder.DisplayName, "Top of Personal Folders", StringComparison.OrdinalIgnoreCase) || 
                                                string.Equals(folder.DisplayName, "IPM_SUBTREE", StringComparison.OrdinalIgnoreCase));
            return isTopLevel || isAccountRoot;
        }

        static void ProcessThunderbirdFlatRecursive(OutlookDataFile pst, DataFolder folder, MboxStorageWriter writer, int total, ref int processed, ExportFilters filters, HashSet<string> processedFolders, HashSet<string> messageIds, string historyPath)
        {
            // Flat variant: every selected folder's messages go through the one shared writer into
            // a single mbox file, and the tree is only walked, not mirrored. Folder selection
            // filters messages only, so subfolders of an unselected folder are still visited.
            if (processedFolders.Contains(folder.EntryIdString)) return;
            processedFolders.Add(folder.EntryIdString);
            if (filters.emptyFolders && IsFolderEmptyRecursive(folder)) return;

            int count = 0;
            bool shouldExport = filters.specificFolders == null || filters.specificFolders.Count == 0 || filters.specificFolders.Contains(folder.EntryIdString) || filters.specificFolders.Contains(folder.DisplayName);

            if (shouldExport)
            {
                var messages = folder.GetContents();
                foreach (var m in messages)
                {
                    // Same per-folder limit as the mirrored mode, counted before the incremental
                    // skip.
                    if (filters.itemLimit > 0 && count >= filters.itemLimit) break;
                    count++;

                    try
                    {
                        if (filters.incrementalBackup && messageIds.Contains(m.EntryIdString)) continue;

                        OutlookMessage message = pst.ExtractMessage(m);
                        if (ShouldSkipMessage(message, filters, messageIds)) continue;

                        if (message != null)
                        {
                            if (filters.excludeAttachments) message.Attachments.Clear();
                            EnrichNonEmailMessage(message);
                            using (MailMessage mailMessage = message.ToMailMessage(new MailConversionOptions()))
                            {
                                // Unlike the mirrored mode there is no per-message flush here; how
                                // much reaches disk depends on the stream ExportThunderbird opens.
                                writer.WriteMessage(mailMessage);
                            }
                            messageIds.Add(m.EntryIdString);
                            
                            // Same history rule as the mirrored mode: a full rewrite when
                            // processed is a multiple of 10 before its increment.
                            if (processed % 10 == 0 && !string.IsNullOrEmpty(historyPath)) {
                                try { File.WriteAllLines(historyPath, messageIds); } catch {}
                            }
                        }
                    }
                    catch (Exception ex) { Console.Error.WriteLine($"[Thunderbird Export Error] {m.Subject}: {ex.Message}"); }
                    finally { processed++; ReportProgress(processed, total); }
                }
            }

            foreach (var sub in folder.GetSubFolders())
            {
                ProcessThunderbirdFlatRecursive(pst, sub, writer, total, ref processed, filters, processedFolders, messageIds, historyPath);
            }
        }
        
        static object ValidateHostinger(string email, string password)
        {
            // Login check against a fixed host on port 993 with SSL. There is no oauth: handling,
            // so the value is always sent as a password.
            try
            {
                ReportStatus("Validating Hostinger Mail Connection...");
                using (var imapClient = new ImapClient("imap.hostinger.com", 993)) {
                    imapClient.SecurityOptions = SecurityOptions.SslOnConnect;
                    imapClient.Username = email;
                    imapClient.Password = password;
                    imapClient.SelectFolder("Inbox");
                    return new OperationResult<bool, string>(true, "Hostinger Authentication Successful");
                }
            } catch (Exception ex) { return new ErrorResult<string>("Hostinger Auth Error: " + ex.Message); }
        }

        static object ExportHostinger(string pstPath, string email, string password, string destLabel, string filtersJson, bool isCorrupt)
        {
            // Upload to the same fixed host; the password is used as given, with no token form.
            try
            {
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var filters = JsonSerializer.Deserialize<ExportFilters>(filtersJson, options) ?? new ExportFilters();

                ReportStatus($"Connecting to Hostinger IMAP...");
                using (var imapClient = new ImapClient("imap.hostinger.com", 993))
                {
                    imapClient.SecurityOptions = SecurityOptions.SslOnConnect;
                    imapClient.Username = email;
                    imapClient.Password = password;
                    return UploadToImapClient(imapClient, pstPath, destLabel, filters, email, isCorrupt);
                }
            } catch (Exception ex) { return new ErrorResult<string>(ex.Message); }
        }

        static object ValidateICloud(string email, string password)
        {
            // Login check against a fixed host, SSL on port 993, password only.
            try
            {
                ReportStatus("Validating iCloud Mail Connection...");
                using (var imapClient = new ImapClient("imap.mail.me.com", 993)) {
                    imapClient.SecurityOptions = SecurityOptions.SslOnConnect;
                    imapClient.Username = email;
                    imapClient.Password = password;
                    imapClient.SelectFolder("Inbox");
                    return new OperationResult<bool, string>(true, "iCloud Authentication Successful");
                }
            } catch (Exception ex) { return new ErrorResult<string>("iCloud Auth Error: " + ex.Message); }
        }

        static object ExportICloud(string pstPath, string email, string password, string destLabel, string filtersJson, bool isCorrupt)
        {
            // Upload to that fixed host with the same shape as the other fixed-host exports and a
            // plain password.
            try
            {
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var filters = JsonSerializer.Deserialize<ExportFilters>(filtersJson, options) ?? new ExportFilters();

                ReportStatus($"Connecting to iCloud IMAP...");
                using (var imapClient = new ImapClient("imap.mail.me.com", 993))
                {
                    imapClient.SecurityOptions = SecurityOptions.SslOnConnect;
                    imapClient.Username = email;
                    imapClient.Password = password;
                    return UploadToImapClient(imapClient, pstPath, destLabel, filters, email, isCorrupt);
                }
            } catch (Exception ex) { return new ErrorResult<string>(ex.Message); }
        }

        static object UploadToImapClient(ImapClient client, string pstPath, string destLabel, ExportFilters filters, string email, bool isCorrupt)
        {
            // Adapts an IMAP client to the shared upload by passing its folder-making and
            // appending methods as the two delegates, then wraps the count in a success result.
            try
            {
                // The client connects and signs in on its first call, so a refused login fails
                // here, after counting, when the destination folder is made.
                int uploaded = UploadPstToMailbox(pstPath, destLabel, filters, isCorrupt, client.CreateFolder, client.AppendMessage);
                // uploaded counts only appended messages, so skipped and failed ones are left out,
                // unlike the local mbox export's count.
                return new OperationResult<bool, string>(true, $"Successfully uploaded {uploaded} messages to {email}.");
            }
            catch (Exception ex) { return new ErrorResult<string>("IMAP Upload Error: " + ex.Message); }
        }

        /// <summary>
        /// The upload shared by the IMAP, Microsoft 365 and Exchange exports: makeFolder(name,
        /// parent) finds or makes a folder (parent null for the mailbox's top) and gives its name,
        /// append(message, folder) stores one message. Everything goes into the destination folder
        /// (destLabel, "PST_Import" when blank), with preserveFolderStructure into the source
        /// folders under it. Gives the number of messages stored.
        /// </summary>
        static int UploadPstToMailbox(string pstPath, string destLabel, ExportFilters filters, bool isCorrupt, Func<string, string, string> makeFolder, Action<OutlookMessage, string> append)
        {
            // Counting uses its own open of the data file, which is closed before the upload
            // reopens it.
            ReportStatus($"Counting messages in PST...");
            int total = 0;
            using (OutlookDataFile countPst = OpenPstSafely(pstPath, isCorrupt))
            {
                total = CountMessagesRecursive(countPst.RootFolder, filters.itemLimit);
            }

            string finalFolderName = string.IsNullOrWhiteSpace(destLabel) ? "PST_Import" : destLabel.Trim();
            ReportStatus($"Found {total} messages. Uploading to '{finalFolderName}'...");
            // The destination folder is made at the mailbox top before any message is read;
            // whatever name the client returns becomes the parent for everything else.
            string destFolder = makeFolder(finalFolderName, null);

            int processed = 0;
            int uploaded = 0;
            using (OutlookDataFile pst = OpenPstSafely(pstPath, isCorrupt))
            {
                // Both sets start empty for each upload: one keeps folders from being revisited,
                // and the other is handed to the skip check. There is no history file, so every
                // run uploads again.
                UploadFolderRecursive(pst, pst.RootFolder, destFolder, makeFolder, append, total, ref processed, ref uploaded, filters, new HashSet<string>(), new HashSet<string>());
            }
            return uploaded;
        }

        static void UploadFolderRecursive(OutlookDataFile pst, DataFolder folder, string targetFolder, Func<string, string, string> makeFolder, Action<OutlookMessage, string> append, int total, ref int processed, ref int uploaded, ExportFilters filters, HashSet<string> processedFolders, HashSet<string> messageIds)
        {
            // Uploads one folder's messages to targetFolder, then recurses with the possibly new
            // target, so subfolders nest under it.
            if (processedFolders.Contains(folder.EntryIdString)) return;
            processedFolders.Add(folder.EntryIdString);
            if (filters.emptyFolders && IsFolderEmptyRecursive(folder)) return;

            // As in the Thunderbird export, the data file root and the account root get no folder of
            // their own; their subfolders go straight under the destination.
            if (filters.preserveFolderStructure && !IsRootOrAccountRoot(pst, folder)) targetFolder = makeFolder(folder.DisplayName, targetFolder);

            // Folder selection by entry ID or display name affects only this folder's messages;
            // subfolders are still walked and, when structure is kept, still created, because the
            // folder is made before this check.
            bool shouldExport = filters.specificFolders == null || filters.specificFolders.Count == 0 || filters.specificFolders.Contains(folder.EntryIdString) || filters.specificFolders.Contains(folder.DisplayName);
            if (shouldExport)
            {
                int count = 0;
                foreach (var m in folder.GetContents())
                {
                    // The item limit applies per folder and counts every visited message,
                    // including skipped and failed ones.
                    if (filters.itemLimit > 0 && count >= filters.itemLimit) break;
                    count++;
                    try
                    {
                        OutlookMessage message = pst.ExtractMessage(m);
                        if (ShouldSkipMessage(message, filters, messageIds)) continue;

                        if (filters.excludeAttachments) message.Attachments.Clear();
                        EnrichNonEmailMessage(message);
                        // uploaded rises only after append returns. An exception from extraction
                        // or the client is logged with the subject and the walk goes on, with
                        // progress still advanced in finally.
                        append(message, targetFolder);
                        uploaded++;
                    }
                    catch (Exception ex) { Console.Error.WriteLine($"[Upload Error] {m.Subject}: {ex.Message}"); }
                    finally { processed++; ReportProgress(processed, total); }
                }
            }

            foreach (var sub in folder.GetSubFolders())
            {
                UploadFolderRecursive(pst, sub, targetFolder, makeFolder, append, total, ref processed, ref uploaded, filters, processedFolders, messageIds);
            }
        }

        // MICROSOFT 365 AND EXCHANGE EXPORTERS

        static object ValidateO365(string tenantId, string clientId, string clientSecret, string email)
        {
            // Checks app credentials and mailbox access without uploading. Tenant, client ID and
            // secret go to the client, and failures get a prefix naming this check.
            try
            {
                ReportStatus("Validating Microsoft 365 Connection...");
                using (var graphClient = new GraphClient(tenantId, clientId, clientSecret)) {
                    // Opening the mailbox signs in first, so refused credentials fail here.
                    graphClient.OpenMailbox(email);
                    return new OperationResult<bool, string>(true, "Microsoft 365 Authentication Successful");
                }
            } catch (Exception ex) { return new ErrorResult<string>("Microsoft 365 Auth Error: " + ex.Message); }
        }

        static object ExportO365(string pstPath, string tenantId, string clientId, string clientSecret, string password, string email, string destLabel, string filtersJson, bool isCorrupt)
        {
            // Opens the named mailbox and runs the shared upload with the Graph client's folder
            // and append methods. The password is read only in its oauth: token form; otherwise
            // the client's own credentials sign in.
            try
            {
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var filters = JsonSerializer.Deserialize<ExportFilters>(filtersJson, options) ?? new ExportFilters();

                ReportStatus($"Connecting to Microsoft 365...");
                using (var graphClient = new GraphClient(tenantId, clientId, clientSecret))
                {
                    // As in the IMAP commands, a password starting with "oauth:" carries an access
                    // token; it signs in instead of the client secret.
                    if (!string.IsNullOrEmpty(password) && password.StartsWith("oauth:")) {
                        string token = password.Replace("oauth:", "");
                        graphClient.TokenProvider = new CustomTokenProvider(token);
                    }
                    // The mailbox is opened before counting starts, so a wrong address or refused
                    // sign-in fails before the data file is read.
                    graphClient.OpenMailbox(email);
                    int uploaded = UploadPstToMailbox(pstPath, destLabel, filters, isCorrupt, graphClient.CreateFolder, graphClient.AppendMessage);
                    return new OperationResult<bool, string>(true, $"Successfully uploaded {uploaded} messages to Microsoft 365 mailbox {email}.");
                }
            } catch (Exception ex) { return new ErrorResult<string>("Microsoft 365 Export Error: " + ex.Message); }
        }

        static object ValidateExchange(string serverUrl, string email, string password, string domain)
        {
            // Checks credentials without uploading: server URL, user, password and domain go to
            // the client, and opening the user's own mailbox tests them.
            try
            {
                ReportStatus("Validating Exchange Server Connection...");
                using (var ewsClient = new EwsClient(serverUrl, email, password, domain)) {
                    ewsClient.OpenMailbox(email);
                    return new OperationResult<bool, string>(true, "Exchange Authentication Successful");
                }
            } catch (Exception ex) { return new ErrorResult<string>("Exchange Auth Error: " + ex.Message); }
        }

        static object ExportExchange(string pstPath, string serverUrl, string email, string password, string domain, string destLabel, string filtersJson, bool isCorrupt)
        {
            // Same flow as the Microsoft 365 export, over Exchange Web Services. Password and
            // domain go straight to the client, with no token form.
            try
            {
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var filters = JsonSerializer.Deserialize<ExportFilters>(filtersJson, options) ?? new ExportFilters();

                ReportStatus($"Connecting to Exchange Server...");
                using (var ewsClient = new EwsClient(serverUrl, email, password, domain))
                {
                    ewsClient.OpenMailbox(email);
                    // The Exchange client's folder and append methods become the delegates, so
                    // folder naming and message storage follow that client.
                    int uploaded = UploadPstToMailbox(pstPath, destLabel, filters, isCorrupt, ewsClient.CreateFolder, ewsClient.AppendMessage);
                    return new OperationResult<bool, string>(true, $"Successfully uploaded {uploaded} messages to Exchange mailbox {email}.");
                }
            } catch (Exception ex) { return new ErrorResult<string>("Exchange Export Error: " + ex.Message); }
        }
    }
}
