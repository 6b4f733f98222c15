/*
 * Posts one buyer message for a sale order to the marketplace's action-guide endpoint, picking the
 * option that sends an invoice link and adding the given self-invoice URL to the end of a fixed
 * thank-you text. Every exception is caught and dropped, so callers get no signal of whether the
 * message was sent.
 */
using ConsoleAppWebHook.Models;
using RestSharp;
using Newtonsoft.Json.Linq;

namespace ConsoleAppWebHook.Data
{
    internal class CustomerMessage
    {
        public CustomerMessage()
        {

        }

        public void sendMessageCustomer(string saleOrder, string selfInv, Token tokenInfo)
        {

            try
            {
                RestRequest request = new RestRequest();

                // The sale order number is a path segment, so each call targets exactly one pack.
                var client = new RestClient("https://api.mercadolibre.com/messages/action_guide/packs/" + saleOrder + "/option");

                request.AddHeader("Accept", "application/json");
                request.AddHeader("content-type", "application/json");
                // The caller must pass a token whose AccessToken is current, because this method
                // does not refresh it.
                request.AddHeader("Authorization", "Bearer " + tokenInfo.AccessToken);
                dynamic body = new JObject();
                body.option_id = "SEND_INVOICE_LINK";
                body.text = "¡En DORRETIX AUTOPARTES agradecemos tu preferencia! IMPORTANTE: En caso de cualquier inconveniente contáctanos por este medio, para brindarte la mejor solución. Si requieres factura, solicítala dentro del mismo mes de tu compra en el siguiente enlace: " + selfInv;

                string jsonBody = body.ToString();
                request.AddJsonBody(jsonBody);
                client.ExecutePost(request);

            }
            catch (Exception ex)
            {

            }
        }

    }
}
