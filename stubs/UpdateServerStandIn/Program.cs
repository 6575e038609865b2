// Stand-in for the firmware update server, which is not here: serves GET /getVersionData (the folder's versionData.json, a List<FPVersionUpdateInfo> as JSON) and GET /getFirmware/<file> (that file from the folder) on 127.0.0.1:<port>.
using System.Net;

namespace UpdateServerStandIn
{
    internal static class Program
    {
        // Usage: UpdateServerStandIn <port> <folder>
        private static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            string folder = Path.GetFullPath(args[1]);

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Console.WriteLine($"Update server stand-in on http://127.0.0.1:{port}, serving {folder}");

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string path = context.Request.Url.AbsolutePath;
                string file = null;
                if (path == "/getVersionData")
                {
                    file = Path.Combine(folder, "versionData.json");
                }
                else if (path.StartsWith("/getFirmware/"))
                {
                    // Only names inside the folder.
                    file = Path.Combine(folder, Path.GetFileName(Uri.UnescapeDataString(path.Substring("/getFirmware/".Length))));
                }

                if (file != null && File.Exists(file))
                {
                    byte[] body = File.ReadAllBytes(file);
                    context.Response.ContentType = path == "/getVersionData" ? "application/json" : "application/octet-stream";
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                Console.WriteLine($"{context.Request.HttpMethod} {path} -> {context.Response.StatusCode}");
                context.Response.Close();
            }
        }
    }
}
