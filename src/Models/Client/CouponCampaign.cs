using System;
using Newtonsoft.Json;

namespace Plugin.App.Models.Client;

/// <summary>
/// A marketing campaign of a <see cref="Coupon"/>.
/// </summary>
public class CouponCampaign
{
    /// <summary>
    /// Marketing campaign identifier.
    /// </summary>
    [JsonProperty("marketing_campaign_id")]
    public Guid MarketingCampaignId { get; set; }

    /// <summary>
    /// Usages left.
    /// </summary>
    [JsonProperty("available_count")]
    public int AvailableCount { get; set; }
}
