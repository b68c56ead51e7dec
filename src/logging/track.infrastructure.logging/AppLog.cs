/*
 * Holds one process-wide Serilog logger, built lazily under a lock the first time Log, ServiceLog,
 * EnsureGlobalLoggerConfigured or PushClienteContext is used, from settings that the Set methods
 * can change only before that point. Each event passes through the LogContext enricher and then
 * ClienteIdEnricher, which asks the registered provider for a ClienteId, before reaching
 * ClienteIdRoutingFileSink. That sink writes every event to the general file under Logs and, when
 * per-client logging is on, also copies events that carry a ClienteId into a per-client folder,
 * keeping one SizeRollingFileSink per path. If building the routed logger throws, a best-effort
 * diagnostic note is written and a plain Serilog file sink on the general file is used instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Serilog;
using Serilog.Context;
using Serilog.Events;
using Serilog.Core;

namespace track.infrastructure.logging
{
    /// <summary>
    /// Provides static access to a thread-safe singleton for logging. Use this if you cannot use dependency injection.
    /// </summary>
    public static class AppLog
    {
        /// <summary>
        /// Guards both first configuration and Reconfigure, so only one thread ever builds the
        /// logger and the wrappers.
        /// </summary>
        private static readonly object _initLock = new object();
        /// <summary>
        /// Once true, every Set method except SetClienteIdProvider becomes a no-op, because their
        /// values were already copied into the logger when it was built.
        /// </summary>
        private static bool _configured;
        private static IStaticLog _log;
        private static IStaticLog _serviceLog;

        /// <summary>Default minimum level. Set before first use to change (e.g. from appsettings).</summary>
        private static LogEventLevel _minimumLevel = LogEventLevel.Information;

        /// <summary>Override file size limit. Default 100 MB. 0 = unlimited.</summary>
        private static long _fileSizeLimitBytes = 100 * 1024 * 1024;

        /// <summary>Max archived files (e.g. log_001.txt). Current file is always log.txt.</summary>
        private static int _retainedFileCountLimit = 10;

        /// <summary>General (non-client) log file name. Utilities/DLL hosts can override.</summary>
        private static string _generalLogFileName = "log.txt";
        /// <summary>
        /// Unlike the other settings, the provider is read on every event rather than at
        /// configuration, so it can be replaced at any time.
        /// </summary>
        private static Func<string> _clienteIdProvider;
        private static bool _perClientFileLogging;
        /// <summary>
        /// Per-thread flag that stops GetCurrentClienteId from calling the provider again while the
        /// provider itself is running on the same thread.
        /// </summary>
        [ThreadStatic] private static bool _resolvingClienteId;

        /// <summary>
        /// Reading this property is enough to trigger configuration, so no explicit setup call is
        /// needed before logging.
        /// </summary>
        public static IStaticLog Log
        {
            get
            {
                EnsureConfigured();
                return _log;
            }
        }

        /// <summary>
        /// Same logger as Log, but every event also carries SourceContext "ServiceLog"; the output
        /// template does not print SourceContext, so the tag shows only to sinks or enrichers that
        /// read properties.
        /// </summary>
        public static IStaticLog ServiceLog
        {
            get
            {
                EnsureConfigured();
                return _serviceLog;
            }
        }

        internal static bool IsLoggerConfigured => _configured;

        public static void EnsureGlobalLoggerConfigured()
        {
            EnsureConfigured();
        }

        public static void CloseAndFlush()
        {
            // Closes Serilog's global logger but leaves _configured and the wrappers as they are;
            // Reconfigure is the path that resets them and builds a new logger.
            if (_configured) Serilog.Log.CloseAndFlush();
        }

        public static void Reconfigure()
        {
            lock (_initLock)
            {
                try
                {
                    // Flush errors are swallowed so that a failing old sink cannot block building
                    // the new logger.
                    if (_configured) Serilog.Log.CloseAndFlush();
                }
                catch
                {
                }

                _configured = false;
                _log = null;
                _serviceLog = null;
            }

            // Runs outside the lock because EnsureConfigured takes the same lock itself; the new
            // logger uses whatever settings are current at this moment.
            EnsureConfigured();
        }

        /// <summary>
        /// Set minimum log level. Has no effect after AppLog is first used (logger is configured on first use).
        /// </summary>
        public static void SetMinimumLevel(LogEventLevel level)
        {
            // Silently ignored after configuration; the caller gets no signal that the value was
            // not applied.
            if (!_configured) _minimumLevel = level;
        }

        /// <summary>
        /// Set max file size in bytes; when exceeded, file is archived with a numbered name (e.g. log_001.txt) and a new log.txt is used. Has no effect once configured.
        /// </summary>
        public static void SetFileSizeLimitBytes(long bytes)
        {
            if (!_configured) _fileSizeLimitBytes = bytes;
        }

        /// <summary>
        /// Set how many archived files to keep (log_001.txt, etc.). Current file is always <c>log.txt</c>. Default 10. Applied at logger configuration.
        /// </summary>
        public static void SetRetainedFileCountLimit(int count)
        {
            // Zero or negative counts are ignored, so the limit always stays at least 1.
            if (!_configured && count > 0)
                _retainedFileCountLimit = count;
        }
        public static void SetPerClientFileLogging(bool enabled)
        {
            if (!_configured)
                _perClientFileLogging = enabled;
        }

        /// <summary>
        /// Set the file name of the general log file (under <c>Logs</c>, not per-client).
        /// </summary>
        public static void SetGeneralLogFileName(string fileName)
        {
            // Blank names are rejected here, and the routing sink also replaces any name
            // containing '{' with log.txt, so the effective general file name may differ from what
            // was set.
            if (_configured || string.IsNullOrWhiteSpace(fileName))
                return;

            _generalLogFileName = fileName.Trim();
        }

        /// <summary>
        /// Register a provider invoked when a log entry is written, to populate the <c>ClienteId</c> log property.
        /// Solves async/parallel scenarios where AsyncLocal does not propagate across threads.
        /// Should be set once at application startup.
        /// </summary>
        public static void SetClienteIdProvider(Func<string> provider)
        {
            // Any exception the provider throws is caught in GetCurrentClienteId and treated as
            // "no client", so a faulty provider does not stop logging.
            _clienteIdProvider = provider;
        }

        /// <summary>
        /// Pushes <paramref name="clienteId"/> into Serilog's LogContext.
        /// Available for callers that need a scoped property (e.g. in tests).
        /// </summary>
        public static IDisposable PushClienteContext(string clienteId)
        {
            EnsureConfigured();
            // An empty id is pushed as null, so the routing sink finds no usable ClienteId and the
            // event goes only to the general file.
            var id = string.IsNullOrEmpty(clienteId) ? null : clienteId;
            return LogContext.PushProperty("ClienteId", id, destructureObjects: false);
        }

        /// <summary>
        /// Invokes the registered provider to obtain the current <c>ClienteId</c>. Called by the enricher.
        /// </summary>
        internal static string GetCurrentClienteId()
        {
            // Reached when the provider writes a log entry itself: the nested enrich call returns
            // null instead of calling the provider again and recursing without end.
            if (_resolvingClienteId)
                return null;

            try
            {
                _resolvingClienteId = true;
                return _clienteIdProvider?.Invoke();
            }
            catch
            {
                // Any provider failure maps to null, which the enricher reads as "do not add
                // ClienteId".
                return null;
            }
            finally
            {
                _resolvingClienteId = false;
            }
        }

        private static void EnsureConfigured()
        {
            // Fast path without the lock; the second check inside the lock stops two threads that
            // both saw false from building the logger twice.
            if (_configured) return;
            lock (_initLock)
            {
                if (_configured) return;
                // Logs is created under the application's base directory; the current directory
                // and "." are fallbacks if that is null.
                var baseDir = AppContext.BaseDirectory ?? Directory.GetCurrentDirectory() ?? ".";
                const string outputTemplate = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Message:lj}{NewLine}{Exception}";
                // All settings are read here once; later changes to the static fields do not reach
                // this logger.
                var minLevel = _minimumLevel;

                try
                {
                    // FromLogContext is registered before ClienteIdEnricher, so a ClienteId pushed
                    // into LogContext is already present and wins over the provider's value.
                    var loggerConfig = new LoggerConfiguration()
                        .MinimumLevel.Is(minLevel)
                        .Enrich.FromLogContext()
                        .Enrich.With(new ClienteIdEnricher())
                        .WriteTo.Sink(new ClienteIdRoutingFileSink(
                            baseDir,
                            outputTemplate,
                            _generalLogFileName,
                            _fileSizeLimitBytes,
                            _retainedFileCountLimit,
                            _perClientFileLogging));
                    Serilog.Log.Logger = loggerConfig.CreateLogger();
                }
                catch (Exception ex)
                {
                    // The diagnostic write is best effort; any failure here is swallowed so that
                    // the fallback logger is still built.
                    var logsDir = Path.Combine(baseDir, "Logs");
                    try
                    {
                        Directory.CreateDirectory(logsDir);
                        var diag = Path.Combine(logsDir, "logging_startup_error.txt");
                        File.AppendAllText(diag,
                            $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Failed to configure per-client logging sink. " +
                            "Falling back to single log file. Exception: " + ex.GetType().FullName + ": " + ex.Message + Environment.NewLine +
                            "  Check sink configuration and write permissions." + Environment.NewLine, new UTF8Encoding(true));
                    }
                    catch
                    {
                    }

                    // Fallback uses Serilog's own file sink on the same general path, size-rolling
                    // only when the limit is positive; per-client routing is not available in this
                    // mode.
                    var fallbackPath = Path.Combine(baseDir, "Logs", _generalLogFileName);
                    Serilog.Log.Logger = new LoggerConfiguration()
                        .MinimumLevel.Is(minLevel)
                        .Enrich.FromLogContext()
                        .Enrich.With(new ClienteIdEnricher())
                        .WriteTo.File(
                            fallbackPath,
                            restrictedToMinimumLevel: LogEventLevel.Verbose,
                            outputTemplate: outputTemplate,
                            fileSizeLimitBytes: _fileSizeLimitBytes > 0 ? _fileSizeLimitBytes : (long?)null,
                            rollOnFileSizeLimit: _fileSizeLimitBytes > 0,
                            retainedFileCountLimit: _retainedFileCountLimit,
                            encoding: new UTF8Encoding(true),
                            shared: false,
                            buffered: false,
                            flushToDiskInterval: TimeSpan.FromSeconds(1),
                            rollingInterval: RollingInterval.Infinite)
                        .CreateLogger();
                }

                // Wrappers are assigned before _configured is set, so a reader that sees
                // _configured as true also finds them non-null.
                _log = new SerilogStaticLog(Serilog.Log.Logger);
                _serviceLog = new SerilogStaticLog(Serilog.Log.ForContext("SourceContext", "ServiceLog"));
                _configured = true;
            }
        }
    }

    /// <summary>
    /// Adds ClienteId from the registered provider to each event; a null result adds nothing, and
    /// an existing ClienteId is never overwritten.
    /// </summary>
    internal sealed class ClienteIdEnricher : ILogEventEnricher
    {
        public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
        {
            var clienteId = AppLog.GetCurrentClienteId();
            if (clienteId == null)
                return;

            var prop = propertyFactory.CreateProperty("ClienteId", clienteId);
            logEvent.AddPropertyIfAbsent(prop);
        }
    }

    /// <summary>
    /// Routes each event to one or two SizeRollingFileSink instances, keyed by trimmed ClienteId,
    /// with the empty string as the key of the general log file.
    /// </summary>
    internal sealed class ClienteIdRoutingFileSink : ILogEventSink, IDisposable
    {
        private readonly string _baseDir;
        private readonly string _outputTemplate;
        private readonly string _fileName;
        private readonly long _fileSizeLimitBytes;
        private readonly int _retainedFileCountLimit;
        private readonly bool _perClientFileLogging;
        private readonly object _sync = new object();
        /// <summary>
        /// Case-insensitive keys mean "abc" and "ABC" share one sink and one folder, named with the
        /// casing that was seen first.
        /// </summary>
        private readonly Dictionary<string, SizeRollingFileSink> _perClientSinks = new Dictionary<string, SizeRollingFileSink>(StringComparer.OrdinalIgnoreCase);
        public ClienteIdRoutingFileSink(string baseDir, string outputTemplate, string fileName, long fileSizeLimitBytes, int retainedFileCountLimit, bool perClientFileLogging)
        {
            _baseDir = string.IsNullOrWhiteSpace(baseDir) ? "." : baseDir;
            _outputTemplate = outputTemplate;
            var normalizedFileName = string.IsNullOrWhiteSpace(fileName) ? "log.txt" : fileName.Trim();
            // Names containing '{' fall back to log.txt, so a template-like name is never used as
            // a literal file name.
            _fileName = normalizedFileName.IndexOf('{') >= 0 ? "log.txt" : normalizedFileName;
            _fileSizeLimitBytes = fileSizeLimitBytes;
            _retainedFileCountLimit = retainedFileCountLimit;
            _perClientFileLogging = perClientFileLogging;
        }

        public void Emit(LogEvent logEvent)
        {
            if (logEvent == null) return;
            var clienteId = GetClienteId(logEvent);
            // With per-client logging off, every event goes to the general file whatever its
            // ClienteId.
            if (!_perClientFileLogging)
            {
                GetOrCreateSink(string.Empty)?.Emit(logEvent);
                return;
            }

            // Events with no ClienteId, or only whitespace, go to the general file only.
            if (string.IsNullOrWhiteSpace(clienteId))
            {
                GetOrCreateSink(string.Empty)?.Emit(logEvent);
                return;
            }

            // Single-client mode with per-client routing enabled:
            // always keep the canonical app log and also write to client folder.
            GetOrCreateSink(string.Empty)?.Emit(logEvent);
            GetOrCreateSink(clienteId.Trim())?.Emit(logEvent);
        }

        private SizeRollingFileSink GetOrCreateSink(string clienteId)
        {
            // Trimming here keeps the key and the folder name aligned with the trimmed id Emit
            // passes in.
            var normalized = string.IsNullOrWhiteSpace(clienteId) ? string.Empty : clienteId.Trim();
            lock (_sync)
            {
                // Sinks are created once per key and kept until Dispose, so each distinct
                // ClienteId holds one open file for the sink's lifetime.
                if (_perClientSinks.TryGetValue(normalized, out var existing))
                    return existing;

                // The folder uses the id as given, while the file name inside it uses the
                // sanitized form from BuildClientFileName.
                var path = string.IsNullOrEmpty(normalized)
                    ? Path.Combine(_baseDir, "Logs", _fileName)
                    : Path.Combine(_baseDir, "Logs", normalized, BuildClientFileName(normalized));

                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(dir))
                    Directory.CreateDirectory(dir);

                var sink = new SizeRollingFileSink(path, _fileSizeLimitBytes, _retainedFileCountLimit, _outputTemplate);
                _perClientSinks[normalized] = sink;
                return sink;
            }
        }

        private static string GetClienteId(LogEvent logEvent)
        {
            // Only scalar values count; a ClienteId held as a structure or sequence, or as a null
            // scalar, is treated as absent.
            if (logEvent.Properties.TryGetValue("ClienteId", out var raw))
            {
                if (raw is ScalarValue scalar && scalar.Value != null)
                    return scalar.Value.ToString();
            }

            return null;
        }

        private static string BuildClientFileName(string clienteId)
        {
            if (string.IsNullOrWhiteSpace(clienteId))
                return "client.txt";

            // Each character the platform forbids in file names becomes '_', so an id containing
            // '/' still gives a single file name.
            var invalidChars = Path.GetInvalidFileNameChars();
            var sanitized = new string(clienteId.Trim()
                .Select(ch => invalidChars.Contains(ch) ? '_' : ch)
                .ToArray());

            // Falls back to "client" if the result is blank, so the file name is never just
            // ".txt".
            if (string.IsNullOrWhiteSpace(sanitized))
                sanitized = "client";

            return sanitized + ".txt";
        }

        /// <summary>
        /// Disposes every open per-client and general sink under the same lock used to create them,
        /// then empties the map.
        /// </summary>
        public void Dispose()
        {
            lock (_sync)
            {
                foreach (var sink in _perClientSinks.Values)
                    sink.Dispose();
                _perClientSinks.Clear();
            }
        }
    }
}
