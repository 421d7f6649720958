/*
 * Tracks which LAN and Wi-Fi adapters are up and raises NetworkReachabilityChanged when that set
 * changes. One static instance owns a timer that repeats every 2 seconds. After Start, each tick
 * queues one poll on a scheduler limited to one task at a time, so polls never overlap. A poll
 * lists the filtered up adapters under syncLock and compares them with the stored per-type map; on
 * a difference it rebuilds the map and collects address info per type. The event is raised after
 * the lock is released, on the poll task's thread, and Stop unhooks the timer and cancels polls
 * still waiting in the queue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading.Tasks;
using System.Timers;

namespace LorraRex
{
    public class NetworkReachability
    {
        #region Properties

        /// <summary>
        /// Builds a new list under syncLock on each read, so callers may keep or change it. An
        /// empty map yields the single entry None rather than an empty list: one Ethernet and one
        /// Wi-Fi adapter up gives Lan and WiFi in the map's key order, and nothing up gives [None].
        /// </summary>
        public List<ReachabilityType> Reachabilities
        {
            get
            {
                lock (syncLock)
                {
                    var rts = new List<ReachabilityType>();

                    if (currentReachableInterfaces.Count <= 0)
                    {
                        rts.Add(ReachabilityType.None);
                    }
                    else
                    {
                        rts.AddRange(currentReachableInterfaces.Keys);
                    }

                    return rts;
                }
            }
        }

        #endregion

        #region Members

        /// <summary>
        /// ReachabilityFromInterfaceType produces only Lan, WiFi or None. None stands for "no
        /// stored adapter" both in Reachabilities and in the event payload.
        /// </summary>
        public enum ReachabilityType
        {
            None,
            WiFi,
            WiFiDirect,
            Hotspot,
            Lan
        }

        private const double POLLING_INTERVAL_MS = 2000;

        /// <summary>
        /// Holds at most one adapter per type, with only Lan or WiFi as keys. It is read and
        /// written only under syncLock.
        /// </summary>
        private Dictionary<ReachabilityType, NetworkInterface> currentReachableInterfaces;
        private System.Timers.Timer pollingTimer;

        /// <summary>
        /// Runs poll tasks one at a time in queue order, so a slow poll makes later ticks wait
        /// rather than run in parallel.
        /// </summary>
        private QueuedTaskScheduler queue;
        /// <summary>
        /// Replaced on each Start and cancelled on Stop, so polls queued with the old token that
        /// have not begun are skipped.
        /// </summary>
        private System.Threading.CancellationTokenSource cancelToken;

        private static NetworkReachability instance = null;
        /// <summary>
        /// Static, so one lock guards both the singleton creation and the instance state: the map,
        /// the started flag and the timer hook-up.
        /// </summary>
        private static readonly object syncLock = new object();

        /// <summary>
        /// Created on first need and then reused, so every event that reports None carries the same
        /// NetworkInfo object.
        /// </summary>
        private NetworkInfo emptyNetworkInfo;

        private bool started;

        private static NLog.Logger logger = NLog.LogManager.GetLogger(typeof(NetworkReachability).Name);

        public event EventHandler<NetworkReachabilityChangedEventArgs> NetworkReachabilityChanged;

        #endregion

        #region Construction
        /// <summary>
        /// Private, so Instance is the only way to obtain the object. The timer is configured here
        /// but is not hooked up or started until Start.
        /// </summary>
        private NetworkReachability()
        {
            currentReachableInterfaces = new Dictionary<ReachabilityType, NetworkInterface>();
            pollingTimer = new System.Timers.Timer(POLLING_INTERVAL_MS);
            pollingTimer.AutoReset = true;

            queue = new QueuedTaskScheduler(TaskScheduler.Default, maxConcurrencyLevel: 1);
        }

        /// <summary>
        /// Lazily creates the single instance under syncLock; every call returns the same object.
        /// </summary>
        public static NetworkReachability Instance
        {
            get
            {
                lock (syncLock)
                {
                    if (instance == null)
                    {
                        instance = new NetworkReachability();
                    }
                    return instance;
                }
            }
        }

        /// <summary>
        /// The started flag makes a second Start a no-op; without it the Elapsed handler would be
        /// attached twice and every tick would queue two polls. Clearing the map makes the first
        /// poll after a restart compare against an empty set, so any up LAN or Wi-Fi adapter raises
        /// an event. If none is up, both counts are zero and no event fires.
        /// </summary>
        public void Start()
        {
            lock (syncLock)
            {
                if (started)
                {
                    logger.Debug("NetworkReachability ({0}) is already started", GetHashCode());
                    return;
                }

                currentReachableInterfaces.Clear();

                cancelToken = new System.Threading.CancellationTokenSource();
                pollingTimer.Elapsed += PollingTimer_Elapsed;
                pollingTimer.Start();
                started = true;
            }
        }

        /// <summary>
        /// Stops and unhooks the timer before cancelling, so no new poll is queued after the token
        /// is cancelled. A poll that is already running still finishes and may raise the event.
        /// Detaching the handler lets a later Start attach it exactly once.
        /// </summary>
        public void Stop()
        {
            lock (syncLock)
            {
                if (!started)
                {
                    logger.Debug("NetworkReachability ({0}) is already stopped", GetHashCode());
                    return;
                }

                pollingTimer.Stop();
                pollingTimer.Elapsed -= PollingTimer_Elapsed;

                cancelToken.Cancel();

                started = false;
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Copies the delegate to a local before the null check, so an unsubscribe on another
        /// thread between the check and the call cannot lead to a null invocation.
        /// </summary>
        protected virtual void OnNetworkReachabilityChanged(NetworkReachabilityChangedEventArgs e)
        {
            EventHandler<NetworkReachabilityChangedEventArgs> handler = NetworkReachabilityChanged;
            if (handler != null)
            {
                handler.Invoke(this, e);
            }
        }

        /// <summary>
        /// Runs on a timer thread and only queues the real work onto the single-task scheduler,
        /// together with the current cancellation token.
        /// </summary>
        private void PollingTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Task.Factory.StartNew(new Action(() =>
            {
                bool changed = false;
                // Filled only when the adapter set changed; it becomes the event payload.
                var infos = new Dictionary<ReachabilityType, NetworkInfo>();
                // Example for the query below: with two Ethernet adapters and one Wi-Fi adapter
                // up, grouping gives Lan with two entries and WiFi with one. Last keeps the second
                // Ethernet adapter, so two adapters are compared. A PPP adapter maps to None and
                // is dropped by the Where filter.
                lock (syncLock)
                {
                    // keep what is stored below: the last up interface of each LAN/WiFi type
                    var interfaces = ReachableNetworkInterfaces()
                        .GroupBy(iface => ReachabilityFromInterfaceType(iface.NetworkInterfaceType))
                        .Where(group => group.Key == ReachabilityType.Lan || group.Key == ReachabilityType.WiFi)
                        .Select(group => group.Last())
                        .ToList();
                    // Copies the stored adapters before the map is cleared; this copy is the
                    // "before" side of the comparison.
                    var existingInterfaces = new List<NetworkInterface>(currentReachableInterfaces.Values);

                    if (ReachabilityHasChanged(existingInterfaces, interfaces))
                    {
                        //Reset the information hold
                        changed = true;

                        // The map is rebuilt from scratch, so a type whose adapter went down
                        // disappears from it and from Reachabilities.
                        currentReachableInterfaces.Clear();
                        foreach (var iface in interfaces)
                        {
                            var rtype = ReachabilityFromInterfaceType(iface.NetworkInterfaceType);
                            if (rtype == ReachabilityType.Lan)
                            {
                                // Both Lan and WiFi here use overloads that read only unicast
                                // addresses, not SSID or signal.
                                infos.Set(rtype, LanNetworkInfo(iface));
                            }

                            if (rtype == ReachabilityType.WiFi)
                            {
                                infos.Set(rtype, WiFiNetworkInfo(iface));
                            }

                            if (rtype == ReachabilityType.Lan || rtype == ReachabilityType.WiFi)
                            {
                                currentReachableInterfaces.Set(rtype, iface);
                            }
                        }
                    }
                }

                // Raised outside syncLock, so a slow handler does not hold up Reachabilities
                // readers or Start and Stop.
                if (changed)
                {
                    // Reached when every adapter went down. For example, a stored {Lan} with
                    // nothing now up gives a payload of just None mapped to the shared empty info.
                    if (0 == infos.Count)
                    {
                        infos.Set(ReachabilityType.None, EmptyNetworkInfo());
                    }
                    OnNetworkReachabilityChanged(new NetworkReachabilityChangedEventArgs(infos));
                }
            }), cancelToken.Token, TaskCreationOptions.None, queue);
        }

        /// <summary>
        /// Reports a change when the counts differ or when any stored adapter is absent from the
        /// new list, with equality decided by NetworkInterfaceComparer. Example: stored [Ethernet]
        /// and found [Wi-Fi] have equal counts, but Except leaves Ethernet, so the result is true.
        /// </summary>
        private bool ReachabilityHasChanged(List<NetworkInterface> existing, List<NetworkInterface> found)
        {
            if (existing.Count != found.Count)
            {
                return true;
            }

            return (existing.Except(found, new NetworkInterfaceComparer()).ToList()).Count > 0;
        }

        /// <summary>
        /// Maps the five Ethernet kinds to Lan and Wireless80211 to WiFi. Every other type, such as
        /// Ppp, becomes None, which the poll then discards.
        /// </summary>
        private ReachabilityType ReachabilityFromInterfaceType(NetworkInterfaceType type)
        {
            ReachabilityType result = ReachabilityType.None;
            switch (type)
            {
                case NetworkInterfaceType.Ethernet:
                case NetworkInterfaceType.Ethernet3Megabit:
                case NetworkInterfaceType.FastEthernetT:
                case NetworkInterfaceType.FastEthernetFx:
                case NetworkInterfaceType.GigabitEthernet:
                    result = ReachabilityType.Lan; break;
                case NetworkInterfaceType.Wireless80211:
                    result = ReachabilityType.WiFi; break;
                default: break;
            }
            return result;
        }

        /// <summary>
        /// Keeps adapters that are up and are neither loopback nor tunnel. It drops any adapter
        /// whose name or description contains "virtual" in any letter case, plus two descriptions
        /// matched exactly, ignoring case.
        /// </summary>
        private List<NetworkInterface> ReachableNetworkInterfaces()
        {
            var interfaces = new List<NetworkInterface>();
            foreach (var iface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (iface.OperationalStatus == OperationalStatus.Up
                    && iface.NetworkInterfaceType != NetworkInterfaceType.Loopback
                    && iface.NetworkInterfaceType != NetworkInterfaceType.Tunnel
                    && iface.Description.IndexOf("virtual", StringComparison.OrdinalIgnoreCase) < 0
                    && iface.Name.IndexOf("virtual", StringComparison.OrdinalIgnoreCase) < 0
                    && !iface.Description.Equals("Microsoft Loopback Adapter", StringComparison.OrdinalIgnoreCase)
                    && !iface.Description.Equals("VMware Network", StringComparison.OrdinalIgnoreCase))
                {
                    interfaces.Add(iface);
                }
            }
            return interfaces;
        }

        /// <summary>
        /// Not locked; it is reached only from poll tasks, which the single-task scheduler runs one
        /// at a time.
        /// </summary>
        private NetworkInfo EmptyNetworkInfo()
        {
            if (emptyNetworkInfo == null)
            {
                emptyNetworkInfo = new NetworkInfo();
            }
            return emptyNetworkInfo;
        }

        /// <summary>
        /// Finds the Native Wifi interface whose NetworkInterface.Id equals identifier and fills
        /// BSSID, SSID, addresses and signal quality from its current connection. The SSID is
        /// decoded as ASCII from only the first SSIDLength bytes. Returns null when no interface
        /// matches; after an exception it returns whatever was filled before it, possibly null.
        /// </summary>
        private NetworkInfo WiFiNetworkInfo(string identifier)
        {
            NetworkInfo info = null;
            try
            {
                var client = new NativeWifi.WlanClient();
                foreach (NativeWifi.WlanClient.WlanInterface wlanIface in client.Interfaces)
                {
                    if (identifier.Equals(wlanIface.NetworkInterface.Id))
                    {
                        //This is the interface to sniff
                        info = new NetworkInfo
                        {
                            Bssid = wlanIface.CurrentConnection.wlanAssociationAttributes.Dot11Bssid.ToString()
                        };
                        var ssid = wlanIface.CurrentConnection.wlanAssociationAttributes.dot11Ssid;
                        info.Ssid = new string(Encoding.ASCII.GetChars(ssid.SSID, 0, (int)ssid.SSIDLength));

                        foreach (var addr in wlanIface.NetworkInterface.GetIPProperties().UnicastAddresses)
                        {
                            if (addr.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                            {
                                info.IpAddress = addr.Address.ToString();
                            }
                            else if (addr.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                            {
                                info.IpAddress6 = addr.Address.ToString();
                            }
                        }
                        info.WiFiSignalQuality = wlanIface.CurrentConnection.wlanAssociationAttributes.wlanSignalQuality;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Warn("Problem getting WiFi network info due to {0}", ex.Message);
            }
            return info;
        }

        /// <summary>
        /// Fills only IpAddress and IpAddress6, and with several addresses of one family the last
        /// one listed wins. A failure is logged and a partly filled object is returned, never null.
        /// </summary>
        private NetworkInfo WiFiNetworkInfo(NetworkInterface ni)
        {
            NetworkInfo info = new NetworkInfo();
            try
            {
                foreach (var addr in ni.GetIPProperties().UnicastAddresses)
                {
                    if (addr.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        info.IpAddress = addr.Address.ToString();
                    }
                    else if (addr.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                    {
                        info.IpAddress6 = addr.Address.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Warn("Problem getting WiFi network info due to {0}", ex.Message);
            }
            return info;
        }

        /// <summary>
        /// Uses the same address walk as the Wi-Fi overload: the last IPv4 and the last IPv6
        /// unicast address win. Errors are logged and the partly filled object is returned.
        /// </summary>
        private NetworkInfo LanNetworkInfo(NetworkInterface ni)
        {
            NetworkInfo info = new NetworkInfo();
            try
            {
                foreach (var addr in ni.GetIPProperties().UnicastAddresses)
                {
                    if (addr.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        info.IpAddress = addr.Address.ToString();
                    }
                    else if (addr.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                    {
                        info.IpAddress6 = addr.Address.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Warn("Problem getting LAN network info due to {0}", ex.Message);
            }
            return info;
        }

        #endregion
    }

    /// <summary>
    /// Carries the per-type info map built by one poll. The field refers to that poll's dictionary,
    /// which is created fresh for each event.
    /// </summary>
    public class NetworkReachabilityChangedEventArgs : EventArgs
    {
        public readonly Dictionary<NetworkReachability.ReachabilityType, NetworkInfo> NetworkInfos;

        public NetworkReachabilityChangedEventArgs(Dictionary<NetworkReachability.ReachabilityType, NetworkInfo> infos)
        {
            NetworkInfos = infos;
        }
    }
}
