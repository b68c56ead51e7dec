using System;

namespace track.application.Interfaces
{
    /// <summary>
    /// Application-level logging. Implemented by infrastructure (e.g. Serilog). Application code depends only on this interface.
    /// </summary>
    public interface IAppLogger<T>
    {
        /// <summary>
        /// Each method takes plain message text and the log level is fixed by the method name.
        /// </summary>
        void LogInfo(string message);
        /// <summary>
        /// The exception argument is optional, so callers can log an error from a message alone.
        /// </summary>
        void LogError(string message, Exception ex = null);
        void LogWarning(string message);

        /// <summary>
        /// Scopes the current async call tree to a specific ClienteId so all log
        /// entries written afterwards automatically carry that value through
        /// <see cref="Serilog.Context.LogContext"/>.
        /// </summary>
        void SetClienteContext(string clienteId);
    }
}
