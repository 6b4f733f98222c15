using System.Text.Json;
using ConsoleAppWebHook.Data;
using ConsoleAppWebHook.Models;
using Stubs;

namespace ConsoleAppWebHook.Tests
{
    public class DatosTests
    {
        [Fact]
        public void PendingNotificationIsReadUntilMarkedProcessed()
        {
            Hosts.Start();
            var datos = new Datos();

            var pending = datos.GetSOWebhook(Hosts.Connection);
            Assert.Equal(["orders/2000001", "orders/2000003"], pending.Select(hook => hook.saleOrderML));
            Assert.All(pending, hook => Assert.Equal("123456789", hook.sellerML));

            // Marking one notification processed must drop only that one from the next read.
            datos.UpdWebHookStatus(Hosts.Connection, "orders/2000001");
            Assert.Equal(["orders/2000003"], datos.GetSOWebhook(Hosts.Connection).Select(hook => hook.saleOrderML));
        }

        [Fact]
        public void StaleTokenIsRefreshedAndOneStoredNowIsKept()
        {
            Hosts.Start();
            var tokens = new MLTokenData();
            // The test relies on this row being the live stored node, so that writing TokenTime
            // below changes what the next GetMLToken reads.
            var stored = Hosts.Rows("database", "tokens")[0]!;

            var refreshed = tokens.GetMLToken(Hosts.Connection, "123456789");
            Assert.NotEqual("APP_USR-expired", refreshed.AccessToken);
            Assert.Contains(refreshed.AccessToken, Hosts.Rows("marketplace", "accessTokens").Select(token => token!.ToString()));
            Assert.Equal("DORRETIX", refreshed.Alias);
            // A second call straight after a refresh must return the same token, since the stored
            // one is now fresh.
            Assert.Equal(refreshed.AccessToken, tokens.GetMLToken(Hosts.Connection, "123456789").AccessToken);

            // Six hours later the refresh token that came with the last refresh is the one used.
            stored["TokenTime"] = "2026-01-05T08:00:00";
            var again = tokens.GetMLToken(Hosts.Connection, "123456789");
            Assert.NotEqual(refreshed.AccessToken, again.AccessToken);
            // Round-trips the token through JsonSerializer to check that AccessToken survives
            // serialization.
            Assert.Equal(again.AccessToken, JsonSerializer.Deserialize<Token>(JsonSerializer.Serialize(again))!.AccessToken);

            stored["TokenTime"] = "2026-01-05T08:00:00";
            // With no refresh tokens left the refresh cannot succeed, so GetMLToken is expected to
            // throw, and the stored access token must stay as it was.
            Store.Data["marketplace"]!["refreshTokens"]!.AsObject().Clear();
            Assert.Throws<InvalidOperationException>(() => tokens.GetMLToken(Hosts.Connection, "123456789"));
            Assert.Equal(again.AccessToken, stored["AccessToken"]!.ToString());

            tokens.SaveToken(Hosts.Connection, "APP_USR-fresh", "TG-refresh-123456789", "123456789");
            var kept = tokens.GetMLToken(Hosts.Connection, "123456789");
            Assert.Equal("APP_USR-fresh", kept.AccessToken);
            // SaveToken stamps the token with the current time, so it counts as fresh and is
            // returned without a refresh.
            Assert.True(DateTime.Now - kept.TokenTime < TimeSpan.FromMinutes(1));
        }

        [Fact]
        public void StoredOrderIsFoundByPackAndErpNumberAndTakesItsSelfInvoiceLink()
        {
            Hosts.Start();
            var datos = new Datos();
            Assert.Equal("", datos.GetPackId(Hosts.Connection, "3000009"));

            Assert.True(datos.AddSaleOrder(Hosts.Connection, Hosts.Order("3000009", ("BAL-100", 2, 10, "2000"), ("FIL-200", 1, 4, "2000")), "150000077"));
            // An ERP number of "0" is stored, yet GetExistSAPNumber below reports it as absent.
            Assert.True(datos.AddSaleOrder(Hosts.Connection, Hosts.Order("3000010", ("AMO-300", 2, 1, "2230")), "0"));
            Assert.True(datos.UpdateSelInvLink(Hosts.Connection, "3000009", "https://www.facturapi.io/receipts/r1/self-invoice"));
            var withoutLines = Hosts.Order("3000011");
            withoutLines.ItemsDetail = null!;
            // An order without lines is refused, and GetPackId then finds nothing for it.
            Assert.False(datos.AddSaleOrder(Hosts.Connection, withoutLines, "150000078"));

            Assert.Equal("", datos.GetPackId(Hosts.Connection, "3000011"));

            Assert.Equal("3000009", datos.GetPackId(Hosts.Connection, "3000009"));
            Assert.True(datos.GetExistSAPNumber(Hosts.Connection, "3000009"));
            Assert.False(datos.GetExistSAPNumber(Hosts.Connection, "3000010"));
            var stored = Hosts.Rows("database", "saleOrders")[0]!;
            Assert.Equal("150000077", stored["SapNumber"]!.ToString());
            Assert.Equal("https://www.facturapi.io/receipts/r1/self-invoice", stored["SelfInvUrl"]!.ToString());
            // Lines of both stored orders appear in insertion order; the refused order added none.
            Assert.Equal(["BAL-100", "FIL-200", "AMO-300"], Hosts.Rows("database", "saleOrderLines").Select(line => line!["PartNumber"]!.ToString()));
        }
    }
}
