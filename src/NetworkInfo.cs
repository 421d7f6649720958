/*
 * Holds Wi-Fi and address details of a network connection with a printable form, and compares
 * network interfaces by their Id.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;

namespace LorraRex
{
    public class NetworkInfo
    {
        public string Ssid { get; set; }
        public string Bssid { get; set; }

        public string IpAddress { get; set; }
        public string IpAddress6 { get; set; }

        public uint WiFiSignalQuality { get; set; }
        
        public NetworkInfo()
        {
        }


        public override string ToString()
        {
            return (new Dictionary<string, Object>()
            {
                { "SSID", Ssid },
                { "BSSID", Bssid },
                { "IpAddress", IpAddress },
                { "IpAddress6", IpAddress6 },
                { "WiFiSignalQuality", WiFiSignalQuality }
            }).PrettyPrint();
        }
    }

    /// <summary>
    /// Two interfaces are equal when they are the same object or share an Id; a null on either side
    /// is never equal, even null against null. Hashing also uses the Id, so equal interfaces hash
    /// alike.
    /// </summary>
    class NetworkInterfaceComparer : IEqualityComparer<NetworkInterface>
    {
        bool IEqualityComparer<NetworkInterface>.Equals(NetworkInterface x, NetworkInterface y)
        {
            if ((x == null) || (y == null))
            {
                return false;
            }

            if (Object.ReferenceEquals(x, y))
                return true;

            return x.Id.Equals(y.Id);
        }

        int IEqualityComparer<NetworkInterface>.GetHashCode(NetworkInterface obj)
        {
            return obj.Id.GetHashCode();
        }
    }
}
