/*
 * Shapes the receipt body as System.Text.Json writes it: a payment form, an external id and a list
 * of lines. Each line pairs a quantity with a product given by description, price and two keys.
 */
using System.Text.Json.Serialization;

namespace ConsoleAppWebHook.Models
{
    /// <summary>
    /// The receipt that Factura posts to the invoicing API's /v2/receipts.
    /// </summary>
    public class Recibo
    {
        [JsonPropertyName("payment_form")]
        public string PaymentForm { get; set; }

        [JsonPropertyName("external_id")]
        public string ExternalId { get; set; }

        [JsonPropertyName("items")]
        public List<ItemRecibo> Items { get; set; }
    }

    public class ItemRecibo
    {
        /// <summary>
        /// An int, so each line is written with a whole-number quantity. Price below is a double
        /// and can carry cents.
        /// </summary>
        [JsonPropertyName("quantity")]
        public int Quantity { get; set; }

        [JsonPropertyName("product")]
        public Product Product { get; set; }
    }

    public class Product
    {
        [JsonPropertyName("description")]
        public string Description { get; set; }

        [JsonPropertyName("price")]
        public double Price { get; set; }

        [JsonPropertyName("product_key")]
        public string ProductKey { get; set; }

        [JsonPropertyName("unit_key")]
        public string UnitKey { get; set; }
    }
}
