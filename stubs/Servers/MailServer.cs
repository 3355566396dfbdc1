// Stand-in for the mail server (smtp.gmail.com:587) the game sends level mails through: a loopback SMTP
// server offering STARTTLS with a self-signed certificate, no authentication, storing each message as .eml.
using System;
using System.Buffers;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using SmtpServer;
using SmtpServer.Net;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace Servers
{
    public class MailServer : IDisposable
    {
        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        readonly Task running;

        public string Host => "127.0.0.1";
        public int Port { get; }
        public X509Certificate2 Certificate { get; }

        public MailServer(string storageDir)
        {
            Directory.CreateDirectory(storageDir);
            Certificate = MakeCertificate();

            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            var options = new SmtpServerOptionsBuilder()
                .ServerName("localhost")
                .Endpoint(e => e.Endpoint(new IPEndPoint(IPAddress.Loopback, Port)).IsSecure(false).Certificate(Certificate))
                .Build();

            var started = new TaskCompletionSource();
            var listeners = new EndpointListenerFactory();
            listeners.EndpointStarted += (s, e) => started.TrySetResult();
            var services = new SmtpServer.ComponentModel.ServiceProvider();
            services.Add(listeners);
            services.Add(new Store(storageDir));

            var server = new SmtpServer.SmtpServer(options, services);
            running = server.StartAsync(cancel.Token);
            Task.WaitAny(started.Task, running);
            if (running.IsFaulted)
                running.GetAwaiter().GetResult();
        }

        static X509Certificate2 MakeCertificate()
        {
            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var san = new SubjectAlternativeNameBuilder();
            san.AddDnsName("localhost");
            san.AddIpAddress(IPAddress.Loopback);
            request.CertificateExtensions.Add(san.Build());
            using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
        }

        class Store : MessageStore
        {
            readonly string dir;

            public Store(string dir)
            {
                this.dir = dir;
            }

            public override Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
            {
                // Messages are never delivered to their recipients: each one is only written to
                // disk and answered with OK, where a real relay would pass it on.
                File.WriteAllBytes(Path.Combine(dir, Guid.NewGuid().ToString("N") + ".eml"), buffer.ToArray());
                return Task.FromResult(SmtpResponse.Ok);
            }
        }

        public void Dispose()
        {
            cancel.Cancel();
            try { running.Wait(); } catch (AggregateException) { }
            cancel.Dispose();
        }
    }
}
