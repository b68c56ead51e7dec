/*
 * Writes formatted events to a fixed path and, once the open file reaches the size limit, shifts
 * numbered archives up by one, deletes those beyond the retained count, moves the current file to
 * number 001 and reopens the fixed name. All writes and rolls share one lock, and text is flushed
 * to disk at most once per flush interval, or on Dispose.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Formatting.Display;

namespace track.infrastructure.logging
{
    /// <summary>
    /// Sink that writes to a fixed filename (e.g. "log.txt") and rolls by size. When the current file reaches the size limit,
    /// it is closed, archived with a numbered name (e.g. log_001.txt, log_002.txt), and logging continues in the new "log.txt".
    /// </summary>
    internal sealed class SizeRollingFileSink : ILogEventSink, IDisposable
    {
        private const string DefaultOutputTemplate = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Message:lj}{NewLine}{Exception}";

        private readonly string _path;
        private readonly long _fileSizeLimitBytes;
        private readonly int _retainedFileCountLimit;
        private readonly ITextFormatter _formatter;
        private readonly TimeSpan _flushInterval;

        private StreamWriter _writer;
        private DateTime _lastFlush;
        private readonly object _lock = new object();

        public SizeRollingFileSink(string path, long fileSizeLimitBytes, int retainedFileCountLimit, string outputTemplate = null, TimeSpan? flushInterval = null)
        {
            _path = path;
            // Zero or a negative limit becomes long.MaxValue, which in practice turns size rolling
            // off.
            _fileSizeLimitBytes = fileSizeLimitBytes > 0 ? fileSizeLimitBytes : long.MaxValue;
            // A count of zero or less falls back to 10 archives.
            _retainedFileCountLimit = retainedFileCountLimit > 0 ? retainedFileCountLimit : 10;
            _formatter = new MessageTemplateTextFormatter(outputTemplate ?? DefaultOutputTemplate, null);
            _flushInterval = flushInterval ?? TimeSpan.FromSeconds(1d);
            _lastFlush = DateTime.UtcNow;

            EnsureDirectory();
            _writer = OpenWriter();
        }

        public void Emit(LogEvent logEvent)
        {
            if (logEvent == null) return;

            lock (_lock)
            {
                if (_writer == null) return;

                // The size check runs before the write, so a file can end up over the limit by the
                // event that crosses it; that file is rolled when the next event arrives.
                if (CurrentFileSizeExceedsLimit())
                    RollCurrentFile();

                _formatter.Format(logEvent, _writer);
                // Between flushes, text stays in the writer's buffer and is not yet on disk.
                if (_flushInterval > TimeSpan.Zero && DateTime.UtcNow - _lastFlush >= _flushInterval)
                {
                    _writer.Flush();
                    _lastFlush = DateTime.UtcNow;
                }
            }
        }

        private bool CurrentFileSizeExceedsLimit()
        {
            try
            {
                if (_writer?.BaseStream is FileStream fs)
                    return fs.Length >= _fileSizeLimitBytes;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Archives current "log.txt" as the next numbered file (e.g. log_001.txt, log_002.txt) and creates a new "log.txt" for ongoing writes.
        /// </summary>
        private void RollCurrentFile()
        {
            try
            {
                _writer?.Dispose();
                _writer = null;

                var directory = Path.GetDirectoryName(_path) ?? ".";
                var fileNameWithoutExt = Path.GetFileNameWithoutExtension(_path);
                var ext = Path.GetExtension(_path);

                // The wildcard can also match names such as log_old.txt; ParseArchiveNumber drops
                // those, and the descending order moves log_003 to log_004 before log_002 to
                // log_003, so no archive is overwritten.
                var numbered = Directory.GetFiles(directory, fileNameWithoutExt + "_*" + ext)
                    .Select(f => new { Path = f, Number = ParseArchiveNumber(f, fileNameWithoutExt, ext) })
                    .Where(x => x.Number.HasValue)
                    .OrderByDescending(x => x.Number.Value)
                    .ToList();

                foreach (var item in numbered)
                {
                    var newNum = item.Number.Value + 1;
                    // With a limit of 10, log_010 would become 11, so it is deleted, log_009
                    // becomes log_010, and so on down to log_001 becoming log_002.
                    if (newNum > _retainedFileCountLimit)
                    {
                        TryDelete(item.Path);
                        continue;
                    }

                    var newPath = BuildArchivePath(directory, fileNameWithoutExt, ext, newNum);
                    TryMove(item.Path, newPath);
                }

                if (File.Exists(_path))
                {
                    var archivePath = BuildArchivePath(directory, fileNameWithoutExt, ext, 1);
                    TryMove(_path, archivePath);
                }
            }
            catch { }

            // Reopened even if archiving failed, so the sink keeps writing; if the move did not
            // happen, the same large file simply continues to grow.
            _writer = OpenWriter();
        }

        private static int? ParseArchiveNumber(string filePath, string baseName, string ext)
        {
            var name = Path.GetFileNameWithoutExtension(filePath);
            var prefix = baseName + "_";
            if (!name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return null;
            var numPart = name.Substring(prefix.Length);
            // Parses the part after "<base>_", so log_007 gives 7 and log_x gives null; the prefix
            // match ignores case.
            return int.TryParse(numPart, out var n) ? n : (int?)null;
        }

        private static string BuildArchivePath(string dir, string baseName, string ext, int number)
        {
            // D3 pads to three digits, as in 7 giving log_007; numbers from 1000 on simply get
            // longer.
            return Path.Combine(dir, $"{baseName}_{number:D3}{ext}");
        }

        private static void TryMove(string source, string destination)
        {
            try
            {
                // The destination is deleted first because File.Move throws when the target
                // already exists.
                if (File.Exists(destination)) File.Delete(destination);
                File.Move(source, destination);
            }
            catch { }
        }

        private static void TryDelete(string path)
        {
            try { File.Delete(path); } catch { }
        }

        private void EnsureDirectory()
        {
            var dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
        }

        private StreamWriter OpenWriter()
        {
            // Append keeps the existing log when reopening, and FileShare.Read lets other
            // processes read it while it is open.
            var stream = new FileStream(_path, FileMode.Append, FileAccess.Write, FileShare.Read);
            return new StreamWriter(stream, new UTF8Encoding(true)) { AutoFlush = false };
        }

        public void Dispose()
        {
            lock (_lock)
            {
                // Flushes any buffered text that the interval check has not yet written.
                _writer?.Flush();
                _writer?.Dispose();
                _writer = null;
            }
        }
    }
}
