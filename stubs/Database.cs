/*
 * Stand-in for the program's SQL Server database: the SP_MKP_* procedures that Data/Datos.cs calls,
 * with its parameters and the columns it reads by position, over the tables of Store's "database"
 * section (webhooks, tokens, saleOrders, saleOrderLines). TdsServer hands each call to Call; an
 * insert reports its undo, for a transaction that rolls back.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace Stubs
{
    public static class Database
    {
        static readonly Dictionary<string, string[]> Parameters = new()
        {
            ["SP_MKP_SELECT_SOWEBHOOK"] = [],
            ["SP_MKP_UPDATE_SALE_ORDER_WH"] = ["@SaleOrder"],
            ["SP_MKP_SELECT_DATOS_TOKEN_WH"] = ["@Seller"],
            ["SP_MKP_UPDATE_DATOS_TOKEN_WH"] = ["@Seller", "@TokenTime", "@AccessToken", "@RefreshToken"],
            ["SP_MKP_INSERT_SO"] = ["@MkpNumber", "@OrderDate", "@SapNumber", "@MkpId", "@CustomerId", "@Customer", "@NickName",
                "@CalleNum", "@Colonia", "@Municipio", "@CodigoPostal", "@Estado", "@Pais", "@Envio", "@EstatusLogistica", "@Monto",
                "@Logistica", "@GuiaPdf", "@CuentaAlias", "@Seller", "@Estatus", "@ShippingId"],
            ["SP_MKP_INSERT_SO_DETAIL"] = ["@PackId", "@MkpNumber", "@MkpItemCode", "@PartNumber", "@Quantity", "@ConfirmedQty",
                "@UnitPrice", "@ClaveSat", "@Descripcion", "@CostoVenta", "@CostoEnvio", "@PaymentId", "@Brand", "@OfficialStore",
                "@PaymentMethod"],
            ["SP_MKP_SELECT_EXISTS_SO_PACKID"] = ["@MkpNumber"],
            ["SP_MKP_SELECT_EXISTS_SAPNUMBER"] = ["@MkpNumber"],
            ["SP_MKP_UPDATE_SO_SELFINV"] = ["@MkpNumber", "@SelfInvUrl"],
        };

        public static ProcResult Call(string procedure, Dictionary<string, object?> args)
        {
            if (!Parameters.TryGetValue(procedure, out var declared))
                throw new InvalidOperationException($"Could not find stored procedure '{procedure}'.");
            // Only undeclared parameters are rejected here. A declared one that the call leaves
            // out comes through as null, whereas SQL Server fails the call when a missing
            // parameter has no default.
            foreach (var name in args.Keys.Where(n => !declared.Contains(n)))
                throw new InvalidOperationException($"{name} is not a parameter for procedure {procedure}.");

            string? Arg(string name) => args.GetValueOrDefault(name) switch
            {
                null => null,
                DateTime time => time.ToString("s"),
                IFormattable value => value.ToString(null, CultureInfo.InvariantCulture),
                var value => value.ToString(),
            };

            lock (Store.Gate)
            {
                var db = Store.Section("database");
                var result = new ProcResult();
                IEnumerable<JsonObject> Rows(string table) => Store.Table(db, table).OfType<JsonObject>();
                IEnumerable<JsonObject> Orders() => Rows("saleOrders").Where(o => Store.Text(o["MkpNumber"]) == Arg("@MkpNumber"));

                switch (procedure)
                {
                    case "SP_MKP_SELECT_SOWEBHOOK":
                        result.Columns.AddRange(["SaleOrder", "Seller"]);
                        foreach (var hook in Rows("webhooks").Where(h => h["Processed"]?.GetValue<bool>() != true))
                            result.Rows.Add([Store.Text(hook["SaleOrder"]), Store.Text(hook["Seller"])]);
                        break;
                    // Updates record no Undo, so a transaction that rolls back after them keeps
                    // these changes. SQL Server, by contrast, reverts every change made inside a
                    // rolled-back transaction.
                    case "SP_MKP_UPDATE_SALE_ORDER_WH":
                        foreach (var hook in Rows("webhooks").Where(h => Store.Text(h["SaleOrder"]) == Arg("@SaleOrder")))
                        {
                            hook["Processed"] = true;
                            result.RowsAffected++;
                        }
                        break;
                    case "SP_MKP_SELECT_DATOS_TOKEN_WH":
                        result.Columns.AddRange(["UserToken", "RefreshToken", "TokenTime", "AccessToken", "Alias"]);
                        foreach (var token in Rows("tokens").Where(t => Store.Text(t["Seller"]) == Arg("@Seller")))
                            result.Rows.Add([Store.Text(token["Seller"]), Store.Text(token["RefreshToken"]),
                                DateTime.Parse(Store.Text(token["TokenTime"])!, CultureInfo.InvariantCulture),
                                Store.Text(token["AccessToken"]), Store.Text(token["Alias"])]);
                        break;
                    case "SP_MKP_UPDATE_DATOS_TOKEN_WH":
                        foreach (var token in Rows("tokens").Where(t => Store.Text(t["Seller"]) == Arg("@Seller")))
                        {
                            token["TokenTime"] = Arg("@TokenTime");
                            token["AccessToken"] = Arg("@AccessToken");
                            token["RefreshToken"] = Arg("@RefreshToken");
                            result.RowsAffected++;
                        }
                        break;
                    case "SP_MKP_INSERT_SO":
                    case "SP_MKP_INSERT_SO_DETAIL":
                        var row = new JsonObject();
                        foreach (var name in declared)
                            row[name.TrimStart('@')] = args.GetValueOrDefault(name) switch { double number => number, int number => number, _ => Arg(name) };
                        var table = Store.Table(db, procedure == "SP_MKP_INSERT_SO" ? "saleOrders" : "saleOrderLines");
                        table.Add(row);
                        result.RowsAffected = 1;
                        result.Undo = () =>
                        {
                            lock (Store.Gate)
                            {
                                table.Remove(row);
                                Store.Save();
                            }
                        };
                        break;
                    case "SP_MKP_SELECT_EXISTS_SO_PACKID":
                        result.Columns.Add("MkpNumber");
                        foreach (var order in Orders())
                            result.Rows.Add([Store.Text(order["MkpNumber"])]);
                        break;
                    case "SP_MKP_SELECT_EXISTS_SAPNUMBER":
                        result.Columns.Add("SapNumber");
                        foreach (var order in Orders().Where(o => Store.Text(o["SapNumber"]) != "0"))
                            result.Rows.Add([Store.Text(order["SapNumber"])]);
                        break;
                    case "SP_MKP_UPDATE_SO_SELFINV":
                        foreach (var order in Orders())
                        {
                            order["SelfInvUrl"] = Arg("@SelfInvUrl");
                            result.RowsAffected++;
                        }
                        break;
                }

                if (result.RowsAffected > 0)
                    Store.Save();
                return result;
            }
        }
    }
}
