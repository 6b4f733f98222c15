/*
 * Stand-in for the mail server smtp.gmail.com:587: the SmtpServer package listening on 127.0.0.1
 * with STARTTLS under the stand-ins' certificate, keeping each message it receives as a readable
 * .eml file in the "mail" folder beside state.json.
 */
using System.Buffers;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using SmtpServer;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace Stubs
{
    public class Mail : MessageStore
    {
        public static void Start(X509Certificate2 certificate)
        {
            var options = new SmtpServerOptionsBuilder()
                .ServerName("smtp.gmail.com")
                .Endpoint(endpoint => endpoint.Endpoint(new IPEndPoint(IPAddress.Loopback, 587)).Certificate(certificate))
                .Build();
            var services = new SmtpServer.ComponentModel.ServiceProvider();
            services.Add(new Mail());
            _ = new SmtpServer.SmtpServer(options, services).StartAsync(CancellationToken.None);
        }

        public override Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
        {
            lock (Store.Gate)
            {
                var folder = Directory.CreateDirectory(Path.Combine(Store.OutDir, "mail"));
                var name = $"{folder.GetFiles("*.eml").Length + 1:D4}.eml";
                File.WriteAllBytes(Path.Combine(folder.FullName, name), buffer.ToArray());
            }
            return Task.FromResult(SmtpResponse.Ok);
        }
    }
}
