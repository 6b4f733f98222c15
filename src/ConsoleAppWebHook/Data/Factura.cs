/*
 * Builds a tax receipt for one pack from its order lines, posts it to the invoicing API's receipts
 * endpoint and returns self_invoice_url from the reply. Each line's product key is looked up by
 * SKU before the request is built. All lines share the first line's PackId as the external id. Any
 * failure, including a non-success status, yields an empty string, which callers must treat as no
 * link.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using ConsoleAppWebHook.Models;
using RestSharp;

namespace ConsoleAppWebHook.Data
{
    internal class Factura
    {
        public Factura()
        {
        }

        public async Task<string> GetReciboInvoice(string urlSat, string user, string password, string tokenInv, List<Orden> ordr, string connectionString)
        {
            string selfInvUrl = string.Empty;

            try
            {
                Recibo rcb = new Recibo();
                rcb.PaymentForm = "06";
                rcb.ExternalId = ordr[0].PackId;

                ItemRecibo it = new ItemRecibo();

                List<ItemRecibo> listRcb = new List<ItemRecibo>();

                DorretixWSDL wsdlClaveSat = new DorretixWSDL();

                foreach (var item in ordr)
                {
                    // The product key is looked up once per line, so a three-line order makes
                    // three lookups before any receipt request is sent.
                    var claveSatRes = wsdlClaveSat.GetClaveSatNPC(urlSat, user, password, item.Sku.ToString());
                    // Cantidad is turned into text and parsed back as an int. A quantity above
                    // int.MaxValue would fail to parse and abort the whole receipt.
                    it.Quantity = int.Parse(item.Cantidad.ToString());

                    it.Product = new Product()
                    {
                        Description = item.Descripcion.ToString(),
                        Price = item.Price,
                        ProductKey = claveSatRes.Result,
                        UnitKey = "H87"
                    };
                    listRcb.Add(it);
                    // A new ItemRecibo is created after each Add so that every list entry is a
                    // separate object. Without this, every entry would hold the last line's
                    // values.
                    it = new ItemRecibo();
                }

                rcb.Items = listRcb;
                using RestClient client = new RestClient("https://www.facturapi.io/v2/receipts");
                var request = new RestRequest();

                request.AddHeader("accept", "application/json");
                request.AddHeader("content-type", "application/json");
                // The token is sent exactly as given, so tokenInv must already include any scheme
                // prefix the API expects.
                request.AddHeader("Authorization", tokenInv);
                string obj = JsonSerializer.Serialize(rcb);
                request.AddJsonBody(obj);
                var response = client.ExecutePost(request);

                if (response.IsSuccessStatusCode)
                {
                    // Only a success reply is parsed. If self_invoice_url is missing, the indexer
                    // yields null and ToString throws; that exception is caught and the result
                    // stays empty.
                    var jsonNode = JsonSerializer.Deserialize<JsonNode>(response.Content);
                    selfInvUrl = jsonNode["self_invoice_url"].ToString();                    
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            return selfInvUrl;
        }
    }

}
