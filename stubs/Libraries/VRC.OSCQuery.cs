// Stand-in for VRC.OSCQuery (not served by any package registry here): the real discovery is mDNS; here it
// finds only OSC services announced on this machine, each one a small JSON file {"name","port"} in
// <temp>/oscquery-services/, reported with address 127.0.0.1.
using System.Net;
using System.Text.Json;

namespace VRC.OSCQuery
{
    public class OSCQueryServiceProfile
    {
        public string name;
        public IPAddress address;
        public int port;
    }

    public class OSCQueryService
    {
        private static readonly string ServicesFolder = Path.Combine(Path.GetTempPath(), "oscquery-services");

        // "name:port" of the services present at the last refresh.
        private HashSet<string> seenServices = new HashSet<string>();

        public event Action<OSCQueryServiceProfile> OnOscServiceAdded;

        /// <summary>
        /// Raises OnOscServiceAdded once for each service that appeared since the previous refresh.
        /// </summary>
        public void RefreshServices()
        {
            HashSet<string> currentServices = new HashSet<string>();
            if (Directory.Exists(ServicesFolder))
            {
                foreach (string file in Directory.GetFiles(ServicesFolder, "*.json"))
                {
                    using JsonDocument document = JsonDocument.Parse(File.ReadAllText(file));
                    string name = document.RootElement.GetProperty("name").GetString();
                    int port = document.RootElement.GetProperty("port").GetInt32();
                    string key = name + ":" + port;
                    currentServices.Add(key);
                    if (!seenServices.Contains(key))
                        OnOscServiceAdded?.Invoke(new OSCQueryServiceProfile { name = name, address = IPAddress.Loopback, port = port });
                }
            }
            seenServices = currentServices;
        }

        /// <summary>
        /// Announces an OSC service listening on UDP 127.0.0.1:oscPort until the returned object is disposed.
        /// </summary>
        public static IDisposable Announce(string name, int oscPort)
        {
            Directory.CreateDirectory(ServicesFolder);
            string file = Path.Combine(ServicesFolder, $"{Environment.ProcessId}-{oscPort}.json");
            // Written aside and moved in, so a refresh never reads a half-written file.
            File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(new { name, port = oscPort }));
            File.Move(file + ".tmp", file, true);
            return new Announcement(file);
        }

        private class Announcement : IDisposable
        {
            private readonly string file;

            public Announcement(string file)
            {
                this.file = file;
            }

            public void Dispose()
            {
                File.Delete(file);
            }
        }
    }
}
