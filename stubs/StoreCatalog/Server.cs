// Stand-in catalog servers' front: a local HTTP proxy. Plain requests name the catalog's
// host in their target; CONNECT tunnels are answered with TLS from the stand-in's own CA,
// whose certificate it writes out for the app to trust (SSL_CERT_FILE). Requests to the
// proxy's own address get the catalog's feeds and media.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace StoreCatalog
{
    public class Server : IDisposable
    {
        private readonly TcpListener listener;
        private readonly X509Certificate2 authority;
        private readonly Dictionary<string, X509Certificate2> certificates = new Dictionary<string, X509Certificate2>();
        private readonly Catalog catalog;

        public Server(string catalogFile, int port, string certificateFile)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Uri = new Uri("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/");
            catalog = new Catalog(catalogFile, Uri.ToString());

            using (var key = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=Selrolia StoreCatalog CA", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
                request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
                request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
                authority = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            }
            CertificateFile = certificateFile;
            File.WriteAllText(certificateFile, authority.ExportCertificatePem());
            Task.Run(Accept);
        }

        /// <summary>The proxy's address, for HTTP_PROXY and HTTPS_PROXY.</summary>
        public Uri Uri { get; private set; }

        /// <summary>The stand-in's CA certificate (PEM), for SSL_CERT_FILE.</summary>
        public string CertificateFile { get; private set; }

        private async Task Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => Serve(client));
            }
        }

        private async Task Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    Stream stream = client.GetStream();
                    var request = ReadHead(stream);
                    if (request == null)
                        return;
                    var target = request[0].Split(' ')[1];
                    if (request[0].StartsWith("CONNECT ", StringComparison.Ordinal))
                    {
                        var host = target.Split(':')[0];
                        var ok = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n");
                        stream.Write(ok, 0, ok.Length);
                        var tls = new SslStream(stream);
                        await tls.AuthenticateAsServerAsync(Certificate(host));
                        stream = tls;
                        request = ReadHead(stream);
                        if (request == null)
                            return;
                        target = "https://" + host + request[0].Split(' ')[1];
                    }
                    else if (target.StartsWith("/", StringComparison.Ordinal))
                    {
                        target = Uri.ToString().TrimEnd('/') + target;
                    }
                    // The method is never looked at and any request body is left unread, so a POST
                    // gets the same answer as a GET, and each connection carries just one request;
                    // a real HTTP/1.1 server reads bodies and can keep a connection open for
                    // further requests.
                    Write(stream, Answer(new Uri(target)));
                }
                catch (Exception ex) when (ex is IOException || ex is System.Security.Authentication.AuthenticationException || ex is SocketException)
                {
                }
            }
        }

        private Response Answer(Uri target)
        {
            var query = target.Query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(pair => pair.Split(new[] { '=' }, 2))
                .GroupBy(pair => Uri.UnescapeDataString(pair[0]))
                .ToDictionary(g => g.Key, g => g.First().Length > 1 ? Uri.UnescapeDataString(g.First()[1].Replace('+', ' ')) : string.Empty);
            var own = target.IsLoopback;
            return catalog.Answer(own ? null : target.Host, target.AbsolutePath, query);
        }

        /// <summary>Reads a request's line and headers, up to the empty line.</summary>
        private static List<string> ReadHead(Stream stream)
        {
            var lines = new List<string>();
            var line = new StringBuilder();
            while (true)
            {
                var b = stream.ReadByte();
                if (b < 0)
                    return null;
                if (b == '\n')
                {
                    var text = line.ToString().TrimEnd('\r');
                    if (text.Length == 0)
                        return lines;
                    lines.Add(text);
                    line.Clear();
                }
                else
                {
                    line.Append((char)b);
                }
            }
        }

        private static void Write(Stream stream, Response response)
        {
            // Every status other than 200 gets the reason phrase Not Found, so a 500 would go out
            // as "500 Not Found", whereas HTTP servers normally send the phrase that matches the
            // code.
            var head = "HTTP/1.1 " + response.Status + " " + (response.Status == 200 ? "OK" : "Not Found") + "\r\n"
                + "Content-Type: " + response.ContentType + "\r\n"
                + "Content-Length: " + response.Body.Length + "\r\n"
                + "Connection: close\r\n\r\n";
            var bytes = Encoding.ASCII.GetBytes(head);
            stream.Write(bytes, 0, bytes.Length);
            stream.Write(response.Body, 0, response.Body.Length);
            stream.Flush();
        }

        /// <summary>A server certificate for the host, issued by the stand-in's CA.</summary>
        private X509Certificate2 Certificate(string host)
        {
            lock (certificates)
            {
                X509Certificate2 certificate;
                if (certificates.TryGetValue(host, out certificate))
                    return certificate;
                using (var key = RSA.Create(2048))
                {
                    var request = new CertificateRequest("CN=" + host, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
                    request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false));
                    request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
                    var names = new SubjectAlternativeNameBuilder();
                    names.AddDnsName(host);
                    request.CertificateExtensions.Add(names.Build());
                    request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(authority, false, false));
                    var serial = BitConverter.GetBytes(DateTime.UtcNow.Ticks);
                    using (var issued = request.Create(authority, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(300), serial))
                    using (var withKey = issued.CopyWithPrivateKey(key))
                        certificate = X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pfx), null);
                }
                certificates[host] = certificate;
                return certificate;
            }
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
