/*
 * Tests the order flow end to end, either by running the program's entry point over pending
 * webhook notifications or by calling SaleOrder.AddSaleOrderML and DorretixWSDL.CrearPedidoSAP
 * directly on chosen orders. Each test starts from the seed through Hosts.Start, then checks ERP
 * orders, stored sale orders and lines, receipts, buyer messages, mails and the webhook Processed
 * flags. The cases show that a pack is stored once, that an order with too little stock is stored
 * with SapNumber "0" and mailed instead of entered, and that a notification which fails stays
 * pending while later ones still run.
 */
using System.Text.Json.Nodes;
using ConsoleAppWebHook.Data;
using Microsoft.Extensions.Configuration;
using Stubs;

namespace ConsoleAppWebHook.Tests
{
    public class SaleOrderTests
    {
        /// <summary>
        /// Invokes the entry point by reflection with an empty args array, so the run reads its
        /// notifications and settings just as a normal start does.
        /// </summary>
        static void Run() => typeof(Program).Assembly.EntryPoint!.Invoke(null, [Array.Empty<string>()]);

        /// <summary>
        /// Calls ERP order creation with the endpoints and credentials from appsettings.json,
        /// bypassing the webhook and marketplace lookups.
        /// </summary>
        static void CrearPedido(Models.OrderModel order) => new DorretixWSDL().CrearPedidoSAP(Hosts.Setting("WSDL:Z91CiosadigCrearPedido"),
            Hosts.Setting("WSDL:Creditentials:usuario"), Hosts.Setting("WSDL:Creditentials:pass"), order, Hosts.Connection, Hosts.Seller,
            Hosts.Setting("WSDL:Z92MarketProductos"), Hosts.Setting("Invoice:Token"));

        /// <summary>
        /// Throws if the node is null or lacks the field.
        /// </summary>
        static string Text(JsonNode? node, string name) => node![name]!.ToString();

        [Fact]
        public void RunEntersThePackHoldsTheShortOrderAndChangesNothingTheSecondTime()
        {
            Hosts.Start();
            // Removes labels left by earlier tests, so none is reused.
            File.Delete("Guias/3000001.pdf");
            File.Delete("Guias/2000003.pdf");

            Run();

            // Only pack 3000001 reaches the ERP; order 2000003 is held.
            var pedido = Assert.Single(Hosts.Rows("erp", "orders"));
            Assert.Equal(["3000001", "0002003325"], new[] { Text(pedido, "OrdenComp"), Text(pedido, "IdDom") });
            Assert.Equal(["BAL-100", "FIL-200"], pedido!["Items"]!.AsArray().Select(item => Text(item, "NumeroParte")));
            var link = Text(Assert.Single(Hosts.Rows("invoicing", "receipts")), "self_invoice_url");
            var orders = Hosts.Rows("database", "saleOrders");
            // The entered pack stores ERP number 150000001, its label URL and the receipt's
            // self-invoice link.
            Assert.Equal(["3000001", "150000001", "https://market.dorretix.com/Guias/3000001.pdf", link],
                new[] { "MkpNumber", "SapNumber", "GuiaPdf", "SelfInvUrl" }.Select(column => Text(orders[0], column)));
            // The held order is stored with SapNumber "0".
            Assert.Equal(["2000003", "0"], new[] { Text(orders[1], "MkpNumber"), Text(orders[1], "SapNumber") });
            // Lines are stored per marketplace order, so orders 2000001 and 2000002 of pack
            // 3000001 each get their own line.
            Assert.Equal(["2000001", "2000002", "2000003"], Hosts.Rows("database", "saleOrderLines").Select(line => Text(line, "MkpNumber")));
            Assert.EndsWith(link, Text(Store.Data["marketplace"]!["messages"]!["3000001"]![0], "text"));
            var mails = Hosts.Mails();
            // One mail announces the new order and one lists the short SKU, AMO-300.
            Assert.Equal(["Nueva Orden de Venta Meli", "Problema al Inyectar Orden"], mails.Select(mail => mail.Subject));
            Assert.Contains("<li>SKU: AMO-300</li>", mails[1].Body);
            // Every notification is marked processed, whether its order was entered or held.
            Assert.All(Hosts.Rows("database", "webhooks"), hook => Assert.True(hook!["Processed"]!.GetValue<bool>()));

            // Snapshot of all kept state; with nothing left pending, a second run must leave it
            // and the mail count unchanged.
            var after = Store.Data.ToJsonString();
            Run();
            Assert.Equal(after, Store.Data.ToJsonString());
            Assert.Equal(2, Hosts.Mails().Count);
        }

        [Fact]
        public void StoredPackIsSkipped()
        {
            // A saleOrders row for pack 3000001 already exists before processing.
            Hosts.Start(seed => seed["database"]!["saleOrders"]!.AsArray().Add(new JsonObject { ["MkpNumber"] = "3000001", ["SapNumber"] = "0" }));

            // [..1] processes only the first notification, order 2000001 of pack 3000001.
            new SaleOrder().AddSaleOrderML(new Datos().GetSOWebhook(Hosts.Connection)[..1], Hosts.Connection, Hosts.Configuration, []);

            Assert.Empty(Hosts.Rows("erp", "orders"));
            Assert.Single(Hosts.Rows("database", "saleOrders"));
            // Nothing is written for a pack that is already stored, not even its lines.
            Assert.Empty(Hosts.Rows("database", "saleOrderLines"));
        }

        [Fact]
        public void FailingNotificationStaysPendingAndOrdersWithMissingFieldsGoOn()
        {
            Hosts.Start(seed =>
            {
                // A notification for order 2999999, whose lookup fails, is placed first so the
                // test can show that the rest still run after it.
                seed["database"]!["webhooks"]!.AsArray().Insert(0, new JsonObject { ["SaleOrder"] = "orders/2999999", ["Seller"] = "123456789", ["Processed"] = false });
                // Order 2000003 loses its shipping id, shipment 4000001 its neighborhood and brand
                // 5501 its name.
                seed["marketplace"]!["orders"]!["2000003"]!["shipping"]!["id"] = null;
                seed["marketplace"]!["shipments"]!["4000001"]!["receiver_address"]!.AsObject().Remove("neighborhood");
                seed["marketplace"]!["brands"]!["5501"]!.AsObject().Remove("name");
            });

            // Returns false because one notification failed.
            Assert.False(new SaleOrder().AddSaleOrderML(new Datos().GetSOWebhook(Hosts.Connection), Hosts.Connection, Hosts.Configuration, []));

            var orders = Hosts.Rows("database", "saleOrders");
            Assert.Equal(["3000001", "2000003"], orders.Select(order => Text(order, "MkpNumber")));
            // The removed neighborhood is stored as "-" in Colonia.
            Assert.Equal("-", Text(orders[0], "Colonia"));
            // A missing shipping id is stored as null.
            Assert.Null(orders[1]!["ShippingId"]);
            // With the brand name gone, OfficialStore is empty on every line.
            Assert.All(Hosts.Rows("database", "saleOrderLines"), line => Assert.Equal("", Text(line, "OfficialStore")));
            // Only the failed notification stays pending.
            Assert.Equal(["orders/2999999"], new Datos().GetSOWebhook(Hosts.Connection).Select(hook => hook.saleOrderML));
        }

        [Fact]
        public void OrderTheErpRefusesIsNotStoredAndStaysPending()
        {
            Hosts.Start();
            var configuration = new ConfigurationBuilder().AddConfiguration(Hosts.Configuration).AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["WSDL:Z91CiosadigCrearPedido"] = "https://api.mercadolibre.com/sap/bc/srt/rfc/sap/z91ciosadigcrearpedido",  // answers 404
            }).Build();

            // When order creation fails at the ERP, nothing after it runs: no stored order, no
            // receipt and no mail.
            Assert.False(new SaleOrder().AddSaleOrderML(new Datos().GetSOWebhook(Hosts.Connection)[..1], Hosts.Connection, configuration, []));

            Assert.Empty(Hosts.Rows("database", "saleOrders"));
            Assert.Empty(Hosts.Rows("invoicing", "receipts"));
            Assert.Empty(Hosts.Mails());
            // Both notifications stay pending, including 2000003, which was outside the processed
            // slice.
            Assert.Equal(["orders/2000001", "orders/2000003"], new Datos().GetSOWebhook(Hosts.Connection).Select(hook => hook.saleOrderML));
        }

        [Fact]
        public async Task StockComesFromTheFirstCentroThatHasIt()
        {
            // Adds 7 of FIL-200 in centro 2230, but centro 2000 comes first in the list passed
            // below.
            Hosts.Start(seed => seed["erp"]!["stock"]!.AsArray().Add(new JsonObject { ["Material"] = "FIL-200", ["Almacen"] = "0001", ["Centro"] = "2230", ["Cantidad"] = "7" }));
            var wsdl = new DorretixWSDL();
            Task<Models.Stock> Stock(string material) => wsdl.GetStockAlmacen(Hosts.Setting("WSDL:Z92MarketExistencias"), Hosts.Setting("WSDL:Creditentials:usuario"),
                Hosts.Setting("WSDL:Creditentials:pass"), material, "0001", ["2000", "2230"]);

            var first = await Stock("FIL-200");
            var second = await Stock("AMO-300");
            var none = await Stock("SIN-STOCK");

            // FIL-200 has 4 in 2000, so 2000 wins even though 2230 has more. AMO-300 has none in
            // 2000 and 1 in 2230. SIN-STOCK gives 0 and a null centro.
            Assert.Equal((4.0, "2000"), (first.StockValue, first.Centro));
            Assert.Equal((1.0, "2230"), (second.StockValue, second.Centro));
            Assert.Equal((0.0, null), (none.StockValue, none.Centro));
        }

        [Fact]
        public void FulfillmentOrderIsCheckedAtCentro2285WithItsOwnCustomerIds()
        {
            Hosts.Start(seed =>
            {
                // Shipment 4000002 becomes fulfillment, and AMO-300 gets 5 in centro 2285.
                seed["marketplace"]!["shipments"]!["4000002"]!["logistic_type"] = "fulfillment";
                seed["erp"]!["stock"]!.AsArray().Add(new JsonObject { ["Material"] = "AMO-300", ["Almacen"] = "0001", ["Centro"] = "2285", ["Cantidad"] = "5" });
            });

            // [1..] skips the first notification and leaves order 2000003.
            new SaleOrder().AddSaleOrderML(new Datos().GetSOWebhook(Hosts.Connection)[1..], Hosts.Connection, Hosts.Configuration, []);

            var pedido = Assert.Single(Hosts.Rows("erp", "orders"));
            // The fulfillment order is entered with its own customer key and address id, and "-"
            // as the label.
            Assert.Equal(["0040000245", "0002003627", "-"], new[] { Text(pedido, "CveCliente"), Text(pedido, "IdDom"), Text(pedido, "Guia") });
        }

        [Fact]
        public void LinesInTwoCentrosAreHeldWithAnEmptySkuList()
        {
            Hosts.Start();

            // Two lines in different centros, each with enough stock.
            CrearPedido(Hosts.Order("3000001", ("BAL-100", 1, 10, "2000"), ("FIL-200", 1, 7, "2230")));

            Assert.Empty(Hosts.Rows("erp", "orders"));
            // The order is held: no ERP order, stored with SapNumber "0", and the mail lists no
            // SKU because none is short.
            Assert.Equal("0", Text(Assert.Single(Hosts.Rows("database", "saleOrders")), "SapNumber"));
            var mail = Assert.Single(Hosts.Mails());
            Assert.Equal("Problema al Inyectar Orden", mail.Subject);
            Assert.DoesNotContain("<li>", mail.Body);
        }

        [Fact]
        public void OrderAlreadyHoldingAnErpNumberIsNotEnteredOrHeldAgain()
        {
            Hosts.Start();
            var covered = Hosts.Order("3000001", ("BAL-100", 2, 10, "2000"));
            var shortOrder = Hosts.Order("2000003", ("AMO-300", 2, 1, "2230"));
            // Both orders already carry an ERP number in the database.
            new Datos().AddSaleOrder(Hosts.Connection, covered, "150000001");
            new Datos().AddSaleOrder(Hosts.Connection, shortOrder, "150000002");

            CrearPedido(covered);
            CrearPedido(shortOrder);

            // Neither order is entered, stored again, invoiced or mailed, not even the one that is
            // short of stock.
            Assert.Empty(Hosts.Rows("erp", "orders"));
            Assert.Equal(2, Hosts.Rows("database", "saleOrders").Count);
            Assert.Empty(Hosts.Rows("invoicing", "receipts"));
            Assert.Empty(Hosts.Mails());
        }
    }
}
