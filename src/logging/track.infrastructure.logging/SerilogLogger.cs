using System;
using track.application.Interfaces;
using Serilog.Context;

namespace track.infrastructure.logging
{
    /// <summary>
    /// Serilog-backed implementation of IAppLogger. Configures AppLog on first use (same path/format as AppLog).
    /// </summary>
    public class SerilogLogger<T> : IAppLogger<T>
    {
        public SerilogLogger()
        {
            // Configures the shared pipeline at construction rather than on the first write.
            AppLog.EnsureGlobalLoggerConfigured();
        }

        /// <summary>
        /// Every T writes through the same AppLog.Log, so events carry no per-type source.
        /// </summary>
        public void LogInfo(string message) => AppLog.Log.Info(message);
        public void LogWarning(string message) => AppLog.Log.Warn(message);
        public void LogError(string message, Exception ex = null) => AppLog.Log.Error(message, ex);
        public void SetClienteContext(string clienteId)
        {
            // The scope returned by PushProperty is not disposed. ClienteId stays on the current
            // async flow and its children until that flow ends.
            LogContext.PushProperty("ClienteId", clienteId);
        }
    }
}
