using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace CyviTor
{
    public static class HelperFunctions
    {
        /// <summary>
        /// The IPv4 address of the first interface that is up, is not loopback and has an IPv4
        /// gateway, i.e. the most likely LAN address. Null when there is none.
        /// </summary>
        public static UnicastIPAddressInformation GetMostLikelyLocalNetworkAddress()
        {
            foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (networkInterface.OperationalStatus != OperationalStatus.Up || networkInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;

                var properties = networkInterface.GetIPProperties();
                bool hasGateway = properties.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any));
                if (!hasGateway)
                    continue;

                foreach (var unicastAddress in properties.UnicastAddresses)
                {
                    if (unicastAddress.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(unicastAddress.Address))
                        return unicastAddress;
                }
            }

            return null;
        }

        /// <summary>
        /// Directed broadcast address of the address' subnet: address | ~mask.
        /// </summary>
        public static IPAddress GetBroadcastAddress(UnicastIPAddressInformation unicastAddress)
        {
            byte[] addressBytes = unicastAddress.Address.GetAddressBytes();
            byte[] maskBytes = unicastAddress.IPv4Mask.GetAddressBytes();

            byte[] broadcastBytes = new byte[addressBytes.Length];
            for (int i = 0; i < broadcastBytes.Length; i++)
            {
                broadcastBytes[i] = (byte)(addressBytes[i] | ~maskBytes[i]);
            }
            return new IPAddress(broadcastBytes);
        }
    }
}
