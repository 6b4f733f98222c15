/*
 * Stand-in for the marketplace's REST API (api.mercadolibre.com) and the invoicing API
 * (www.facturapi.io), served over HTTPS by StandIns. Answers come from Store's "marketplace" and
 * "invoicing" sections: orders, packs, shipments (with their costs), items, brands, the OAuth
 * refresh_token grant (each refresh token is good for one refresh and is replaced by a new one),
 * buyer messages kept per pack, shipping labels made as small PDFs, and
 * receipts kept with a self-invoice link of their own.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;

namespace Stubs
{
    public static class Marketplace
    {
        const string Host = "api.mercadolibre.com";

        public static void Map(WebApplication app)
        {
            Route(app, "POST", "/oauth/token", false, (context, market, body) =>
            {
                var form = QueryHelpers.ParseQuery(body);
                var refresh = form["refresh_token"].ToString();
                // Only grant_type and refresh_token are checked here. The client_id and
                // client_secret that the marketplace's token endpoint requires for a refresh are
                // never read.
                if (form["grant_type"] != "refresh_token" || Store.Child(market, "refreshTokens")[refresh] is not JsonNode user)
                    return Results.Json(new { message = "invalid_grant", error = "invalid_grant", status = 400 }, statusCode: 400);
                var access = "APP_USR-" + Guid.NewGuid().ToString("N");
                var next = "TG-" + Guid.NewGuid().ToString("N");
                Store.Table(market, "accessTokens").Add(access);
                Store.Child(market, "refreshTokens").Remove(refresh);
                Store.Child(market, "refreshTokens")[next] = user.ToString();
                Store.Save();
                return Results.Json(new { access_token = access, token_type = "Bearer", expires_in = 21600, scope = "offline_access read write", user_id = long.Parse(user.ToString()), refresh_token = next });
            });
            Route(app, "GET", "/orders/{id}", true, (context, market, body) => Found(market, "orders", Id(context)));
            Route(app, "GET", "/orders/{id}/shipments", true, (context, market, body) =>
                Store.Child(market, "orders")[Id(context)] is JsonNode order ? Found(market, "shipments", order["shipping"]?["id"]?.ToString()) : NotFound("order"));
            Route(app, "GET", "/packs/{id}", true, (context, market, body) => Found(market, "packs", Id(context)));
            Route(app, "GET", "/shipments/{id}/costs", true, (context, market, body) =>
                Store.Child(market, "shipments")[Id(context)] is JsonNode shipment ? Json(shipment["costs"] ?? new JsonObject { ["senders"] = new JsonArray() }) : NotFound("shipment"));
            Route(app, "GET", "/items", true, (context, market, body) =>
            {
                var items = new JsonArray();
                // Any number of ids is answered here, while the marketplace's multiget accepts at
                // most 20 ids per request.
                foreach (var id in context.Request.Query["ids"].ToString().Split(','))
                    items.Add(Store.Child(market, "items")[id] is JsonNode item
                        ? new JsonObject { ["code"] = 200, ["body"] = item.DeepClone() }
                        : new JsonObject { ["code"] = 404, ["body"] = new JsonObject { ["id"] = id, ["message"] = "item not found" } });
                return Json(items);
            });
            Route(app, "GET", "/users/{user}/brands/{id}", true, (context, market, body) => Found(market, "brands", Id(context)));
            Route(app, "GET", "/users/{user}/shipping_options/free", true, (context, market, body) =>
            {
                if (Store.Child(market, "items")[context.Request.Query["item_id"].ToString()] is not JsonNode item)
                    return NotFound("item");
                var options = new JsonObject();
                if (item["list_cost"] is JsonNode cost)
                    options["coverage"] = new JsonObject { ["all_country"] = new JsonObject { ["list_cost"] = cost.DeepClone(), ["currency_id"] = "MXN" } };
                return Json(options);
            });
            Route(app, "GET", "/shipment_labels", true, (context, market, body) =>
            {
                var ids = context.Request.Query["shipment_ids"].ToString().Split(',');
                var shipments = ids.Select(id => Store.Child(market, "shipments")[id]).ToList();
                // Labels are made here for a shipment in any status, while the marketplace prints
                // them only for shipments that are ready to ship.
                if (shipments.Any(s => s == null))
                    return NotFound("shipment");
                Store.Table(market, "labels").Add(new JsonObject { ["shipment_ids"] = string.Join(",", ids), ["date"] = DateTime.Now.ToString("s") });
                Store.Save();
                return Results.File(LabelPdf(shipments!), "application/pdf");
            });
            Route(app, "POST", "/messages/action_guide/packs/{id}/option", true, (context, market, body) =>
            {
                var pack = Id(context);
                if (Store.Child(market, "packs")[pack] == null && Store.Child(market, "orders")[pack] == null)
                    return NotFound("pack");
                var message = JsonNode.Parse(body) as JsonObject;
                if (string.IsNullOrEmpty(message?["option_id"]?.ToString()) || string.IsNullOrEmpty(message["text"]?.ToString()))
                    return Results.Json(new { message = "option_id and text are required", status = 400 }, statusCode: 400);
                message["date"] = DateTime.Now.ToString("s");
                Store.Table(Store.Child(market, "messages"), pack).Add(message);
                Store.Save();
                return Results.Json(new { id = Guid.NewGuid().ToString("N"), status = "sent" }, statusCode: 201);
            });

            app.MapPost("/v2/receipts", async (HttpContext context) =>
            {
                var body = await new StreamReader(context.Request.Body).ReadToEndAsync();
                lock (Store.Gate)
                {
                    var invoicing = Store.Section("invoicing");
                    if (context.Request.Headers.Authorization.ToString() != invoicing["key"]?.ToString())
                        return Results.Json(new { message = "Invalid API key" }, statusCode: 401);
                    var receipt = JsonNode.Parse(body) as JsonObject;
                    var problem = ReceiptProblem(receipt);
                    if (problem != null)
                        return Results.Json(new { message = problem }, statusCode: 400);
                    var receipts = Store.Table(invoicing, "receipts");
                    var id = "rcpt_" + (receipts.Count + 1).ToString("D6");
                    receipt!["id"] = id;
                    receipt["self_invoice_url"] = "https://www.facturapi.io/receipts/" + id + "/self-invoice";
                    receipts.Add(receipt);
                    Store.Save();
                    return Json(receipt);
                }
            }).RequireHost("www.facturapi.io");
        }

        static string? ReceiptProblem(JsonObject? receipt)
        {
            if (string.IsNullOrEmpty(receipt?["payment_form"]?.ToString()))
                return "payment_form is required";
            if (receipt["items"] is not JsonArray items || items.Count == 0)
                return "items must hold at least one item";
            foreach (var item in items)
            {
                var product = item?["product"];
                if ((item?["quantity"]?.GetValue<int>() ?? 0) <= 0)
                    return "every item needs a quantity";
                if (string.IsNullOrEmpty(product?["description"]?.ToString()) || product["price"] == null)
                    return "every product needs a description and a price";
                if (string.IsNullOrEmpty(product["product_key"]?.ToString()))
                    return "every product needs a product_key";
            }
            return null;
        }

        /// <summary>
        /// Maps one marketplace route: the body is read first, then the handler runs under the
        /// store's lock, after the bearer token check unless the route is open.
        /// </summary>
        static void Route(WebApplication app, string method, string pattern, bool bearer, Func<HttpContext, JsonObject, string, IResult> handler)
        {
            app.MapMethods(pattern, [method], async (HttpContext context) =>
            {
                var body = await new StreamReader(context.Request.Body).ReadToEndAsync();
                lock (Store.Gate)
                {
                    var market = Store.Section("marketplace");
                    if (bearer && !Authorized(context.Request, market))
                        return Results.Json(new { message = "invalid access token", error = "unauthorized", status = 401 }, statusCode: 401);
                    return handler(context, market, body);
                }
            }).RequireHost(Host);
        }

        static bool Authorized(HttpRequest request, JsonObject market)
        {
            var header = request.Headers.Authorization.FirstOrDefault()?.Split(',')[0].Trim() ?? "";
            if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                return false;
            var token = header.Substring("Bearer ".Length).Trim();
            // Access tokens are kept forever here, so a token stays valid past the 21600 seconds
            // that the token reply states, unlike the marketplace, where it expires.
            return Store.Table(market, "accessTokens").Any(t => t?.ToString() == token);
        }

        static string Id(HttpContext context) => context.Request.RouteValues["id"]?.ToString() ?? "";

        static IResult Json(JsonNode node) => Results.Content(node.ToJsonString(), "application/json");

        static IResult NotFound(string what) => Results.Json(new { message = what + " not found", error = "not_found", status = 404 }, statusCode: 404);

        static IResult Found(JsonObject market, string table, string? id) =>
            id != null && Store.Child(market, table)[id] is JsonNode node ? Json(node) : NotFound(table.TrimEnd('s'));

        /// <summary>
        /// A one-page PDF naming each shipment and its receiver, with the byte offsets its
        /// cross-reference table needs.
        /// </summary>
        static byte[] LabelPdf(List<JsonNode?> shipments)
        {
            var lines = new List<string>();
            foreach (var shipment in shipments)
            {
                var address = shipment?["receiver_address"];
                lines.Add("Shipment " + shipment?["id"]);
                lines.Add(address?["receiver_name"] + ", " + address?["address_line"]);
                lines.Add(address?["zip_code"] + " " + address?["city"]?["name"] + ", " + address?["state"]?["name"]);
            }
            var text = string.Concat(lines.Select((line, i) => string.Format(CultureInfo.InvariantCulture, "BT /F1 11 Tf 24 {0} Td ({1}) Tj ET\n",
                400 - 16 * i, new string(line.Select(c => c > 255 ? '?' : c).ToArray()).Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)"))));
            string[] objects =
            [
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 288 432] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
                "<< /Length " + Encoding.Latin1.GetByteCount(text) + " >>\nstream\n" + text + "endstream",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
            ];
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            var xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(objects.Length + 1).Append("\n0000000000 65535 f \n");
            foreach (var offset in offsets)
                pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objects.Length + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return Encoding.Latin1.GetBytes(pdf.ToString());
        }
    }
}
