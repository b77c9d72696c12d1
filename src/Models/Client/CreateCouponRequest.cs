using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Plugin.App.Models.Client;

/// <summary>
/// Request to issue a coupon.
/// </summary>
public class CreateCouponRequest
{
    /// <summary>
    /// Coupon number.
    /// </summary>
    [JsonProperty("number")]
    public string Number { get; set; }

    /// <summary>
    /// Number of the order the coupon is issued for.
    /// </summary>
    [JsonProperty("issued_order_number")]
    public string IssuedOrderNumber { get; set; }

    /// <summary>
    /// Terminal identifier where the coupon is issued.
    /// </summary>
    [JsonProperty("issued_terminal_id")]
    public Guid IssuedTerminalId { get; set; }

    /// <summary>
    /// Marketing campaigns of the coupon.
    /// </summary>
    [JsonProperty("campaigns")]
    public List<Campaign> Campaigns { get; set; }

    /// <summary>
    /// Creation timestamp.
    /// </summary>
    [JsonProperty("create_at")]
    public DateTimeOffset CreateAt { get; set; }
}
