/*
 * Starts a private Dovecot IMAP server in a temp directory for tests that need a live mailbox, and
 * stops it on Dispose. The constructor picks a free port, writes a password file and a config,
 * launches the server in the foreground, and polls the port until it accepts connections. Subjects
 * then reads folders back over that plain port with MailKit. DovecotCollection has xUnit create
 * one instance and share it across the test classes in the Dovecot collection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using Xunit;

namespace lanberia.Tests
{
    /// <summary>
    /// A Dovecot of the tests' own, started once per test run: plain IMAP on a free loopback port, and
    /// IMAPS on 127.0.0.1:993 with the certificate .ci/run makes in /etc/ssl/lanberia-imap for the
    /// named servers, which .ci/run points here. One user, User with Password.
    /// </summary>
    public sealed class Dovecot : IDisposable
    {
        public const string User = "tester@example.test", Password = "s3cret";
        public readonly int Port;
        private readonly Process _process;

        [DllImport("libc")] private static extern int kill(int pid, int sig);

        public Dovecot()
        {
            var dir = Backend.TempDir();
            // Binding to port 0 lets the OS choose a free port. The listener is closed at once so
            // Dovecot can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Directory.CreateDirectory(Path.Combine(dir, "mail"));
            // The userdb runs mail access as nobody:nogroup, so the mail root must belong to that
            // user for Dovecot to create mailboxes in it.
            Process.Start("chown", $"nobody:nogroup {dir}/mail").WaitForExit();
            // This is a passwd-file line: the user, the password under the {PLAIN} scheme, then
            // the remaining fields left empty.
            File.WriteAllText(Path.Combine(dir, "passwd"), $"{User}:{{PLAIN}}{Password}::::::\n");
            File.WriteAllText(Path.Combine(dir, "dovecot.conf"), $@"
base_dir = {dir}/run
state_dir = {dir}/state
log_path = {dir}/dovecot.log
protocols = imap
listen = 127.0.0.1
ssl = yes
ssl_cert = </etc/ssl/lanberia-imap/cert.pem
ssl_key = </etc/ssl/lanberia-imap/key.pem
disable_plaintext_auth = no
first_valid_uid = 1
mail_location = maildir:{dir}/mail/%u:LAYOUT=fs
namespace inbox {{
  inbox = yes
  separator = /
}}
passdb {{
  driver = passwd-file
  args = {dir}/passwd
}}
userdb {{
  driver = static
  args = uid=nobody gid=nogroup home={dir}/mail/%u
}}
service imap-login {{
  inet_listener imap {{
    port = {Port}
    ssl = no
  }}
  inet_listener imaps {{
    port = 993
    ssl = yes
  }}
}}
");
            // -F keeps Dovecot in the foreground, so _process is the server itself and Dispose can
            // signal it directly.
            _process = Process.Start("dovecot", $"-F -c {dir}/dovecot.conf");
            // Polls up to 100 times, 100 ms apart (about 10 seconds), until a TCP connect to the
            // plain port succeeds.
            for (int i = 0; i < 100; i++)
            {
                try { using var probe = new TcpClient("127.0.0.1", Port); return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            throw new InvalidOperationException("Dovecot did not start; see " + dir + "/dovecot.log");
        }

        /// <summary>The subjects of the messages in a folder, read back over plain IMAP, in order.</summary>
        public List<string> Subjects(string folder)
        {
            using var client = new ImapClient();
            client.Connect("127.0.0.1", Port, SecureSocketOptions.None);
            client.Authenticate(User, Password);
            var box = client.GetFolder(folder);
            box.Open(FolderAccess.ReadOnly);
            // Fetch(0, -1) covers every message from the first to the last.
            return box.Fetch(0, -1, MessageSummaryItems.Envelope).Select(m => m.Envelope.Subject).ToList();
        }

        public void Dispose()
        {
            // Signal 15 is SIGTERM, which asks Dovecot to shut down; the wait for it to exit is
            // capped at 10 seconds.
            kill(_process.Id, 15);
            _process.WaitForExit(10_000);
        }
    }

    /// <summary>
    /// Test classes marked [Collection("Dovecot")] share this one fixture instance. xUnit builds it
    /// before the first of them runs and disposes it after the last.
    /// </summary>
    [CollectionDefinition("Dovecot")]
    public class DovecotCollection : ICollectionFixture<Dovecot> { }
}
