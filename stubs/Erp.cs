/*
 * Stand-in for the ERP's SOAP services at the program's WSDL:* URLs, served over plain HTTP by
 * StandIns and dispatched on the operation in the envelope's body: Z92MarketExistencias (stock by
 * material, store and centro), Z92MarketProductos (CodigoSat of a material) and
 * Z91CiosadigCrearPedido (keeps the order and answers a new EvPedido). Data and credentials come
 * from Store's "erp" section; reply fields are unqualified elements.
 */
using System.Text;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Stubs
{
    /// <summary>
    /// Handle reads the request body and hands it to Answer, which, holding Store.Gate, checks the
    /// Authorization header against Basic credentials from the erp section (a mismatch sets 401 and
    /// no body is written), takes the Body's first child as the operation and wraps the reply in
    /// its name plus "Response"; an unknown or absent operation gets status 500 and a bare Fault.
    /// Order numbers are firstPedido plus the orders already kept: 1000000001 for the first when
    /// unset.
    /// </summary>
    public static class Erp
    {
        static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        static readonly XNamespace Functions = "urn:sap-com:document:sap:soap:functions:mc-style";

        public static async Task Handle(HttpContext context)
        {
            var body = await new StreamReader(context.Request.Body).ReadToEndAsync();
            string? reply = Answer(context, body);
            if (reply != null)
            {
                context.Response.ContentType = "text/xml; charset=utf-8";
                await context.Response.WriteAsync(reply);
            }
        }

        static string? Answer(HttpContext context, string body)
        {
            lock (Store.Gate)
            {
                var erp = Store.Section("erp");
                var expected = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(erp["user"] + ":" + erp["password"]));
                if (context.Request.Headers.Authorization.ToString() != expected)
                {
                    context.Response.StatusCode = 401;
                    return null;
                }

                var operation = XDocument.Parse(body).Root?.Element(Soap + "Body")?.Elements().FirstOrDefault();
                object[] content;
                switch (operation?.Name.LocalName)
                {
                    case "Z92MarketExistencias":
                        var material = Value(operation, "ItMaterial", "Matnr");
                        var store = Value(operation, "IrLgort", "Low");
                        var centro = Value(operation, "IrWerks", "Low");
                        content = [new XElement("EtExistencias", Store.Table(erp, "stock").OfType<JsonObject>()
                            .Where(s => Store.Text(s["Material"]) == material && Store.Text(s["Almacen"]) == store && Store.Text(s["Centro"]) == centro)
                            .Select(s => new XElement("item", new XElement("Material", material), new XElement("Centro", centro),
                                new XElement("Almacen", store), new XElement("Cantidad", Store.Text(s["Cantidad"])))))];
                        break;
                    case "Z92MarketProductos":
                        var product = Value(operation, "IrMatnr", "Low");
                        var codigo = Store.Child(erp, "products")[product ?? ""];
                        content = [new XElement("EtProductos", codigo == null ? null
                            : new XElement("item", new XElement("Matnr", product), new XElement("CodigoSat", codigo.ToString())))];
                        break;
                    case "Z91CiosadigCrearPedido":
                        var orders = Store.Table(erp, "orders");
                        var number = (long.Parse(erp["firstPedido"]?.ToString() ?? "1000000001") + orders.Count).ToString();
                        var order = new JsonObject { ["EvPedido"] = number };
                        foreach (var field in operation.Element("IsCabecera")?.Elements() ?? [])
                            order[field.Name.LocalName] = field.Value;
                        order["Items"] = new JsonArray(operation.Element("ItPosiciones")?.Elements("item").Select(item => (JsonNode)new JsonObject
                        {
                            ["NumeroParte"] = item.Element("NumeroParte")?.Value,
                            ["Cantidad"] = item.Element("Cantidad")?.Value,
                            ["PrecioUnitario"] = item.Element("PrecioUnitario")?.Value,
                        }).ToArray() ?? []);
                        orders.Add(order);
                        Store.Save();
                        content = [new XElement("EvPedido", number)];
                        break;
                    default:
                        context.Response.StatusCode = 500;
                        content = [new XElement(Soap + "Fault", new XElement("faultcode", "soap-env:Client"),
                            new XElement("faultstring", "Unknown operation " + operation?.Name.LocalName))];
                        break;
                }

                return new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap-env", Soap),
                    new XElement(Soap + "Body", context.Response.StatusCode == 500 ? content
                        : new XElement(Functions + (operation!.Name.LocalName + "Response"), new XAttribute(XNamespace.Xmlns + "n0", Functions), content))).ToString(SaveOptions.DisableFormatting);
            }
        }

        static string? Value(XElement operation, string table, string field) =>
            operation.Element(table)?.Element("item")?.Element(field)?.Value;
    }
}
