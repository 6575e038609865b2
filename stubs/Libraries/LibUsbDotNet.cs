// Stand-in for LibUsbDotNet (not served by any package registry here): there is no USB hardware, so a
// receiver dongle is presented only when CYVITOR_USB_LOOPBACK_PORT names a TCP port on 127.0.0.1; its bulk
// endpoint 1 carries the raw bytes over that TCP connection.
using System.Net;
using System.Net.Sockets;
using LibUsbDotNet.Main;

namespace LibUsbDotNet.Main
{
    public enum ErrorCode
    {
        None = 0,
        IoTimedOut,
        // The loopback connection was closed or broke: the dongle is gone.
        DeviceNotFound
    }

    public enum ReadEndpointID
    {
        Ep01 = 0x81
    }

    public enum WriteEndpointID
    {
        Ep01 = 0x01
    }

    public class UsbDeviceFinder
    {
        internal readonly int vid;
        internal readonly int pid;

        public UsbDeviceFinder(int vid, int pid)
        {
            this.vid = vid;
            this.pid = pid;
        }
    }

    public class UsbRegistry
    {
        // The one dongle the loopback presents.
        internal const int LoopbackVid = 0x2FE3;
        internal const int LoopbackPid = 0x0100;

        private readonly int port;

        internal UsbRegistry(int port)
        {
            this.port = port;
        }

        public string DevicePath => $"loopback-usb://127.0.0.1:{port}";

        public string FullName => $"Loopback dongle {LoopbackVid:X4}:{LoopbackPid:X4} on TCP port {port}";

        public bool Open(out UsbDevice device)
        {
            TcpClient client = new TcpClient();
            try
            {
                client.Connect(IPAddress.Loopback, port);
            }
            catch (SocketException)
            {
                client.Dispose();
                device = null;
                return false;
            }
            client.NoDelay = true;
            device = new UsbDevice(client);
            return true;
        }
    }

    public class UsbRegDeviceList : List<UsbRegistry>
    {
        public UsbRegDeviceList FindAll(UsbDeviceFinder finder)
        {
            UsbRegDeviceList found = new UsbRegDeviceList();
            if (finder.vid == UsbRegistry.LoopbackVid && finder.pid == UsbRegistry.LoopbackPid)
                found.AddRange(this);
            return found;
        }
    }
}

namespace LibUsbDotNet
{
    // The loopback dongle has no configurations or interfaces to claim, so UsbDevice does not implement this.
    public interface IUsbDevice
    {
        bool SetConfiguration(byte config);
        bool ClaimInterface(int interfaceID);
        bool ReleaseInterface(int interfaceID);
    }

    public class UsbDevice
    {
        // Backend selection of the real library; the loopback is the only backend here.
        public static bool ForceLibUsbWinBack { get; set; }

        /// <summary>
        /// Re-read on every access, like a fresh bus scan: one dongle while CYVITOR_USB_LOOPBACK_PORT holds a
        /// port number, none otherwise.
        /// </summary>
        public static UsbRegDeviceList AllDevices
        {
            get
            {
                UsbRegDeviceList devices = new UsbRegDeviceList();
                if (int.TryParse(Environment.GetEnvironmentVariable("CYVITOR_USB_LOOPBACK_PORT"), out int port) && port > 0 && port < 65536)
                    devices.Add(new UsbRegistry(port));
                return devices;
            }
        }

        private TcpClient client;

        internal UsbDevice(TcpClient client)
        {
            this.client = client;
        }

        public bool IsOpen => client != null;

        // Endpoint 1 is the only pipe, in each direction.
        public UsbEndpointReader OpenEndpointReader(ReadEndpointID readEndpointID)
        {
            return new UsbEndpointReader(client.Client, client.GetStream());
        }

        public UsbEndpointWriter OpenEndpointWriter(WriteEndpointID writeEndpointID)
        {
            return new UsbEndpointWriter(this, client.GetStream());
        }

        public bool Close()
        {
            client?.Dispose();
            client = null;
            return true;
        }
    }

    public class UsbEndpointReader
    {
        private readonly Socket socket;
        private readonly NetworkStream stream;

        internal UsbEndpointReader(Socket socket, NetworkStream stream)
        {
            this.socket = socket;
            this.stream = stream;
        }

        /// <summary>
        /// Waits up to timeout ms for bytes and returns what has arrived (at most buffer.Length).
        /// </summary>
        public ErrorCode Read(byte[] buffer, int timeout, out int transferLength)
        {
            transferLength = 0;
            try
            {
                if (!socket.Poll(TimeSpan.FromMilliseconds(timeout), SelectMode.SelectRead))
                    return ErrorCode.IoTimedOut;
                transferLength = stream.Read(buffer, 0, buffer.Length);
                // Readable with no bytes means the other end closed the connection.
                return transferLength > 0 ? ErrorCode.None : ErrorCode.DeviceNotFound;
            }
            catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException)
            {
                return ErrorCode.DeviceNotFound;
            }
        }
    }

    public class UsbEndpointWriter
    {
        private readonly NetworkStream stream;

        internal UsbEndpointWriter(UsbDevice device, NetworkStream stream)
        {
            Device = device;
            this.stream = stream;
        }

        public UsbDevice Device { get; }

        public ErrorCode Write(byte[] buffer, int offset, int count, int timeout, out int transferLength)
        {
            transferLength = 0;
            try
            {
                stream.WriteTimeout = timeout;
                stream.Write(buffer, offset, count);
                transferLength = count;
                return ErrorCode.None;
            }
            catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException)
            {
                return ErrorCode.DeviceNotFound;
            }
        }

        public void Flush()
        {
            stream.Flush();
        }
    }
}
