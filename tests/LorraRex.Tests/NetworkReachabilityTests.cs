/*
 * Starts the shared NetworkReachability instance and compares what it reports with the machine's
 * own up, non-virtual Ethernet interfaces. With such an interface present it waits for the change
 * event and expects a LAN entry whose address belongs to one of them. Without one it expects None
 * alone after a pause.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using Xunit;

namespace LorraRex.Tests
{
    public class NetworkReachabilityTests
    {
        [Fact]
        public void ReportsTheUpEthernetInterfacesAfterItsFirstPoll()
        {
            // Names containing "virtual" in any letter case are dropped from the expectation.
            var ethernet = NetworkInterface.GetAllNetworkInterfaces()
                .Where(iface => iface.OperationalStatus == OperationalStatus.Up
                    && iface.NetworkInterfaceType == NetworkInterfaceType.Ethernet
                    && !iface.Name.ToLowerInvariant().Contains("virtual"))
                .ToList();
            var addresses = ethernet.SelectMany(iface => iface.GetIPProperties().UnicastAddresses)
                .Select(addr => addr.Address.ToString()).ToList();

            var reachability = NetworkReachability.Instance;
            Dictionary<NetworkReachability.ReachabilityType, NetworkInfo> infos = null;
            var changed = new ManualResetEventSlim();
            reachability.NetworkReachabilityChanged += (sender, e) => { infos = e.NetworkInfos; changed.Set(); };
            // The handler is attached before Start, so the event from the first poll cannot be
            // missed.
            reachability.Start();
            try
            {
                if (ethernet.Count > 0)
                {
                    Assert.True(changed.Wait(10000));
                    Assert.Contains(NetworkReachability.ReachabilityType.Lan, reachability.Reachabilities);
                    var lan = infos[NetworkReachability.ReachabilityType.Lan];
                    // The IPv4 address, or the IPv6 one when that is null, must be one of the
                    // expected unicast addresses.
                    Assert.Contains(lan.IpAddress ?? lan.IpAddress6, addresses);
                }
                else
                {
                    // No event is awaited here, so a fixed 3 s pause gives the first poll time to
                    // run.
                    Thread.Sleep(3000);
                    Assert.Equal(new[] { NetworkReachability.ReachabilityType.None }, reachability.Reachabilities);
                }
            }
            finally
            {
                // Instance is shared, so it is stopped in finally even when an assert fails.
                reachability.Stop();
            }
        }
    }
}
