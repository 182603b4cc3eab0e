// Stand-in for the HTTP server library the web server is built on: HttpListener on Linux cannot
// terminate TLS, so HTTPS is accepted here with a self-signed certificate and each decrypted
// connection is relayed to the HTTP listener.
using System;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace ObdeNix.WebServer.Core
{
    internal static class TlsRelay
    {
        public static void Start(int httpsPort, int httpPort)
        {
            X509Certificate2 certificate = CreateCertificate();
            var listener = new TcpListener(IPAddress.Any, httpsPort);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    Task.Run(() => Relay(client, certificate, httpPort));
                }
            }) { IsBackground = true, Name = "https-relay" }.Start();
        }

        private static async Task Relay(TcpClient client, X509Certificate2 certificate, int httpPort)
        {
            try
            {
                using (client)
                using (var tls = new SslStream(client.GetStream()))
                using (var upstream = new TcpClient())
                {
                    await tls.AuthenticateAsServerAsync(certificate);
                    await upstream.ConnectAsync(IPAddress.Loopback, httpPort);
                    NetworkStream http = upstream.GetStream();
                    await Task.WhenAny(tls.CopyToAsync(http), http.CopyToAsync(tls));
                }
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is SocketException || ex is ObjectDisposedException)
            {
                // The client went away or refused the certificate.
            }
        }

        private static X509Certificate2 CreateCertificate()
        {
            using (RSA key = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var names = new SubjectAlternativeNameBuilder();
                names.AddDnsName("localhost");
                names.AddIpAddress(IPAddress.Loopback);
                request.CertificateExtensions.Add(names.Build());
                return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
            }
        }
    }
}
