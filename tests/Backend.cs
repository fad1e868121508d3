/*
 * Runs the built program as a child process for the tests and collects what it writes. Run turns
 * each request object into JSON, passes strings through unchanged, and puts the handshake line
 * first. RunLines then writes every line, closes stdin and reads stdout to its end into a Session,
 * while stderr is gathered on another thread. Session sorts the stdout lines into replies and
 * progress records. The other helpers use RepoRoot and the sample file, read as a first line
 * followed by one JSON record a line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace lanberia.Tests
{
    /// <summary>What one run of the program wrote: every stdout line, the reply lines and the PROGRESS_JSON lines.</summary>
    public sealed class Session
    {
        public List<string> Lines { get; } = new List<string>();
        public List<string> Errors { get; } = new List<string>();
        /// <summary>
        /// Lines are parsed again on every access, and a line that starts with "{" but is not valid
        /// JSON throws JsonException.
        /// </summary>
        public List<JsonElement> Replies => Lines.Where(l => l.StartsWith("{")).Select(l => JsonDocument.Parse(l).RootElement).ToList();
        /// <summary>
        /// 14 is the length of "PROGRESS_JSON:", so only the JSON after the prefix is parsed.
        /// </summary>
        public List<JsonElement> Progress => Lines.Where(l => l.StartsWith("PROGRESS_JSON:")).Select(l => JsonDocument.Parse(l.Substring(14)).RootElement).ToList();
        /// <summary>
        /// Single throws unless the run wrote exactly one reply line.
        /// </summary>
        public JsonElement Reply => Replies.Single();
    }

    /// <summary>Starts the built program as the front end does: the handshake line, then one request a line.</summary>
    public static class Backend
    {
        public const string Handshake = "{\"command\":\"handshake\",\"token\":\"HANDSHAKE_TOKEN_PLACEHOLDER\"}";
        /// <summary>
        /// Static initializers run in textual order, so RepoRoot must stay above Sample, which
        /// reads it.
        /// </summary>
        public static readonly string RepoRoot = FindRoot();
        public static readonly string Sample = Path.Combine(RepoRoot, "stubs", "sample.pst");

        private static string FindRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "sample.pst"))) dir = dir.Parent;
            return dir.FullName;
        }

        public static Session Run(params object[] requests) => Run(null, requests);

        public static Session Run(IDictionary<string, string> env, params object[] requests)
            => RunLines(env, new[] { Handshake }.Concat(requests.Select(r => r as string ?? JsonSerializer.Serialize(r))).ToArray());

        public static Session RunLines(IDictionary<string, string> env, params string[] lines)
        {
            var info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "lanberia.dll"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = RepoRoot
            };
            // These values are laid over the environment the child would otherwise inherit.
            foreach (var pair in env ?? new Dictionary<string, string>()) info.Environment[pair.Key] = pair.Value;
            using var process = Process.Start(info);
            var session = new Session();
            // The lock is needed because this handler runs on a thread-pool thread.
            process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (session.Errors) session.Errors.Add(e.Data); };
            process.BeginErrorReadLine();
            foreach (var line in lines) process.StandardInput.WriteLine(line);
            // Closing stdin is the program's end-of-input signal; the loop below only ends when
            // the child closes stdout.
            process.StandardInput.Close();
            string output;
            while ((output = process.StandardOutput.ReadLine()) != null) session.Lines.Add(output);
            // The two-minute limit starts only after stdout has closed; Kill(true) ends the whole
            // process tree. The plain WaitForExit then also waits for the asynchronous stderr
            // reads to finish.
            if (!process.WaitForExit(120_000)) process.Kill(true);
            process.WaitForExit();
            return session;
        }

        /// <summary>A new empty folder under the temp folder.</summary>
        public static string TempDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "lanberia-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>A copy of sample.pst whose report attachment has a MIME type with no subtype, which MimeKit cannot parse.</summary>
        public static string SampleWithUnparsableAttachmentType()
        {
            var path = Path.Combine(TempDir(), "odd.pst");
            // The replacement needs the exact text with one space after the colon; if the sample
            // is written another way, the copy comes out unchanged.
            File.WriteAllText(path, File.ReadAllText(Sample).Replace("\"370E001F\": \"text/plain\"", "\"370E001F\": \"text\""));
            return path;
        }

        /// <summary>The entry id of the first folder or message record whose name or subject is the given text.</summary>
        public static string IdOf(string name, string file = null)
        {
            // The first line is skipped. Message records carry "message" and "props", and folder
            // records carry "folder" and "name"; the first match in file order wins.
            foreach (var line in File.ReadLines(file ?? Sample).Skip(1))
            {
                var record = JsonDocument.Parse(line).RootElement;
                // A message whose props lack the subject tag 0037001F is passed over, but a record
                // with no "props" throws.
                if (record.TryGetProperty("message", out var id) && record.GetProperty("props").TryGetProperty("0037001F", out var subject) && subject.GetString() == name) return id.GetString();
                if (!record.TryGetProperty("message", out _) && record.GetProperty("name").GetString() == name) return record.GetProperty("folder").GetString();
            }
            throw new ArgumentException("No record named " + name);
        }
    }
}
