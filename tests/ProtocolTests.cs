/*
 * Tests the request loop itself. It checks that the handshake gates later requests, that an
 * unknown command is answered without ending the loop, and that Thunderbird profiles are read from
 * profiles.ini under HOME.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace lanberia.Tests
{
    public class ProtocolTests
    {
        [Fact]
        public void HandshakeLetsRequestsThroughAndAWrongTokenEndsTheProgram()
        {
            // The request goes through Backend.Run and succeeds, which shows that the run's
            // handshake was accepted.
            var ok = Backend.Run(new { command = "check-disk-space", savePath = Path.GetTempPath() });
            Assert.True(ok.Reply.GetProperty("success").GetBoolean());

            // The raw lines send a wrong token and then a request. The only reply is the refusal,
            // so the second request is never served.
            var refused = Backend.RunLines(null, "{\"command\":\"handshake\",\"token\":\"wrong\"}", "{\"command\":\"check-disk-space\"}");
            Assert.Equal("Unauthorized execution. Security handshake failed.", refused.Reply.GetProperty("error").GetString());
        }

        [Fact]
        public void UnknownCommandGetsAnErrorAndTheNextRequestIsRead()
        {
            var run = Backend.Run(new { command = "no-such-command" }, new { command = "check-disk-space" });
            Assert.Equal("Unknown command", run.Replies[0].GetProperty("error").GetString());
            // With no savePath, check-disk-space reports on the repository root.
            Assert.Equal(Backend.RepoRoot, run.Replies[1].GetProperty("path").GetString());
            Assert.True(run.Replies[1].GetProperty("availableBytes").GetInt64() > 0);
        }

        [Fact]
        public void ThunderbirdProfilesAreReadFromProfilesIni()
        {
            var home = Backend.TempDir();
            // HOME points at an empty temp directory, so the first listing finds no profiles.
            var env = new Dictionary<string, string> { ["HOME"] = home };
            Assert.Empty(Backend.Run(env, new { command = "list-thunderbird-profiles" }).Reply.GetProperty("profiles").EnumerateArray());

            Directory.CreateDirectory(Path.Combine(home, ".thunderbird"));
            File.WriteAllText(Path.Combine(home, ".thunderbird", "profiles.ini"),
                "[Profile0]\nName=default\nIsRelative=1\nPath=abc.default\n\n[Profile1]\nName=work\nIsRelative=0\nPath=/data/work\n");
            var profiles = Backend.Run(env, new { command = "list-thunderbird-profiles" }).Reply.GetProperty("profiles").EnumerateArray()
                .Select(p => p.GetProperty("name").GetString() + "=" + p.GetProperty("path").GetString()).ToList();
            Assert.Equal(new[] { "default=" + Path.Combine(home, ".thunderbird", "abc.default"), "work=/data/work" }, profiles);
        }
    }
}
