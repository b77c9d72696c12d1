using System;
using Newtonsoft.Json;

namespace Plugin.App.Models.Client;

public class RefundCouponRequest
{
    /// <summary>
    /// Marketing campaign identifier.
    /// </summary>
    [JsonProperty("marketing_campaign_id")]
    public Guid MarketingCampaignId { get; set; }

    /// <summary>
    /// Terminal identifier where the order was placed.
    /// </summary>
    [JsonProperty("usage_terminal_id")]
    public Guid UsageTerminalId { get; set; }

    /// <summary>
    /// Order number where the coupon was used.
    /// </summary>
    [JsonProperty("usage_order_number")]
    public string? UsageOrderNumber { get; set; }

    /// <summary>
    /// Usage count.
    /// </summary>
    [JsonProperty("usage_count")]
    public int UsageCount { get; set; }
}
