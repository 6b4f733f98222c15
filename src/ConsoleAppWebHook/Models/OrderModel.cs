/*
 * Data shapes for an order-processing flow: a token response read from snake_case JSON, an order
 * header with its line items, a pack lookup result and a feedback payload. OrderModel owns a list
 * of Orden lines through ItemsDetail, and each line repeats NoOrden, so a line can still be
 * matched to its order when handled on its own. Only MlToken and Feedback carry JsonPropertyName
 * attributes, so only their JSON keys are fixed regardless of any naming policy in use.
 */
namespace ConsoleAppWebHook.Models
{
    /// <summary>
    /// The attributes pin each key to its exact snake_case name; expires_in and user_id are long,
    /// so they are read as 64-bit integers.
    /// </summary>
    public class MlToken
    {
        [System.Text.Json.Serialization.JsonPropertyName("access_token")]
        public string access_token { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("token_type")]
        public string token_type { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("expires_in")]
        public long expires_in { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("scope")]
        public string scope { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("user_id")]
        public long user_id { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("refresh_token")]
        public string refresh_token { get; set; }
    }

    public class OrderModel
    {
        public string? NoOrden { get; set; }
        /// <summary>
        /// Fecha and SapFecha are non-nullable, so when unset they hold DateTime.MinValue rather
        /// than null; only FechaShip can be null.
        /// </summary>
        public DateTime Fecha { get; set; }
        public string? Comprador { get; set; }
        public string? NickName { get; set; }
        public string? CalleNum { get; set; }
        public string? Colonia { get; set; }
        public string? Municipio { get; set; }
        public string? CodigoPostal { get; set; }
        public string? Estado { get; set; }
        public string? Pais { get; set; }
        public List<Orden>? ItemsDetail { get; set; }
        public string? Envio { get; set; }
        public string? EstatusLogistica { get; set; }
        public double Monto { get; set; }
        public string? CustomerId { get; set; }
        public string? Logistica { get; set; }
        public string? SapNumber { get; set; }
        public DateTime SapFecha { get; set; }
        public string? GuiaPdf { get; set; }
        public DateTime? FechaShip { get; set; }
        public string? Cuenta { get; set; }
        public string? Cedi { get; set; }
        public string? Seller { get; set; }
        public string? Estatus { get; set; }
        public string? ShippingId { get; set; }
    }

    /// <summary>
    /// One line item of an order, holding quantities, prices, costs and payment and store details
    /// for that line.
    /// </summary>
    public class Orden
    {
        public string? NoOrden { get; set; }
        public string? Descripcion { get; set; }
        public string? Sku { get; set; }
        public long Cantidad { get; set; }
        public double Price { get; set; }
        public double Monto { get; set; }
        public double CostoVenta { get; set; }
        public string? ItemCode { get; set; }
        public double CostoEnvio { get; set; }
        /// <summary>
        /// QuantitySAP is an int while Cantidad is a long, so copying Cantidad into it needs an
        /// explicit cast.
        /// </summary>
        public int QuantitySAP { get; set; }
        public string? PackId { get; set; }
        public string? ClaveSat { get; set; }
        public string? Centro { get; set; }
        public string? PaymentId { get; set; }
        public string? Brand { get; set; }
        public string? OfficialStore { get; set; }
        public string? PaymentMethod { get; set; }
    }

    public class Pack
    {
        public int idResult { get; set; }
        public string? packId { get; set; }
    }

    /// <summary>
    /// Seller and Buyer are typed object, so System.Text.Json yields a JsonElement for each rather
    /// than a typed model.
    /// </summary>
    public class Feedback
    {
        [System.Text.Json.Serialization.JsonPropertyName("seller")]
        public object Seller { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("buyer")]
        public object Buyer { get; set; }
    }

}
