/*
 * Defines the data shapes that move in and out of the program as JSON: a flat request type that
 * carries the fields for every command, export filter options, and generic success and error
 * replies. The Program part adds a folder-name sanitizer, a holder for one mbox output's state and
 * a token provider wrapper. It also holds process-wide static state, including a concurrent
 * dictionary from path strings to path strings with a separate lock object beside it.
 */
using System;
using System.IO;
using Beryl.Mail;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using AprEngine;
using AprEngine.Models;
using Beryl.Mail.Clients;
using Beryl.Mail.Clients.Imap;
using Beryl.Mail.Clients.Graph;
using Beryl.Mail.Clients.ExchangeWebServices;
using Beryl.Mail.Mime;
using Beryl.Mail.DataFile;
using Beryl.Mail.Mbox;
using System.Collections.Concurrent;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.Formats.Gif;
using SixLabors.ImageSharp.Formats.Jpeg;

namespace lanberia
{
    /// <summary>
    /// One flat type serves every command, so each command reads only the fields it needs. Numeric
    /// fields left out of the JSON stay 0, and string fields stay null.
    /// </summary>
    public class CommandRequest
    {
        public string Command { get; set; }
        public string Token { get; set; }
        public string PstPath { get; set; }
        public bool IsCorrupt { get; set; }
        public string FolderName { get; set; }
        public string EntryId { get; set; }
        public int AttachmentIndex { get; set; }
        public int Skip { get; set; }
        public int Take { get; set; }
        public string SavePath { get; set; }
        public string Query { get; set; }
        public string AuthEmail { get; set; }
        public string AuthPassword { get; set; }
        public string ImapHost { get; set; }
        public int ImapPort { get; set; }
        public string Encryption { get; set; }
        public string TenantId { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string ExchangeServerUrl { get; set; }
        public string ExchangeDomain { get; set; }
    }

    /// <summary>
    /// The property names are lower camel case, so under System.Text.Json's default case-sensitive
    /// binding they match only keys spelled exactly the same way.
    /// </summary>
    public class ExportFilters
    {
        public List<string> pstPaths { get; set; }
        public bool excludeDuplicates { get; set; }
        public bool emptyFolders { get; set; }
        public bool excludeAttachments { get; set; }
        public bool preserveFolderStructure { get; set; }
        public bool splitPstMbox { get; set; }
        public bool incrementalBackup { get; set; }
        public bool skipTrash { get; set; }
        public List<string> specificFolders { get; set; }
        public bool detailedLogging { get; set; }
        /// <summary>
        /// Only timezone has a default. Every other filter is false, 0 or null when it is absent.
        /// </summary>
        public string timezone { get; set; } = "UTC";
        public bool singlePdf { get; set; }
        public int itemLimit { get; set; }
        public string startDate { get; set; }
        public string endDate { get; set; }
        public string splitSize { get; set; }
        public string splitUnit { get; set; }
        public bool exportOnlyAttachments { get; set; }
    }

    /// <summary>
    /// Reply of the IMAP, Thunderbird and cloud commands: {"success":…,"message":…}.
    /// </summary>
    public class OperationResult<T1, T2>
    {
        public T1 success { get; set; }
        public T2 message { get; set; }

        public OperationResult(T1 success, T2 message)
        {
            this.success = success;
            this.message = message;
        }
    }

    /// <summary>
    /// Error reply of the same commands: {"error":…}.
    /// </summary>
    public class ErrorResult<T>
    {
        public T error { get; set; }

        public ErrorResult(T error)
        {
            this.error = error;
        }
    }

    partial class Program
    {
        /// <summary>
        /// Because the field is static, its entries last for the whole process and every caller
        /// sees the same ones.
        /// </summary>
        static readonly ConcurrentDictionary<string, string> s_recoveredPstPaths = new ConcurrentDictionary<string, string>();
        private static readonly object s_recoveryLock = new object();
        private static DateTime _lastReportTime = DateTime.MinValue;

        /// <summary>
        /// Replaces each invalid file-name character with '_', trims, then caps the name at 50
        /// characters and trims again, because the cut can leave trailing spaces. For example,
        /// "Q1/Q2 " becomes "Q1_Q2". Null or empty input yields "Unnamed_Folder", but a name made
        /// only of spaces comes back as an empty string.
        /// </summary>
        private static string SanitizePath(string name)
        {
            if (string.IsNullOrEmpty(name)) return "Unnamed_Folder";
            char[] invalidChars = Path.GetInvalidFileNameChars();
            string clean = new string(name.Select(c => invalidChars.Contains(c) ? '_' : c).ToArray());
            clean = clean.Trim();
            if (clean.Length > 50) clean = clean.Substring(0, 50).Trim();
            return clean;
        }

        /// <summary>
        /// Keeps the open stream, its writer, the current file index, the base path and the size
        /// cap for one mbox output together in one object.
        /// </summary>
        private class MboxContext { public FileStream Fs; public MboxStorageWriter Writer; public int FileIndex; public string BasePath; public long MaxSizeBytes; }

        /// <summary>
        /// Passes the given token straight to StaticTokenProvider. Dispose has an empty body, so
        /// calling it releases nothing.
        /// </summary>
        public class CustomTokenProvider : StaticTokenProvider
        {
            public CustomTokenProvider(string token) : base(token)
            {
            }

            public void Dispose()
            {
            }
        }
    }
}
