/*
 * Shared test setup. It loads appsettings.json once, then on each Start parses seed.json, adds the
 * seller's access token to the marketplace token list, lets the test edit the seed and starts
 * StandIns on it with a new temp directory. Tests then read the kept state back through
 * Store.Data, and saved mail through Store.OutDir. Order builds an OrderModel for tests that call
 * the ERP layer directly. Parallel runs are turned off for the assembly because Start and Store
 * are static and shared by every test.
 */
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ConsoleAppWebHook.Models;
using Microsoft.Extensions.Configuration;
using Stubs;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ConsoleAppWebHook.Tests
{
    /// <summary>
    /// Starts the stand-ins in this process on the example seed (stubs/seed.json), changed as a
    /// test needs, and reads back what they kept. Tests run under stubs/run, as the README says.
    /// </summary>
    static class Hosts
    {
        public static readonly IConfiguration Configuration = new ConfigurationBuilder().AddJsonFile("appsettings.json").Build();
        public static string Connection => Setting("ConnectionString:WebAppDorretixContextConnection");
        /// <summary>
        /// Seller credentials used by every test; Start puts its AccessToken into the seed's
        /// marketplace accessTokens before anything runs.
        /// </summary>
        public static readonly Token Seller = new() { UserToken = "123456789", AccessToken = "APP_USR-test", Alias = "DORRETIX" };

        public static string Setting(string key) => Configuration[key]!;

        public static void Start(Action<JsonObject>? change = null)
        {
            // The seed is parsed fresh on every call, so one test's edits never carry into the
            // next.
            var seed = JsonNode.Parse(File.ReadAllText("seed.json"))!.AsObject();
            seed["marketplace"]!["accessTokens"]!.AsArray().Add(Seller.AccessToken);
            // The change callback runs after the token is added and before the start, so it sees
            // the full seed and can alter any part of it.
            change?.Invoke(seed);
            // Each start gets a new, uniquely named temp directory.
            StandIns.Start(seed, Directory.CreateTempSubdirectory("webhook-stubs-").FullName);
            // Guias is created relative to the working directory; SaleOrderTests deletes label
            // files from it before running the program.
            Directory.CreateDirectory("Guias");
        }

        /// <summary>
        /// Throws if the section or table is missing; it returns the live array, so a count taken
        /// earlier can be compared with one taken later.
        /// </summary>
        public static JsonArray Rows(string section, string table) => Store.Data[section]![table]!.AsArray();

        /// <summary>Subject and decoded body of each mail the stand-in received, in order.</summary>
        public static List<(string Subject, string Body)> Mails()
        {
            // With no mail folder, no mail was saved, and an empty list is returned instead of
            // throwing.
            var folder = Path.Combine(Store.OutDir, "mail");
            return !Directory.Exists(folder) ? [] : Directory.GetFiles(folder).Order().Select(file =>
            {
                // Splits at the first blank line: parts[0] is the header block and parts[1] is the
                // whole body.
                var parts = File.ReadAllText(file).Split("\r\n\r\n", 2);
                var subject = parts[0].Split("\r\n").First(line => line.StartsWith("Subject: "))["Subject: ".Length..];
                // Base64 bodies decode directly; otherwise quoted-printable is undone by dropping
                // the soft breaks "=\r\n" and turning each "=XX" into byte XX. For example,
                // "=C3=A9" gives bytes C3 A9, which UTF-8 then reads as é.
                var body = parts[0].Contains("Content-Transfer-Encoding: base64") ? Convert.FromBase64String(parts[1])
                    : Encoding.Latin1.GetBytes(Regex.Replace(parts[1].Replace("=\r\n", ""), "=([0-9A-F]{2})", hex => ((char)Convert.ToByte(hex.Groups[1].Value, 16)).ToString()));
                return (subject, Encoding.UTF8.GetString(body));
            }).ToList();
        }

        /// <summary>
        /// The pack id is used as the order number and as every line's PackId and NoOrden, and it
        /// names the label URL. Each tuple's Stock becomes QuantitySAP, and every line gets a price
        /// of 116.
        /// </summary>
        public static OrderModel Order(string pack, params (string Sku, long Cantidad, int Stock, string Centro)[] lines) => new()
        {
            NoOrden = pack,
            Fecha = new DateTime(2026, 12, 17),
            Logistica = "drop_off",
            GuiaPdf = "https://market.dorretix.com/Guias/" + pack + ".pdf",
            ItemsDetail = lines.Select(line => new Orden
            {
                PackId = pack, NoOrden = pack, Sku = line.Sku, Descripcion = "Pieza " + line.Sku, Cantidad = line.Cantidad,
                Price = 116, QuantitySAP = line.Stock, Centro = line.Centro,
            }).ToList(),
        };
    }
}
