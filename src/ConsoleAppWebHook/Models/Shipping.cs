/*
 * Holds data shapes mapped with System.Text.Json. The shipping types bind snake_case JSON keys
 * through JsonPropertyName, while Stock, Token and WebHook hold stock results, tokens and two
 * webhook fields. Properties typed object accept any JSON value, which the serializer delivers as
 * a JsonElement. Non-nullable long and DateTimeOffset properties make deserialization fail on a
 * JSON null, whereas their nullable counterparts accept it.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ConsoleAppWebHook.Models
{
    /// <summary>
    /// Both ids are typed object, so numbers and strings alike are accepted and kept as raw JSON
    /// elements.
    /// </summary>
    public class Node
    {
        [JsonPropertyName("logistic_center_id")]
        public object LogisticCenterId { get; set; }

        [JsonPropertyName("node_id")]
        public object NodeId { get; set; }
    }

    /// <summary>
    /// Quantity and SenderId are long, so a JSON null or a fractional number there fails
    /// deserialization of the whole item.
    /// </summary>
    public class ShippingItem
    {
        [JsonPropertyName("domain_id")]
        public object DomainId { get; set; }

        [JsonPropertyName("quantity")]
        public long Quantity { get; set; }

        [JsonPropertyName("dimensions_source")]
        public DimensionsSource DimensionsSource { get; set; }

        [JsonPropertyName("description")]
        public string Description { get; set; }

        [JsonPropertyName("id")]
        public string Id { get; set; }

        [JsonPropertyName("user_product_id")]
        public object UserProductId { get; set; }

        [JsonPropertyName("sender_id")]
        public long SenderId { get; set; }

        /// <summary>
        /// Dimensions is bound as a string, so a JSON object or number in this position fails
        /// deserialization.
        /// </summary>
        [JsonPropertyName("dimensions")]
        public string Dimensions { get; set; }
    }

    /// <summary>
    /// Both fields are strings; with default options a JSON number for either of them fails
    /// deserialization.
    /// </summary>
    public class DimensionsSource
    {
        [JsonPropertyName("origin")]
        public string Origin { get; set; }

        [JsonPropertyName("id")]
        public string Id { get; set; }
    }

    public class ShippingOption
    {
        [JsonPropertyName("processing_time")]
        public object ProcessingTime { get; set; }

        /// <summary>
        /// Cost is long while ListCost is double, so a fractional amount such as 99.5 fails here
        /// but is accepted by ListCost.
        /// </summary>
        [JsonPropertyName("cost")]
        public long Cost { get; set; }

        /// <summary>
        /// Reuses Buffering, a wrapper around one nullable date, as do the handling limit and the
        /// buffering field.
        /// </summary>
        [JsonPropertyName("estimated_schedule_limit")]
        public Buffering EstimatedScheduleLimit { get; set; }

        [JsonPropertyName("shipping_method_id")]
        public long ShippingMethodId { get; set; }

        /// <summary>
        /// EstimatedDelivery holds a non-nullable Date, so a null date inside this object fails
        /// deserialization, unlike the Buffering-typed fields.
        /// </summary>
        [JsonPropertyName("estimated_delivery_final")]
        public EstimatedDelivery EstimatedDeliveryFinal { get; set; }

        [JsonPropertyName("buffering")]
        public Buffering Buffering { get; set; }

        [JsonPropertyName("pickup_promise")]
        public object PickupPromise { get; set; }

        [JsonPropertyName("list_cost")]
        public double ListCost { get; set; }

        [JsonPropertyName("estimated_delivery_limit")]
        public EstimatedDelivery EstimatedDeliveryLimit { get; set; }

        [JsonPropertyName("priority_class")]
        public object PriorityClass { get; set; }

        [JsonPropertyName("delivery_promise")]
        public string DeliveryPromise { get; set; }

        [JsonPropertyName("delivery_type")]
        public string DeliveryType { get; set; }

        [JsonPropertyName("estimated_handling_limit")]
        public Buffering EstimatedHandlingLimit { get; set; }

        [JsonPropertyName("estimated_delivery_time")]
        public EstimatedDeliveryTime EstimatedDeliveryTime { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("id")]
        public object Id { get; set; }

        [JsonPropertyName("estimated_delivery_extended")]
        public EstimatedDelivery EstimatedDeliveryExtended { get; set; }

        [JsonPropertyName("currency_id")]
        public string CurrencyId { get; set; }
    }

    /// <summary>
    /// Date is nullable, so a JSON null yields null instead of an error.
    /// </summary>
    public class Buffering
    {
        [JsonPropertyName("date")]
        public DateTimeOffset? Date { get; set; }
    }

    public class EstimatedDelivery
    {
        [JsonPropertyName("date")]
        public DateTimeOffset Date { get; set; }

        [JsonPropertyName("offset")]
        public long Offset { get; set; }
    }

    public class EstimatedDeliveryTime
    {
        [JsonPropertyName("date")]
        public DateTimeOffset Date { get; set; }

        /// <summary>
        /// PayBefore is non-nullable, so a JSON null here fails the whole ShippingOption.
        /// </summary>
        [JsonPropertyName("pay_before")]
        public DateTimeOffset PayBefore { get; set; }

        [JsonPropertyName("schedule")]
        public object Schedule { get; set; }

        [JsonPropertyName("unit")]
        public string Unit { get; set; }

        /// <summary>
        /// Unlike EstimatedDelivery.Offset, which is a long, this offset is an object holding an
        /// optional date and an optional shipping count.
        /// </summary>
        [JsonPropertyName("offset")]
        public Offset Offset { get; set; }

        [JsonPropertyName("shipping")]
        public long Shipping { get; set; }

        [JsonPropertyName("time_frame")]
        public TimeFrame TimeFrame { get; set; }

        [JsonPropertyName("handling")]
        public long Handling { get; set; }

        [JsonPropertyName("type")]
        public string Type { get; set; }
    }

    public class Offset
    {
        [JsonPropertyName("date")]
        public DateTimeOffset? Date { get; set; }

        [JsonPropertyName("shipping")]
        public long? Shipping { get; set; }
    }

    /// <summary>
    /// From and To accept any JSON value, null included.
    /// </summary>
    public class TimeFrame
    {
        [JsonPropertyName("from")]
        public object From { get; set; }

        [JsonPropertyName("to")]
        public object To { get; set; }
    }

    /// <summary>
    /// Every field is typed object, so any value, null included, binds without error.
    /// </summary>
    public class Sibling
    {
        [JsonPropertyName("reason")]
        public object Reason { get; set; }

        [JsonPropertyName("sibling_id")]
        public object SiblingId { get; set; }

        [JsonPropertyName("description")]
        public object Description { get; set; }

        [JsonPropertyName("source")]
        public object Source { get; set; }

        [JsonPropertyName("date_created")]
        public object DateCreated { get; set; }

        [JsonPropertyName("last_updated")]
        public object LastUpdated { get; set; }
    }

    /// <summary>
    /// Only DateHandling and DateReadyToShip are parsed as dates; the other fields stay raw JSON
    /// values.
    /// </summary>
    public class StatusHistory
    {
        [JsonPropertyName("date_shipped")]
        public object DateShipped { get; set; }

        [JsonPropertyName("date_returned")]
        public object DateReturned { get; set; }

        [JsonPropertyName("date_delivered")]
        public object DateDelivered { get; set; }

        [JsonPropertyName("date_first_visit")]
        public object DateFirstVisit { get; set; }

        [JsonPropertyName("date_not_delivered")]
        public object DateNotDelivered { get; set; }

        [JsonPropertyName("date_cancelled")]
        public object DateCancelled { get; set; }

        [JsonPropertyName("date_handling")]
        public DateTimeOffset? DateHandling { get; set; }

        [JsonPropertyName("date_ready_to_ship")]
        public DateTimeOffset? DateReadyToShip { get; set; }
    }

    public class SubstatusHistory
    {
        [JsonPropertyName("date")]
        public DateTimeOffset? Date { get; set; }

        [JsonPropertyName("substatus")]
        public string Substatus { get; set; }

        [JsonPropertyName("status")]
        public string Status { get; set; }
    }

    /// <summary>
    /// GetStockAlmacen returns this. A StockValue of 0 is what that method treats as no stock in a
    /// Centro, and Centro holds the value reported by the last response that contained one.
    /// </summary>
    class Stock
    {
        public string Centro { get; set; }
        public double StockValue { get; set; }

    }

    /// <summary>
    /// When serialized, null string properties and an unset TokenTime are left out of the JSON.
    /// When read, each property maps to a key spelled exactly as the property name, since no
    /// JsonPropertyName is given.
    /// </summary>
    public class Token
    {
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string UserToken { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]

        public string RefreshToken { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]

        public DateTime TokenTime { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]

        public string AccessToken { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]

        public string Alias { get; set; }
    }

    /// <summary>
    /// Has no JsonPropertyName, so with default serializer options the JSON keys must be spelled
    /// saleOrderML and sellerML with exactly this casing.
    /// </summary>
    class WebHook
    {
        public string saleOrderML { get; set; }
        public string sellerML { get; set; }
    }

}
