// Stand-in for the Managed Wifi API's NativeWifi.WlanClient (Windows' WLAN service), which no registry
// here serves: just what NetworkReachability.WiFiNetworkInfo(string) touches. This machine has no WLAN
// service, so the client lists no interfaces.
using System.Net.NetworkInformation;

namespace NativeWifi
{
    public class WlanClient
    {
        public WlanInterface[] Interfaces { get; } = new WlanInterface[0];

        public class WlanInterface
        {
            public NetworkInterface NetworkInterface { get; }
            public ConnectionAttributes CurrentConnection { get; }
        }

        public struct ConnectionAttributes
        {
            public AssociationAttributes wlanAssociationAttributes;
        }

        public struct AssociationAttributes
        {
            public Ssid dot11Ssid;
            public PhysicalAddress Dot11Bssid;
            public uint wlanSignalQuality;
        }

        public struct Ssid
        {
            public uint SSIDLength;
            public byte[] SSID;
        }
    }
}
