/*
 * Builds ERP sales orders from pending marketplace order notifications. AddSaleOrderML drives the
 * flow. For each notification it fetches the order, its pack, shipment costs, shipment details and
 * item details over the marketplace REST API, adds stock and product-key lookups from the SOAP
 * client, and submits one order model per pack. It reads getOrderShipmentAsync's list by position:
 * 0 mode, 1 status, 2–8 receiver and address fields, 9 logistic type, 10 label link, 11
 * ready-to-ship date. Every async call is blocked on with .Result, so the work runs one step at a
 * time.
 */
using System.Xml.Serialization;
using System.Xml.Linq;
using System.Net;
using RestSharp;
using ConsoleAppWebHook.Models;
using System.Text.Json.Nodes;
using System.Text.Json;
using System.Transactions;
using System.Linq;
using System.Net.Http.Headers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Json;
using System.Threading.Channels;

namespace ConsoleAppWebHook.Data
{
    /// <summary>
    /// Has no fields; every method creates its own REST clients and requests, so calls share no
    /// state through the instance.
    /// </summary>
    internal class SaleOrder
    {

        public SaleOrder()
        {


        }
        /// <summary>
        /// Every exception is caught and printed. A notification that fails stays pending and the
        /// rest of the list goes on; the method returns false when any of them failed.
        /// </summary>
        public bool AddSaleOrderML(List<ConsoleAppWebHook.Models.WebHook> saleOrders, string connectionString, IConfiguration configuration, List<List<string>> listClientSAP)
        {
            // Starts true and is only ever set to false, so one failed notification makes the
            // whole call return false even when later ones succeed.
            bool processed = true;
            try
            {
                // Credentials and both SOAP endpoint URLs are read once for the whole batch; a
                // missing key yields null, which is passed on unchanged to every SOAP call.
                string _usuario = configuration.GetSection("WSDL:Creditentials:usuario").Value;
                string _password = configuration.GetSection("WSDL:Creditentials:pass").Value;
                string _urlStock = configuration.GetSection("WSDL:Z92MarketExistencias").Value;
                string _urlSat = configuration.GetSection("WSDL:Z92MarketProductos").Value;




                foreach (ConsoleAppWebHook.Models.WebHook wd in saleOrders)
                {
                    // This inner try confines a failure to the current notification; the catch
                    // prints it and the loop moves on to the next one.
                    try
                    {
                    DorretixWSDL wsdl = new DorretixWSDL();
                    ConsoleAppWebHook.Models.OrdersML orderML = new ConsoleAppWebHook.Models.OrdersML();
                    Datos datos = new Datos();

                    // wd.saleOrderML is appended to the API base as a resource path, and the same
                    // string later keys the status update that marks the notification done.
                    var client = new RestClient("https://api.mercadolibre.com/" + wd.saleOrderML);
                    var request = new RestRequest();
                    MLTokenData TokenData = new MLTokenData();
                    // The token is looked up per notification by its seller, and this one request,
                    // with its bearer header, is reused for the pack, cost and order GETs below.
                    ConsoleAppWebHook.Models.Token tokenInfo = TokenData.GetMLToken(connectionString, wd.sellerML);
                    request.AddHeader("content-type", "application/json");
                    request.AddHeader("Authorization", "bearer " + tokenInfo.AccessToken);

                    var response = client.ExecuteGet(request);

                    JsonNode orderInfo = JsonSerializer.Deserialize<JsonNode>(response.Content);

                    // pack_id groups multi-order carts; when it is absent, the order's own id
                    // becomes the pack key, so a single order is handled as a one-order pack.
                    JsonNode packId = orderInfo["pack_id"];
                    // Indexing ["id"] throws when the order has no shipping object at all. That
                    // lands in the catch below and ends this notification only.
                    JsonNode shipping = orderInfo["shipping"]["id"];
                    if (packId == null)
                    {
                        packId = orderInfo["id"];
                    }

                    // GetPackId is compared with the pack id itself, and a match skips the whole
                    // notification. It is then neither submitted nor marked done, and processed
                    // stays true.
                    if (packId.ToString() != datos.GetPackId(connectionString, packId.ToString()))
                    {

                        var client2 = new RestClient($"https://api.mercadolibre.com/packs/{packId}");
                        response = client2.ExecuteGet(request);
                        JsonNode packInfo = JsonSerializer.Deserialize<JsonNode>(response.Content);
                        JsonNode status = packInfo["status"];

                        List<OrderPack> listOrders = new List<OrderPack>();
                        string shipid = "";
                        // Only a "released" pack is read as a pack with member orders and a
                        // shipment id; otherwise the pack id is parsed as the one order id and the
                        // order's own shipping id is used.
                        if (status.ToString() == "released")
                        {
                            Packs packs = JsonSerializer.Deserialize<Packs>(response.Content);
                            listOrders = packs.orders.ToList();
                            shipid = packs.shipment.id.ToString();


                        }
                        else
                        {
                            listOrders.Add(new OrderPack() { id = long.Parse(packId.ToString()) });
                            shipid = shipping == null ? null : shipping.ToString();

                        }

                        double costoEnvio = 0;
                        // Costs are fetched only when the order has a shipping id. The sender
                        // whose user_id equals the token's user id supplies the cost; with several
                        // matches the last wins, with none it stays 0.
                        if (shipping != null)
                        {

                            var client3 = new RestClient("https://api.mercadolibre.com/shipments/" + shipid + "/costs");
                            response = client3.ExecuteGet(request);
                            ConsoleAppWebHook.Models.PackCost costHolder = JsonSerializer.Deserialize<ConsoleAppWebHook.Models.PackCost>(response.Content);
                            foreach (ConsoleAppWebHook.Models.Sender sender in costHolder.senders)
                            {
                                if (sender.user_id.ToString() == tokenInfo.UserToken)
                                {
                                    costoEnvio = sender.cost;

                                }

                            }

                        }
                        double totalPaid = 0;

                        List<string> envioInfo = new List<string>();
                        // The centers value is split on commas, so "A,B" gives two centers; a
                        // missing centers key makes Split throw and ends this notification in the
                        // catch.
                        string storeId = configuration.GetSection("Warehouses").GetSection("whs").Value;
                        List<string> storeCenter = configuration.GetSection("Warehouses").GetSection("centers").Value.Split(',').ToList();

                        List<ConsoleAppWebHook.Models.Orden> ordenHolder = new List<Orden>();
                        foreach (ConsoleAppWebHook.Models.OrderPack op in listOrders)
                        {
                            // Each order of the pack is fetched by id with the same authorized
                            // request; orderML keeps the last one after the loop.
                            client2 = new RestClient($"https://api.mercadolibre.com/orders/{op.id}");
                            response = client2.ExecuteGet(request);
                            orderML = JsonSerializer.Deserialize<ConsoleAppWebHook.Models.OrdersML>(response.Content);

                            // Shipment info is fetched per order, so after the loop envioInfo
                            // holds the last order's shipment, and that is what the order header
                            // below is built from.
                            envioInfo = getOrderShipmentAsync(orderML.Id.ToString(), packId.ToString(), tokenInfo.AccessToken, configuration).Result;
                            // Stock is queried only for the first item's seller SKU, across the
                            // configured store and centers.
                            Task<ConsoleAppWebHook.Models.Stock> TaskStockInfo = wsdl.GetStockAlmacen(_urlStock, _usuario, _password, orderML.OrderItems[0].Item.SellerSku.ToString() ?? "", storeId, storeCenter);


                            // For fulfillment shipments the stock query is replaced by one limited
                            // to a single fixed center; the first task is discarded and only the
                            // second result is read.
                            if (envioInfo[9] == "fulfillment")
                            {
                                List<string> fulfillmentCenters = new List<string>();
                                fulfillmentCenters.Add("2285");
                                TaskStockInfo = wsdl.GetStockAlmacen(_urlStock, _usuario, _password, orderML.OrderItems[0].Item.SellerSku.ToString() ?? "", storeId, fulfillmentCenters);
                            }
                            ConsoleAppWebHook.Models.Stock stockInfo = TaskStockInfo.Result;


                            Task<string> claveSat = wsdl.GetClaveSatNPC(_urlSat, _usuario, _password, orderML.OrderItems[0].Item.SellerSku.ToString() ?? "");
                            // GetItemDetail returns brand at index 0 and official store at index
                            // 1; a shorter list makes the ItemInfo[1] read below throw.
                            List<string> ItemInfo = GetItemDetail(orderML.OrderItems[0].Item.Id.ToString(), tokenInfo);

                            // Each line describes only OrderItems[0] of its order. QuantitySAP
                            // parses the stock value as an int, so a non-integer stock value
                            // throws and ends this notification.
                            ordenHolder.Add(new Orden
                            {
                                PackId = packId.ToString(),
                                NoOrden = orderML.Id.ToString(),
                                Descripcion = orderML.OrderItems[0].Item.Title,
                                Sku = orderML.OrderItems[0].Item.SellerSku.ToString(),
                                Cantidad = orderML.OrderItems[0].Quantity.Value,
                                Price = orderML.OrderItems[0].UnitPrice.Value,
                                Monto = orderML.PaidAmount,
                                CostoVenta = orderML.OrderItems[0].SaleFee.Value,
                                ItemCode = orderML.OrderItems[0].Item.Id.ToString(),
                                CostoEnvio = costoEnvio,
                                QuantitySAP = int.Parse(stockInfo.StockValue.ToString()),
                                ClaveSat = claveSat.Result,
                                Centro = stockInfo.Centro,
                                PaymentId = orderML.Payments[0].Id.ToString(),
                                Brand = ItemInfo[0].ToString(),
                                OfficialStore = ItemInfo[1].ToString(),
                                PaymentMethod = orderML.Payments[0].PaymentMethodId.ToString()

                            });
                            // Sums PaidAmount over every order in the pack. For example, two
                            // orders paying 100 and 250 give 350, which becomes the header's
                            // Monto.
                            totalPaid += orderML.PaidAmount;


                        }


                        // The header takes the pack id as its order number, with date, buyer and
                        // status from the last fetched order and address from the last shipment
                        // list.
                        ConsoleAppWebHook.Models.OrderModel order = new ConsoleAppWebHook.Models.OrderModel();

                        order.NoOrden = packId.ToString();
                        order.Fecha = DateTime.Parse(orderML.DateClosed.ToString());
                        order.Comprador = envioInfo[2].ToString();
                        order.NickName = orderML.Buyer.Nickname;
                        order.CalleNum = envioInfo[3].ToString();
                        order.Colonia = envioInfo[4].ToString();
                        order.Municipio = envioInfo[5].ToString();
                        order.CodigoPostal = envioInfo[6].ToString();
                        order.Estado = envioInfo[7].ToString();
                        order.Pais = envioInfo[8].ToString();
                        order.ItemsDetail = ordenHolder;
                        order.Envio = envioInfo[0].ToString();
                        order.EstatusLogistica = envioInfo[1].ToString();
                        order.Monto = totalPaid;
                        order.CustomerId = orderML.Buyer.Id.ToString();
                        order.Logistica = envioInfo[9].ToString();
                        order.SapNumber = "0";
                        order.SapFecha = DateTime.Now;
                        // Index 10 holds the label link, or "-" when there is no label or the
                        // shipment request failed; index 11, the ready-to-ship date, is not read
                        // here.
                        order.GuiaPdf = envioInfo[10].ToString();
                        order.FechaShip = null;
                        order.Cuenta = tokenInfo.Alias;
                        order.Seller = tokenInfo.UserToken;
                        order.Estatus = orderML.Status.ToString();
                        // shipid is the pack's shipment id for a released pack, otherwise the
                        // order's shipping id; it can be null when the order has no shipping id.
                        order.ShippingId = shipid;

                        string _urlPedido = configuration.GetSection("WSDL:Z91CiosadigCrearPedido").Value;
                        string _invoice = configuration.GetSection("Invoice:Token").Value;



                        // The notification is marked as processed only when the order was entered
                        // in the ERP, held, or found already entered.
                        bool addSO = wsdl.CrearPedidoSAP(_urlPedido, _usuario, _password, order, connectionString, tokenInfo, _urlSat, _invoice);

                        // Only a true result updates the notification's stored status; false
                        // leaves it pending so a later run picks it up again.
                        if (addSO)
                        {
                            datos.UpdWebHookStatus(connectionString, wd.saleOrderML);
                        }
                        else
                            processed = false;


                    }
                    }
                    catch (Exception ex)
                    {
                        // Only the message is printed, without the stack trace.
                        Console.WriteLine(ex.Message);
                        processed = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the per-notification try, such as a null configuration.
                Console.WriteLine(ex.Message);
                processed = false;
            }


            return processed;
        }

        /// <summary>
        /// Returns the positional shipment list used by AddSaleOrderML. Any non-OK response gives
        /// 12 placeholder entries, with "custom" as the mode, so index access still works, and a
        /// missing address field gives "-". Any other exception returns a partial list, which
        /// makes later index reads throw.
        /// </summary>
        public async Task<List<string>> getOrderShipmentAsync(string OrderNum, string PackId, string _token, IConfiguration configuration)
        {
            // Callers read this list by position, so the order of the Add calls below must stay as
            // it is.
            List<string> listEnvio = new List<string>();
            var client = new RestClient("https://api.mercadolibre.com/orders/" + OrderNum + "/shipments");
            var request = new RestRequest();
            try
            {
                request.AddHeader("content-type", "application/json");
                request.AddHeader("Authorization", "Bearer " + _token);
                var response = await client.ExecuteGetAsync(request);
                // Any non-OK status, not just not-found, produces the placeholder list.
                if (response.StatusCode != HttpStatusCode.OK)
                {

                    listEnvio.Add("custom");
                    listEnvio.Add("-");
                    listEnvio.Add("-");
                    listEnvio.Add("-");
                    listEnvio.Add("-");
                    listEnvio.Add("-");
                    listEnvio.Add("-");
                    listEnvio.Add("-");
                    listEnvio.Add("-");
                    listEnvio.Add("-");
                    listEnvio.Add("-");
                    listEnvio.Add("-");
                    return listEnvio;
                }
                // Mode and Status are added without substitution, so those two entries can be
                // null.
                ConsoleAppWebHook.Models.ShipmentsML shipInfo = JsonSerializer.Deserialize<ConsoleAppWebHook.Models.ShipmentsML>(response.Content);
                listEnvio.Add(shipInfo.Mode);
                listEnvio.Add(shipInfo.Status);
                listEnvio.Add(shipInfo.ReceiverAddress?.ReceiverName ?? "-");
                listEnvio.Add(shipInfo.ReceiverAddress?.AddressLine ?? "-");
                listEnvio.Add(shipInfo.ReceiverAddress?.Neighborhood?.Name ?? "-");
                listEnvio.Add(shipInfo.ReceiverAddress?.City?.Name ?? "-");
                listEnvio.Add(shipInfo.ReceiverAddress?.ZipCode ?? "-");
                listEnvio.Add(shipInfo.ReceiverAddress?.State?.Name ?? "-");
                listEnvio.Add(shipInfo.ReceiverAddress?.Country?.Name ?? "-");
                // Index 9 is compared with "fulfillment" in AddSaleOrderML to choose the stock
                // center.
                listEnvio.Add(shipInfo.LogisticType == null ? "-" : shipInfo.LogisticType);

                // A label is fetched only for shipments that have a logistic type other than
                // fulfillment. It is cached on disk by pack id, so later orders of the same pack
                // and reruns reuse the saved file.
                if (shipInfo.LogisticType != null && shipInfo.LogisticType != "fulfillment")
                {
                    string _PathGuides = configuration.GetSection("Guias").GetSection("location").Value;

                    // The path is plain concatenation, so the configured location must end with a
                    // directory separator; a null location would give a relative file name.
                    if (!System.IO.File.Exists(_PathGuides + PackId + ".pdf"))
                    {
                        client = new RestClient($"https://api.mercadolibre.com/shipment_labels?shipment_ids={shipInfo.Id}&response_type=pdf");
                        request = new RestRequest();
                        request.AddHeader("content-type", "application/json");
                        request.AddHeader("Authorization", "Bearer " + _token);
                        // ExecuteGet only checks that the label is available; DownloadData then
                        // fetches the bytes that are written to disk.
                        var labelResponse = client.ExecuteGet(request);
                        if (labelResponse.IsSuccessStatusCode)
                        {
                            var bytes = client.DownloadData(request);//Got file as bytes into our memory
                            File.WriteAllBytes(_PathGuides + PackId + ".pdf", bytes);//Saved as file into our(physical) drive
                            // The link is built from the pack id, matching the file name written
                            // above.
                            listEnvio.Add("https://market.dorretix.com/Guias/" + PackId + ".pdf");
                        }
                        else
                        {
                            listEnvio.Add("-");
                        }
                    }
                    else
                    {
                        listEnvio.Add("https://market.dorretix.com/Guias/" + PackId + ".pdf");
                    }
                }
                else
                {
                    listEnvio.Add("-");
                }

                // A null StatusHistory throws here, after 11 entries (indexes 0–10) were added, so
                // the partial list still covers every index AddSaleOrderML reads.
                listEnvio.Add(shipInfo.StatusHistory.DateReadyToShip == null ? "" : shipInfo.StatusHistory.DateReadyToShip.ToString());



            }
            catch (Exception ex)
            {

                Console.WriteLine(ex.ToString());
            }


            return listEnvio;
        }

        /// <summary>
        /// Queries the user's free-shipping options for an item and returns the all-country list
        /// cost. It returns 0 when LogisticType is "-", when there is no coverage, or when any
        /// exception occurs.
        /// </summary>
        public double getCostoEnvioML(string ItemId, double ItemPrice, string ListingTypeId, string mode, string LogisticType, ConsoleAppWebHook.Models.Token tokenInfo)
        {
            double costoEnvio = 0;

            try
            {
                // "-" is the marker getOrderShipmentAsync uses for a missing logistic type, so
                // such calls skip the request and return 0.
                if (LogisticType != "-")
                {
                    var request = new RestRequest();
                    var client = new RestClient("https://api.mercadolibre.com/users/" + tokenInfo.UserToken + "/shipping_options/free");
                    request.AddHeader("Accept", "application/json");
                    request.AddHeader("content-type", "application/json");
                    request.AddHeader("Authorization", "Bearer " + tokenInfo.AccessToken);
                    // The third argument is RestSharp's encode flag; on a GET these parameters are
                    // sent as the query string.
                    request.AddParameter("item_id", ItemId, true);
                    request.AddParameter("verbose", true, true);
                    request.AddParameter("item_price", ItemPrice, true);
                    request.AddParameter("listing_type_id", ListingTypeId, true);
                    request.AddParameter("mode", mode, true);
                    request.AddParameter("condition", "new", true);
                    request.AddParameter("logistic_type", LogisticType, true);
                    var response = client.ExecuteGet(request);
                    ConsoleAppWebHook.Models.CostoVentaML costoVenta = JsonSerializer.Deserialize<ConsoleAppWebHook.Models.CostoVentaML>(response.Content);
                    // A present Coverage with a null AllCountry throws here, and the catch turns
                    // that into 0.
                    costoEnvio = costoVenta.Coverage == null ? 0 : costoVenta.Coverage.AllCountry.ListCost;
                }
                return costoEnvio;
            }
            catch (Exception)
            {
                return 0;
            }
        }


        /// <summary>
        /// Returns two entries: 0 is the item's BRAND attribute value or "", and 1 is the official
        /// store's brand name or "", also when the brand lookup has no name. The list is shorter
        /// on an exception, which makes callers indexing [1] throw.
        /// </summary>
        public List<string> GetItemDetail(string itemId, ConsoleAppWebHook.Models.Token tokenInfo)
        {
            List<string> Details = new List<string>();

            try
            {

                var request = new RestRequest();
                // The ids= endpoint returns an array with one entry per id, so itemDetail[0] is
                // the single requested item; only the fields needed below are requested.
                var client = new RestClient($"https://api.mercadolibre.com/items?ids={itemId}&attributes=id,official_store_id,attributes.id,attributes.value_name");
                request.AddHeader("Accept", "application/json");
                request.AddHeader("content-type", "application/json");
                request.AddHeader("Authorization", "Bearer " + tokenInfo.AccessToken);
                var response = client.ExecuteGet(request);
                List<ConsoleAppWebHook.Models.ItemsDetailML> itemDetail = JsonSerializer.Deserialize<List<ConsoleAppWebHook.Models.ItemsDetailML>>(response.Content);


                // The first BRAND attribute wins; a null attribute list throws and returns
                // whatever was collected so far.
                foreach (ConsoleAppWebHook.Models.Attribute attribute in itemDetail[0].Body.Attributes)
                {
                    if (attribute.Id == "BRAND")
                    {
                        Details.Add(attribute.ValueName);
                        break;
                    }
                }
                // Fills index 0 with "" so the official store name always lands at index 1.
                if (Details.Count == 0)
                {
                    Details.Add("");
                }

                if (itemDetail[0].Body.OfficialStoreId != null)
                {
                    // The brand is looked up under the seller's user id using the item's official
                    // store id; the reused request gets its headers added a second time.
                    var client2 = new RestClient($"https://api.mercadolibre.com/users/{tokenInfo.UserToken}/brands/{itemDetail[0].Body.OfficialStoreId}");
                    request.AddHeader("Accept", "application/json");
                    request.AddHeader("content-type", "application/json");
                    request.AddHeader("Authorization", "Bearer " + tokenInfo.AccessToken);
                    response = client2.ExecuteGet(request);
                    JsonNode brandData = JsonSerializer.Deserialize<JsonNode>(response.Content);
                    Details.Add(brandData["name"] != null ? brandData["name"].ToString() : "");
                }
                else
                {
                    Details.Add("");
                }

                return Details;
            }
            catch (Exception)
            {
                // Returns the partial list, which holds zero or one entry depending on where the
                // failure happened.
                return Details;
            }
        }

    }
}
