/*
 * Adapts a Serilog ILogger to IStaticLog, mapping each method to the matching Serilog level; Error
 * passes the exception first, as Serilog's signature expects, so a null exception logs the message
 * alone.
 */
using System;
using Serilog;

namespace track.infrastructure.logging
{
    /// <summary>
    /// Serilog-backed static log. Uses Information (file) for Info.
    /// </summary>
    internal class SerilogStaticLog : IStaticLog
    {
        private readonly ILogger _logger;

        public SerilogStaticLog(ILogger logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public void Debug(string message) => _logger.Debug(message);
        public void Info(string message) => _logger.Information(message);
        public void Warn(string message) => _logger.Warning(message);
        public void Error(string message, Exception ex = null) => _logger.Error(ex, message);
    }
}
