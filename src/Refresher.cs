/*
 * Collapses bursts of directory-refresh requests into one shell update per directory and forwards
 * single-item updates. Refresher keeps one RefreshCandidate per path, matched case-insensitively,
 * and each request counts up the candidate and kicks its watchdog. The candidate calls back when
 * its watchdog (built with a 500 ms timeout) fires with requests pending, or when its count
 * reaches the cap. The callback queues the refresh on a one-task-at-a-time scheduler and then
 * drops the candidate, so the next request starts a fresh one. ShellNotification turns a path into
 * an item ID list and sends the Windows shell a change notice.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace LorraRex
{
    internal interface IRefreshCandidate
    {
        void RefreshCandidateNeedsRefresh(RefreshCandidate refreshCandidate);
    }

    public interface IRefresher
    {
        void RefresherNeedsRefresh(Refresher refresher, string path);
    }

    internal class RefreshCandidate
    {
        private const double WATCHDOG_TIMEOUT = 500.0; //in milliseconds
        /// <summary>
        /// Caps the requests held back: counter stops at 50, and the next request refreshes at once
        /// instead of waiting for the watchdog.
        /// </summary>
        private const int REFRESH_QUEUE_MAX_COUNTER = 50;

        private static NLog.Logger logger = LogManager.GetLogger("RefreshCandidate");
        public string Path { get; private set; }
        /// <summary>
        /// Receives RefreshCandidateNeedsRefresh; when it is null, a refresh does nothing.
        /// </summary>
        public IRefreshCandidate RefreshCandidateDelegate { get; set; }

        private Watchdog watchdog;
        private int counter;

        public RefreshCandidate(string path, IRefreshCandidate refreshCandidateDelegate)
        {
            Path = path;
            RefreshCandidateDelegate = refreshCandidateDelegate;

            watchdog = new Watchdog(WATCHDOG_TIMEOUT, new Action(() =>
            {
                WatchdogDidTimeout();
            }));

            counter = 0;
        }

        /// <summary>
        /// Kicks the watchdog first, then counts the request under the instance lock. Example:
        /// requests 1 to 50 raise counter to 50 and only defer; request 51 finds 50, stops the
        /// watchdog and refreshes immediately without incrementing.
        /// </summary>
        public void QueueRefresh()
        {
            watchdog.Kick();

            bool needsRefresh = false;
            lock (this)
            {
                if (counter == REFRESH_QUEUE_MAX_COUNTER)
                {
                    needsRefresh = true;
                }
                else
                {
                    counter++;
                }
            }

            if (needsRefresh)
            {
                watchdog.Stop();
                logger.Debug("will refresh due to refresh max counter");
                Refresh();
            }
        }

        /// <summary>
        /// Stops the watchdog so no timeout refresh fires; a refresh already handed to Refresh
        /// still runs.
        /// </summary>
        public void Withdraw()
        {
            watchdog.Stop();
        }

        /// <summary>
        /// Runs the callback on a pool thread, so QueueRefresh and the watchdog callback return at
        /// once. counter is reset only after the callback returns.
        /// </summary>
        private void Refresh()
        {
            Task.Run(new Action(() =>
            {
                RefreshCandidateDelegate?.RefreshCandidateNeedsRefresh(this);
                counter = 0;
            }));
        }

        /// <summary>
        /// Refreshes only if at least one request arrived since the last reset, so a timeout with
        /// counter 0 does nothing.
        /// </summary>
        private void WatchdogDidTimeout()
        {
            bool needsRefresh = false;
            lock (this)
            {
                if (counter > 0)
                {
                    needsRefresh = true;
                }
            }

            if (needsRefresh)
            {
                logger.Debug("will refresh due to watchdog timeout");
                Refresh();
            }
        }
    }

    public class Refresher : IRefreshCandidate
    {
        private static NLog.Logger logger = LogManager.GetLogger("Refresher");

        /// <summary>
        /// When set, directory refreshes go to this delegate instead of the shell; item refreshes
        /// always go to the shell.
        /// </summary>
        public IRefresher RefresherDelegate;

        /// <summary>
        /// Keyed case-insensitively, so "C:\A" and "c:\a" share one candidate and one pending
        /// refresh.
        /// </summary>
        private Dictionary<string, RefreshCandidate> directoryCandidates;
        /// <summary>
        /// Runs directory and item refreshes one at a time, in the order they were queued.
        /// </summary>
        private QueuedTaskScheduler directoryRefreshQueue;
        private CancellationTokenSource cancelToken;

        private object directoryCandidatesLock = new object();

        public Refresher()
        {
            directoryCandidates = new Dictionary<string, RefreshCandidate>(StringComparer.OrdinalIgnoreCase);
            directoryRefreshQueue = new QueuedTaskScheduler(TaskScheduler.Default, maxConcurrencyLevel: 1);
            cancelToken = new CancellationTokenSource();
        }

        /// <summary>
        /// Ignores null or empty paths. The first request creates the candidate; later requests for
        /// the same path while it is pending only add to its counter.
        /// </summary>
        public void RefreshDirectoryAtPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            lock (directoryCandidatesLock)
            {
                RefreshCandidate candidate = null;
                if (!directoryCandidates.TryGetValue(path, out candidate))
                {
                    candidate = new RefreshCandidate(path, this);
                    directoryCandidates.Add(path, candidate);
                }
                candidate.QueueRefresh();
            }
        }

        /// <summary>
        /// Stops the pending candidate's watchdog and forgets it, so no timeout refresh fires for
        /// it. A later request for the path starts counting from zero.
        /// </summary>
        public void CancelRefreshDirectoryAtPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            lock (directoryCandidatesLock)
            {
                RefreshCandidate candidate = null;
                if (directoryCandidates.TryGetValue(path, out candidate))
                {
                    candidate.Withdraw();
                    directoryCandidates.Remove(path);
                }
            }
        }

        /// <summary>
        /// Not debounced: each call queues one shell item update on the same queue as directory
        /// refreshes.
        /// </summary>
        public void RefreshItemAtPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            Task.Factory.StartNew(new Action(() =>
            {
                logger.Debug("will refresh item at {0}", path);
                ShellNotification.UpdateItemAtPath(path);
            }), cancelToken.Token, TaskCreationOptions.None, directoryRefreshQueue);
        }

        /// <summary>
        /// Called from the candidate's pool-thread task. The refresh is queued before the candidate
        /// is removed; removing it means the next RefreshDirectoryAtPath builds a new candidate
        /// with counter 0 and a new watchdog.
        /// </summary>
        void IRefreshCandidate.RefreshCandidateNeedsRefresh(RefreshCandidate refreshCandidate)
        {
            string path = refreshCandidate.Path;
            Task.Factory.StartNew(new Action(() =>
            {
                logger.Debug("will refresh directory at {0}", path);
                if (RefresherDelegate == null)
                {
                    ShellNotification.UpdateDirectoryAtPath(path);
                }
                else
                {
                    RefresherDelegate?.RefresherNeedsRefresh(this, path);
                }
            }), cancelToken.Token, TaskCreationOptions.None, directoryRefreshQueue);

            lock (directoryCandidatesLock)
            {
                directoryCandidates.Remove(path);
            }
        }
    }

    class ShellNotification
    {
        [Flags]
        enum ShellChangeNotificationEvents : uint
        {
            SHCNE_CREATE = 0x00000002,
            SHCNE_UPDATEDIR = 0x00001000,
            SHCNE_UPDATEITEM = 0x00002000
        }
        enum ShellChangeNotificationFlags : int
        {
            SHCNF_IDLIST = 0x0000,
            SHCNF_PATH = 0x0005,
            SHCNF_FLUSH = 0x1000,
            SHCNF_FLUSHNOWAIT = 0x2000
        }

        /// <summary>
        /// Converts a file system path into a shell item ID list returned through ppidl.
        /// UpdateDirectoryAtPath treats a zero pointer as "not found".
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        public static extern int SHParseDisplayName([MarshalAs(UnmanagedType.LPWStr)] string pszName, IntPtr pbc, out IntPtr ppidl, uint sfgaoIn, out uint psfgaoOut);

        /// <summary>
        /// Posts a shell change notice; the flags used below mark dwItem1 as an item ID list and
        /// ask for a flush without waiting.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        internal static extern void SHChangeNotify(UInt32 wEventId, UInt32 uFlags, IntPtr dwItem1, IntPtr dwItem2);

        private static NLog.Logger logger = NLog.LogManager.GetLogger("ShellNotification");

        /// <summary>
        /// Parses the path and sends an update-item notice for it. Exceptions from the interop
        /// calls are logged, not rethrown.
        /// </summary>
        public static void UpdateItemAtPath(string path)
        {
            try
            {
                uint psfgaoOut = 0;
                IntPtr itemIdList;

                SHParseDisplayName(path, IntPtr.Zero, out itemIdList, 0, out psfgaoOut);

                SHChangeNotify((uint)(ShellChangeNotificationEvents.SHCNE_UPDATEITEM),
                    (uint)ShellChangeNotificationFlags.SHCNF_IDLIST | (uint)ShellChangeNotificationFlags.SHCNF_FLUSHNOWAIT,
                    itemIdList,
                    IntPtr.Zero);
            }
            catch (System.Exception ex)
            {
                logger.Error("FAILED to update item at {0} due to {1}", path, ex.Message);
            }
        }

        /// <summary>
        /// Works like UpdateItemAtPath but sends an update-directory notice, and returns early with
        /// a debug log when parsing yields no item ID list.
        /// </summary>
        public static void UpdateDirectoryAtPath(string path)
        {
            try
            {
                uint psfgaoOut = 0;
                IntPtr itemIdList = IntPtr.Zero;

                SHParseDisplayName(path, IntPtr.Zero, out itemIdList, 0, out psfgaoOut);
                if (itemIdList == IntPtr.Zero)
                {
                    logger.Debug("FAILED to refresh directory at {0} due to PIDL not found", path);
                    return;
                }

                logger.Debug("Will refresh directory at {0}", path);
                SHChangeNotify((uint)(ShellChangeNotificationEvents.SHCNE_UPDATEDIR),
                    (uint)ShellChangeNotificationFlags.SHCNF_IDLIST | (uint)ShellChangeNotificationFlags.SHCNF_FLUSHNOWAIT,
                    itemIdList,
                    IntPtr.Zero);
            }
            catch (System.Exception ex)
            {
                logger.Error("FAILED to update directory at {0} due to {1}", path, ex.Message);
            }
        }

    }
}
