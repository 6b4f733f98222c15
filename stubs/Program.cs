/*
 * Starts the stand-ins for the hosts the program needs and this machine lacks, all on 127.0.0.1:
 * SQL Server (TDS, port 1433), the marketplace and invoicing APIs (HTTPS, port 443), the ERP's
 * SOAP services (HTTP, port 8000) and the mail server (SMTP with STARTTLS, port 587), over data
 * from a JSON seed. Start it through stubs/run, which makes the names resolve here and the
 * certificate trusted: stubs/run dotnet run --project stubs -- SEED.json [OUTPUT-FOLDER]
 */
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Stubs
{
    public static class StandIns
    {
        static WebApplication? web;

        /// <summary>
        /// Loads the seed (a test may call this again with other rows) and starts the servers
        /// once per process.
        /// </summary>
        public static void Start(JsonObject seed, string outDir)
        {
            Store.Load(seed, outDir);
            if (web != null)
                return;

            var certDir = Environment.GetEnvironmentVariable("STUBS_CERT_DIR")
                ?? throw new InvalidOperationException("STUBS_CERT_DIR is not set: start through stubs/run");
            var certificate = X509Certificate2.CreateFromPemFile(Path.Combine(certDir, "server.pem"), Path.Combine(certDir, "server.key"));

            new TdsServer(Database.Call).Start(1433);

            var builder = WebApplication.CreateBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(kestrel =>
            {
                kestrel.Listen(IPAddress.Loopback, 443, listen => listen.UseHttps(certificate));
                kestrel.Listen(IPAddress.Loopback, 8000);
            });
            web = builder.Build();
            Marketplace.Map(web);
            web.MapPost("/{**path}", Erp.Handle).RequireHost("*:8000");
            web.StartAsync().Wait();

            Mail.Start(certificate);
        }

        static void Main(string[] args)
        {
            var outDir = args.Length > 1 ? args[1] : Path.Combine("stubs", "out");
            Start(JsonNode.Parse(File.ReadAllText(args[0]))!.AsObject(), outDir);
            Console.WriteLine($"Stand-ins ready on 127.0.0.1 (1433, 443, 8000, 587); tables in {Path.Combine(outDir, "state.json")}, mail in {Path.Combine(outDir, "mail")}.");
            web!.WaitForShutdown();
        }
    }
}
