/*
 * Decides whether a process counts as foreground, meaning it has a main window title or at least
 * one of its threads owns a window. A single shared instance caches a type per process name, so a
 * name is classified once and every later process with that name gets the cached answer.
 * IsForegroundProcess resolves the name, checks the cache and only on a miss inspects the process
 * through Process and the user32 EnumThreadWindows call, which stores the result in the cache.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

namespace LorraRex
{
    public class ProcessInfo
    {
        public enum ProcessType
        {
            Unknown = -1,
            Background,
            Foreground,
        }

        private static NLog.Logger logger = NLog.LogManager.GetLogger("ProcessInfo");
        private static ProcessInfo sharedInstance = null;
        private static readonly object instanceLock = new object();
        private Dictionary<string, ProcessType> cachedProcesses;
        private object cachedProcessesLock; 


        [DllImport("user32.dll")]
        private static extern bool EnumThreadWindows(int dwThreadId, EnumThreadDelegate lpfn, System.IntPtr lParam);
        private delegate bool EnumThreadDelegate(System.IntPtr hWnd, System.IntPtr lParam);


        private ProcessInfo()
        {
            cachedProcessesLock = new object(); 
            cachedProcesses = new Dictionary<string, ProcessType>();
        }

        /// <summary>
        /// Lazily creates the single instance under instanceLock, so concurrent first calls still
        /// share one object.
        /// </summary>
        public static ProcessInfo SharedInstance
        {
            get
            {
                lock(instanceLock)
                {
                    if(sharedInstance == null)
                        sharedInstance = new ProcessInfo();

                    return sharedInstance;
                }
            }
        }

        /// <summary>
        /// Any failure, such as an ID with no running process, is swallowed and yields an empty
        /// string, which IsForegroundProcess treats as not foreground.
        /// </summary>
        public static string GetProcessNameById(int processID)
        {
            string result = string.Empty;
            try
            {
                Process process = Process.GetProcessById(processID);
                result = process?.ProcessName ?? string.Format("Unknown process (ID: {0})", processID);
            }
            catch
            {

            }
            return result;
        }

        public bool IsForegroundProcess(int processID)
        {
            string processName = GetProcessNameById(processID);
            if (string.IsNullOrEmpty(processName)) return false;

            // Holding this lock across lookup and classification lets only one caller classify at
            // a time, so AddCachedProcess, whose Dictionary.Add throws on a duplicate key, meets
            // each name once along this path.
            lock (this)
            {
                ProcessType result = CachedProcessType(processName);
                if (result != ProcessType.Unknown)
                {
                    logger.Debug("Cache hit for process (name: {0}, type: {1})", processName, result);

                    return result == ProcessType.Foreground;
                }

                // Unknown from the cache means a miss; GetProcessType then classifies and caches
                // the process, and an Unknown result counts as background.
                result = GetProcessType(processID);

                return result == ProcessType.Foreground;
            }
        }


        private void AddCachedProcess(string processName, ProcessType type)
        {
            // Empty names and Unknown types are never cached, so lookups for them repeat the
            // classification each time.
            if (string.IsNullOrEmpty(processName) || type == ProcessType.Unknown)
                return;

            lock(cachedProcessesLock)
            {
                cachedProcesses.Add(processName, type);
            }
        }

        private ProcessType CachedProcessType(string processName)
        {
            if (string.IsNullOrEmpty(processName)) return ProcessType.Unknown;

            lock (cachedProcessesLock)
            {
                if (cachedProcesses.TryGetValue(processName, out ProcessType result) == false)
                {
                    return ProcessType.Unknown;
                }
                return result;
            }
        }


        private ProcessType GetProcessType(int processID)
        {
            // Process.GetProcessById throws for an ID with no running process instead of returning
            // null, so that case reaches the caller as an exception.
            Process process = Process.GetProcessById(processID);

            if (process == null)
                return ProcessType.Unknown;

            bool isForegroundProcess = false;

            // method #1
            if (string.IsNullOrEmpty(process.MainWindowTitle) == false)
            {
                isForegroundProcess = true;
            }
            else
            {
                // method #2
                var handles = EnumerateProcessWindowHandles(process);
                // A process without a main window title still counts as foreground when any of its
                // threads owns a window, visible or not.
                if (handles != null && handles.Count() > 0)
                {
                    isForegroundProcess = true;
                }
            }

            // add cached process
            ProcessType pt = isForegroundProcess ? ProcessType.Foreground : ProcessType.Background;
            AddCachedProcess(process.ProcessName, pt);

            return pt;
        }

        private IEnumerable<System.IntPtr> EnumerateProcessWindowHandles(Process process)
        {
            var handles = new List<System.IntPtr>();

            // The callback returns true to keep enumerating and collects every top-level window
            // handle owned by each thread.
            foreach (ProcessThread thread in process.Threads)
                EnumThreadWindows(thread.Id,
                    (hWnd, lParam) => { handles.Add(hWnd); return true; }, System.IntPtr.Zero);

            return handles;
        }
    }
}
