// Stand-in for the app store servers that AppStoreSource names (api.dockstore.example,
// appstore.dockstore.example), which can't be reached here. A small HTTPS server on 127.0.0.1 that
// the program reaches as its HTTP proxy: CONNECT <host>:443, then GET /<path> over TLS, answers the file
// <catalogue folder>/<host>/<path>, 404 where there is none. Each host's certificate is self-signed,
// made by openssl, and kept in <catalogue folder>.certificates/<host>.pem (and .pfx).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace AppStore
{
    /// <summary>
    /// Unlike an HTTP proxy, which relays a CONNECT tunnel to the named host, this server ends the
    /// tunnel itself with its own self-signed certificate for that host, which clients must trust,
    /// and answers GET from catalogue files.
    /// </summary>
    public class AppStoreServer : IDisposable
    {
        private readonly string _catalogue;
        private readonly TcpListener _listener;
        private readonly Dictionary<string, X509Certificate2> _certificates = new Dictionary<string, X509Certificate2>();

        public AppStoreServer(string catalogueFolder, int port = 0)
        {
            _catalogue = Path.GetFullPath(catalogueFolder).TrimEnd(Path.DirectorySeparatorChar);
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
            {
                Stream stream = client.GetStream();
                var request = ReadRequest(stream);
                string host = null;
                if (request.Length == 3 && request[0] == "CONNECT")
                {
                    // The port is dropped, so a CONNECT to any port reaches the same files.
                    host = request[1].Split(':')[0];
                    Write(stream, Encoding.ASCII.GetBytes("HTTP/1.0 200 Connection established\r\n\r\n"));
                    var tls = new SslStream(stream);
                    tls.AuthenticateAsServer(CertificateFor(host));
                    stream = tls;
                    request = ReadRequest(stream);
                }

                // A GET not tunnelled through CONNECT gets 404, where a real proxy would forward
                // it; query strings are dropped before lookup.
                var file = host != null && request.Length == 3 && request[0] == "GET"
                    ? Path.Combine(_catalogue, host, Uri.UnescapeDataString(request[1].Split('?')[0]).TrimStart('/'))
                    : null;
                var found = file != null && File.Exists(file);
                var body = found ? File.ReadAllBytes(file) : Encoding.ASCII.GetBytes("Not found");
                Console.WriteLine($"{string.Join(" ", request)} {host} {(found ? 200 : 404)}");
                Write(stream, Encoding.ASCII.GetBytes(
                    (found ? "HTTP/1.0 200 OK" : "HTTP/1.0 404 Not Found")
                    + $"\r\nContent-Length: {body.Length}\r\nContent-Type: application/octet-stream\r\nConnection: close\r\n\r\n"));
                Write(stream, body);
                stream.Dispose();
            }
        }

        private static string[] ReadRequest(Stream stream)
        {
            var reader = new StreamReader(stream, Encoding.ASCII);
            var request = (reader.ReadLine() ?? "").Split(' ');
            while (!string.IsNullOrEmpty(reader.ReadLine()))
            {
                // headers are not needed
            }
            return request;
        }

        private static void Write(Stream stream, byte[] bytes)
        {
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// The host's certificate, made on first use.
        /// </summary>
        public X509Certificate2 CertificateFor(string host)
        {
            lock (_certificates)
            {
                if (!_certificates.TryGetValue(host, out var certificate))
                {
                    var file = Path.Combine(_catalogue + ".certificates", host);
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    if (!File.Exists(file + ".pfx"))
                    {
                        OpenSsl($"req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN={host} -addext subjectAltName=DNS:{host} -keyout \"{file}.key\" -out \"{file}.pem\"");
                        OpenSsl($"pkcs12 -export -in \"{file}.pem\" -inkey \"{file}.key\" -out \"{file}.pfx\" -passout pass: -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1");
                    }
                    _certificates[host] = certificate = new X509Certificate2(file + ".pfx", "");
                }
                return certificate;
            }
        }

        private static void OpenSsl(string arguments)
        {
            using (var openssl = Process.Start(new ProcessStartInfo("openssl", arguments) { UseShellExecute = false, RedirectStandardError = true }))
            {
                var error = openssl.StandardError.ReadToEnd();
                openssl.WaitForExit();
                if (openssl.ExitCode != 0)
                    throw new InvalidOperationException(error);
            }
        }

        public void Dispose()
        {
            _listener.Stop();
        }
    }
}
