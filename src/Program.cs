/*
 * Runs a line-based JSON command host over standard input and output for mail data files. Main
 * sets up encodings, the native SQLite loader, fonts and a license, then requires a handshake line
 * before it will dispatch commands. Each later line is one request, answered by exactly one JSON
 * line, while recovery progress goes out on separate lines prefixed with PROGRESS_JSON:. When a
 * file cannot be opened, or the caller flags it as corrupt, OpenPstSafely sends it through
 * EnsureCorruptPstRecovered. That method deep-scans the file once per path under a lock and
 * rebuilds a new PST in the temp folder through ReconstructPstFromScanResult and
 * PopulateFolderRecursive.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Beryl.Mail.DataFile;
using Beryl.Mail.Common;

namespace lanberia
{
    partial class Program
    {
        /// <summary>
        /// Startup steps run in order and each swallows or logs its own failure, so a missing font,
        /// library or license never stops the process before it reads the handshake.
        /// </summary>
        static void Main(string[] args)
        {
            // Initialize Application console encoding to UTF-8 to prevent Unicode misinterpretation
            // adn mojibake during standard JSON IPC with Rust backends.
            try
            {
                Console.OutputEncoding = Encoding.UTF8;
                Console.InputEncoding = Encoding.UTF8;
                // Registering the code-pages provider makes legacy single-byte and multi-byte
                // encodings available through Encoding.GetEncoding, which .NET Core does not
                // include by default.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            }
            catch { }

            // Initialize native SQLite P/Invoke resolver
            try
            {
                InitNativeSqlite();
            }
            catch { }

            try
            {
                // Sets the process-wide font resolver that PdfSharpCore consults whenever it
                // renders text, so it has to be in place before any PDF work a command might do.
                PdfSharpCore.Fonts.GlobalFontSettings.FontResolver = new WindowsFontResolver();
            }
            catch { }

            // Initialize AprEngine license
            try
            {
                var aprLicense = new AprEngine.Licensing.AprLicense();
                // The license bytes are embedded as Base64 and handed to the engine as a stream; a
                // bad string or a rejected license only writes a line to stderr.
                using (var ms = new System.IO.MemoryStream(Convert.FromBase64String(
                    "APR_LICENSE_BASE64_PLACEHOLDER")))
                {
                    aprLicense.SetLicense(ms);
                }
            }
            catch (Exception ex)
            {
                // Goes to stderr rather than stdout, so the consumer reading JSON responses on
                // stdout never sees it.
                Console.Error.WriteLine("AprEngine License Error: " + ex.Message);
            }

            // The first line must be the handshake; an empty or whitespace-only first line, or end
            // of input, ends the process without any output.
            string requestJson = Console.ReadLine();
            if (string.IsNullOrWhiteSpace(requestJson)) return;

            // Clean BOM and trim whitespace
            requestJson = requestJson.Trim().Trim('\uFEFF');

            try
            {
                // Case-insensitive matching lets the request use "command", "Command" or "COMMAND"
                // for the same property.
                var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var handshake = JsonSerializer.Deserialize<CommandRequest>(requestJson, opts);
                // All three checks must pass: the line parsed to an object, its command is exactly
                // "handshake" (case-sensitive), and its token matches the embedded value.
                if (handshake == null || 
                    handshake.Command != "handshake" || 
                    handshake.Token != "HANDSHAKE_TOKEN_PLACEHOLDER")
                {
                    // On a rejected handshake the received command is echoed back, and the process
                    // exits without reading any further lines.
                    Console.WriteLine($"{{\"error\": \"Unauthorized execution. Security handshake failed.\", \"received_cmd\": \"{handshake?.Command}\"}}");
                    return;
                }
            }
            catch (Exception ex)
            {
                // Malformed handshake JSON lands here and also ends the process, so only one
                // handshake attempt is allowed per run.
                Console.WriteLine($"{{\"error\": \"Unauthorized execution. Security handshake failed.\", \"exception\": \"{ex.Message}\"}}");
                return;
            }

            // Request loop: each line is one command and gets one JSON response line, so the
            // caller can match replies to requests by order.
            while (true)
            {
                var line = Console.ReadLine();
                // An empty line or end of input (ReadLine returns null) ends the session; a
                // whitespace-only line is not empty and gets a JSON error reply instead.
                if (string.IsNullOrEmpty(line)) break;

                try
                {
                    var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    var request = JsonSerializer.Deserialize<CommandRequest>(line, opts);
                    // A line holding the JSON literal null deserializes to null and is skipped
                    // with no reply, which is the one case that breaks one-reply-per-line.
                    if (request == null) continue;

                    object result = null;
                    switch (request.Command)
                    {
                        case "list-folders":
                            result = ListFolders(request.PstPath, request.IsCorrupt);
                            break;
                        case "list-folders-streaming":
                            result = ListFoldersStreaming(request.PstPath, request.IsCorrupt);
                            break;
                        case "list-messages":
                            // A non-blank EntryId takes priority over FolderName as the folder
                            // key; for example EntryId "  " with FolderName "Inbox" passes
                            // "Inbox".
                            result = ListMessages(request.PstPath, !string.IsNullOrWhiteSpace(request.EntryId) ? request.EntryId : request.FolderName, request.IsCorrupt, request.Skip, request.Take);
                            break;
                        case "get-message":
                            result = GetMessage(request.PstPath, request.EntryId, request.IsCorrupt);
                            break;
                        case "save-attachment":
                            result = SaveAttachment(request.PstPath, request.EntryId, request.AttachmentIndex, request.SavePath, request.IsCorrupt);
                            break;
                        case "preview-attachment":
                            result = PreviewAttachment(request.PstPath, request.EntryId, request.AttachmentIndex, request.IsCorrupt);
                            break;
                        case "search-messages":
                            result = SearchMessages(request.PstPath, request.FolderName, request.Query, request.IsCorrupt);
                            break;
                        case "export-pst":
                            result = ExportPst(request.PstPath, request.SavePath, request.FolderName, request.Query, request.IsCorrupt);
                            break;
                        case "export-gmail":
                            result = ExportGmail(request.PstPath, request.AuthEmail, request.AuthPassword, request.FolderName, request.Query, request.IsCorrupt);
                            break;
                        case "validate-imap":
                            result = ValidateImap(request.ImapHost, request.ImapPort, request.Encryption, request.AuthEmail, request.AuthPassword);
                            break;
                        case "export-imap":
                            result = ExportImap(request.PstPath, request.ImapHost, request.ImapPort, request.Encryption, request.AuthEmail, request.AuthPassword, request.FolderName, request.Query, request.IsCorrupt);
                            break;
                        case "validate-zoho":
                            result = ValidateZoho(request.ImapHost, request.AuthEmail, request.AuthPassword);
                            break;
                        case "export-zoho":
                            result = ExportZoho(request.PstPath, request.ImapHost, request.AuthEmail, request.AuthPassword, request.FolderName, request.Query, request.IsCorrupt);
                            break;
                        case "validate-hostinger":
                            result = ValidateHostinger(request.AuthEmail, request.AuthPassword);
                            break;
                        case "export-hostinger":
                            result = ExportHostinger(request.PstPath, request.AuthEmail, request.AuthPassword, request.FolderName, request.Query, request.IsCorrupt);
                            break;
                        case "validate-icloud":
                            result = ValidateICloud(request.AuthEmail, request.AuthPassword);
                            break;
                        case "export-icloud":
                            result = ExportICloud(request.PstPath, request.AuthEmail, request.AuthPassword, request.FolderName, request.Query, request.IsCorrupt);
                            break;
                        case "validate-o365":
                            result = ValidateO365(request.TenantId, request.ClientId, request.ClientSecret, request.AuthEmail);
                            break;
                        case "export-o365":
                            result = ExportO365(request.PstPath, request.TenantId, request.ClientId, request.ClientSecret, request.AuthPassword, request.AuthEmail, request.FolderName, request.Query, request.IsCorrupt);
                            break;
                        case "validate-exchange":
                            // The ?? fallbacks apply only when the Exchange-specific field is
                            // null, so an empty ExchangeServerUrl is passed as is and ImapHost is
                            // not used.
                            result = ValidateExchange(request.ExchangeServerUrl ?? request.ImapHost, request.AuthEmail, request.AuthPassword, request.ExchangeDomain ?? request.TenantId);
                            break;
                        case "export-exchange":
                            result = ExportExchange(request.PstPath, request.ExchangeServerUrl ?? request.ImapHost, request.AuthEmail, request.AuthPassword, request.ExchangeDomain ?? request.TenantId, request.FolderName, request.Query, request.IsCorrupt);
                            break;
                        case "export-thunderbird":
                            result = ExportThunderbird(request.PstPath, request.AuthPassword, request.FolderName, request.Query, request.IsCorrupt);
                            break;
                        case "list-thunderbird-profiles":
                            result = ListThunderbirdProfiles();
                            break;
                        case "check-disk-space":
                            result = CheckDiskSpace(request.SavePath);
                            break;
                        default:
                            result = new { error = "Unknown command" };
                            break;
                    }

                    // Whatever object the handler returned is serialized with default options, so
                    // property names keep the casing the handler gave them.
                    var response = JsonSerializer.Serialize(result);
                    Console.WriteLine(response);
                }
                catch (Exception ex)
                {
                    // Any exception from a handler becomes an {"error": message} line and the loop
                    // carries on, so one failing command does not end the session.
                    var errorResponse = JsonSerializer.Serialize(new { error = ex.Message });
                    Console.WriteLine(errorResponse);
                }
            }
        }

        /// <summary>
        /// Opens a data file and falls back to recovery when needed. A flagged file skips the
        /// direct attempt; otherwise any exception from a direct open triggers recovery and the
        /// rebuilt copy is opened instead.
        /// </summary>
        static Beryl.Mail.DataFile.OutlookDataFile OpenPstSafely(string pstPath, bool isCorrupt)
        {
            if (isCorrupt)
            {
                // A corrupt flag goes straight to the recovered copy, which is built on the first
                // call for this path and reused afterwards.
                return Beryl.Mail.DataFile.OutlookDataFile.FromFile(EnsureCorruptPstRecovered(pstPath), false);
            }

            try
            {
                return Beryl.Mail.DataFile.OutlookDataFile.FromFile(pstPath, false);
            }
            catch (Exception ex)
            {
                // Only the message goes to stderr; the status line goes through ReportStatus so
                // the caller learns recovery has begun before the long scan starts.
                Console.Error.WriteLine($"[Storage Load Error] Failed to open PST directly: {ex.Message}. Engaging PST Recovery Engine fallback...");
                ReportStatus($"[PST Issue] File is damaged or corrupted. Engaging PST Recovery Engine...");
                return Beryl.Mail.DataFile.OutlookDataFile.FromFile(EnsureCorruptPstRecovered(pstPath), false);
            }
        }

        static void InitNativeSqlite()
        {
            try
            {
                // Candidates are probed in list order: process directory, application base
                // directory, the working directory and some of its subfolders, and finally a fixed
                // absolute path.
                string execPath = AppDomain.CurrentDomain.BaseDirectory;
                string processDir = System.IO.Path.GetDirectoryName(Environment.ProcessPath) ?? execPath;
                string cwd = System.IO.Directory.GetCurrentDirectory();

                // The same array serves both the eager preload below and the resolver callback, so
                // a new location only needs adding here.
                string[] candidates = new[]
                {
                    System.IO.Path.Combine(processDir, "e_sqlite3.dll"),
                    System.IO.Path.Combine(processDir, "runtimes", "win-x64", "native", "e_sqlite3.dll"),
                    System.IO.Path.Combine(execPath, "e_sqlite3.dll"),
                    System.IO.Path.Combine(execPath, "runtimes", "win-x64", "native", "e_sqlite3.dll"),
                    System.IO.Path.Combine(cwd, "e_sqlite3.dll"),
                    System.IO.Path.Combine(cwd, "dt-pst", "e_sqlite3.dll"),
                    System.IO.Path.Combine(cwd, "dt-pst", "runtimes", "win-x64", "native", "e_sqlite3.dll"),
                    System.IO.Path.Combine(cwd, "src-tauri", "bin", "e_sqlite3.dll"),
                    @"E:\Vendor Software\pst-suite\dt-pst\runtimes\win-x64\native\e_sqlite3.dll"
                };

                foreach (var path in candidates)
                {
                    if (System.IO.File.Exists(path))
                    {
                        try
                        {
                            // Preloads the first candidate that exists and loads successfully; a
                            // candidate that exists but fails to load is skipped and the next one
                            // is tried.
                            System.Runtime.InteropServices.NativeLibrary.Load(path);
                            break;
                        }
                        catch { }
                    }
                }

                // The resolver applies only to P/Invoke calls from the AprEngine assembly. A
                // second call to this method throws here, because an assembly can hold only one
                // resolver; the catch turns that into a warning, and the first resolver stays in
                // place.
                System.Runtime.InteropServices.NativeLibrary.SetDllImportResolver(
                    typeof(AprEngine.Core.AprRecoveryEngine).Assembly,
                    (libraryName, assembly, searchPath) =>
                    {
                        // Any library name containing "sqlite", in any case, is redirected to the
                        // first loadable candidate; other names are left alone.
                        if (libraryName.Contains("sqlite", StringComparison.OrdinalIgnoreCase))
                        {
                            foreach (var path in candidates)
                            {
                                if (System.IO.File.Exists(path))
                                {
                                    try
                                    {
                                        return System.Runtime.InteropServices.NativeLibrary.Load(path);
                                    }
                                    catch { }
                                }
                            }
                        }
                        // Returning IntPtr.Zero tells the runtime to fall back to its default
                        // probing for this library.
                        return IntPtr.Zero;
                    });
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("[SQLite Init Warning] " + ex.Message);
            }
        }

        static string EnsureCorruptPstRecovered(string pstPath)
        {
            // The fast path reads the cache without the lock; the cached file must still exist, so
            // a deleted temp copy causes a fresh scan.
            if (s_recoveredPstPaths.TryGetValue(pstPath, out string recovered) && System.IO.File.Exists(recovered))
            {
                return recovered;
            }

            lock (s_recoveryLock)
            {
                // Re-checked inside the lock, because a concurrent caller for the same path may
                // have finished recovery while this thread was waiting, which keeps it to one scan
                // per path.
                if (s_recoveredPstPaths.TryGetValue(pstPath, out recovered) && System.IO.File.Exists(recovered))
                {
                    return recovered;
                }

                // Ensure native SQLite is initialized before using AprEngine
                InitNativeSqlite();

                ReportStatus($"[PST Recovery] Initializing forensic recovery engine...");
                // Progress messages use a fixed bracket: 5% at start, the scan's own figures
                // clamped to 10–90%, then 95% for reconstruction and 100% when done.
                var initProgress = new
                {
                    type = "recovery_progress",
                    pstPath = pstPath,
                    percentage = 5,
                    phase = "Initializing PST Forensic Engine...",
                    folder = "",
                    itemsRecovered = 0,
                    deletedItemsRecovered = 0,
                    foldersScanned = 0
                };
                // The PROGRESS_JSON: prefix lets the reader tell progress lines apart from the
                // single response line the current command will write later.
                Console.WriteLine("PROGRESS_JSON:" + JsonSerializer.Serialize(initProgress));

                // Rebuilt files share one folder under the user's temp path, created on first use.
                string cacheDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "LANBERIA_Suite_Recovered");
                if (!System.IO.Directory.Exists(cacheDir))
                {
                    System.IO.Directory.CreateDirectory(cacheDir);
                }

                string originalFileName = System.IO.Path.GetFileNameWithoutExtension(pstPath);
                // Makes the name unique per source path, for example a hash of -1234 gives Abs
                // 1234, formatted as "000004D2", so the file is named a_repaired_000004D2.pst.
                // String hashes differ between process runs in .NET Core, so the dictionary, not
                // the name, carries the mapping.
                string uniqueId = Math.Abs(pstPath.GetHashCode()).ToString("X8");
                string repairedPath = System.IO.Path.Combine(cacheDir, $"{originalFileName}_repaired_{uniqueId}.pst");

                // Any earlier file with this name is removed before a fresh one is created; a
                // failed delete is ignored here.
                if (System.IO.File.Exists(repairedPath))
                {
                    try { System.IO.File.Delete(repairedPath); } catch { }
                }

                try
                {
                    var engine = new AprEngine.Core.AprRecoveryEngine();

                    // With no synchronization context in a console process, Progress<T> invokes
                    // this callback on the thread pool, so these lines can be written while the
                    // scan is still running on the main thread.
                    var progress = new Progress<AprEngine.Models.ScanProgressReport>(report =>
                    {
                        var phase = report.CurrentPhase ?? "Forensic Analysis";
                        var folder = string.IsNullOrEmpty(report.CurrentFolder) ? "" : report.CurrentFolder;

                        ReportStatus($"[PST Recovery] {report.Percentage}% - {phase} (Recovered: {report.ItemsRecovered}, Deleted: {report.DeletedItemsRecovered})");

                        // Clamping keeps the scan's share inside 10–90%; a report of 3 is sent as
                        // 10 and one of 97 as 90, so the bar never overtakes the fixed later
                        // steps.
                        var progressUpdate = new
                        {
                            type = "recovery_progress",
                            pstPath = pstPath,
                            percentage = Math.Min(90, Math.Max(10, report.Percentage)),
                            phase = phase,
                            folder = folder,
                            itemsRecovered = report.ItemsRecovered,
                            deletedItemsRecovered = report.DeletedItemsRecovered,
                            foldersScanned = report.FoldersScanned
                        };
                        Console.WriteLine("PROGRESS_JSON:" + JsonSerializer.Serialize(progressUpdate));
                    });

                    using (var cts = new System.Threading.CancellationTokenSource())
                    {
                        // Blocks on the async scan; GetAwaiter().GetResult() rethrows the original
                        // exception rather than wrapping it in an AggregateException.
                        var scanResult = engine.ScanAsync(pstPath, AprEngine.Models.ScanMode.Deep, progress, cts.Token).GetAwaiter().GetResult();

                        ReportStatus($"[PST Recovery] Scan complete: {scanResult.TotalItemsCount} active items, {scanResult.TotalDeletedItemsCount} carved deleted items. Reconstructing clean mailbox...");

                        var constructProgress = new
                        {
                            type = "recovery_progress",
                            pstPath = pstPath,
                            percentage = 95,
                            phase = "Reconstructing clean mailbox structure...",
                            folder = "",
                            itemsRecovered = scanResult.TotalItemsCount,
                            deletedItemsRecovered = scanResult.TotalDeletedItemsCount,
                            foldersScanned = scanResult.AllFolders?.Count ?? 0
                        };
                        Console.WriteLine("PROGRESS_JSON:" + JsonSerializer.Serialize(constructProgress));

                        // The original file name and path are handed on for use during the
                        // rebuild; the finished copy is written to repairedPath.
                        ReconstructPstFromScanResult(scanResult, repairedPath, System.IO.Path.GetFileName(pstPath), pstPath);

                        // The path is cached only after the rebuild succeeds, so a failed recovery
                        // leaves nothing cached and the next call tries again.
                        s_recoveredPstPaths[pstPath] = repairedPath;

                        ReportStatus($"[PST Recovery] Mailbox successfully reconstructed and ready.");
                        
                        var doneProgress = new
                        {
                            type = "recovery_complete",
                            pstPath = pstPath,
                            percentage = 100,
                            phase = "Mailbox recovery successfully completed!",
                            folder = "",
                            itemsRecovered = scanResult.TotalItemsCount,
                            deletedItemsRecovered = scanResult.TotalDeletedItemsCount,
                            foldersScanned = scanResult.AllFolders?.Count ?? 0
                        };
                        Console.WriteLine("PROGRESS_JSON:" + JsonSerializer.Serialize(doneProgress));

                        return repairedPath;
                    }
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"[PST Recovery Error] {ex}");
                    ReportStatus($"[PST Recovery Error] {ex.Message}");
                    
                    var errorProgress = new
                    {
                        type = "recovery_error",
                        pstPath = pstPath,
                        error = ex.Message
                    };
                    Console.WriteLine("PROGRESS_JSON:" + JsonSerializer.Serialize(errorProgress));
                    // Rethrows after the recovery_error line, so OpenPstSafely's caller fails and
                    // Main turns the failure into an error response.
                    throw;
                }
            }
        }

        /// <summary>
        /// Writes a new Unicode PST at outputPath from a scan result. It first walks the scan's
        /// root tree, then places any folders from AllFolders that the walk missed, attaching each
        /// to its mapped parent or, failing that, to the root.
        /// </summary>
        static void ReconstructPstFromScanResult(AprEngine.Models.ScanResult scanResult, string outputPath, string originalFileName, string pstPath)
        {
            int totalItems = scanResult.TotalItemsCount;
            // When the scan reports no total, the total is rebuilt by summing the item counts of
            // every folder in AllFolders.
            if (totalItems <= 0 && scanResult.AllFolders != null)
            {
                totalItems = scanResult.AllFolders.Sum(f => f.Items?.Count ?? 0);
            }
            // The total is given a floor of 1, so an empty scan never passes zero on as the item
            // total.
            if (totalItems <= 0) totalItems = 1;

            int processedItems = 0;
            var sw = System.Diagnostics.Stopwatch.StartNew();

            Action<string> reportProgress = phase =>
            {
            };

            ReportStatus($"[PST Recovery] Creating clean PST storage archive...");
            // Disposing the storage at the end of the using block is what finishes the output
            // file, so the caller must not open outputPath until this method returns.
            using (var storage = Beryl.Mail.DataFile.OutlookDataFile.Create(outputPath, Beryl.Mail.Common.FileFormatVersion.Unicode, Beryl.Mail.Common.FileFormat.Pst))
            {
                var rootTargetFolder = storage.RootFolder;
                var folderMapping = new Dictionary<string, Beryl.Mail.DataFile.DataFolder>();

                if (scanResult.RootFolder != null)
                {
                    if (!string.IsNullOrEmpty(scanResult.RootFolder.Id))
                    {
                        folderMapping[scanResult.RootFolder.Id] = rootTargetFolder;
                    }
                    // The "ROOT" key lets a folder whose ParentId is the literal "ROOT" attach to
                    // the root folder during the second pass.
                    folderMapping["ROOT"] = rootTargetFolder;

                    // The root's own items go straight into the file's root folder, and its
                    // subfolders are created beneath it recursively.
                    PopulateFolderRecursive(storage, rootTargetFolder, scanResult.RootFolder, folderMapping, ref processedItems, totalItems, sw, reportProgress);
                }

                // The folders of the root tree, which the recursive walk placed. Those without an Id
                // are not in the mapping, so they are known by reference.
                var placed = new HashSet<AprEngine.Models.FolderItem>();
                // Add returns false for a folder already seen, so a folder reachable twice is
                // visited once and a cycle in SubFolders cannot loop forever.
                void Collect(AprEngine.Models.FolderItem f) { if (f != null && placed.Add(f)) f.SubFolders?.ForEach(Collect); }
                Collect(scanResult.RootFolder);

                if (scanResult.AllFolders != null)
                {
                    foreach (var folder in scanResult.AllFolders)
                    {
                        // This pass only handles folders the recursive walk did not already place.
                        // It goes in AllFolders order, so a parent listed after its child is not
                        // yet mapped. That child then lands under the root.
                        if (!placed.Contains(folder) && (string.IsNullOrEmpty(folder.Id) || !folderMapping.ContainsKey(folder.Id)))
                        {
                            // The root is the default parent, used when a folder has no ParentId
                            // or its parent has not yet been mapped.
                            var parentTargetFolder = rootTargetFolder;
                            if (!string.IsNullOrEmpty(folder.ParentId) && folderMapping.TryGetValue(folder.ParentId, out var parentFound))
                            {
                                parentTargetFolder = parentFound;
                            }

                            // Carved folders with no name are labelled by whether the scan flagged
                            // them as deleted; these names differ from the "Folder" fallback used
                            // in the recursive walk.
                            string folderName = string.IsNullOrWhiteSpace(folder.Name) ? (folder.IsDeletedFolder ? "Recovered Deleted Items" : "Carved Folder") : folder.Name;
                            
                            Beryl.Mail.DataFile.DataFolder subFolder = null;
                            try
                            {
                                subFolder = parentTargetFolder.AddSubFolder(folderName, "IPF.Note");
                            }
                            catch
                            {
                            }

                            // If the subfolder could not be created, the folder's items are merged
                            // into the parent instead of being dropped.
                            if (subFolder == null)
                            {
                                subFolder = parentTargetFolder;
                            }

                            // Mapping this folder, even when it was merged into its parent, lets
                            // later AllFolders entries that name it as parent find a target.
                            if (!string.IsNullOrEmpty(folder.Id))
                            {
                                folderMapping[folder.Id] = subFolder;
                            }

                            // Folders without items still get created, so an empty recovered
                            // folder still appears in the output.
                            if (folder.Items != null && folder.Items.Count > 0)
                            {
                                AddItemsToFolder(subFolder, folder.Items, folderName, ref processedItems, totalItems, sw, reportProgress);
                            }
                        }
                    }
                }

                reportProgress("Done");
                ReportStatus($"[PST Recovery] Reconstructed all {processedItems:N0} items. Finalizing storage...");
            }
        }

        /// <summary>
        /// Copies one scanned folder into parentTargetFolder, which is that folder's own target,
        /// then creates a target for each child and recurses. The shared mapping and item counter
        /// are updated throughout for the second pass and for progress.
        /// </summary>
        static void PopulateFolderRecursive(Beryl.Mail.DataFile.OutlookDataFile storage, Beryl.Mail.DataFile.DataFolder parentTargetFolder, AprEngine.Models.FolderItem aprFolder, Dictionary<string, Beryl.Mail.DataFile.DataFolder> mapping, ref int processedItems, int totalItems, System.Diagnostics.Stopwatch sw, Action<string> reportProgress)
        {
            // This name only labels the items being added; the target folder itself was created
            // and named by the caller.
            string folderName = string.IsNullOrWhiteSpace(aprFolder.Name) ? (aprFolder.IsDeletedFolder ? "Recovered Deleted Items" : "Folder") : aprFolder.Name;

            // Items go into the target before the subfolders are built, so a parent's items are
            // counted ahead of its children's.
            if (aprFolder.Items != null && aprFolder.Items.Count > 0)
            {
                AddItemsToFolder(parentTargetFolder, aprFolder.Items, folderName, ref processedItems, totalItems, sw, reportProgress);
            }

            if (aprFolder.SubFolders != null)
            {
                foreach (var subFolder in aprFolder.SubFolders)
                {
                    string subFolderName = string.IsNullOrWhiteSpace(subFolder.Name) ? (subFolder.IsDeletedFolder ? "Recovered Deleted Items" : "Folder") : subFolder.Name;

                    Beryl.Mail.DataFile.DataFolder newSubFolderTarget = null;
                    try
                    {
                        // The first attempt uses the scanned name unchanged.
                        newSubFolderTarget = parentTargetFolder.AddSubFolder(subFolderName, "IPF.Note");
                    }
                    catch
                    {
                        try
                        {
                            // If that fails, it retries once with a four-character suffix taken
                            // from a new GUID, for example "Inbox_3f9a", to get past a name the
                            // store refused.
                            newSubFolderTarget = parentTargetFolder.AddSubFolder(subFolderName + "_" + Guid.NewGuid().ToString("N").Substring(0, 4), "IPF.Note");
                        }
                        catch
                        {
                        }
                    }

                    // When both attempts fail, the child is merged into its parent, so its items
                    // and descendants still land somewhere in the output.
                    if (newSubFolderTarget == null)
                    {
                        newSubFolderTarget = parentTargetFolder;
                    }

                    // Children without an Id are not recorded in the mapping; the second pass
                    // skips them because the Collect set tracks them by reference.
                    if (!string.IsNullOrEmpty(subFolder.Id))
                    {
                        mapping[subFolder.Id] = newSubFolderTarget;
                    }

                    // Recursion depth follows the depth of the scanned folder tree.
                    PopulateFolderRecursive(storage, newSubFolderTarget, subFolder, mapping, ref processedItems, totalItems, sw, reportProgress);
                }
            }
        }
    }
}
