using System;

namespace track.infrastructure.logging
{
    /// <summary>
    /// Static-style logging interface for desktop apps.
    /// Implemented by infrastructure (e.g. Serilog).
    /// </summary>
    public interface IStaticLog
    {
        /// <summary>
        /// Error takes an optional exception; the other levels take message text only.
        /// </summary>
        void Debug(string message);
        void Info(string message);
        void Warn(string message);
        void Error(string message, Exception ex = null);
    }
}
