using System;
using System.IO;
using track.application.Interfaces;
using track.infrastructure.logging;

namespace track.logging.example
{
    /// <summary>
    /// Writes the general log and one per-client entry for each client id given on the command line.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            // Per-client files are switched on before anything is logged, so each client entry
            // below also gets a file of its own.
            AppLog.SetPerClientFileLogging(true);

            AppLog.Log.Info("Example started");
            AppLog.ServiceLog.Info("Service log entry from the example");

            IAppLogger<Program> logger = new SerilogLogger<Program>();
            foreach (var clienteId in args)
            {
                // The client context is set before each entry, so that entry goes to this client's
                // file as well as the general log.
                logger.SetClienteContext(clienteId);
                logger.LogInfo("Entry for client " + clienteId);
            }

            // Flushing before printing the folder means the entries are already on disk when their
            // location is shown.
            AppLog.CloseAndFlush();
            Console.WriteLine(Path.Combine(AppContext.BaseDirectory, "Logs"));
        }
    }
}
