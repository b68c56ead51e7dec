/*
 * Drives the file sinks directly through Serilog loggers, each test writing into its own temporary
 * directory that Dispose deletes afterwards. The first test checks size rolling and archive order,
 * the second that routing keeps a client entry in the general file when per-client output is off.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Serilog;
using Xunit;

namespace track.infrastructure.logging.Tests
{
    public class FileSinkTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "track-logging-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
        }

        [Fact]
        public void SizeRollingKeepsTheCurrentNameAndOnlyTheRetainedArchivesNewestFirst()
        {
            var path = Path.Combine(_dir, "roll.txt");
            using (var logger = new LoggerConfiguration().WriteTo.Sink(new SizeRollingFileSink(path, 200, 2)).CreateLogger())
            {
                for (var i = 0; i < 200; i++)
                    logger.Information("entry {Number:D3}", i);
            }

            // Ordinal order puts roll.txt before roll_001.txt because '.' sorts before '_'.
            var names = Directory.GetFiles(_dir).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal);
            Assert.Equal(new[] { "roll.txt", "roll_001.txt", "roll_002.txt" }, names);
            var current = File.ReadAllText(path);
            Assert.Contains("entry 199", current);
            Assert.DoesNotContain(names, n => File.ReadAllText(Path.Combine(_dir, n)).Contains("entry 000"));
            // Higher archive numbers hold older entries, so roll_002.txt starts before
            // roll_001.txt, which starts before roll.txt.
            Assert.True(FirstEntry("roll_002.txt") < FirstEntry("roll_001.txt"));
            Assert.True(FirstEntry("roll_001.txt") < FirstEntry("roll.txt"));
        }

        [Fact]
        public void ClientEntryGoesToTheGeneralFileOnlyWhenPerClientLoggingIsOff()
        {
            using (var logger = new LoggerConfiguration()
                .WriteTo.Sink(new ClienteIdRoutingFileSink(_dir, null, "general.txt", 0, 1, false))
                .CreateLogger())
            {
                logger.ForContext("ClienteId", "X").Information("entry for X");
            }

            var general = Path.Combine(_dir, "Logs", "general.txt");
            Assert.Contains("entry for X", File.ReadAllText(general));
            // No X folder or other entry may appear under Logs besides general.txt.
            Assert.Equal(new[] { general }, Directory.GetFileSystemEntries(Path.Combine(_dir, "Logs")));
        }

        private int FirstEntry(string fileName)
        {
            var text = File.ReadAllText(Path.Combine(_dir, fileName));
            // Returns the number of the first "entry N" in the file's text, e.g. "entry 042" gives
            // 42.
            return int.Parse(Regex.Match(text, @"entry (\d+)").Groups[1].Value);
        }
    }
}
