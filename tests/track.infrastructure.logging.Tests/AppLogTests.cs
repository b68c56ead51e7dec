/*
 * Checks the process-wide AppLog and the injected SerilogLogger end to end by writing tagged
 * entries and then reading the files under the Logs folder beside the test binaries. Each test
 * logs, calls AppLog.CloseAndFlush, and only then reads the files. General entries are expected in
 * tests.txt and per-client entries in Logs/<id>/<id>.txt.
 */
using System;
using System.IO;
using System.Linq;
using track.application.Interfaces;
using Xunit;

namespace track.infrastructure.logging.Tests
{
    /// <summary>
    /// Every test that uses the process-wide AppLog lives in this class, so none of them runs in parallel with another.
    /// </summary>
    public class AppLogTests
    {
        private const string GeneralFileName = "tests.txt";
        private static readonly string LogsDir = Path.Combine(AppContext.BaseDirectory, "Logs");
        /// <summary>
        /// Generated once per run, so a tag such as "general-&lt;id&gt;" matches only this run's
        /// entries, not ones an earlier run left in the same files.
        /// </summary>
        private static readonly string RunId = Guid.NewGuid().ToString("N");

        /// <summary>
        /// Runs once before the first test, so every test writes its general entries to tests.txt
        /// with per-client files enabled.
        /// </summary>
        static AppLogTests()
        {
            AppLog.SetPerClientFileLogging(true);
            AppLog.SetGeneralLogFileName(GeneralFileName);
        }

        /// <summary>
        /// xUnit builds a new instance for each test, so Reconfigure runs before every test, after
        /// the previous test ended with CloseAndFlush.
        /// </summary>
        public AppLogTests()
        {
            AppLog.Reconfigure();
        }

        [Fact]
        public void GeneralLogWritesEntriesAtOrAboveTheMinimumLevel()
        {
            var tag = "general-" + RunId;
            AppLog.Log.Debug(tag + " debug");
            AppLog.Log.Info(tag + " info");
            AppLog.Log.Warn(tag + " warn");
            AppLog.Log.Error(tag + " error", new InvalidOperationException(tag + " failure"));
            AppLog.ServiceLog.Info(tag + " service");
            AppLog.CloseAndFlush();

            var general = Read(GeneralFileName);
            Assert.Contains("[INF] " + tag + " info", general);
            Assert.Contains("[WRN] " + tag + " warn", general);
            Assert.Contains("[ERR] " + tag + " error", general);
            Assert.Contains("System.InvalidOperationException: " + tag + " failure", general);
            Assert.Contains("[INF] " + tag + " service", general);
            // Debug is the only level expected to be absent, so the general log's minimum level
            // must be above Debug and at or below Info.
            Assert.DoesNotContain(tag + " debug", general);
        }

        [Fact]
        public void ClientEntriesGoToTheirOwnFileAndToTheGeneralFile()
        {
            var tag = "client-" + RunId;
            // The provider is cleared in finally so an exception here cannot leave client A set
            // for later tests.
            AppLog.SetClienteIdProvider(() => "A");
            try
            {
                AppLog.Log.Info(tag + " from provider");
            }
            finally
            {
                AppLog.SetClienteIdProvider(null);
            }
            // Disposing the returned scope ends client B, so the next entry has no client and must
            // stay out of A.txt and B.txt.
            using (AppLog.PushClienteContext("B"))
                AppLog.Log.Info(tag + " from context");
            AppLog.Log.Info(tag + " without client");
            AppLog.CloseAndFlush();

            var general = Read(GeneralFileName);
            var a = Read("A", "A.txt");
            var b = Read("B", "B.txt");
            Assert.Contains(tag + " from provider", general);
            Assert.Contains(tag + " from context", general);
            Assert.Contains(tag + " without client", general);
            Assert.Contains(tag + " from provider", a);
            Assert.Contains(tag + " from context", b);
            Assert.DoesNotContain(tag + " from context", a);
            Assert.DoesNotContain(tag + " from provider", b);
            // Read gives an empty string for a missing file, so these negative checks also pass
            // when a client file was never created.
            Assert.DoesNotContain(tag + " without client", a + b);
        }

        [Fact]
        public void InjectedLoggerWritesTheGeneralLogAndFollowsTheClienteContext()
        {
            var tag = "injected-" + RunId;
            IAppLogger<AppLogTests> logger = new SerilogLogger<AppLogTests>();
            logger.LogInfo(tag + " info");
            logger.LogWarning(tag + " warn");
            logger.LogError(tag + " error", new ArgumentException(tag + " failure"));
            // Only entries after SetClienteContext go to C.txt; the earlier info entry must stay
            // out of it.
            logger.SetClienteContext("C");
            logger.LogInfo(tag + " for C");
            AppLog.CloseAndFlush();

            var general = Read(GeneralFileName);
            var c = Read("C", "C.txt");
            Assert.Contains("[INF] " + tag + " info", general);
            Assert.Contains("[WRN] " + tag + " warn", general);
            Assert.Contains("[ERR] " + tag + " error", general);
            Assert.Contains("System.ArgumentException: " + tag + " failure", general);
            Assert.Contains(tag + " for C", general);
            Assert.Contains(tag + " for C", c);
            Assert.DoesNotContain(tag + " info", c);
        }

        [Fact]
        public void ProviderThatThrowsOrLogsStillLetsTheEntryReachTheGeneralFileOnly()
        {
            var tag = "provider-" + RunId;
            try
            {
                AppLog.SetClienteIdProvider(() => throw new InvalidOperationException("no client"));
                AppLog.Log.Info(tag + " throwing provider");
                // This provider logs while being asked for the id and returns null, so both the
                // nested entry and the outer one must reach only the general file.
                AppLog.SetClienteIdProvider(() =>
                {
                    AppLog.Log.Info(tag + " inside provider");
                    return null;
                });
                AppLog.Log.Info(tag + " logging provider");
            }
            finally
            {
                AppLog.SetClienteIdProvider(null);
            }
            AppLog.CloseAndFlush();

            var general = Read(GeneralFileName);
            Assert.Contains(tag + " throwing provider", general);
            Assert.Contains(tag + " inside provider", general);
            Assert.Contains(tag + " logging provider", general);
            // Every file under Logs, per-client subfolders included, except those named tests.txt
            // must lack the tag.
            var others = Directory.GetFiles(LogsDir, "*", SearchOption.AllDirectories)
                .Where(f => Path.GetFileName(f) != GeneralFileName);
            Assert.DoesNotContain(others, f => File.ReadAllText(f).Contains(tag));
        }

        private static string Read(params string[] pathParts)
        {
            var path = Path.Combine(LogsDir, Path.Combine(pathParts));
            return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
        }
    }
}
