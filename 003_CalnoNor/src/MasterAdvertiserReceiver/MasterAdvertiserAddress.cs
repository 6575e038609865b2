using System.Net;

namespace CyviTor.MasterAdvertiser
{
    /// <summary>
    /// One advertised endpoint of the master. The address is null when the advertiser leaves it
    /// out; a receiver fills it from the sender of the advert.
    /// </summary>
    public class MasterAdvertiserAddress
    {
        public IPAddress address;
        public int port;

        public MasterAdvertiserAddress(int port)
        {
            this.port = port;
        }

        public MasterAdvertiserAddress(IPAddress address, int port)
        {
            this.address = address;
            this.port = port;
        }

        public override string ToString()
        {
            return $"{address}:{port}";
        }
    }
}
