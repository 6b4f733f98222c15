/*
 * Maps the marketplace's JSON replies onto classes that System.Text.Json fills: an order with its
 * lines, payments and buyer; a pack's order ids and shipment id; shipping costs per sender; a
 * shipment with its receiver address; item details with their attributes; and the free-shipping
 * list cost. Most properties give their snake_case key through JsonPropertyName. The pack and cost
 * classes use lowercase property names that match their keys directly.
 */
using System.Text.Json.Serialization;

namespace ConsoleAppWebHook.Models
{
    /// <summary>
    /// Replies of the marketplace API that SaleOrder reads: orders/{id}, packs/{id},
    /// shipments/{id}/costs, orders/{id}/shipments, items?ids=... and the free-shipping options.
    /// </summary>
    public class OrdersML
    {
        [JsonPropertyName("id")]
        public long Id { get; set; }

        [JsonPropertyName("status")]
        public string Status { get; set; }

        /// <summary>
        /// Nullable, so a JSON null gives null here instead of failing the whole order.
        /// </summary>
        [JsonPropertyName("date_closed")]
        public DateTimeOffset? DateClosed { get; set; }

        /// <summary>
        /// An absent order_items key leaves this null rather than an empty list, and the same holds
        /// for Payments and every other list in this file.
        /// </summary>
        [JsonPropertyName("order_items")]
        public List<OrderItem> OrderItems { get; set; }

        /// <summary>
        /// A non-nullable double, so a JSON null here makes deserialization throw, while an absent
        /// key leaves 0.
        /// </summary>
        [JsonPropertyName("paid_amount")]
        public double PaidAmount { get; set; }

        [JsonPropertyName("payments")]
        public List<Payment> Payments { get; set; }

        [JsonPropertyName("buyer")]
        public Buyer Buyer { get; set; }
    }

    public class OrderItem
    {
        [JsonPropertyName("item")]
        public Item Item { get; set; }

        /// <summary>
        /// Quantity, UnitPrice and SaleFee are nullable, so any of them can be null on a line and
        /// must be checked before use in arithmetic.
        /// </summary>
        [JsonPropertyName("quantity")]
        public long? Quantity { get; set; }

        [JsonPropertyName("unit_price")]
        public double? UnitPrice { get; set; }

        [JsonPropertyName("sale_fee")]
        public double? SaleFee { get; set; }
    }

    public class Item
    {
        [JsonPropertyName("id")]
        public string Id { get; set; }

        [JsonPropertyName("title")]
        public string Title { get; set; }

        [JsonPropertyName("seller_sku")]
        public string SellerSku { get; set; }
    }

    public class Payment
    {
        [JsonPropertyName("id")]
        public long Id { get; set; }

        [JsonPropertyName("payment_method_id")]
        public string PaymentMethodId { get; set; }
    }

    public class Buyer
    {
        [JsonPropertyName("id")]
        public long Id { get; set; }

        [JsonPropertyName("nickname")]
        public string Nickname { get; set; }
    }

    public class Packs
    {
        /// <summary>
        /// These properties have no JsonPropertyName, so the lowercase names are the keys
        /// themselves. They are matched case-sensitively unless the serializer options say
        /// otherwise.
        /// </summary>
        public List<OrderPack> orders { get; set; }
        public OrderPack shipment { get; set; }
    }

    /// <summary>
    /// An id within a pack: one of its orders, or its shipment.
    /// </summary>
    public class OrderPack
    {
        public long id { get; set; }
    }

    public class PackCost
    {
        public List<Sender> senders { get; set; }
    }

    public class Sender
    {
        public long user_id { get; set; }
        /// <summary>
        /// A non-nullable double: a null cost in the reply throws, and a sender without a cost key
        /// gets 0.
        /// </summary>
        public double cost { get; set; }
    }

    public class ShipmentsML
    {
        [JsonPropertyName("id")]
        public long Id { get; set; }

        [JsonPropertyName("mode")]
        public string Mode { get; set; }

        [JsonPropertyName("status")]
        public string Status { get; set; }

        [JsonPropertyName("logistic_type")]
        public string LogisticType { get; set; }

        [JsonPropertyName("receiver_address")]
        public ReceiverAddress ReceiverAddress { get; set; }

        /// <summary>
        /// StatusHistory is declared in Shipping.cs, where most of its dates are object-typed and
        /// arrive as JsonElement values.
        /// </summary>
        [JsonPropertyName("status_history")]
        public StatusHistory StatusHistory { get; set; }
    }

    public class ReceiverAddress
    {
        [JsonPropertyName("receiver_name")]
        public string ReceiverName { get; set; }

        [JsonPropertyName("address_line")]
        public string AddressLine { get; set; }

        [JsonPropertyName("zip_code")]
        public string ZipCode { get; set; }

        /// <summary>
        /// Each place is an object carrying a name, not a plain string, so a string value under one
        /// of these keys fails to deserialize.
        /// </summary>
        [JsonPropertyName("neighborhood")]
        public Place Neighborhood { get; set; }

        [JsonPropertyName("city")]
        public Place City { get; set; }

        [JsonPropertyName("state")]
        public Place State { get; set; }

        [JsonPropertyName("country")]
        public Place Country { get; set; }
    }

    public class Place
    {
        [JsonPropertyName("name")]
        public string Name { get; set; }
    }

    public class ItemsDetailML
    {
        [JsonPropertyName("body")]
        public ItemBody Body { get; set; }
    }

    public class ItemBody
    {
        /// <summary>
        /// Nullable, so an item with a null or absent official_store_id gives null here.
        /// </summary>
        [JsonPropertyName("official_store_id")]
        public long? OfficialStoreId { get; set; }

        [JsonPropertyName("attributes")]
        public List<Attribute> Attributes { get; set; }
    }

    /// <summary>
    /// Inside this namespace the simple name Attribute refers to this class, ahead of
    /// System.Attribute.
    /// </summary>
    public class Attribute
    {
        [JsonPropertyName("id")]
        public string Id { get; set; }

        [JsonPropertyName("value_name")]
        public string ValueName { get; set; }
    }

    public class CostoVentaML
    {
        [JsonPropertyName("coverage")]
        public Coverage Coverage { get; set; }
    }

    public class Coverage
    {
        [JsonPropertyName("all_country")]
        public AllCountry AllCountry { get; set; }
    }

    public class AllCountry
    {
        /// <summary>
        /// When the reply has no coverage, Coverage stays null and this value is never reached, so
        /// readers must check the chain for null first.
        /// </summary>
        [JsonPropertyName("list_cost")]
        public double ListCost { get; set; }
    }
}
