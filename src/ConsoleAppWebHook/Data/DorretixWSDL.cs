/*
 * Places marketplace orders into an ERP by posting hand-built SOAP envelopes over HTTP with Basic
 * authentication, and asks the same kind of endpoint for a material's CodigoSat or for warehouse
 * stock. CrearPedidoSAP drives the flow. It checks Datos for a stored ERP number and then either
 * holds the order or sends it. After the ERP returns an EvPedido it stores the number, fetches an
 * invoice through Factura, messages the buyer and saves the invoice link, in that order. Text from
 * the order and from the lookup arguments is escaped through XmlText, and both mail methods send
 * HTML notices over SMTP and catch and log their own errors.
 */
using ConsoleAppWebHook.Models;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;
using System.Linq;
using System.Xml.Linq;
using System.Text;
using System.Threading.Tasks;
using RestSharp;
using System.Net.Http;
using System.Net.Mail;

namespace ConsoleAppWebHook.Data
{
    /// <summary>
    /// Keeps no fields; each call builds its own Datos, HttpClient or SmtpClient, so methods share
    /// no state between calls.
    /// </summary>
    internal class DorretixWSDL
    {
        /// <summary>
        /// Enters an order at most once: if its number already has a stored ERP entry, both
        /// branches are skipped. An order goes to the ERP through SOAP only when every item is
        /// covered by QuantitySAP and all items share one Centro. Otherwise it is stored with id
        /// "0" and staff are mailed. Returns false when the ERP gives no order number or the held
        /// order could not be stored, so the notification stays pending; true otherwise.
        /// </summary>
        public bool CrearPedidoSAP(string url, string user, string password, OrderModel orderModel, string connectionStr, Token tokenInfo, string urlSat, string tokenInv)
        {
            // Created once per call; the same instance serves the lookup, the held-order insert
            // and the later updates.
            Datos db = new Datos();

            // Becomes 1 as soon as any item asks for more than QuantitySAP, and the loop never
            // resets it.
            int shortStock = 0;
            // Read once, before either branch runs, so a held order stored later in this same call
            // does not change it.
            var exist = db.GetExistSAPNumber(connectionStr, orderModel.NoOrden);

            // Collects only the SKUs of short items, for the alert mail.
            List<string> listNpc = new List<string>();
            List<string> listCentro = new List<string>();

            foreach (var ord in orderModel.ItemsDetail)
            {
                // Every item's Centro is recorded, short or not, so the split check below counts
                // the whole order.
                listCentro.Add(ord.Centro);
                
                // Equal counts are covered: Cantidad 2 against QuantitySAP 2 passes, while
                // Cantidad 3 against 2 marks the order short.
                if (ord.Cantidad > ord.QuantitySAP)
                {
                    shortStock = 1;

                    listNpc.Add(ord.Sku.ToString());
                }
            }

            // An order with no items gives zero centros and shortStock 0, so neither branch below
            // runs and the method returns true without storing or sending anything.
            var centros = listCentro.Distinct().ToList();

            // Example: two items with enough stock, one in Centro 2000 and one in 2230, still take
            // this path, and their mail lists no SKU.
            if (shortStock == 1 || centros.Count > 1)
            {
                // A failed insert returns before the mail, so staff are alerted only about an
                // order that was actually stored with id "0".
                if(!exist)
                {
                    //Add Order
                    if (!AddSaleOrderWithOutStock(connectionStr, orderModel, db))
                        return false;
                    //Send Mail
                    SendMail(orderModel.NoOrden, listNpc);
                }

            }

            // Exactly one Centro and no short item; this is the exact complement of the held
            // condition above.
            if (!exist && shortStock == 0 && centros.Count == 1)
            {
                // Both stay empty when logistics isn't "fulfillment" and the single Centro is
                // neither 2000 nor 2230; the envelope is then sent with empty CveCliente and
                // IdDom.
                string customer = string.Empty;
                string id = string.Empty;

                // The comparison is exact and case-sensitive, and a "fulfillment" order ignores
                // its Centro value.
                if (orderModel.Logistica == "fulfillment")
                {
                    customer = "0040000245";
                    id = "0002003627";
                }
                else
                {
                    // With a single distinct Centro, at most one of these two checks can match.
                    if (centros.Contains("2000"))
                    {
                        customer = "0040000245";
                        id = "0002003325";
                    }
                    if (centros.Contains("2230"))
                    {
                        customer = "0040000245";
                        id = "0002004577";
                    }
                }

                //builiding of xml attachment

                var xmlItems = "";

                // OrdenComp carries the escaped order number. FechaPedido carries the order date
                // as eight digits, year then month then day. Guia carries the escaped GuiaPdf.
                // Every other header value is a fixed literal.
                string xmlSend = @"<?xml version=""1.0"" encoding=""utf-8""?>
            <soap:Envelope xmlns:soap=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:s=""http://www.w3.org/2001/XMLSchema"" xmlns:tns=""http://tempuri.org/"">
            <soap:Body>
            <Z91CiosadigCrearPedido xmlns=""urn:sap-com:document:sap:soap:functions:mc-style"">
            <IsCabecera xmlns="""">
                <Outlet></Outlet>
                <IdCyt></IdCyt>
                <CveCliente>" + customer + @"</CveCliente>
                <IdDom>" + id + @"</IdDom>
                <OrdenComp>" + XmlText(orderModel.NoOrden.ToString()) + @"</OrdenComp>
                <FechaPedido>" + orderModel.Fecha.ToString("yyyyMMdd") + @"</FechaPedido>
                <TipoPedido>DIG</TipoPedido>
                <CondPago>ZD00</CondPago>
                <Comentario></Comentario>
                <IndFlete></IndFlete>
                <Flete>0</Flete>
                <IndIva>X</IndIva>
                <Canal>40</Canal>
                <Sucursal></Sucursal>
                <Usocfdi33>S01</Usocfdi33>
                <ClasePedido></ClasePedido>
                <Paqueteria></Paqueteria>
                <Guia>" + XmlText(orderModel.GuiaPdf) + @"</Guia>
            </IsCabecera>
            <ItPosiciones xmlns="""">
                <!-- Optional -->";

                // One item element per order line, appended in ItemsDetail order; Cantidad is sent
                // as both the requested and the confirmed quantity.
                foreach (var ord in orderModel.ItemsDetail)
                {
                    // PrecioUnitario is Price divided by 1.16 and rounded to two places with the
                    // default to-even midpoint rule: 116 gives 100, and 99.99 gives 86.2. Numbers
                    // are turned into text with the current culture's number format.
                    xmlItems +=
                        @"<item>
                    <NumeroParte>" + XmlText(ord.Sku) + @"</NumeroParte>
                    <Cantidad>" + ord.Cantidad + @"</Cantidad>
                    <CantConfirmada>" + ord.Cantidad + @"</CantConfirmada>
                    <PrecioUnitario>" + Math.Round(ord.Price / 1.16, 2) + @"</PrecioUnitario>
                    <DescComercial></DescComercial>
                    <DescRegion></DescRegion>
                    <DescCedis></DescCedis>
                    <DescNpc></DescNpc>
                    <DescLinea></DescLinea>
                    <DescCiosadig></DescCiosadig>
                    <IndBonificacion></IndBonificacion>
                    <MatBonificado></MatBonificado>
                    <CantBonificacion></CantBonificacion>
                    <Utilizacion></Utilizacion>
                    <IndIva>X</IndIva>
                    <MotivoRechazo></MotivoRechazo>
                    <CodigoCazador></CodigoCazador>
                    <Almacen></Almacen>
                    <Promocion></Promocion>
                </item>";
                }


                // Closes the item list and the envelope; IvComentarios is sent empty.
                string xmlEnd = @"</ItPosiciones>
            <IvComentarios xmlns=""""></IvComentarios>
            </Z91CiosadigCrearPedido>
            </soap:Body>
            </soap:Envelope>";

                // This branch needs exactly one Centro, so the order has at least one item and the
                // envelope carries at least one item element.
                xmlSend += xmlItems + xmlEnd;


                //involking Zclass
                string idCrearSAP = string.Empty;

                // A new HttpClient per order, disposed when the block ends, after the response has
                // been read.
                using (HttpClient client = new HttpClient())
                {
                    HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post,url);

                    request.Content = new StringContent(xmlSend, Encoding.UTF8, "text/xml");

                    // The credentials are "user:password" encoded as ASCII and then as Base64, so
                    // any character outside ASCII becomes '?' before encoding.
                    request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic",
                       Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(string.Format("{0}:{1}",user, password))));

                    // Any response media type is accepted; the body is read as text regardless.
                    request.Headers.Add("Accept", "*/*");

                    // Blocking send; a network failure or timeout throws out of CrearPedidoSAP,
                    // since nothing here catches it.
                    HttpResponseMessage response = client.Send(request);

                    // Only a 2xx status leads to parsing; the body is then read by blocking on the
                    // returned task.
                    if (response.IsSuccessStatusCode)
                    {
                        // Leer el contenido de la respuesta
                        var result = response.Content.ReadAsStringAsync();


                        // The raw SOAP response is echoed to the console before parsing.
                        Console.WriteLine(result.Result);

                        // A body that isn't well-formed XML makes Parse throw, and the exception
                        // leaves the method.
                        XDocument xDocument = XDocument.Parse(result.Result);
                        // The root is soap:Envelope, so this is whatever namespace it declares
                        // without a prefix; when it declares none, ns is empty and only EvPedido
                        // elements in no namespace match.
                        XNamespace ns = xDocument.Root.GetDefaultNamespace();

                        // Keeps the last EvPedido found. On a non-success status or a missing
                        // element, idCrearSAP stays empty and the order goes no further.
                        foreach (XElement element in xDocument.Descendants(ns + "EvPedido"))
                        {          
                            idCrearSAP = element.Value;
                        }
                    }
                }

                // Nothing has been stored yet, so on the next notification exist is still false
                // and the ERP call is made again.
                if (idCrearSAP == string.Empty)
                    return false;

                //updating of necesary object in db
                db.AddSaleOrder(connectionStr, orderModel, idCrearSAP);

                //getting CFDI
                var factura = new Factura();
                // From here on, the order of steps matters: the ERP number is stored first, then
                // the invoice is fetched, the buyer is messaged with it, and its link is saved.
                var message = new CustomerMessage();
                // GetReciboInvoice returns a task. Reading Result blocks until it completes, and
                // the second read below reuses the same completed value rather than calling again.
                // A failed task makes Result throw an AggregateException out of this method.
                var resultInv = factura.GetReciboInvoice(urlSat, user, password, tokenInv, orderModel.ItemsDetail, connectionStr);

                //send the link to the buyer
                message.sendMessageCustomer(orderModel.NoOrden, resultInv.Result, tokenInfo);

                //updating db with factura link

                db.UpdateSelInvLink(connectionStr, orderModel.NoOrden, resultInv.Result);



                //Send Mail for confirmation and importation
                SendMailSaleOrder(orderModel.NoOrden);

            }

            // Also reached when the order was already stored, and after a held order was stored
            // and mailed.
            return true;

        }

        /// <summary>
        /// Stores the order with "0" in place of an ERP number. Any exception from Datos is written
        /// to the console and turned into false, so the caller returns false and skips the alert
        /// mail.
        /// </summary>
        public bool AddSaleOrderWithOutStock(string connectionStr, OrderModel orderModel, Datos db)
        {
            bool result = false;

            try
            {
                result = db.AddSaleOrder(connectionStr, orderModel, "0");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Asks Z92MarketProductos about one material, sent as a single range item whose Low is npc
        /// and High is empty. Returns the last CodigoSat in the response, or an empty string on a
        /// non-2xx status or when no such element is present. The request is sent synchronously;
        /// only reading the body is awaited.
        /// </summary>
        public async Task<string> GetClaveSatNPC(string url, string user, string password, string npc)
        {
            //builiding of xml attachment
            string xmlSend = @"<?xml version=""1.0"" encoding=""utf-8""?>
            <soap:Envelope xmlns:soap=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:s=""http://www.w3.org/2001/XMLSchema"" xmlns:tns=""http://tempuri.org/"">
            <soap:Body>
            <Z92MarketProductos xmlns=""urn:sap-com:document:sap:soap:functions:mc-style"">
                <IrMatnr xmlns="""">
                <!-- Optional -->
                <item>
                    <Sign>I</Sign>
                    <Option>EQ</Option>
                    <Low>" + XmlText(npc) + @"</Low>
                    <High></High>
                </item>
                </IrMatnr>
            </Z92MarketProductos>
            </soap:Body>
            </soap:Envelope>";

            //involking Zclass

            string codSat = string.Empty;

            using (HttpClient client = new HttpClient())
            {
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, url);

                request.Content = new StringContent(xmlSend, Encoding.UTF8, "text/xml");

                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic",
                   Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(string.Format("{0}:{1}", user, password))));

                HttpResponseMessage response = client.Send(request);



                if (response.IsSuccessStatusCode)
                {
                    // Leer el contenido de la respuesta
                    string result = await response.Content.ReadAsStringAsync();


                    Console.WriteLine(result);

                    // Same parsing rule as in CrearPedidoSAP: malformed XML throws, and the root's
                    // default namespace decides which CodigoSat elements match.
                    XDocument xDocument = XDocument.Parse(result);
                    XNamespace ns = xDocument.Root.GetDefaultNamespace();

                    foreach (XElement element in xDocument.Descendants(ns + "CodigoSat"))
                    {          
                        codSat = element.Value;
                    }
                }
            }



            return codSat;

        }

        /// <summary>
        /// Queries Z92MarketExistencias for one material in one storage location, trying each
        /// Centro in list order and stopping at the first whose reported Cantidad is non-zero.
        /// Example: for centros 2000 and 2230, where 2000 reports 0 and 2230 reports 5, it makes
        /// two calls and returns StockValue 5. An empty list returns a Stock with StockValue 0 and
        /// Centro null.
        /// </summary>
        public async Task<Stock> GetStockAlmacen(string url, string user, string password, string npc, string almacen, List<string> centro)
        {
            // One object is reused across all iterations. A response with no Cantidad or Centro
            // keeps the values from an earlier response, so the result can mix fields from
            // different calls.
            Stock objStock = new Stock();

            foreach (string cent in centro)
            {
                //builiding of xml attachment
            string xmlSend = @"<?xml version=""1.0"" encoding=""utf-8""?>
            <soap:Envelope xmlns:soap=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:s=""http://www.w3.org/2001/XMLSchema"" xmlns:tns=""http://tempuri.org/"">
            <soap:Body>
            <Z92MarketExistencias xmlns=""urn:sap-com:document:sap:soap:functions:mc-style"">
            <IrLgort xmlns="""">
                <!-- Optional -->
                <item>
                    <Sign>I</Sign>
                    <Option>EQ</Option>
                    <Low>" + XmlText(almacen) + @"</Low>
                    <High></High>
                </item>
            </IrLgort>
            <!-- Optional -->
            <IrWerks xmlns="""">
                <!-- Optional -->
                <item>
                    <Sign>I</Sign>
                    <Option>EQ</Option>
                    <Low>" + XmlText(cent) + @"</Low>
                    <High></High>
                </item>
            </IrWerks>
            <ItMaterial xmlns="""">
                <!-- Optional -->
                <item>
                    <Matnr>" + XmlText(npc) + @"</Matnr>
                </item>
            </ItMaterial>
            </Z92MarketExistencias>
            </soap:Body>
            </soap:Envelope>";

                //involking Zclass

                using (HttpClient client = new HttpClient())
                {
                    HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, url);

                    request.Content = new StringContent(xmlSend, Encoding.UTF8, "text/xml");

                    request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic",
                       Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(string.Format("{0}:{1}", user, password))));

                    HttpResponseMessage response = client.Send(request);

                    if (response.IsSuccessStatusCode)
                    {
                       // Leer el contenido de la respuesta
                       string result = await response.Content.ReadAsStringAsync();

                        Console.WriteLine(result);

                        XDocument xDocument = XDocument.Parse(result);
                        XNamespace ns = xDocument.Root.GetDefaultNamespace();

                        foreach (XElement element in xDocument.Descendants(ns + "Cantidad"))
                        {          
                            // double.Parse uses the current culture, and a value that isn't a
                            // number throws out of the method; when several Cantidad elements come
                            // back, the last one wins.
                            objStock.StockValue = double.Parse(element.Value);
                        }

                        foreach (XElement element in xDocument.Descendants(ns + "Centro"))
                        {          
                            // Centro is taken from the response, not from cent, and the last
                            // element wins.
                            objStock.Centro = element.Value;
                        }
                    }
                }

                // Any non-zero value stops the search, negative ones included; zero, which
                // includes a failed call or a missing element, moves on to the next Centro.
                if (objStock.StockValue != 0)
                    break;
            }

            // When no Centro reports stock, the values from the last response are returned.
            return objStock;

        }


        /// <summary>
        /// Turns any value into element text: null becomes empty, and &amp;, &lt;, &gt;, quote and
        /// apostrophe are replaced by entities, so order text stays content inside its element.
        /// </summary>
        private static string XmlText(object value)
        {
            string text = value?.ToString() ?? string.Empty;
            return System.Security.SecurityElement.Escape(text);
        }

        //sending email
        public void SendMail(string numOrder, List<string> listNpc)
        {
            // Alerts staff about a held order, listing each short SKU. Any failure in building or
            // sending is written to the console and not rethrown, so CrearPedidoSAP still returns
            // true when the mail fails.
            try
            {
                using SmtpClient mySmtpClient = new SmtpClient("smtp.gmail.com", 587);

                // set smtp-client with basicAuthentication
                mySmtpClient.EnableSsl = true;
                // Explicit credentials replace the process's default ones.
                mySmtpClient.UseDefaultCredentials = false;
                System.Net.NetworkCredential basicAuthenticationInfo = new
                System.Net.NetworkCredential("notificaciones@mail.example", "<SMTP_PASSWORD>");
                mySmtpClient.Credentials = basicAuthenticationInfo;

                // add from,to mailaddresses
                MailAddress from = new MailAddress("noreply@market.example");

                //crear mensaje
                using MailMessage myMail= new MailMessage();

                myMail.From = from;

                // One comma-separated string adds all three recipients to To.
                myMail.To.Add("notificaciones@mail.example,ventas@mail.example,operaciones@market.example");

                myMail.Subject = "Problema al Inyectar Orden";
                myMail.IsBodyHtml = true;
                // The order number and SKUs are HTML-encoded before they are placed in the HTML
                // body.
                string bodyMail = @"<p>Atenci&oacute;n GRUPO DORRETIX S.A. DE C.V.:</p>
<p>Te informamos que la venta&nbsp;<em><strong>" + System.Net.WebUtility.HtmlEncode(numOrder) + @"</strong></em>, proveniente de&nbsp;<em><strong>Mercado Libre</strong></em>&nbsp;no pudo ser ingresada al ERP por el siguiente motivo:</p>
<p>El producto no se encontro en SAP o su stock es menor al solicitado para la creacion de dicha orden, favor de tomar medidas urgentes.</p>
<ul>
";
                // An empty listNpc, as for an order held only for spanning several Centro values,
                // leaves an empty list in the mail.
                foreach(string npc in listNpc)
                {
                    bodyMail += "<li>SKU: " + System.Net.WebUtility.HtmlEncode(npc) + "</li>";
                }

                bodyMail += @"
</ul>
<p>Si requiere ayuda, le recomendamos enviar un correo a <a href=""mailto:soporte@market.example"" target=""_blank"" rel=""noopener"">soporte@market.example</a><br /><em></em></p>";

                myMail.Body = bodyMail;

                // Blocking send; the using declarations dispose the message and the client when
                // the try block ends.
                mySmtpClient.Send(myMail);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Confirms to the same recipients that an order reached the ERP. It runs after the ERP
        /// number, invoice link and buyer message have been handled, and any failure is only logged
        /// to the console.
        /// </summary>
        public void SendMailSaleOrder(string numOrder)
        {
            try
            {
                using SmtpClient mySmtpClient = new SmtpClient("smtp.gmail.com", 587);

                // set smtp-client with basicAuthentication
                mySmtpClient.EnableSsl = true;
                mySmtpClient.UseDefaultCredentials = false;
                System.Net.NetworkCredential basicAuthenticationInfo = new
                System.Net.NetworkCredential("notificaciones@mail.example", "<SMTP_PASSWORD>");
                mySmtpClient.Credentials = basicAuthenticationInfo;

                // add from,to mailaddresses
                MailAddress from = new MailAddress("noreply@market.example");

                //crear mensaje
                using MailMessage myMail = new MailMessage();

                myMail.From = from;

                myMail.To.Add("notificaciones@mail.example,ventas@mail.example,operaciones@market.example");

                myMail.Subject = "Nueva Orden de Venta Meli";
                myMail.IsBodyHtml = true;
                string bodyMail = @"<p>Atenci&oacute;n GRUPO DORRETIX S.A. DE C.V.:</p>
<p>Te informamos que la venta&nbsp;<em><strong>" + System.Net.WebUtility.HtmlEncode(numOrder) + @"</strong></em>, proveniente de&nbsp;<em><strong>Mercado Libre</strong></em>&nbsp;fué ingresada exitosamente al sistema</p>
<p></p>
<ul>
";
                // Closes the list opened above without adding anything; this mail carries no item
                // lines.
                bodyMail += @"
</ul>
<p>Si requiere ayuda, le recomendamos enviar un correo a <a href=""mailto:soporte@market.example"" target=""_blank"" rel=""noopener"">soporte@market.example</a><br /><em></em></p>";

                myMail.Body = bodyMail;

                mySmtpClient.Send(myMail);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }



    }


}
