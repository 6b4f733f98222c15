/*
 * Tests the marketplace and invoicing calls one at a time against seeded data: the shipment lookup
 * and its label download, item brand and store, free-shipping list cost, the receipt that yields a
 * self-invoice link, and the buyer message that carries it. Each test first calls Hosts.Start,
 * sometimes editing the seed, and then checks either the returned values or the rows kept in
 * Store.Data.
 */
using System.Text.Json.Nodes;
using ConsoleAppWebHook.Data;
using Microsoft.Extensions.Configuration;
using Stubs;

namespace ConsoleAppWebHook.Tests
{
    public class MarketplaceTests
    {
        [Fact]
        public async Task FailedShipmentLookupGivesTwelvePlaceholders()
        {
            Hosts.Start();

            // A failed lookup still returns twelve entries, "custom" followed by eleven "-".
            var envio = await new SaleOrder().getOrderShipmentAsync("2999999", "2999999", Hosts.Seller.AccessToken, Hosts.Configuration);

            Assert.Equal(["custom", "-", "-", "-", "-", "-", "-", "-", "-", "-", "-", "-"], envio);
        }

        [Fact]
        public async Task LabelIsDownloadedOncePerPackAndFulfillmentHasNone()
        {
            // Shipment 4000002 is switched to fulfillment; order 2000003, looked up below, is
            // expected to get it.
            Hosts.Start(seed => seed["marketplace"]!["shipments"]!["4000002"]!["logistic_type"] = "fulfillment");
            // Labels go to a fresh temp folder through Guias:location. The trailing "/" is needed
            // because the paths here are built by plain concatenation.
            var guias = Directory.CreateTempSubdirectory("guias-").FullName + "/";
            var configuration = new ConfigurationBuilder().AddConfiguration(Hosts.Configuration)
                .AddInMemoryCollection(new Dictionary<string, string?> { ["Guias:location"] = guias }).Build();
            var sale = new SaleOrder();

            var first = await sale.getOrderShipmentAsync("2000001", "3000001", Hosts.Seller.AccessToken, configuration);
            // Label downloads served so far, used to prove that the second call for the same pack
            // fetches none.
            var served = Hosts.Rows("marketplace", "labels").Count;
            // A different order in the same pack 3000001, so the label saved by the first call
            // should be reused.
            var second = await sale.getOrderShipmentAsync("2000002", "3000001", Hosts.Seller.AccessToken, configuration);

            // The first eleven entries are the shipment fields, ending with the logistic type and
            // a label URL named after the pack.
            Assert.Equal(["me2", "ready_to_ship", "Ana Lopez", "Av. Reforma 123", "Juarez", "Cuauhtemoc", "06600", "Ciudad de Mexico", "Mexico",
                "drop_off", "https://market.dorretix.com/Guias/3000001.pdf"], first.Take(11));
            // Entry 11 is a timestamp; it is compared as an instant, so a different offset
            // spelling still matches.
            Assert.Equal(DateTimeOffset.Parse("2026-12-17T10:15:00-06:00"), DateTimeOffset.Parse(first[11]));
            // The saved file must start with a PDF header.
            Assert.StartsWith("%PDF-", File.ReadAllText(guias + "3000001.pdf"));
            Assert.Equal(first, second);
            Assert.Equal(served, Hosts.Rows("marketplace", "labels").Count);

            var fulfillment = await sale.getOrderShipmentAsync("2000003", "2000003", Hosts.Seller.AccessToken, configuration);
            // For fulfillment, entries 9 to 11 are the logistic type, "-" in place of a label URL
            // and an empty string, and no file is written.
            Assert.Equal(["fulfillment", "-", ""], fulfillment.Skip(9));
            Assert.False(File.Exists(guias + "2000003.pdf"));
        }

        [Fact]
        public void ItemDetailGivesBrandAndOfficialStoreOrEmpty()
        {
            // Item MLM100002 gets an empty attribute list, so it has no brand to read.
            Hosts.Start(seed => seed["marketplace"]!["items"]!["MLM100002"]!["attributes"] = new JsonArray());
            var sale = new SaleOrder();

            Assert.Equal(["Dorretix", "Dorretix Autopartes"], sale.GetItemDetail("MLM100001", Hosts.Seller));
            // Missing data gives two empty strings rather than an error.
            Assert.Equal(["", ""], sale.GetItemDetail("MLM100002", Hosts.Seller));
        }

        [Fact]
        public void FreeShippingListCostIsZeroWithoutLogisticsOrCoverage()
        {
            Hosts.Start();
            var sale = new SaleOrder();

            // With drop_off logistics, MLM100001 at 580 yields a cost of 110.
            Assert.Equal(110.0, sale.getCostoEnvioML("MLM100001", 580, "gold_special", "me2", "drop_off", Hosts.Seller));
            // "-" as the logistic type, the value a failed shipment lookup returns, yields 0.
            Assert.Equal(0, sale.getCostoEnvioML("MLM100001", 580, "gold_special", "me2", "-", Hosts.Seller));
            // MLM100002 yields 0 even with drop_off logistics.
            Assert.Equal(0, sale.getCostoEnvioML("MLM100002", 150.5, "gold_special", "me2", "drop_off", Hosts.Seller));
        }

        [Fact]
        public async Task ReceiptGivesItsSelfInvoiceLinkAndNoneWhenRefused()
        {
            Hosts.Start();
            var lines = Hosts.Order("3000001", ("BAL-100", 2, 10, "2000"), ("FIL-200", 1, 4, "2000")).ItemsDetail!;
            // A local function, so the same call can be repeated after a line's SKU is changed.
            Task<string> Receipt() => new Factura().GetReciboInvoice(Hosts.Setting("WSDL:Z92MarketProductos"), Hosts.Setting("WSDL:Creditentials:usuario"),
                Hosts.Setting("WSDL:Creditentials:pass"), Hosts.Setting("Invoice:Token"), lines, Hosts.Connection);

            var link = await Receipt();
            // Exactly one receipt is stored after the first call, and its self_invoice_url is the
            // value returned.
            var receipt = Assert.Single(Hosts.Rows("invoicing", "receipts"))!;
            Assert.Equal(receipt["self_invoice_url"]!.ToString(), link);
            Assert.Equal("3000001", receipt["external_id"]!.ToString());
            // Each SKU maps to a product key, kept in line order.
            Assert.Equal(["25174000", "40161500"], receipt["items"]!.AsArray().Select(item => item!["product"]!["product_key"]!.ToString()));

            // A SKU with no product key makes the call return an empty string, and no second
            // receipt is stored.
            lines[1].Sku = "SIN-CLAVE";
            Assert.Equal("", await Receipt());
            Assert.Single(Hosts.Rows("invoicing", "receipts"));
        }

        [Fact]
        public void BuyerMessageCarriesTheSelfInvoiceLink()
        {
            Hosts.Start();

            // The message is stored under pack 3000001 in the marketplace messages.
            new CustomerMessage().sendMessageCustomer("3000001", "https://www.facturapi.io/receipts/r1/self-invoice", Hosts.Seller);

            var message = Assert.Single(Store.Data["marketplace"]!["messages"]!["3000001"]!.AsArray())!;
            Assert.Equal("SEND_INVOICE_LINK", message["option_id"]!.ToString());
            // The link must be the tail of the text, right after ": ".
            Assert.EndsWith(": https://www.facturapi.io/receipts/r1/self-invoice", message["text"]!.ToString());
        }
    }
}
