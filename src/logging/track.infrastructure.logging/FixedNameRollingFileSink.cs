/*
 * Appends formatted events to one fixed path and, on the first event written after the local date
 * changes, closes the file, renames it by appending the old date as yyyyMMdd to the full file
 * name, and reopens the original name. Every write happens under one lock, and each event is
 * flushed right after formatting.
 */
using System;
using System.IO;
using System.Text;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Formatting.Display;

namespace track.infrastructure.logging
{
    /// <summary>
    /// Sink with fixed filename that never rolls by size. Rolls at midnight.
    /// Key differences from SizeRollingFileSink:
    /// - No size limit check
    /// - Fixed filename always
    /// - Daily roll at midnight: renames current file with yyyyMMdd suffix
    /// - Creates the target directory if it doesn't exist
    /// </summary>
    internal sealed class FixedNameRollingFileSink : ILogEventSink, IDisposable
    {
        private const string DefaultOutputTemplate = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Message:lj}{NewLine}{Exception}";

        private readonly string _path;
        private readonly ITextFormatter _formatter;
        private readonly TimeSpan _flushInterval;
        private readonly object _lock = new object();

        /// <summary>
        /// Null means the sink is disposed; Emit then drops events.
        /// </summary>
        private StreamWriter _writer;
        /// <summary>
        /// Local calendar date the open file belongs to, compared against DateTime.Today on each
        /// Emit.
        /// </summary>
        private DateTime _fileDate;
        private DateTime _lastFlush;

        public FixedNameRollingFileSink(string path, string outputTemplate = null, TimeSpan? flushInterval = null)
        {
            _path = path ?? throw new ArgumentNullException(nameof(path));
            _formatter = new MessageTemplateTextFormatter(outputTemplate ?? DefaultOutputTemplate, null);
            _flushInterval = flushInterval ?? TimeSpan.FromSeconds(1d);
            _fileDate = DateTime.Today;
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

                // Check if we need daily roll
                if (DateTime.Today > _fileDate)
                    RollToNewDay();

                _formatter.Format(logEvent, _writer);
                _writer.Flush();

                if (_flushInterval > TimeSpan.Zero && DateTime.UtcNow - _lastFlush >= _flushInterval)
                {
                    _writer.Flush();
                    _lastFlush = DateTime.UtcNow;
                }
            }
        }

        private void RollToNewDay()
        {
            try
            {
                _writer?.Dispose();
                _writer = null;

                // Rename yesterday's file with date suffix
                if (File.Exists(_path))
                {
                    var dir = Path.GetDirectoryName(_path);
                    var fileName = Path.GetFileName(_path);
                    // The suffix follows the extension, so log.txt becomes log.txt followed by
                    // eight date digits, and the archive no longer ends in .txt.
                    var archivedName = fileName + _fileDate.ToString("yyyyMMdd");
                    var archivedPath = Path.Combine(dir, archivedName);
                    File.Move(_path, archivedPath);
                }
            }
            catch (Exception)
            {
                // If we can't archive, continue anyway
            }

            // Runs even when the rename failed, so writing then continues by appending to the same
            // unrenamed file.
            _fileDate = DateTime.Today;
            _writer = OpenWriter();
        }

        private void EnsureDirectory()
        {
            var dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
        }

        private StreamWriter OpenWriter()
        {
            // Append keeps earlier content when reopening, and FileShare.Read lets other processes
            // read the file while it is open.
            var stream = new FileStream(_path, FileMode.Append, FileAccess.Write, FileShare.Read);
            return new StreamWriter(stream, new UTF8Encoding(true)) { AutoFlush = false };
        }

        public void Dispose()
        {
            lock (_lock)
            {
                _writer?.Dispose();
                _writer = null;
            }
        }
    }
}
