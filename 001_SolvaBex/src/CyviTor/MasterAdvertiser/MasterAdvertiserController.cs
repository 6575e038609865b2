/*
 * Periodically broadcasts a UDP advertisement so peers can learn where this master's device,
 * data-requester, OpenVR and admin endpoints are. Start settles the target broadcast address
 * first, guessing one from the local network when none was given. It then launches a background
 * thread running DoWork. DoWork rebuilds a fixed-size packet from the header bytes and the four
 * endpoints once a second and sends it to that address on the advertising port, logging and
 * carrying on after any failure.
 */
using System.Net;
using System.Net.Sockets;

namespace CyviTor.MasterAdvertiser;

public class MasterAdvertiserController(
    MasterAdvertiserAddress? deviceEndpoint = null, 
    MasterAdvertiserAddress? dataRequesterEndpoint = null,
    MasterAdvertiserAddress? openVREndpoint = null,
    MasterAdvertiserAddress? adminEndpoint = null,
    IPAddress? advertisingNetworkBroadcastAddress = null
    )
{
    private readonly MasterAdvertiserAddress? deviceEndpoint = deviceEndpoint;
    private readonly MasterAdvertiserAddress? dataRequesterEndpoint = dataRequesterEndpoint;
    private readonly MasterAdvertiserAddress? openVREndpoint = openVREndpoint;
    private readonly MasterAdvertiserAddress? adminEndpoint = adminEndpoint;
    /// <summary>
    /// Not readonly because Start replaces a null value with the guessed broadcast address before
    /// the sending thread reads it.
    /// </summary>
    private IPAddress? advertisingNetworkBroadcastAddress = advertisingNetworkBroadcastAddress;

    private Thread sendingThread;

    public void Start()
    {
        if (advertisingNetworkBroadcastAddress == null)
        {
            MasterLogger.Info($"No advertising network mask specified. Trying to find the best one...");
            var bestNetwork = HelperFunctions.GetMostLikelyLocalNetworkAddress();
            if (bestNetwork == null)
            {
                MasterLogger.Info($"No best host found. Using 255.255.255.255 as master advertising mask!");
                // With no usable local network, the limited broadcast address is used, which
                // reaches every host on the attached segment.
                advertisingNetworkBroadcastAddress = IPAddress.Parse("255.255.255.255");
            }
            else
            {
                advertisingNetworkBroadcastAddress = HelperFunctions.GetBroadcastAddress(bestNetwork);
                MasterLogger.Info($"Best guess broadcast advertising address: {advertisingNetworkBroadcastAddress}");
            }
        }

        // IsBackground lets the process exit without this never-ending thread having to be
        // stopped.
        sendingThread = new Thread(DoWork) { IsBackground = true };
        sendingThread.Start();

        MasterLogger.Info($"MasterAdvertiserController initialized successfully");
    }
    
    private void DoWork ()
    {
        if(advertisingNetworkBroadcastAddress == null) {
            // should never reach here
            throw new Exception("advertisingNetworkBroadcastAddress can not be null!");
        }

        using var udpClient = new UdpClient(AddressFamily.InterNetwork);
        udpClient.EnableBroadcast = true;
        udpClient.ExclusiveAddressUse = false;

        // Layout after the 5-byte header: four 8-byte slots for device, data requester, OpenVR and
        // admin, each holding 4 IPv4 address bytes then 4 port bytes. That makes the packet 37
        // bytes, with the slots at offsets 5, 13, 21 and 29.
        var bytes = new byte[StaticData.MASTER_ADVERTISING_BYTES.Length + 32];

        while (true)
        {
            try
            {
                // write advertisment header
                Array.Copy(StaticData.MASTER_ADVERTISING_BYTES, bytes, StaticData.MASTER_ADVERTISING_BYTES.Length);
                
                // write deviceEndpoint address
                Array.Copy(deviceEndpoint?.address?.MapToIPv4()?.GetAddressBytes() ?? [0, 0, 0, 0], 0, bytes, StaticData.MASTER_ADVERTISING_BYTES.Length, 4);
                // The port bytes come from BitConverter and so follow the host machine's byte
                // order.
                Array.Copy(BitConverter.GetBytes(deviceEndpoint?.port ?? 0), 0, bytes, StaticData.MASTER_ADVERTISING_BYTES.Length + 4, 4);
                
                // write dataRequesterEndpoint address
                Array.Copy(dataRequesterEndpoint?.address?.MapToIPv4()?.GetAddressBytes() ?? [0, 0, 0, 0], 0, bytes, StaticData.MASTER_ADVERTISING_BYTES.Length + 8, 4);
                Array.Copy(BitConverter.GetBytes(dataRequesterEndpoint?.port ?? 0), 0, bytes, StaticData.MASTER_ADVERTISING_BYTES.Length + 8 + 4, 4);

                // write OpenVR endpoint address
                Array.Copy(openVREndpoint?.address?.MapToIPv4()?.GetAddressBytes() ?? [0, 0, 0, 0], 0, bytes, StaticData.MASTER_ADVERTISING_BYTES.Length + 16, 4);
                Array.Copy(BitConverter.GetBytes(openVREndpoint?.port ?? 0), 0, bytes, StaticData.MASTER_ADVERTISING_BYTES.Length + 16 + 4, 4);

                // write admin endpoint address
                Array.Copy(adminEndpoint?.address?.MapToIPv4()?.GetAddressBytes() ?? [0, 0, 0, 0], 0, bytes, StaticData.MASTER_ADVERTISING_BYTES.Length + 24, 4);
                Array.Copy(BitConverter.GetBytes(adminEndpoint?.port ?? 0), 0, bytes, StaticData.MASTER_ADVERTISING_BYTES.Length + 24 + 4, 4);

                var receiver = new IPEndPoint(advertisingNetworkBroadcastAddress, StaticData.MASTER_ADVERTISING_PORT);
                udpClient.Send(bytes, receiver);
            }
            catch (Exception err)
            {
                MasterLogger.Error($"Failed to send master advertising: {err} . Restarting UDP client...");
            }
            finally
            {
                // Sleeping in finally spaces out failed sends as well as successful ones, so at
                // most one packet goes out per second.
                Thread.Sleep(1000);
            }
        }
    }
}
