// Stand-in for the app store servers that AppStoreSource names (api.dockstore.example,
// appstore.dockstore.example), which can't be reached here. A small HTTP server on 127.0.0.1 that
// the program reaches as its HTTP proxy: GET http://<host>/<path> answers the file
// <catalogue folder>/<host>/<path>, 404 where there is none.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace AppStore
{
    public class AppStoreServer : IDisposable
    {
        private readonly string _catalogue;
        private readonly TcpListener _listener;

        public AppStoreServer(string catalogueFolder, int port = 0)
        {
            _catalogue = Path.GetFullPath(catalogueFolder);
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        /// <summary>
        /// Starts answering; returns the port it listens on.
        /// </summary>
        public int Start()
        {
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
            return ((IPEndPoint)_listener.LocalEndpoint).Port;
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    var client = _listener.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(_ => Answer(client));
                }
            }
            catch (SocketException)
            {
                // the listener was stopped
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void Answer(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                var reader = new StreamReader(stream, Encoding.ASCII);
                var request = (reader.ReadLine() ?? "").Split(' ');
                while (!string.IsNullOrEmpty(reader.ReadLine()))
                {
                    // headers are not needed
                }

                var file = request.Length == 3 && request[0] == "GET"
                    && Uri.TryCreate(request[1], UriKind.Absolute, out var url)
                    ? Path.Combine(_catalogue, url.Host, Uri.UnescapeDataString(url.AbsolutePath).TrimStart('/'))
                    : null;
                var found = file != null && File.Exists(file);
                var body = found ? File.ReadAllBytes(file) : Encoding.ASCII.GetBytes("Not found");
                var head = Encoding.ASCII.GetBytes(
                    (found ? "HTTP/1.0 200 OK" : "HTTP/1.0 404 Not Found")
                    + $"\r\nContent-Length: {body.Length}\r\nContent-Type: application/octet-stream\r\nConnection: close\r\n\r\n");
                Console.WriteLine($"{request[0]} {(request.Length > 1 ? request[1] : "")} {(found ? 200 : 404)}");
                stream.Write(head, 0, head.Length);
                stream.Write(body, 0, body.Length);
            }
        }

        public void Dispose()
        {
            _listener.Stop();
        }
    }
}
