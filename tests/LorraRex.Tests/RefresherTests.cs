/*
 * Drives Refresher with the test class itself as delegate, collecting each refreshed path in a
 * blocking collection. The tests check that repeated requests per path coalesce, that a stream of
 * requests still forces a refresh, that cancelling with a differently cased path works, and what
 * is logged when no delegate is set.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using NLog;
using NLog.Targets;
using Xunit;

// The refreshes run on the thread pool and are timed: no other test class runs beside them.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorraRex.Tests
{
    public class RefresherTests : IRefresher
    {
        /// <summary>
        /// Filled from pool threads and read with timed TryTake, so a test can wait for a refresh
        /// or rule one out.
        /// </summary>
        private readonly BlockingCollection<string> refreshed = new BlockingCollection<string>();

        void IRefresher.RefresherNeedsRefresh(Refresher refresher, string path)
        {
            refreshed.Add(path);
        }

        private Refresher NewRefresher()
        {
            return new Refresher { RefresherDelegate = this };
        }

        [Fact]
        public void CoalescesRequestsPerPathIntoOneRefresh()
        {
            var refresher = NewRefresher();
            // Six requests for two paths must give exactly two refreshes, one per path, and no
            // third within a further second.
            for (int i = 0; i < 3; i++)
            {
                refresher.RefreshDirectoryAtPath("/docs");
                refresher.RefreshDirectoryAtPath("/pics");
            }

            Assert.True(refreshed.TryTake(out var first, 5000));
            Assert.True(refreshed.TryTake(out var second, 5000));
            // The order across paths is not fixed, so both are sorted before comparing.
            Assert.Equal(new[] { "/docs", "/pics" }, new[] { first, second }.OrderBy(path => path));
            Assert.False(refreshed.TryTake(out _, 1000));
        }

        [Fact]
        public void FiftyRequestsRefreshWithoutAQuietTime()
        {
            var refresher = NewRefresher();
            int requests = 0;
            // A request every 20 ms keeps the path busy; the loop stops at the first refresh or
            // after 100 requests.
            while (refreshed.Count == 0 && requests < 100)
            {
                refresher.RefreshDirectoryAtPath("/docs");
                requests++;
                Thread.Sleep(20);
            }

            // The refresh must come after more than 50 requests but before 100, so it is forced by
            // the count and not by a quiet gap.
            Assert.InRange(requests, 51, 99);
        }

        [Fact]
        public void ACancelledRequestNeverRefreshes()
        {
            var refresher = NewRefresher();
            refresher.RefreshDirectoryAtPath("/docs");
            // Cancelling with "/DOCS" must still cancel "/docs", so path matching ignores letter
            // case.
            refresher.CancelRefreshDirectoryAtPath("/DOCS");

            Assert.False(refreshed.TryTake(out _, 1000));
        }

        [Fact]
        public void WithNoDelegateTheShellIsNotified()
        {
            var log = new MemoryTarget { Layout = "${message}" };
            // Routes all log output to an in-memory target whose lines are the bare message, so
            // the asserts can match exact text.
            LogManager.Setup().LoadConfiguration(config => config.ForLogger().WriteTo(log));
            var directory = Directory.CreateTempSubdirectory().FullName;
            var missing = Path.Combine(directory, "missing");

            var refresher = new Refresher();
            refresher.RefreshDirectoryAtPath(directory);
            // The missing subdirectory yields the failure line, while RefreshItemAtPath on the
            // existing directory must log no update failure.
            refresher.RefreshDirectoryAtPath(missing);
            refresher.RefreshItemAtPath(directory);
            // Waits up to 5 s for both directory lines; the configuration is then reset so later
            // tests do not log into this target.
            SpinWait.SpinUntil(() => log.Logs.Count(line => line.Contains(" directory at ")) == 2, 5000);
            LogManager.Configuration = null;

            Assert.Contains($"Will refresh directory at {directory}", log.Logs);
            Assert.Contains($"FAILED to refresh directory at {missing} due to PIDL not found", log.Logs);
            Assert.DoesNotContain(log.Logs, line => line.StartsWith("FAILED to update"));
            Directory.Delete(directory);
        }
    }
}
